/*
 * Drives install, update and uninstall through Gui2LogicInterface in the test process's HOME. The
 * tests check exit codes, the files under the main folder, the menu and autostart entries, and the
 * log lines collected from the logger. A static constructor adds one log adapter for the whole
 * class, and each test's constructor clears the shared list. Dispose removes the main folder and
 * both desktop entries, so every test starts without an installation. Membership in
 * InstallationCollection keeps these tests from running in parallel with the other tests that use
 * this installation.
 */
using DaltaLor;
using DaltaLor.Logic;
using FendeLia.General.Logging;
using ZenmeRa.Core;
using ZenmeRa.Startmenu;
using ZenmeRa.Utils;

namespace Tests.Installer;

/// <summary>
/// Install, update and uninstall through the program's own logic as MainForm calls it, against the
/// stand-in servers, in the test run's HOME.
/// </summary>
[Collection(nameof(InstallationCollection))]
public class WorkflowTests : IDisposable
{
    private readonly Gui2LogicInterface logic = new Gui2LogicInterface();
    /// <summary>
    /// Static because the adapter is added only once per process; the logger appends to the list
    /// under its lock.
    /// </summary>
    private static readonly List<string> log = new List<string>();
    /// <summary>
    /// Taken per test instance from HOME, which TestHome points at a temp folder.
    /// </summary>
    private readonly string main = Paths.Instance.MainFolder(false);

    static WorkflowTests()
    {
        // Adding the adapter in the static constructor keeps a single one; adding it in the
        // instance constructor would add one more per test and duplicate every line.
        Logger.AddLogAdapter(new CustomLogAdapter(line => { lock (log) log.Add(line); }));
    }

    public WorkflowTests()
    {
        // Clearing the list per test leaves only this test's lines for the log assertions.
        lock (log) log.Clear();
    }

    public void Dispose()
    {
        if (Directory.Exists(main))
            Directory.Delete(main, true);
        // File.Delete does nothing for a missing file, so a test that failed before writing the
        // entries still cleans up.
        File.Delete(LinuxStartmenu.desktopFilePath);
        File.Delete(LinuxStartmenu.autostartDesktopFilePath);
    }

    private Task<InstallerExitcode> Install(string kennung, string password, string serverUrl = null)
    {
        return logic.Install(kennung, password, serverUrl, AnsweringCallbacks());
    }

    /// <summary>
    /// Callbacks that answer every prompt the way the silent mode does: go on, new workplace,
    /// default options.
    /// </summary>
    internal static InstallationCallbacks AnsweringCallbacks()
    {
        // ApidAction calls the first item of its argument with null, RegisterOptionsAction passes
        // fresh default options, and IgnoreOverwriteAction answers true, so an install over an
        // existing one goes on; the remaining actions ignore their notifications.
        return new InstallationCallbacks
        {
            BrandAction = _ => { },
            StatusCallback = _ => { },
            VersionAction = _ => { },
            DownloadProgressAction = _ => { },
            ApidAction = a => a.Item1(null),
            RegisterOptionsAction = r => r(new RegisterOptions()),
            IgnoreOverwriteAction = (_, answer) => answer(true)
        };
    }

    [Fact]
    public async Task UpdateInstallsTheVersionAndStartsTheClientWithTheUpdateId()
    {
        Assert.Equal(InstallerExitcode.InstallSuccess, await Install("demo1", "secret1"));
        // The update id in these arguments is passed again to StartTalroliaAndQuit below, and the
        // started client's marker file must contain it.
        var args = new Dictionary<string, string> { { "updateversion", "6.11.2" }, { "updateid", "U7" } };

        var exitCode = await logic.Update("6.11.2", false, false, args, new UpdateCallbacks { StatusCallback = _ => { }, DownloadProgressAction = _ => { } });
        // The version is recorded by its own call after Update, and VersionFile.Read returns it
        // afterwards.
        logic.WriteVersionToConfig("6.11.2");

        Assert.Equal(InstallerExitcode.UpdateSuccess, exitCode);
        Assert.Equal("6.11.2", File.ReadAllText(Path.Combine(main, "package-version.txt")).Trim());
        Assert.Equal("6.11.2", VersionFile.Read().VersionString);
        // The action fails the test if StartTalroliaAndQuit calls it.
        Assert.True(logic.StartTalroliaAndQuit(() => Assert.Fail("not started"), true, "U7"));
        string started = Path.Combine(main, "gui/started.txt");
        for (int i = 0; i < 100 && !File.Exists(started); i++)
            await Task.Delay(100);
        Assert.Contains("updateid=U7", File.ReadAllText(started));
    }

    [Fact]
    public async Task OfflineUpdateDownloadsFromTheConfiguredUms()
    {
        Assert.Equal(InstallerExitcode.InstallSuccess, await Install("demo1", "secret1"));

        var exitCode = await logic.Update("6.11.2", true, false, new Dictionary<string, string>(), new UpdateCallbacks { StatusCallback = _ => { }, DownloadProgressAction = _ => { } });

        Assert.Equal(InstallerExitcode.UpdateSuccess, exitCode);
        // With the second argument true, the log must show the download from the UMS address that
        // the install stored in the configuration.
        Assert.Contains(log, l => l.Contains("Downloading installer from https://ums.customer1.example/talrolia/lc_linux_6.11.2.zip"));
    }

    [Fact]
    public async Task UninstallRemovesInstallationMenuAndAutostartEntries()
    {
        Assert.Equal(InstallerExitcode.InstallSuccess, await Install("demo1", "secret1"));
        Assert.True(File.Exists(LinuxStartmenu.autostartDesktopFilePath));

        var exitCode = await logic.Uninstall(new Dictionary<string, string>(), new UninstallationCallbacks { StatusCallback = _ => { } });

        Assert.Equal(InstallerExitcode.UninstallSuccess, exitCode);
        Assert.False(Directory.Exists(main));
        Assert.False(File.Exists(LinuxStartmenu.desktopFilePath));
        Assert.False(File.Exists(LinuxStartmenu.autostartDesktopFilePath));
    }

    [Fact]
    public async Task RequestErrorsStopBeforeAnythingIsInstalled()
    {
        // Each of these accounts fails at a different step of the install and returns its own exit
        // code.
        Assert.Equal(InstallerExitcode.WrongCredentials, await Install("demo1", "wrong"));
        Assert.Equal(InstallerExitcode.ServerUrlRequestFailed, await Install("nobody", "x"));
        Assert.Equal(InstallerExitcode.ConnectionCheckFailed, await Install("downuser", "secret5"));
        Assert.Equal(InstallerExitcode.InstallerVersionTooLow, await Install("newserver", "secret7"));
        // After all four failures, the client's files are still absent.
        Assert.False(File.Exists(Path.Combine(main, "gui/Talrolia.dll")));
    }

    [Fact]
    public async Task CustomServerUrlIsUsedInsteadOfThePortal()
    {
        Assert.Equal(InstallerExitcode.InstallSuccess, await Install("demo2", "secret2", "https://customer2.example"));

        Assert.Equal("https://customer2.example", C2LEnc.Read().Url);
        // With a server URL given, the log never shows the lookup 'Getting urlforkennung'.
        Assert.DoesNotContain(log, l => l.Contains("Getting urlforkennung"));
    }

    [Fact]
    public async Task FailuresAfterTheBackupRestoreThePreviousInstallation()
    {
        Assert.Equal(InstallerExitcode.InstallSuccess, await Install("demo1", "secret1"));

        // An install that fails after the existing one was backed up must leave that installation
        // as it was: the same ID in the config and the same package version.
        Assert.Equal(InstallerExitcode.UnzipFailed, await Install("brokenpkg", "secret6"));
        Assert.Equal("demo1", C2LEnc.Read().Kennung);
        Assert.Equal("6.12.40", File.ReadAllText(Path.Combine(main, "package-version.txt")).Trim());

        Assert.Equal(InstallerExitcode.RegisterFailed, await Install("refused", "secret4"));
        Assert.Equal("demo1", C2LEnc.Read().Kennung);
        Assert.Equal("6.12.40", File.ReadAllText(Path.Combine(main, "package-version.txt")).Trim());
    }
}
