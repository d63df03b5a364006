#!/usr/bin/env bash
# Brings up the stand-ins (PLAN.md "Stand-ins"): builds the client stand-ins (S2) and the server
# stand-in (S1) into stubs/out, makes a local CA and a server certificate for every host name
# (stubs/certs), makes the CA trusted, maps the host names to 127.0.0.1 in /etc/hosts, then
# (re)starts the server on 127.0.0.1:443 and waits until it answers. Run as root. Running it again restarts the server (registrations start over).
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"
out="$stubs/out"
certs="$stubs/certs"
data="$stubs/servers/users.json"
log="$out/servers.log"

if [ "$(id -u)" != 0 ]; then
  echo "start.sh must run as root" >&2
  exit 1
fi

"$stubs/stop.sh"

for project in client/con2lab/con2lab.csproj client/Talrolia/Talrolia.csproj servers/StubServers.csproj; do
  dotnet publish "$stubs/$project" -c Release -o "$out/$(basename "$project" .csproj)" --nologo -v q
done

# The host names the installer names, and the customer and UMS hosts of users.json.
hosts="mainportal.example mainserver.example ums.mainserver.example urlservice.example ums.regionalportal.example"
hosts="$(echo $hosts $(grep -oE '"(url|umsUrl)": *"[a-z]+://[^"/:]+' "$data" | sed -E 's#.*://##' | sort -u))"

# Runs a command quietly, showing its output only when it fails.
quiet() {
  "$@" > "$out/quiet.log" 2>&1 || { cat "$out/quiet.log" >&2; return 1; }
}

mkdir -p "$certs"
if [ ! -f "$certs/ca.crt" ]; then
  quiet openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Talrolia stand-ins local CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt"
  rm -f "$certs/server.hosts"
fi
if [ "$(cat "$certs/server.hosts" 2>/dev/null)" != "$hosts" ]; then
  san="$(printf 'DNS:%s,' $hosts)"
  printf 'subjectAltName=%s\nbasicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' \
    "${san%,}" > "$certs/server.ext"
  quiet openssl req -newkey rsa:2048 -nodes -subj "/CN=mainportal.example" -keyout "$certs/server.key" -out "$certs/server.csr"
  quiet openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial -days 825 \
    -extfile "$certs/server.ext" -out "$certs/server.crt"
  echo "$hosts" > "$certs/server.hosts"
fi

trusted=/usr/local/share/ca-certificates/talrolia-stubs-ca.crt
if ! cmp -s "$certs/ca.crt" "$trusted"; then
  mkdir -p "$(dirname "$trusted")"
  cp "$certs/ca.crt" "$trusted"
  quiet update-ca-certificates
fi

# /etc/hosts may be a bind mount, so it is rewritten in place rather than replaced.
line="127.0.0.1 $hosts # talrolia-stubs"
if ! grep -qxF "$line" /etc/hosts; then
  { grep -v '# talrolia-stubs$' /etc/hosts || true; echo "$line"; } > "$out/hosts.new"
  cat "$out/hosts.new" > /etc/hosts
  rm "$out/hosts.new"
fi

if (exec 3<> /dev/tcp/127.0.0.1/443) 2> /dev/null; then
  echo "Another program listens on 127.0.0.1:443, cannot start the server stand-in" >&2
  exit 1
fi
nohup dotnet "$out/StubServers/StubServers.dll" --data "$data" --clients "$out" \
  --cert "$certs/server.crt" --key "$certs/server.key" < /dev/null > "$log" 2>&1 &
pid=$!
echo "$pid" > "$out/servers.pid"
for _ in $(seq 1 60); do
  if (exec 3<> /dev/tcp/127.0.0.1/443) 2> /dev/null; then
    echo "Server stand-in runs on 127.0.0.1:443 (pid $pid), log: $log"
    exit 0
  fi
  if ! kill -0 "$pid" 2> /dev/null; then
    break
  fi
  sleep 1
done
echo "Server stand-in did not come up, log: $log" >&2
tail -n 20 "$log" >&2
exit 1
