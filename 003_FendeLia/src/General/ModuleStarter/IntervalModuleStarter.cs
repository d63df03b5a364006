/*
 * Launches an external module on a fixed schedule. Every intervalSeconds seconds, and once right
 * away on start, a timer tick starts the executable if no process is held or the held one has
 * exited, and leaves a running one alone; it runs the executable directly or through a launcher
 * that gets the quoted path first. Windows are always hidden and there is no abort condition, so
 * an exited module is started again on the next tick whatever its exit code. checkTimer.Enabled
 * doubles as the running flag: StartModule refuses while it is set, StopModule clears it, and
 * ticks that find it cleared start nothing. Every method that touches the process field takes
 * moduleThreadLock.
 */
using System.Diagnostics;
using FendeLia.General.Logging;
using System;
using System.Threading;
using SystemLogger = FendeLia.General.Logging.Logger;

namespace FendeLia.General.ModuleStarter;

public class IntervalModuleStarter : IModuleStarter
{
    private readonly Action startingCallback;
    private readonly Action<int> startSuccessCallback;
    /// <summary>
    /// Called with (exit code, PID) in that order.
    /// </summary>
    private readonly Action<int, int> exitCallback;
    private readonly int intervalSeconds;
    private readonly System.Timers.Timer checkTimer;

    private readonly string exePath;
    private readonly object moduleThreadLock = new object();
    private readonly string? launcherPath;
    private readonly string startParam;

    private Process process;

    public IntervalModuleStarter(string exePath, string startParam, int intervalSeconds, Action startingCallback = null,
        string launcherPath = null, Action<int> startSuccessCallback = null, Action<int, int> exitCallback = null)
    {
        this.exePath = exePath;
        this.startParam = startParam;
        this.intervalSeconds = intervalSeconds;
        this.launcherPath = launcherPath;
        this.startingCallback = startingCallback;
        this.startSuccessCallback = startSuccessCallback;
        this.exitCallback = exitCallback;

        // intervalSeconds must be positive; zero or a negative value makes the Interval setter
        // throw here in the constructor.
        checkTimer = new System.Timers.Timer
        {
            Interval = TimeSpan.FromSeconds(intervalSeconds).TotalMilliseconds,
            AutoReset = true,
        };
        checkTimer.Elapsed += StartWhenDown;
    }

    private void StartWhenDown(object sender, System.Timers.ElapsedEventArgs args)
    {
        try
        {
            lock (moduleThreadLock)
            {
                // A tick or the first start that waited here while StopModule or Dispose ran finds
                // the timer stopped and starts nothing.
                if (!checkTimer.Enabled)
                {
                    return;
                }

                if (process == null || process.HasExited)
                {
                    if (process != null)
                    {
                        SystemLogger.I($"{exePath} is down. exitcode: {process?.ExitCode}");
                    }

                    // Releases the handle of the exited process; the field is overwritten by the
                    // Process.Start below.
                    process?.Dispose();

                    if (launcherPath != null)
                    {
                        this.startingCallback?.Invoke();

                        // Example: exePath mod.exe with startParam -x gives the launcher the
                        // arguments "mod.exe" -x.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = launcherPath,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            Arguments = "\"" + this.exePath + "\" " + this.startParam
                        };

                        this.process = Process.Start(startInfo);
                        if (process == null)
                        {
                            throw new Exception("Process is null after start");
                        }

                        process.EnableRaisingEvents = true;
                        process.Exited += ExitCallback;
                        
                        // Receives the PID of the started process, whether it is the module itself
                        // or the launcher.
                        startSuccessCallback?.Invoke(process.Id);
                        SystemLogger.I(
                                        $"Module '{this.exePath}' got started by launcher '{launcherPath}' (PID {process?.Id}).",
                                        "IntervalModuleStarter");
                    }
                    else
                    {
                        this.startingCallback?.Invoke();

                        var startInfo = new ProcessStartInfo
                        {
                            FileName = this.exePath,
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            Arguments = this.startParam
                        };
                        this.process = Process.Start(startInfo);
                        
                        if (process == null)
                        {
                            throw new Exception("Process is null after start");
                        }

                        process.EnableRaisingEvents = true;
                        process.Exited += ExitCallback;

                        startSuccessCallback?.Invoke(process.Id);
                        
                        SystemLogger.I($"Module '{this.exePath}' got started (PID {process?.Id}).", "IntervalModuleStarter");
                    }
                }
                else
                {
                    SystemLogger.V($"Module '{System.IO.Path.GetFileName(this.exePath)}' still alive (PID {process?.Id}), won't start it again.",
                                    "IntervalModuleStarter");
                }
            }
        }
        catch (Exception e)
        {
            SystemLogger.E("Failed to start module '" + this.exePath + "': " + e.Message, "IntervalModuleStarter");
        }
    }

    /// <summary>
    /// Runs on the thread that raises Exited, without the lock, and only logs and forwards.
    /// Restarts wait for the next tick. An exception from exitCallback is swallowed and logged as a
    /// plain stop.
    /// </summary>
    private void ExitCallback(object sender, EventArgs e)
    {
        try
        {
            if (sender is Process proc)
            {
                SystemLogger.V($"Module (PID {proc.Id}) stopped with exitcode {proc.ExitCode}.", "IntervalModuleStarter");
                exitCallback?.Invoke(proc.ExitCode, proc.Id);
            }
            else
            {
                SystemLogger.V("Module stopped.", "IntervalModuleStarter");
            }
        }
        catch
        {
            SystemLogger.V("Module stopped.");
        }
    }

    /// <summary>
    /// A stop is not final here: StopModule turns the timer off, so a later StartModule begins the
    /// schedule again. A call while the timer is enabled only logs an error, because its own
    /// exception is caught below.
    /// </summary>
    public void StartModule()
    {
        try
        {
            lock (moduleThreadLock)
            {
                if (checkTimer.Enabled)
                {
                    SystemLogger.W("Module '" + this.exePath + "' could not be started because it's already running.", "IntervalModuleStarter");
                    throw new Exception("Module '" + this.exePath +
                                        "' could not be started because it's already running.");
                }

                this.checkTimer.Start();
                Task.Run(
                        () =>
                        {
                            this.StartWhenDown(null, null);
                        });

                SystemLogger.I($"Started module '{this.exePath}' with params '{this.startParam}' and interval {this.intervalSeconds}", "IntervalModuleStarter");
            }
        }
        catch (Exception e)
        {
            SystemLogger.E("Failed to invoke start of module '" + this.exePath + "': " + e.Message,
                            "IntervalModuleStarter");
        }
    }

    /// <summary>
    /// Always stops the timer first, so no tick can start the module while it is being shut down.
    /// </summary>
    public void StopModule()
    {
        try
        {
            lock (moduleThreadLock)
            {
                // From here on, ticks and the first start find the timer disabled and return
                // without starting anything.
                checkTimer.Stop();

                if (process == null)
                {
                    SystemLogger.I(
                                    "Stopped auto reconnect of module '" + this.exePath + "', the module itself was already stopped.",
                                    "IntervalModuleStarter");
                    return;
                }

                // The whole stop, including the 2 s waits, runs under the lock, blocking ticks and
                // IsUp in the meantime. A module that got the close request has 2 s to exit before
                // it is killed as well.
                if (!process.CloseMainWindow() || !process.WaitForExit(2000))
                {
                    SystemLogger.I($"Close request to module '{exePath}' was not successful, killing process (PID {process?.Id}) in 2s.",
                                    "IntervalModuleStarter");
                    Thread.Sleep(2000);

                    try
                    {
                        process?.Kill();
                    }
                    catch
                    {
                        SystemLogger.I($"Could not kill process with PID {process?.Id}, maybe already dead.", "IntervalModuleStarter");
                    }
                }

                // Runs whether the close succeeded or the module was killed, so the field is
                // always null after a stop that got this far.
                process?.Dispose();
                process = null;

                SystemLogger.I("Stopped module '" + this.exePath + "' ", "IntervalModuleStarter");
            }
        }
        catch (Exception e)
        {
            SystemLogger.E("Failed to invoke stop of module '" + exePath + "': " + e.Message, "IntervalModuleStarter");
        }
    }

    public bool IsUp()
    {
        lock (moduleThreadLock)
        {
            return process != null && !process.HasExited;
        }
    }

    /// <summary>
    /// Kills the module without a close request or any waiting, under the lock, so it waits for any
    /// running tick or stop to finish first.
    /// </summary>
    public void Dispose()
    {
        lock (moduleThreadLock)
        {
            try
            {
                process?.Kill();
            }
            catch
            {
                SystemLogger.W("process could not be killed, is most likely already dead");
            }

            process?.Dispose();
            process = null;

            // The timer is disposed, not just stopped, so this instance is not meant to be started
            // again afterwards.
            checkTimer?.Dispose();
        }
    }
}
