/*
 * Starts the installer as a child process with its own HOME on the current display, finds its
 * window with xdotool, types an ID and a password, and answers the prompts by keystrokes.
 * Afterwards the test checks the exit code, the register command in the output, the written config
 * and the started client. The child's stdout and stderr lines go into one buffer under its lock.
 * WaitForLog polls that buffer to learn when a step has been reached, because keystrokes go to
 * whichever prompt is showing at that moment.
 */
using System.Diagnostics;
using System.Text;
using Tests.Installer;

namespace Tests.Window;

/// <summary>
/// The program's window as its users see it: started as a child process on the test run's display
/// and driven by keyboard through xdotool. A successful install closes the window, which ends the
/// process.
/// </summary>
[Collection(nameof(InstallationCollection))]
public class ChildWindowTests
{
    private readonly StringBuilder output = new StringBuilder();

    /// <summary>
    /// Locks because the output handlers append from other threads while the test reads.
    /// </summary>
    private bool Logged(string text)
    {
        lock (output)
            return output.ToString().Contains(text);
    }

    /// <summary>
    /// Polls every 100 ms, seconds × 10 times, and then checks once more for the result.
    /// </summary>
    private bool WaitForLog(string text, int seconds)
    {
        for (int i = 0; i < seconds * 10 && !Logged(text); i++)
            Thread.Sleep(100);
        return Logged(text);
    }

    private static string Xdotool(params string[] args)
    {
        var startInfo = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
        foreach (var arg in args)
            startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        string result = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Trimmed, so a search that finds nothing returns an empty string.
        return result.Trim();
    }

    private static bool HasEarlierWorkplaces(string kennung, string password)
    {
        using var client = new HttpClient();
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "kennung", kennung }, { "password", password } });
        string answer = client.PostAsync("https://customer2.example/talrolia/install.php", form).Result.Content.ReadAsStringAsync().Result;
        // Asks the server directly about the account; any answer without an empty disabledApids
        // list is taken to mean that the reuse prompt will appear.
        return !answer.Contains("\"disabledApids\":[]");
    }

    [Fact]
    public void WindowInstallWithMulticlientWritesTheConfigStartsTheClientAndCloses()
    {
        string home = InstallerProcess.NewHome();
        // Decides below whether the reuse prompt has to be answered.
        bool reusePrompt = HasEarlierWorkplaces("demo2", "secret2");
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "installer.dll"));
        startInfo.Environment["HOME"] = home;
        // TMPDIR keeps the program's logs in this HOME, and DISPLAY is inherited so the window can
        // show.
        startInfo.Environment["TMPDIR"] = home;
        startInfo.Environment["PATH"] = Path.Combine(InstallerProcess.RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
        using var process = Process.Start(startInfo)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        // Reading both streams asynchronously keeps the child from blocking on a full pipe while
        // the test drives the window.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            string window = "";
            // Tries up to 300 times at 100 ms intervals, about 30 s, to find a visible window of
            // this process with the installer title, and stops early if the process exits.
            for (int i = 0; i < 300 && window == "" && !process.HasExited; i++)
            {
                Thread.Sleep(100);
                // Only the first id is used when the search lists several windows.
                window = Xdotool("search", "--onlyvisible", "--pid", process.Id.ToString(), "--name", "Talrolia Installer").Split('\n')[0];
            }
            Assert.True(window != "", "no window\n" + output);
            // A short pause before the focus; --sync waits until the window actually has the
            // focus.
            Thread.Sleep(500);
            Xdotool("windowfocus", "--sync", window);
            // The dialog focuses its first control, the multi-user check box; Return in a box
            // clicks Install, and as administrator the first click only warns.
            Xdotool("key", "Tab");
            Xdotool("type", "demo2");
            Xdotool("key", "Tab");
            Xdotool("type", "secret2");
            Xdotool("key", "Return");
            // The pause lets the administrator warning show before the second Return confirms the
            // install.
            Thread.Sleep(1000);
            Xdotool("key", "Return");

            // The register options prompt shows before the download starts.
            Assert.True(WaitForLog("Downloading installer", 60), output.ToString());
            // Tab, space, Tab, Return moves to an option, toggles it and confirms; this option
            // yields the -multiclient flag in the register command asserted below.
            Thread.Sleep(500);
            Xdotool("key", "Tab", "space", "Tab", "Return");
            // Where demo2 registered workplaces before, the reuse prompt follows at once; Tab
            // selects the first one, Tab again its Yes button.
            if (reusePrompt)
            {
                Thread.Sleep(500);
                Xdotool("key", "Tab", "Tab", "Return");
            }

            Assert.True(process.WaitForExit(60_000), "the window did not close\n" + output);
            Assert.True(process.ExitCode == 0, output.ToString());
            // The register command in the output must carry the typed ID and the multiclient flag
            // chosen above.
            Assert.Matches("con2lab.dll.* -a register -k \"demo2\" .*-multiclient", output.ToString());
            string main = Path.Combine(home, ".PRITEZO/Talrolia");
            string config = File.ReadAllText(Path.Combine(main, "config/con2lab.enc.json"));
            Assert.Contains("\"Kennung\": \"demo2\"", config);
            Assert.Contains("\"UmsUrl\": \"https://ums.customer2.example\"", config);
            Assert.Matches("\"Colorscheme\": \"#fafafa\\|#b2321f\\|", config);
            Assert.True(File.Exists(Path.Combine(main, "version.lc")));
            string started = Path.Combine(main, "gui/started.txt");
            for (int i = 0; i < 100 && !File.Exists(started); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(started));
        }
        finally
        {
            // Kill covers a failed assert while the window is still open, and the wait makes sure
            // the process has ended before HOME is deleted.
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
            Directory.Delete(home, true);
        }
    }
}
