using System.Diagnostics;

namespace FendeLia.General.Helper
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Runs the process with output and error redirected and waits up to timeoutMs. On timeout
        /// the process is killed and the exit code is -1.
        /// </summary>
        public static (string result, string error, int exitcode) ExecuteProcess(ProcessStartInfo startInfo, int timeoutMs)
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using var process = Process.Start(startInfo);
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(timeoutMs))
            {
                process.Kill(true);
                process.WaitForExit();
                return (output.Result, $"Timeout after {timeoutMs}ms. {error.Result}", -1);
            }

            // Waiting once more without a timeout lets the redirected streams finish.
            process.WaitForExit();
            return (output.Result, error.Result, process.ExitCode);
        }
    }
}
