/*
 * Checks that InstallationBackup saves a complete installation tree into a backup folder while
 * taking the config folders out of the installation. It also checks that RestoreIt returns the
 * installation to exactly its earlier files after it has been changed.
 */
using ZenmeRa.Utils;

namespace Tests.ZenmeRa;

public class BackupTests
{
    /// <summary>
    /// Maps each file's path, relative to folder, to its text. Two trees are equal only with the
    /// same files and contents; empty folders are ignored.
    /// </summary>
    private static Dictionary<string, string> Tree(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => Path.GetRelativePath(folder, f), File.ReadAllText);

    [Fact]
    public async Task BackupMovesTheConfigOutAndRestoreBringsTheTreeBack()
    {
        // A unique root keeps runs apart, and one recursive delete in finally removes both folders
        // under it.
        string root = Path.Combine(Path.GetTempPath(), "zenmera-backup-" + Guid.NewGuid().ToString("N"));
        string install = Path.Combine(root, "Talrolia"), backup = Path.Combine(root, "Talrolia-backup");
        try
        {
            foreach (var (file, text) in new[] { ("version.lc", "v1"), ("gui/Talrolia.dll", "gui"), ("Labexchange/sub/deep.txt", "deep"),
                         ("config/con2lab.enc.json", "{}"), ("configs_ABC_7/printer.conf", "p") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(install, file))!);
                File.WriteAllText(Path.Combine(install, file), text);
            }
            var before = Tree(install);

            // With no backup present yet, RestoreIt reports false.
            Assert.False(await InstallationBackup.RestoreIt(install, backup));
            Assert.True(await InstallationBackup.BackItUp(install, backup, true));

            Assert.False(Directory.Exists(Path.Combine(install, "config")));
            Assert.False(Directory.Exists(Path.Combine(install, "configs_ABC_7")));
            Assert.Equal(before, Tree(backup));

            // A failed update leaves a changed installation behind.
            File.WriteAllText(Path.Combine(install, "version.lc"), "v2");
            // The added file must be gone after the restore, so the restore does more than copy
            // files over the installation.
            File.WriteAllText(Path.Combine(install, "gui", "new.dll"), "new");

            Assert.True(await InstallationBackup.RestoreIt(install, backup));
            Assert.Equal(before, Tree(install));
        }
        finally
        {
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }
    }
}
