/*
 * Static helpers for an installer-style desktop program. Directory trees are moved or copied file
 * by file, and zip archives are extracted through System.IO.Compression or ZipStorer, both
 * refusing entries whose target lies outside the extraction folder. Permission and ACL changes run
 * chmod on a background thread, only on macOS, and throw when the process fails to start, exceeds
 * a five-second timeout or exits non-zero. Other helpers hash strings, detect running processes,
 * probe a server and relaunch the program elevated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ZenmeRa.Core;
using ZenmeRa.HELPERS;
using FendeLia.General.Crypto;
using FendeLia.General.Helper;
using FendeLia.General.Logging;

namespace DaltaLor.Desktop.Utils {
    public class Util {
        /// <summary>
        /// Subdirectories are handled first, depth-first, then the files at this level; moveOrCopy
        /// true moves and false copies. Source directories stay in place even when moving, leaving
        /// an empty tree behind.
        /// </summary>
        public static void MoveFilesRecursively(DirectoryInfo source, DirectoryInfo target, bool moveOrCopy, string[] exclList) {
            // Exclusion matches the bare directory name exactly at every depth, so {"logs"} skips
            // both source/logs and source/a/logs; files themselves are never excluded.
            foreach (var dir in source.GetDirectories().Where(d => exclList.All(exclDir => exclDir != d.Name))) {
                var targetSubDir = target.CreateSubdirectory(dir.Name);
                MoveFilesRecursively(dir, targetSubDir, moveOrCopy, exclList);
            }

            foreach (var file in source.GetFiles()) {
                var targetFile = Path.Combine(target.FullName, file.Name);      

                // An existing target file is deleted first because FileInfo.MoveTo and CopyTo
                // without an overwrite flag throw IOException when the destination exists.
                if (File.Exists(targetFile)) {
                    File.Delete(targetFile);
                }

                if (moveOrCopy) {
                    file.MoveTo(targetFile);
                } else {
                    file.CopyTo(targetFile);
                }
            }
        }

        /// <summary>
        /// Entries are processed in archive order, so a rejected entry throws after earlier ones
        /// are already written. Directory entries such as "docs/" have an empty Name and only
        /// create extractPath/docs.
        /// </summary>
        public static void ExtractToDirectoryOverwriteDotNet(string zipPath, string extractPath) { 
            using (var archive = OpenRead(zipPath)) {
                foreach (var entry in archive.Entries) {
                    var entryOutputPath = Path.Combine(extractPath, entry.FullName);
                    if (!PathHelper.InsideDirectory(entryOutputPath, extractPath)) {
                        throw new IOException(entry.FullName + " lies outside " + extractPath);
                    }
                    Directory.CreateDirectory(new FileInfo(entryOutputPath).Directory.FullName); 

                    if (entry.Name != string.Empty) {
                        entry.ExtractToFile(entryOutputPath, overwrite: true);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as ExtractToDirectoryOverwriteDotNet, reading ZipStorer's central directory; a
        /// directory entry is recognised by having no file name part.
        /// </summary>
        public static void ExtractToDirectoryOverwrite(string zipPath, string extractPath) { 
            using (var archive = ZipStorer.Open(zipPath, FileAccess.Read)) {
                foreach (var entry in archive.ReadCentralDir()) {
                    var entryOutputPath = Path.Combine(extractPath, entry.FilenameInZip);
                    if (!PathHelper.InsideDirectory(entryOutputPath, extractPath)) {
                        throw new IOException(entry.FilenameInZip + " lies outside " + extractPath);
                    }
                    Directory.CreateDirectory(new FileInfo(entryOutputPath).Directory.FullName);

                    if (Path.GetFileName(entry.FilenameInZip) != string.Empty) {
                        archive.ExtractFile(entry, entryOutputPath); // Extracts and overwrites by default
                    }
                }         
            }
        }

        /// <summary>
        /// Matches by process name without extension, so "/apps/setup.exe" looks for "setup", and a
        /// same-named process from any folder counts.
        /// </summary>
        public static bool ProgramIsRunning(string exe) {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Length > 0;            
        }

        public static string GetMd5Hash(string text) {
            // Null and empty input both yield an empty string rather than the MD5 of zero bytes.
            if (text == null || text.Length == 0) {
                return string.Empty;
            }

            return Hash.Md5string(Encoding.UTF8.GetBytes(text));
        }

        public static async Task SetExecutableRights(string file) {
            if (OsHelper.OnMacOs()) {
                await Task.Run(() => {
                    var p = Process.Start(new ProcessStartInfo("chmod", "u+x \"" + file + "\"") { UseShellExecute = true });
                    // Id is an int, so p?.Id is null only when Process.Start returned no process
                    // object.
                    if (p?.Id == null) {
                        throw new Exception("set rights (chmod u+x) did not work for " + file + " (process could not start)");
                    }

                    if (!p.WaitForExit(5000)) {
                        throw new Exception($"set rights (chmod u+x) did not work for {file} (timeout after {5000}ms)");
                    }

                    if (p.ExitCode != 0) {
                        throw new Exception($"set rights (chmod u+x) did not work for {file} (exitcode was {p.ExitCode} but must be 0)");
                    }

                    Logger.I("Set rights for " + file);
                });
            }
        }

        /// <summary>
        /// unixPattern goes to chmod verbatim as the mode; the defaults give chmod 750 "file", and
        /// SetRights(f, "755", true) gives chmod -R 755 "f".
        /// </summary>
        public static async Task SetRights(string file, string unixPattern = "750", bool recursive = false) {
            if (OsHelper.OnMacOs()) {
                await Task.Run(() => {
                    var recursiveStr = recursive ? "-R " : "";
                    var p = Process.Start(new ProcessStartInfo("chmod", $"{recursiveStr}{unixPattern} \"{file}\"") { UseShellExecute = true });
                    if (p?.Id == null) {
                        throw new Exception($"set rights (chmod {recursiveStr}{unixPattern}) did not work for {file} (process could not start)");
                    }

                    if (!p.WaitForExit(5000)) {
                        throw new Exception($"set rights (chmod {recursiveStr}{unixPattern}) did not work for {file} (timeout after {5000}ms)");
                    }

                    if (p.ExitCode != 0) {
                        throw new Exception($"set rights (chmod {recursiveStr}{unixPattern}) did not work for {file} (exitcode was {p.ExitCode} but must be 0)");
                    }

                    Logger.I($"Set rights {recursiveStr}{unixPattern} for {file}");
                });
            }
        }

        public static async Task SetFullAcls(string folder, bool recursive = true, bool dirInherit = false) {
            if (OsHelper.OnMacOs()) {
                await Task.Run(() => {
                    var recursiveStr = recursive ? "-R " : "";
                    var directoryInherit = dirInherit ? ",directory_inherit" : "";
                    // Inserts an ACL entry at position 0 granting everyone the listed rights;
                    // directory_inherit is appended only when dirInherit is set.
                    var param = "+a# 0 \"everyone allow read,write,delete,add_file,add_subdirectory,delete_child,file_inherit" + directoryInherit + "\"";
                    var p = Process.Start(new ProcessStartInfo("chmod", $"{recursiveStr}{param} \"{folder}\"") { UseShellExecute = true });
                    if (p?.Id == null) {
                        throw new Exception($"set ACL (chmod {recursiveStr}{param}) did not work for {folder} (process could not start)");
                    }

                    if (!p.WaitForExit(5000)) {
                        throw new Exception($"set ACL (chmod {recursiveStr}{param}) did not work for {folder} (timeout after {5000}ms)");
                    }

                    if (p.ExitCode != 0) {
                        throw new Exception($"set ACL (chmod {recursiveStr}{param}) did not work for {folder} (exitcode was {p.ExitCode} but must be 0)");
                    }

                    Logger.I($"Set ACL rights {recursiveStr}{param} for {folder}");
                });
            }
        }

        /// <summary>
        /// The caller owns the returned archive; disposing it also closes the underlying file
        /// stream.
        /// </summary>
        public static ZipArchive OpenRead(string filename) {
            return new ZipArchive(File.OpenRead(filename), ZipArchiveMode.Read);
        }

        public static async Task<bool> CheckConnection(string serverUrl) {
            // Certificate and proxy are resolved on the calling thread; only the connection check
            // runs on the thread pool, and its result is returned unchanged.
            var clientCert = ClientCertificateHelper.AutoGetCertificate();
            var proxy = Settings.GetWebProxyFromConfig();
            if (proxy != null) {
                // GetProxy only resolves which proxy would serve that address so it can be logged;
                // no request is sent here.
                Logger.D($"Using proxy for connection check {proxy.GetProxy(new System.Uri("https://results.example"))}", "CheckConnection");
            }
            return await Task.Run(() => ConnectionCheck.CheckForInternetConnection(serverUrl, clientCert, "PRITEZO LC installer CheckConnection", proxy));
        }

        /// <summary>
        /// Restarte die Anwendung mit administrativen Rechten.
        /// </summary>
        /// <return>true wenn Neustart erfolgreich</return> 
        public static bool RestartAsAdmin() {
            // On macOS the bundle's Contents/MacOS/installer binary is relaunched, elsewhere the
            // executing assembly's path, both with the /admininstall argument.
            var exe = OsHelper.OnMacOs() ? System.IO.Path.Combine(MacUtils.GetAppBundlePath(), "Contents", "MacOS", "installer") : Assembly.GetExecutingAssembly().Location;
            var restarted = ZenmeRa.Gui.AdminStarter.StartAsAdmin(exe, "/admininstall");

            // Environment.Exit does not return, so a successful restart ends this process with
            // code 0 and callers only ever receive false.
            if (restarted) {
                Logger.D("Closing non-elevated installer instance.", nameof(RestartAsAdmin));
                Environment.Exit(0);
            }

            return restarted;
        }
    }
}
