using System;
using System.IO;
using System.Threading.Tasks;
using FendeLia.General.Helper;
using FendeLia.General.Logging;

namespace ZenmeRa.Utils;

/// <summary>
/// Keeps a copy of an installation folder while a new version is put in place, so a failed
/// installation can be rolled back.
/// </summary>
public static class InstallationBackup
{
    /// <summary>
    /// Copies the installation into a fresh backup folder. With moveConfig the config folders
    /// (config, configs_...) leave the installation, so the new version registers from scratch.
    /// </summary>
    public static async Task<bool> BackItUp(string installFolder, string backupFolder, bool moveConfig)
    {
        return await Task.Run(() =>
        {
            if (Directory.Exists(backupFolder))
            {
                Directory.Delete(backupFolder, true);
            }
            var backup = Directory.CreateDirectory(backupFolder);
            var install = new DirectoryInfo(installFolder);
            foreach (var dir in install.GetDirectories())
            {
                if (moveConfig && dir.Name.StartsWith("config"))
                {
                    FileHelper.MoveFilesRecursively(dir, backup.CreateSubdirectory(dir.Name));
                    dir.Delete(true);
                }
                else
                {
                    Copy(dir, backup.CreateSubdirectory(dir.Name));
                }
            }
            foreach (var file in install.GetFiles())
            {
                file.CopyTo(Path.Combine(backupFolder, file.Name), true);
            }
            Logger.I($"Backed up {installFolder} to {backupFolder}", nameof(InstallationBackup));
            return true;
        });
    }

    /// <summary>
    /// Replaces the installation with the backup.
    /// </summary>
    public static async Task<bool> RestoreIt(string installFolder, string backupFolder)
    {
        return await Task.Run(() =>
        {
            if (!Directory.Exists(backupFolder))
            {
                Logger.W($"No backup at {backupFolder} to restore", nameof(InstallationBackup));
                return false;
            }
            if (Directory.Exists(installFolder))
            {
                Directory.Delete(installFolder, true);
            }
            FileHelper.MoveFilesRecursively(new DirectoryInfo(backupFolder), Directory.CreateDirectory(installFolder));
            Logger.I($"Restored {installFolder} from {backupFolder}", nameof(InstallationBackup));
            return true;
        });
    }

    private static void Copy(DirectoryInfo source, DirectoryInfo target)
    {
        foreach (var dir in source.GetDirectories())
        {
            Copy(dir, target.CreateSubdirectory(dir.Name));
        }
        foreach (var file in source.GetFiles())
        {
            file.CopyTo(Path.Combine(target.FullName, file.Name), true);
        }
    }
}
