/*
 * Checks Paths built on a given base: the installation sits in a hidden .PRITEZO folder inside it,
 * with component, config and temporary installer paths below. It also checks which bases count as
 * custom.
 */
using ZenmeRa.Utils;

namespace Tests.ZenmeRa;

public class PathsTests
{
    [Fact]
    public void CustomBasePathHoldsTheHiddenInstallation()
    {
        // The base folder is not created here; Paths must create the folders it needs.
        string basePath = Path.Combine(Path.GetTempPath(), "zenmera-paths-" + Guid.NewGuid().ToString("N"));
        try
        {
            var paths = new Paths(basePath);
            string main = Path.Combine(basePath, ".PRITEZO", "Talrolia");

            // MainFolder() called without an argument creates the folder, as the next assertion
            // checks.
            Assert.Equal(main, paths.MainFolder());
            Assert.True(Directory.Exists(main));
            Assert.Equal(Path.Combine(main, "con2lab"), paths.Con2LabFolder());
            Assert.Equal(Path.Combine(main, "con2lab", "con2lab.dll"), paths.C2LExe());
            Assert.Equal(Path.Combine(main, "config", "con2lab.enc.json"), paths.EncJsonConfig());
            Assert.Equal(Path.Combine(main, "installertemp", "installer.dll"), paths.TemporaryMacosFullInstallerExe());
            Assert.True(paths.IsInstalledAtCustomPath);
            // A base that already is the installation folder is used as it is.
            Assert.Equal(main, new Paths(main).MainFolder(false));
            // The user's home, written with a trailing separator, is no custom path.
            Assert.False(new Paths(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/").IsInstalledAtCustomPath);
        }
        finally
        {
            // The folder is removed only if the test got far enough to create it.
            if (Directory.Exists(basePath))
                Directory.Delete(basePath, true);
        }
    }
}
