using System.Runtime.CompilerServices;

namespace Tests;

/// <summary>
/// Points HOME at a fresh temp folder before any test runs, so the installation, menu and autostart
/// entries the tests make never touch the real user's files. Paths and LinuxStartmenu read HOME.
/// </summary>
public static class TestHome
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "installer-tests-home-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Init()
    {
        Directory.CreateDirectory(Path.Combine(Folder, ".local/share/applications"));
        Environment.SetEnvironmentVariable("HOME", Folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        };
    }
}

/// <summary>
/// Tests that read or change the installation under HOME run one after another.
/// </summary>
[CollectionDefinition(nameof(InstallationCollection), DisableParallelization = true)]
public class InstallationCollection
{
}
