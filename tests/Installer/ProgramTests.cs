/*
 * Runs the installer as a separate dotnet process through InstallerProcess, each test in a fresh
 * HOME that it deletes afterwards. Each test checks the exit code, the logged output and the files
 * the installer leaves under HOME or under the given config folder. The tests cover the machine-id
 * command, silent installs with and without a custom folder or a client start, and the exit codes
 * of silent installs that fail.
 */
using System.Security.Cryptography;
using System.Text;

namespace Tests.Installer;

/// <summary>
/// The program started as a child process, against the stand-in servers (stubs/start.sh).
/// </summary>
public class ProgramTests
{
    [Fact]
    public void GetMachineIdLogsTheHashedMachineId()
    {
        // The expected value: the trimmed machine id, UTF-8 encoded and SHA-256 hashed, as
        // upper-case hex cut to 32 characters; the assertion puts an L in front of it.
        string id = File.ReadAllText("/etc/machine-id").Trim();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];

        string home = InstallerProcess.NewHome();
        var (exitCode, output) = InstallerProcess.Run(home, "getmachineid");
        // HOME is deleted before the asserts, so a failing assert does not leave the folder
        // behind.
        Directory.Delete(home, true);

        Assert.Equal(0, exitCode);
        Assert.Contains("getmachineid result: L" + hash, output);
    }

    [Fact]
    public void SilentInstallInstallsRegistersAndStartsTheClient()
    {
        string home = InstallerProcess.NewHome();
        try
        {
            var (exitCode, output) = InstallerProcess.Run(home, "/silent", "-k", "demo1", "-p", "secret1");

            // The output is the assertion message, so a nonzero exit code shows the program's log.
            Assert.True(exitCode == 0, output);
            string main = Path.Combine(home, ".PRITEZO/Talrolia");
            Assert.Contains("\"Kennung\": \"demo1\"", File.ReadAllText(Path.Combine(main, "config/con2lab.enc.json")));
            Assert.Contains("gui/Talrolia.dll", File.ReadAllText(Path.Combine(home, ".local/share/applications/Talrolia.desktop")));
            Assert.True(File.Exists(Path.Combine(home, ".config/autostart/Talrolia.desktop")));
            string started = Path.Combine(main, "gui/started.txt");
            // The client starts in the background, so the test polls for its marker file up to 100
            // times at 100 ms intervals, about 10 s.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(started));

            // Again for the same ID: the overwrite and workplace prompts are answered silently.
            (exitCode, output) = InstallerProcess.Run(home, "/silent", "-k", "demo1", "-p", "secret1", "/disablestart");
            Assert.True(exitCode == 0, output);
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void SilentInstallIntoConfigDirWithoutStart()
    {
        string home = InstallerProcess.NewHome();
        string configDir = Path.Combine(home, "custom");
        try
        {
            var (exitCode, output) = InstallerProcess.Run(home, "/silent", "-k", "demo1", "-p", "secret1", "/configdir", configDir, "/disablestart");

            Assert.True(exitCode == 0, output);
            Assert.True(File.Exists(Path.Combine(configDir, ".PRITEZO/Talrolia/gui/Talrolia.dll")));
            Assert.False(File.Exists(Path.Combine(configDir, ".PRITEZO/Talrolia/gui/started.txt")));
            // With /configdir the installation goes into that folder alone, and nothing is created
            // under HOME.
            Assert.False(Directory.Exists(Path.Combine(home, ".PRITEZO")));

            // A later version may use a custom folder too and gets the autostart entry; demo3 gets
            // 6.13.0, without colours.
            string autostart = Path.Combine(home, ".config/autostart/Talrolia.desktop");
            // Removing the autostart entry first shows that the second install writes it again.
            File.Delete(autostart);
            (exitCode, output) = InstallerProcess.Run(home, "/silent", "-k", "demo3", "-p", "secret8", "/configdir", Path.Combine(home, "later"), "/disablestart");
            Assert.True(exitCode == 0, output);
            Assert.True(File.Exists(autostart));
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void SilentInstallErrorsEndWithTheirExitCodes()
    {
        string home = InstallerProcess.NewHome();
        try
        {
            // A wrong password, a missing -p and a version too low for a custom folder each end
            // with their own exit code.
            Assert.Equal((int)DaltaLor.InstallerExitcode.WrongCredentials, InstallerProcess.Run(home, "/silent", "-k", "demo1", "-p", "wrong").exitCode);
            Assert.Equal((int)DaltaLor.InstallerExitcode.InvalidArguments, InstallerProcess.Run(home, "/silent", "-k", "demo1").exitCode);
            // A custom folder needs version 6.12.40 or later; demo2 gets 6.11.2.
            Assert.Equal((int)DaltaLor.InstallerExitcode.ServerLcVersionTooLow,
                InstallerProcess.Run(home, "/silent", "-k", "demo2", "-p", "secret2", "/configdir", Path.Combine(home, "custom")).exitCode);
        }
        finally
        {
            Directory.Delete(home, true);
        }
    }
}
