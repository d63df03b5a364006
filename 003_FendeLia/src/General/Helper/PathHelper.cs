using System;
using System.IO;

namespace FendeLia.General.Helper
{
    public static class PathHelper
    {
        /// <summary>
        /// True when path lies below directory (not when both are the same). Both are compared as
        /// full paths; without a comparison, case is ignored on Windows and macOS.
        /// </summary>
        public static bool InsideDirectory(string path, string directory, StringComparison? comparison = null)
        {
            var fullPath = Normalize(path);
            var fullDirectory = Normalize(directory) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullDirectory, comparison ?? DefaultComparison);
        }

        /// <summary>
        /// Expands a leading "~" to the user's home folder, e.g. "~/Desktop" gives
        /// "/Users/name/Desktop"; other paths are returned unchanged.
        /// </summary>
        public static string CompleteMacOsUserPath(string path)
        {
            if (path.StartsWith("~"))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
            }

            return path;
        }

        /// <summary>
        /// Compares the full paths without trailing separators, so "a/b/" and "a/./b" are the same.
        /// </summary>
        public static bool ArePathsDifferent(this string path, string otherPath)
        {
            return !string.Equals(Normalize(path), Normalize(otherPath), DefaultComparison);
        }

        private static StringComparison DefaultComparison =>
            OsHelper.OnWindows() || OsHelper.OnMacOs() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        private static string Normalize(string path)
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
    }
}
