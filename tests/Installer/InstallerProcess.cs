using System.Diagnostics;

namespace Tests.Installer;

/// <summary>
/// Runs the built program (installer.dll beside the tests) as its users start it, with its own HOME.
/// </summary>
public static class InstallerProcess
{
    public static readonly string RepoRoot = FindRepoRoot();

    public static (int exitCode, string output) Run(string home, params string[] args)
    {
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "installer.dll"));
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        startInfo.Environment["HOME"] = home;
        // The program logs into the temp folder; keep those logs with the test's HOME.
        startInfo.Environment["TMPDIR"] = home;
        startInfo.Environment["PATH"] = Path.Combine(RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        // Silent mode and getmachineid need no display.
        startInfo.Environment.Remove("DISPLAY");
        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(180_000))
        {
            process.Kill(true);
            throw new TimeoutException("installer " + string.Join(" ", args));
        }
        return (process.ExitCode, output + error.Result);
    }

    public static string NewHome()
    {
        string home = Path.Combine(Path.GetTempPath(), "installer-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(home, ".local/share/applications"));
        return home;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Installer.slnx")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}
