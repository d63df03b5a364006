#!/usr/bin/env bash
# Stops the server stand-in that start.sh started, by its pid file. /etc/hosts, the trusted CA and
# the hostnamectl link stay in place.
set -euo pipefail
pidfile="$(cd "$(dirname "$0")" && pwd)/out/servers.pid"
if [ ! -f "$pidfile" ]; then
  exit 0
fi
pid="$(cat "$pidfile")"
if kill -0 "$pid" 2> /dev/null && grep -qa StubServers.dll "/proc/$pid/cmdline"; then
  kill "$pid"
  for _ in $(seq 1 20); do
    if ! kill -0 "$pid" 2> /dev/null; then
      break
    fi
    sleep 0.5
  done
  if kill -0 "$pid" 2> /dev/null; then
    kill -9 "$pid"
  fi
  echo "Stopped the server stand-in (pid $pid)"
fi
rm -f "$pidfile"
