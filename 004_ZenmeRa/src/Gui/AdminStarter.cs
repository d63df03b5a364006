/*
 * Starts an executable with administrator rights. On macOS it runs an AppleScript through
 * osascript that calls sudo under an admin prompt, on Windows it uses the shell's runas verb, and
 * on other platforms it does nothing. The result only says whether launching the process threw.
 */
using System;
using System.Diagnostics;
using System.ComponentModel;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
namespace ZenmeRa.Gui;


public class AdminStarter
{
    /// <summary>
    /// Attempts to start the specified executable in elevated privilege mode.
    /// </summary>
    /// <param name="exePath">Path to the executable to be started as administrator</param>
    /// <param name="param">Parameters passed to the executable</param>
    /// <param name="message">Optional message the user is asked to confirm. Only supported for certain operating systems.</param>
    public static bool StartAsAdmin(string exePath, string param = null, string message = null)
    {
        bool result = false;
        if (OsHelper.OnMacOs())
        {
            // The quotes are escaped twice because the script sits inside the double-quoted -e
            // argument below. exePath is quoted but param is not. Output goes to /dev/null and the
            // trailing & puts the command in the background.
            string script = "do shell script \\\"(sudo \\\\\\\"" + exePath + "\\\\\\\" " + param + ") &> /dev/null &\\\" with administrator privileges with prompt \\\"Talrolia benötigt Admin-Rechte, um fortzufahren.\\\"";
            // With a message, a dialog comes first, and the elevated command runs only if the
            // dialog returns OK.
            if (message != null)
                script = "display dialog \\\"" + message + "\\\" with title \\\"Talrolia\\\" default button \\\"OK\\\"\nif button returned of result is \\\"OK\\\" then\n" + script + "\nend if";
            ProcessStartInfo processStartInfo = new ProcessStartInfo("osascript")
            {
                Arguments = "-e \"" + script + "\"",
                UseShellExecute = false
            };
            Logger.I("Attempting to restart in elevated mode now..");
            Logger.V("Restart command: osascript -e \"" + script + "\"");
            try
            {
                // Process.Start does not wait for osascript to finish. So true here means
                // osascript launched, not that the user granted elevation.
                Process.Start(processStartInfo);
                result = true;
            }
            catch (Exception e)
            {
                Logger.W("Elevation has been denied: " + e.Message);
            }
        }
        else if (OsHelper.OnWindows())
        {
            // A Verb such as runas only takes effect with UseShellExecute set to true.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = param,
                UseShellExecute = true,
                Verb = "runas"
            };

            Logger.I("Attempting to restart in elevated mode now..");
            try
            {
                Process.Start(processStartInfo);
                result = true;
            }
            catch (Win32Exception e)
            {
                Logger.W("Elevation has been denied: " + e.Message);
            }
        }
        else
        {
            Logger.W("Elevation not implemented on this platform");
            return false;
        }

        return result;
    }
}
