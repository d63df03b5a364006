/*
 * Reports whether a version string has exactly three dot-separated parts and is at least 6.12.40;
 * "6.12.39", "6.12" and null give false.
 */
namespace DaltaLor.Desktop.Utils {
    public static class VersionSpecifics {
        public static bool IsCustomBasePathSupported(string version) {
            var versionNr = version?.Split('.');
            if (versionNr == null || versionNr.Length != 3) {
                return false;
            }
            
            return Version.TryParse(version, out var parsed) && parsed >= new Version(6, 12, 40);
        }
    }
}
