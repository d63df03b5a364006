/*
 * Starts an external program once, optionally through a launcher, and returns the started process
 * ID, or null if starting fails. It does not wait for the process. Instead it hooks Exited so the
 * exit is logged, an optional callback gets the exit code, and the Process object is disposed.
 * With a launcher, the returned ID and the exit code belong to the launcher.
 */
using FendeLia.General.Logging;
using System;
using System.Diagnostics;

namespace FendeLia.General.ModuleStarter
{
    public static class OnetimeModuleStarter
    {

        /*
         *Start Modules - Launcher and Exitcode Handling
         * Launchers are programs which start other programs (e.g. start 32bit exe on 64bit machine)
         * They may not send the exitcode back to the main program (Windows exit code behavior)
         */
        public static int? Start(string exePath, string param, string launcherPath = null, Action<int?> exitAction = null, int waitTimeout = 0, bool disableShellWindow = false)
        {
            try
            {
                string executable, arguments;
                if (launcherPath != null)
                {
                    executable = launcherPath;
                    // The launcher gets the module path in quotes as its first argument. Example:
                    // exePath a.exe and param -v give the argument string "a.exe" -v, with the
                    // quotes included.
                    arguments = "\"" + exePath + "\" " + param;
                }
                else
                {
                    executable = exePath;
                    arguments = param;
                }

                // UseShellExecute false starts the executable directly, and CreateNoWindow takes
                // effect only in that mode.
                var startInfo = new ProcessStartInfo(executable)
                {
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = false,
                    CreateNoWindow = disableShellWindow,
                    Arguments = arguments
                };

                // Start throws when the executable cannot be started, and the catch below turns
                // that into a logged error and a null result.
                var process = Process.Start(startInfo);
                if (process == null)
                {
                    throw new Exception("Process is null after start");
                }

                // Read now, since the process object is disposed once it has exited.
                var pid = process.Id;

                // Without this, Exited is not raised, and none of the handlers below would run.
                process.EnableRaisingEvents = true;
                process.Exited += ExitCallback;
                process.ErrorDataReceived += StdErrCallback;
                process.OutputDataReceived += StdOutCallback;

                if (exitAction != null)
                {
                    // Exited handlers run in subscription order on a thread other than the
                    // caller's, after ExitCallback. The callback receives null when the exit code
                    // cannot be read.
                    process.Exited += (sender, args) =>
                    {
                        int? exitcode = null;
                        try
                        {
                            exitcode = process.ExitCode;
                        }
                        catch
                        {
                            // ignored
                        }

                        exitAction.Invoke(exitcode);
                    };
                }

                // Added last, so the handlers above read the exit state before the handle is
                // released.
                process.Exited += (sender, args) => process.Dispose();

                var loggingMsg = launcherPath == null
                    ? $"Started module '{exePath}' (PID {pid}) with args {arguments}."
                    : $"Started module '{exePath}' by launcher '{launcherPath}' (PID {pid}) with args {arguments}.";
                Logger.I(loggingMsg, nameof(OnetimeModuleStarter));


                // Returned without waiting, so the module may still be running or may already have
                // exited.
                return pid;
            }
            catch (Exception e)
            {
                // Any failure in the try, including while wiring events, becomes a logged error.
                // The null return is the caller's only sign of failure.
                Logger.E($"Failed to start module '{exePath}': " + e.Message, nameof(OnetimeModuleStarter));
                return null;
            }
        }

        /// <summary>
        /// Reading Id or ExitCode can throw, so any failure falls back to the plain message.
        /// </summary>
        private static void ExitCallback(object sender, EventArgs args)
        {
            try
            {
                if (sender is Process process)
                {
                    Logger.V($"Module (PID {process.Id}) stopped with exitcode {process.ExitCode}.");
                }
                else
                {
                    Logger.V($"Module stopped.");
                }

            }
            catch
            {
                Logger.V($"Module stopped.");
            }
        }

        /// <summary>
        /// Logs each received error-stream line at Verbose level with the process ID.
        /// </summary>
        private static void StdErrCallback(object sender, DataReceivedEventArgs e)
        {
            if (sender is Process process)
            {
                Logger.V($"Module (PID {process.Id}) wrote to error stream: {e?.Data}");
            }
        }

        /// <summary>
        /// Logs each received output-stream line at Verbose level with the process ID.
        /// </summary>
        private static void StdOutCallback(object sender, DataReceivedEventArgs e)
        {
            if (sender is Process process)
            {
                Logger.V($"Module (PID {process.Id}) wrote to output stream: {e?.Data}");
            }
        }
    }
}
