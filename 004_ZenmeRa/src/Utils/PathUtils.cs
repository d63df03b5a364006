using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FendeLia.General.Helper;
using FendeLia.General.Logging;

namespace ZenmeRa.Utils;

/// <summary>
/// Finds the processes of the Talrolia components installed in Paths.Instance.MainFolder, also when
/// they run through dotnet or mono with the component's dll on their command line.
/// </summary>
public static class PathUtils
{
    public static async Task<bool> AsyncAreLcComponentsRunning()
    {
        return await Task.Run(() => GetLcProcesses().Any());
    }

    /// <summary>
    /// Returns true when components are still running after the kill.
    /// </summary>
    public static async Task<bool> KillAllLcProcesses()
    {
        return await Task.Run(() =>
        {
            foreach (Process process in GetLcProcesses())
            {
                try
                {
                    Logger.I($"Killing {process.ProcessName} ({process.Id})", nameof(PathUtils));
                    process.Kill(true);
                    process.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    Logger.W($"Cannot kill process {process.Id}: {e.Message}", nameof(PathUtils));
                }
            }
            return GetLcProcesses().Any();
        });
    }

    private static List<Process> GetLcProcesses()
    {
        string[] componentFiles = new[]
        {
            Paths.Instance.FullGuiExe(),
            Paths.Instance.C2LExe(false),
            Paths.Instance.LabexchangeExe(false),
            Paths.Instance.Gdt2OaExe(false)
        };
        var found = new List<Process>();
        foreach (Process process in Process.GetProcesses())
        {
            if (process.Id == Environment.ProcessId)
            {
                continue;
            }
            try
            {
                if (GetProcessFiles(process).Any(file => componentFiles.Any(c => !c.ArePathsDifferent(file))))
                {
                    found.Add(process);
                }
            }
            catch (Exception)
            {
                // processes that end meanwhile or can't be read are not ours to stop
            }
        }
        return found;
    }

    /// <summary>
    /// The executable, and on Linux every argument of the command line that is a rooted path.
    /// </summary>
    private static IEnumerable<string> GetProcessFiles(Process process)
    {
        var files = new List<string>();
        try
        {
            if (process.MainModule?.FileName != null)
            {
                files.Add(process.MainModule.FileName);
            }
        }
        catch (Exception)
        {
            // no access to the module of another user's process
        }
        string cmdline = $"/proc/{process.Id}/cmdline";
        if (OsHelper.OnLinux() && File.Exists(cmdline))
        {
            files.AddRange(File.ReadAllText(cmdline).Split('\0').Where(Path.IsPathRooted));
        }
        return files;
    }
}
