/*
 * Keeps one external module process running. A 5-second timer tick, plus one immediate check on
 * start, launches the executable (directly, or through a launcher that gets the quoted path first)
 * whenever no process is held or the held one has exited. Ticks, StartModule, IsUp, the main steps
 * of a stop, and Dispose all take moduleThreadLock, so they never interleave on the process field.
 * Once stopInProgress is set (by the abort condition, by a stop that found the module running, or
 * by Dispose), nothing here clears it, so the instance does not launch again. StopModule and
 * Dispose do their work on the thread pool and block the caller for at most 5 s and 2 s.
 */
using System.Diagnostics;
using System.IO;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using SystemLogger = FendeLia.General.Logging.Logger;

namespace FendeLia.General.ModuleStarter;

public class ContinuousModuleStarter : IModuleStarter
{
    /// <summary>
    /// Invoked before every launch attempt, the first one included, because the first check also
    /// finds process null.
    /// </summary>
    private readonly Action autoReconnectCallback;
    /// <summary>
    /// Invoked only after Process.Start returned a process, just before the start is logged.
    /// </summary>
    private readonly Action autoReconnectSuccessCallback;
    /// <summary>
    /// Only appears in StartModule's log message; the tick interval is fixed at 5 s in the
    /// constructor.
    /// </summary>
    private readonly short autoReconnectInterval;
    private readonly System.Timers.Timer checkTimer;

    /// <summary>
    /// Function to check whether a restart should be aborted (true return value => will not be restarted again and keep stopped) 
    /// </summary>
    private readonly Func<int?, bool> restartAbortCondition;

    private readonly string exePath;
    /// <summary>
    /// Receives the exit code from the Exited event, or null when the sender is not a Process; it
    /// restarts nothing itself, since restarts happen on the next tick.
    /// </summary>
    private readonly Action<int?> exitAction;
    private readonly object moduleThreadLock = new object();
    private readonly string? launcherPath;
    private readonly string startParam;
    private readonly bool disableShellWindow;
    /// <summary>
    /// Upper bound StopModule waits for InternalStopModule, which needs about 2 s when it has to
    /// kill.
    /// </summary>
    private const int MODULE_STOP_TIMEOUT_SEC = 5;
    private const int MODULE_DISPOSE_TIMEOUT_SEC = 2;
    /// <summary>
    /// The running module, or null before the first start and after an abort, a kill or Dispose.
    /// </summary>
    private Process process;
    private bool stopInProgress;

    /// <summary>
    /// Starts and automatically reconnects the given module (if down - loop starts after 5 seconds) in a interval of 5 seconds.
    /// </summary>
    /// <param name="exePath">Path to module</param>
    /// <param name="startParam">Startup params to pass to module</param>
    /// <param name="autoReconnectCallback">Callback if module wasn't running during auto-reconnect interval. This method is called before reconnect even happened!</param>
    /// <param name="launcherPath">Path to launcher (optional)</param>
    /// <param name="autoReconnectSuccessCallback">Callback to call when module was down during auto-reconnect interval but got started again (succeeded)</param>
    public ContinuousModuleStarter(string exePath, string startParam, Action autoReconnectCallback = null,
        string launcherPath = null, Action autoReconnectSuccessCallback = null, short autoReconnectInterval = 5,
        Action<int?> exitAction = null, bool disableShellWindow = true, Func<int?, bool> restartAbortCondition = null)
    {
        this.exePath = exePath;
        this.startParam = startParam;
        this.launcherPath = launcherPath;
        this.autoReconnectInterval = autoReconnectInterval;
        this.autoReconnectCallback = autoReconnectCallback;
        this.autoReconnectSuccessCallback = autoReconnectSuccessCallback;
        this.exitAction = exitAction;
        this.disableShellWindow = disableShellWindow;
        this.restartAbortCondition = restartAbortCondition;

        // Elapsed fires on a thread-pool thread every 5 s while enabled; a tick that outlasts the
        // interval can overlap the next one, which then waits on the lock.
        checkTimer = new System.Timers.Timer
        {
            Interval = TimeSpan.FromSeconds(5).TotalMilliseconds,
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
                // Set by a stop, by Dispose or by the abort condition; once true, later ticks return
                // here and nothing is started again.
                if (stopInProgress)
                {
                    SystemLogger.I($"Won't start {exePath} anymore, closing requested",
                                    "ContinuousModuleStarter");
                    return;
                }

                // Covers both the first start (process still null) and a restart after the module
                // exited on its own.
                if (process == null || process.HasExited)
                {
                    if (process != null)
                    {
                        SystemLogger.I($"{exePath} is down. exitcode: {process.ExitCode}");
                        // Example: with a condition of code => code == 0, a module that exits with
                        // 0 stays stopped for good, while exit code 1 falls through and is
                        // restarted on this same tick.
                        if (restartAbortCondition != null && restartAbortCondition.Invoke(process.ExitCode))
                        {
                            stopInProgress = true;
                            checkTimer.Stop();
                            
                            SystemLogger.I($"{exePath} stopped with exitcode {process.ExitCode} and won't be started again",
                                            "ContinuousModuleStarter");

                            process.Dispose();
                            process = null;
                    
                            return;
                        } 
                    }
                    
                    // Releases the handle of the exited process and clears the field, so a start
                    // that fails below leaves no disposed process for the next tick.
                    process?.Dispose();
                    process = null;

                    if (launcherPath != null)
                    {
                        autoReconnectCallback?.Invoke();

                        // Example: exePath mod.exe with startParam -x gives the launcher the
                        // arguments "mod.exe" -x, so the launcher sees the module path as its
                        // first argument.
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = launcherPath,
                            WindowStyle = ProcessWindowStyle.Normal,
                            UseShellExecute = false,
                            CreateNoWindow = this.disableShellWindow,
                            Arguments = "\"" + this.exePath + "\" " + this.startParam
                        };
                        this.process = Process.Start(startInfo);
                        // A null result is turned into an exception for the catch below; the timer
                        // keeps running, so the next tick tries again with process null.
                        if (process == null)
                        {
                            throw new Exception("Process is null after start");
                        }

                        // Without EnableRaisingEvents the Exited event is not raised, and
                        // exitAction would never be called.
                        process.EnableRaisingEvents = true;
                        process.Exited += ExitCallback;

                        this.autoReconnectSuccessCallback?.Invoke();

                        SystemLogger.I($"Module '{this.exePath}' was down but should be up, got started by launcher " +
                                        $"'{launcherPath}' (PID {process?.Id}).", "ContinuousModuleStarter");
                    }
                    else
                    {
                        autoReconnectCallback?.Invoke();

                        var startInfo = new ProcessStartInfo
                        {
                            FileName = this.exePath,
                            WindowStyle = ProcessWindowStyle.Normal,
                            UseShellExecute = false,
                            CreateNoWindow = this.disableShellWindow,
                            Arguments = this.startParam
                        };
                        this.process = Process.Start(startInfo);
                        if (process == null)
                        {
                            throw new Exception("Process is null after start");
                        }

                        process.EnableRaisingEvents = true;
                        process.Exited += ExitCallback;

                        autoReconnectSuccessCallback?.Invoke();

                        SystemLogger.I($"Module '{this.exePath}' was down but should be up, got started (PID {process?.Id}).",
                                        "ContinuousModuleStarter");
                    }
                }
                else
                {
                    SystemLogger.V($"Module '{Path.GetFileName(this.exePath)}' still alive, PID {process?.Id}.",
                                    "ContinuousModuleStarter");
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, including one thrown by autoReconnectCallback before the launch, is
            // only logged; while the timer is enabled, later ticks retry.
            SystemLogger.E("Failed to start module '" + this.exePath + "': " + e.Message, "ContinuousModuleStarter");
        }
    }

    private void ExitCallback(object sender, EventArgs e)
    {
        try
        {
            if (sender is Process proc)
            {
                SystemLogger.D($"Module (PID {proc.Id}) stopped with exitcode {proc.ExitCode}.",
                                "ContinuousModuleStarter");
                
                exitAction?.Invoke(proc.ExitCode);
            }
            else
            {
                SystemLogger.D("Module stopped.", "ContinuousModuleStarter");
                exitAction?.Invoke(null);
            }
        }
        catch (Exception ex)
        {
            SystemLogger.E("Module stopped, but its exit could not be handled: " + ex.Message, "ContinuousModuleStarter");
        }
    }

    /// <summary>
    /// When the timer is already enabled, it throws and catches its own exception, so a repeated
    /// call only logs an error. The Task.Run check makes the first launch immediate instead of
    /// waiting for the first tick. It needs the lock held here, so it runs after this method's log
    /// line.
    /// </summary>
    public void StartModule()
    {
        try
        {
            lock (moduleThreadLock)
            {
                if (checkTimer.Enabled)
                {
                    SystemLogger.W("Module '" + this.exePath + "' could not be started because it's already running.", "ContinuousModuleStarter");
                    throw new Exception("Module '" + this.exePath +
                                        "' could not be started because it's already running.");
                }

                this.checkTimer.Start();
                Task.Run(
                    () =>
                    {
                        this.StartWhenDown(null, null);
                    });

                SystemLogger.I($"Started module '{this.exePath}' with params '{this.startParam}' and auto reconnect interval {this.autoReconnectInterval}", "ContinuousModuleStarter");
            }
        }
        catch (Exception e)
        {
            SystemLogger.E("Failed to invoke start of module '" + this.exePath + "': " + e.Message,
                            "ContinuousModuleStarter");
        }
    }

    public void StopModule()
    {
        // Blocks the caller for up to 5 s. On timeout only a warning is written, and the stop task
        // keeps running in the background.
        Task stopModuleTask = Task.Run(async () => await InternalStopModule());

        if (!Task.Run(async () =>
            await Task.WhenAny(stopModuleTask, Task.Delay(TimeSpan.FromSeconds(MODULE_STOP_TIMEOUT_SEC)))
            == stopModuleTask).Result)
        {
            SystemLogger.W($"Failed to stop ContinuousModuleStarter for {Path.GetFileName(exePath)} " +
                                                  $"after {MODULE_STOP_TIMEOUT_SEC} seconds, giving up now.");
        }
    }

    /// <summary>
    /// A second stop, or a stop after Dispose, returns at once because stopInProgress is set. If
    /// the module is not running, only the timer is stopped and stopInProgress stays false, so
    /// StartModule can begin again.
    /// </summary>
    private async Task InternalStopModule()
    {
        SystemLogger.D("Attempting to stop ContinuousModuleStarter for " + Path.GetFileName(exePath) + "...");
        
        try
        {
            bool success;
            lock (moduleThreadLock)
            {
                if (stopInProgress)
                    return;

                SystemLogger.D("Stopping ContinuousModuleStarter for " + Path.GetFileName(exePath) + " now...");
                
                checkTimer.Stop();

                if (process == null || process.HasExited)
                {
                    SystemLogger.I(
                                    "Stopped auto reconnect of module '" + exePath + "', the module itself was already stopped.",
                                    "ContinuousModuleStarter");
                    return;
                }

                // CloseMainWindow only asks the main window to close and returns false when no
                // close message could be sent. When it returns true, the process is neither waited
                // for nor killed and stays in the field.
                success = process.CloseMainWindow();
                stopInProgress = true;
            }

            // The 2 s wait runs outside the lock, so it does not block ticks or IsUp; ticks return
            // early since stopInProgress is already set. The kill itself takes the lock again.
            if (!success)
            {
                SystemLogger.I($"Sending kill command to module '{exePath}' (PID {process?.Id}) if still running in 2s.",
                                "ContinuousModuleStarter");
                await Task.Delay(2000);
                SystemLogger.D("Waited 2000ms, trying to kill now");

                // Retakes the lock for the kill; if Dispose ran during the delay, process is
                // already null and both calls are skipped.
                lock (moduleThreadLock)
                {
                    process?.Kill();
                    process?.Dispose();

                    process = null;
                }
            }

            SystemLogger.I("Stopped module '" + this.exePath + "' ", "ContinuousModuleStarter");
        }
        catch (InvalidOperationException e)
        {
            SystemLogger.D("Process is dead already (" + e.Message + ")", "ContinuousModuleStarter");

            // Set process to null so it can be validated later to verify the status of the module
            process = null;
        }
        catch (Exception e)
        {
            SystemLogger.E("Failed to invoke stop of module '" + exePath + "': " + e.Message, "ContinuousModuleStarter");
        }
    }

    /// <summary>
    /// Responding is read only for logging. The result depends only on whether a process is held
    /// and has not exited, so a module that was asked to close but still runs reports true.
    /// </summary>
    public bool IsUp()
    {
        lock (this.moduleThreadLock)
        {
            if (this.process?.Responding == false)
            {
                SystemLogger.D($"Process {process?.Id} ({Path.GetFileName(this.exePath)}) is not responding");
            }

            return this.process != null && !this.process.HasExited;
        }
    }

    /// <summary>
    /// Waits at most 2 s for InternalDispose, which first needs the lock. If a tick holds the lock
    /// longer, the warning is written and disposal finishes later in the background.
    /// </summary>
    public void Dispose()
    {
        Task disposeTask = Task.Run(() => InternalDispose());
        if (!Task.Run(async () =>
            await Task.WhenAny(disposeTask,
                               Task.Delay(TimeSpan.FromSeconds(MODULE_DISPOSE_TIMEOUT_SEC)))
            == disposeTask).Result)
        {
            SystemLogger.W($"Failed to dispose ContinuousModuleStarter for {Path.GetFileName(exePath)} " +
                                                  $"after {MODULE_DISPOSE_TIMEOUT_SEC} seconds, giving up now.");
        }
    }

    /// <summary>
    /// Kills the module outright, without the close request StopModule sends, and disposes the
    /// timer; after this neither a tick nor StartModule launches anything.
    /// </summary>
    private void InternalDispose()
    {
        SystemLogger.D("Attempting to dispose ContinuousModuleStarter for " + Path.GetFileName(exePath) + "...");
        
        lock (moduleThreadLock)
        {
            SystemLogger.D("Disposing ContinuousModuleStarter for " + Path.GetFileName(exePath) + " now...");
            // Ticks and the first start already waiting on the lock return without starting.
            stopInProgress = true;
            
            try
            {
                process?.Kill();
                process?.Dispose();
            }
            catch
            {
                SystemLogger.W("process could not be killed, is most likely already dead");
            }
            process = null;

            checkTimer?.Dispose();
        }
    }
}
