/*
 * Walks up from the executing assembly's path to the first directory whose name ends in .app,
 * ignoring case, and returns its full path; reaching the root without one throws.
 */
using System;
using System.IO;
using System.Reflection;

namespace DaltaLor.Desktop.Utils
{
    public class MacUtils
    {
        public static string GetAppBundlePath()
        {
            var dir = new DirectoryInfo(Assembly.GetExecutingAssembly().Location);

            while (dir != null)
            {
                if (dir.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    return dir.FullName;

                dir = dir.Parent;
            }

            throw new Exception("Konnte .app-Verzeichnis nicht im Pfad finden.");
        }
    }
}
