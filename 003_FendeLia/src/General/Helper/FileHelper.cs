using System;
using System.IO;
using FendeLia.General.Logging;

namespace FendeLia.General.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// Moves every file and subfolder of source into target, overwriting files of the same
        /// name; the emptied folders of source stay behind.
        /// </summary>
        public static void MoveFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo directory in source.GetDirectories())
            {
                MoveFilesRecursively(directory, target.CreateSubdirectory(directory.Name));
            }

            foreach (FileInfo file in source.GetFiles())
            {
                file.MoveTo(Path.Combine(target.FullName, file.Name), true);
            }
        }

        /// <summary>
        /// Copies the executable into a new random folder under the temp path, so it can still run
        /// after its own folder is removed. Returns the path of the copy, or null if copying failed.
        /// </summary>
        public static string MoveExecutableToTemp(string exePath)
        {
            try
            {
                string tempDirectory = Directory.CreateDirectory(
                    Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
                string tempExePath = Path.Combine(tempDirectory, Path.GetFileName(exePath));
                File.Copy(exePath, tempExePath);
                Logger.D($"Copied {exePath} to {tempExePath}", nameof(FileHelper));
                return tempExePath;
            }
            catch (Exception e)
            {
                Logger.W($"Could not copy {exePath} to a temp folder: {e.Message}", nameof(FileHelper));
                return null;
            }
        }
    }
}
