namespace DaltaLor.Desktop.Utils {
    public static class VersionSpecifics {
        public static bool IsCustomBasePathSupported(string version) {
            var versionNr = version?.Split('.');
            if (versionNr == null || versionNr.Length != 3) {
                return false;
            }
            
            bool ret = versionNr[0] == "6" && versionNr[1] == "12" && (int.TryParse(versionNr[2], out var buildNr) && buildNr >= 40);
            return ret;
        }
    }
}
