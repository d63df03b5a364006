/*
 * Exercises code that writes into the installation through Paths.Instance: the version file, the
 * encrypted JSON config and its helper, the autostart desktop entry, and the lookup of running
 * processes. xUnit creates a new instance for each test, so Dispose runs after every test. Every
 * test therefore starts without a main folder, and the shared collection keeps the window tests,
 * which use the same folder, from running at the same time.
 */
using System.Diagnostics;
using FendeLia.Windows.Helpers;
using ZenmeRa.Core;
using ZenmeRa.HELPERS;
using ZenmeRa.Startmenu;
using ZenmeRa.Utils;
using AutostartEntry = ZenmeRa.Autostart.Autostart;

namespace Tests.ZenmeRa;

/// <summary>
/// The parts that work on the installation in HOME (Paths.Instance); each test removes the main
/// folder afterwards.
/// </summary>
[Collection(nameof(InstallationCollection))]
public class InstallationTests : IDisposable
{
    public void Dispose()
    {
        string main = Paths.Instance.MainFolder(false);
        if (Directory.Exists(main))
            Directory.Delete(main, true);
    }

    [Fact]
    public void VersionFileIsWrittenObscuredAndReadBack()
    {
        // With no file present, Read gives null.
        Assert.Null(VersionFile.Read());

        VersionFile.Write(new VersionFile.Version { VersionString = "4.12.3" });

        Assert.Equal("4.12.3", VersionFile.Read().VersionString);
        // The stored text must not contain the version in plain form.
        Assert.DoesNotContain("4.12.3", File.ReadAllText(Paths.Instance.VersionFile()));
    }

    [Fact]
    public void C2LEncSettersKeepEachOtherAndReadAllGivesTheOneConfig()
    {
        // A missing config gives null from Read and an empty list from ReadAll.
        Assert.Null(C2LEnc.Read());
        Assert.Empty(C2LEnc.ReadAll());

        // Each setter changes one field and keeps the others, as the combined Read below shows.
        C2LEnc.SetUrl("https://lab.example/");
        C2LEnc.SetUmsUrl("https://ums.lab.example/");
        C2LEnc.SetColorscheme("a|b|c|d|e|f|");

        var config = C2LEnc.Read();
        Assert.Equal(("https://lab.example/", "https://ums.lab.example/", "a|b|c|d|e|f|"), (config.Url, config.UmsUrl, config.Colorscheme));
        Assert.Equal("https://lab.example/", Assert.Single(C2LEnc.ReadAll()).Url);
        Assert.True(File.Exists(Paths.Instance.EncJsonConfig()));
    }

    [Fact]
    public void DefaultSignerTerminalIsStoredInTheConfig()
    {
        Assert.Equal((null, null, null), C2LEncHelper.GetDefaultSignerTerminal());

        C2LEncHelper.SetDefaultSignerTerminal("u1", "Cherry", "COM3");

        Assert.Equal(("u1", "Cherry", "COM3"), C2LEncHelper.GetDefaultSignerTerminal());
        // The three values are stored as one string, joined with "|".
        Assert.Equal("u1|Cherry|COM3", C2LEnc.Read().DefaultTerminal);
    }

    [Fact]
    public void AutostartCopiesTheMenuEntryAndRemovesIt()
    {
        var autostart = new AutostartEntry(ShellHelpers.Level.User);
        // The menu entry is removed first, so enabling autostart has nothing to copy and reports
        // false.
        File.Delete(LinuxStartmenu.desktopFilePath);
        try
        {
            Assert.False(autostart.EnableAutostart());
            Assert.False(File.Exists(LinuxStartmenu.autostartDesktopFilePath));

            // Once a menu entry exists, enabling autostart copies its text unchanged.
            LinuxStartmenu.CreateStartmenuEntry(Paths.Instance.FullGuiExe(), "dotnet");
            Assert.True(autostart.EnableAutostart());
            Assert.Equal(File.ReadAllText(LinuxStartmenu.desktopFilePath), File.ReadAllText(LinuxStartmenu.autostartDesktopFilePath));
            // The Exec line quotes the runner and the GUI path, with the file's own spacing.
            Assert.Contains("Exec =          \"dotnet\" \"" + Paths.Instance.FullGuiExe() + "\"", File.ReadAllText(LinuxStartmenu.autostartDesktopFilePath));

            Assert.True(autostart.DisableAutostart());
            Assert.False(File.Exists(LinuxStartmenu.autostartDesktopFilePath));
        }
        finally
        {
            // Both files are deleted whatever the outcome, so no entry stays in the user's menu or
            // autostart.
            File.Delete(LinuxStartmenu.desktopFilePath);
            File.Delete(LinuxStartmenu.autostartDesktopFilePath);
        }
    }

    [Fact]
    public async Task PathUtilsFindsAndKillsAComponentStartedFromTheMainFolder()
    {
        // The shell keeps its arguments (the gui dll) on its command line while it waits for sleep.
        var start = new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "sleep 30; true", Paths.Instance.FullGuiExe() } };
        using var process = Process.Start(start)!;
        try
        {
            // The shell counts as a component because its command line contains the GUI path from
            // the main folder.
            Assert.True(await PathUtils.AsyncAreLcComponentsRunning());

            // KillAllLcProcesses reports false in this case; that the process really ended is
            // checked by the wait below.
            Assert.False(await PathUtils.KillAllLcProcesses());

            Assert.True(process.WaitForExit(5000));
            Assert.False(await PathUtils.AsyncAreLcComponentsRunning());
        }
        finally
        {
            // If the process survived, its whole tree is killed so that sleep does not linger.
            if (!process.HasExited)
                process.Kill(true);
        }
    }
}
