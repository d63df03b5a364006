using FendeLia.General.Helper;
using FendeLia.General.Logging;
using ZenmeRa.Core;
using System;
using System.IO;
using System.Linq;

namespace ZenmeRa.Utils
{
    // Encapsulates all path related business of talrolia
    // Usage: Paths.Instance.MainFolder
    // ... will return the complete path to the root folder of talrolia in users profile folder
    public class Paths
    {
        /// <summary>
        /// Relative path appended to the base folder. On Linux it gets a leading "." so the folder
        /// is hidden.
        /// </summary>
        private static readonly string LcPath = Path.Combine("PRITEZO", "Talrolia");
        private static readonly string LcBackupPath = Path.Combine("PRITEZO", "Talrolia-backup");

        /// <summary>
        /// Per-session folder name, e.g. kennung "abc" and apid 7 give "configs_abc_7". If neither
        /// can be read, both parts interpolate as empty and the name becomes "configs__", the same
        /// as FolderConfigNoUser.
        /// </summary>
        private static string FolderConfig =>
            $"{FOLDER_COMPONENT_CONFIG}_{GetCurrentSessionKennung()}_{GetCurrentSessionApid()}";

        private static readonly string FolderConfigNoUser = "configs__";

        private const string EXE_GUI = "Talrolia.exe";
        private const string DLL_GUI = "Talrolia.dll";
        private const string EXE_MAC_GUI = "Talrolia";
        private const string APP_MAC_GUI = "Talrolia.app";

        private const string EXE_INSTALLER = "installer.exe";
        private const string DLL_INSTALLER = "installer.dll";
        private const string EXE_MAC_INSTALLER = "installer";
        private const string APP_MAC_INSTALLER = "installer.app";

        private const string EXE_C2L = "con2lab.exe";
        private const string DLL_C2L = "con2lab.dll";

        private const string EXE_LE = "ldtclient.exe";
        private const string DLL_LE = "ldtclient.dll";

        private const string EXE_GDT2OA = "gdt_to_oa.exe";
        private const string DLL_GDT2OA = "gdt_to_oa.dll";

        private const string FOLDER_ENC_CONFIG = "config";
        private const string FOLDER_COMPONENT_CONFIG = "configs";
        private const string FOLDER_INSTALLER = "installer";
        private const string FOLDER_LABEXCHANGE = "Labexchange";
        private const string FOLDER_GDT2OA = "gdt_to_oa";
        private const string FOLDER_CON2LAB = "con2lab";
        private const string FOLDER_GUI = "gui";
        private const string FOLDER_ASSETS = "assets";
        private const string FOLDER_UPDATE = "updates";
        /// <summary>
        /// Same name as FOLDER_GDT2OA, so the write-back folder and the gdt_to_oa component folder
        /// are one directory.
        /// </summary>
        private const string FOLDER_WRITEBACK = "gdt_to_oa";
        private const string FOLDER_INSTALLER_MAC = "installer_mac";

        private const string FILE_ENC_CONFIG = "con2lab.enc";
        private const string FILE_ENC_JSON_CONFIG = "con2lab.enc.json";
        private const string FILE_VERSION = "version.lc";
        private const string FILE_LAUNCHER_CONFIG = "launcherconfig.txt";
        private const string FILE_GDT2OA_CONFIG = "config.txt";
        private const string FILE_LE_CONFIG = "labexchangeconfig.txt";
        private const string FILE_CLIENTCERT = "clientcert.pfx";
        private const string FILE_CUSTOM_CLIENTCERT_CONFIG = "certconfig.txt";
        private const string FILE_GDT2OB_CONFIG = "obconfig.txt";
        private const string FILE_PROFILE_CONFIG = "profile.txt";
        private const string FILE_PRINTER_CONFIG = "printer.conf";
        private const string FILE_ICON_PNG_512 = "LAB_Icon_512.png";

        private const string FOLDER_TEMPINSTALLER_MACOS = "installertemp";

        private static Paths instance;

        /// <summary>
        /// Cached for the process once read. A failed or null read isn't cached and is retried on
        /// the next access.
        /// </summary>
        private static int? currentSessionApid = null;

        private static string currentSessionKennung = null;

        public const string MacMonoPath = "/Library/Frameworks/Mono.framework/Versions/Current/Commands/mono";

        public string BasePath { get; private set; }

        public static Paths Instance
        {
            get
            {
                // Accessing Instance before SetupInstance creates an instance with no base path,
                // and SetupInstance then does nothing. Call SetupInstance first when a custom
                // location is needed.
                if (instance == null)
                {
                    instance = new Paths();
                }
                return instance;
            }
        }

        public bool ForceMono { get; set; }

        /// <summary>
        /// Creating instances directly leaves the shared Instance untouched.
        /// </summary>
        public Paths()
        {
        }

        public Paths(string customBasePath)
        {
            BasePath = customBasePath;
        }

        // setup instance once from gui with the path the gui is located in
        // libraries access it without parameters and get the gui location
        public static void SetupInstance(string customBasePath = null)
        {
            // Only the first call has effect. Later calls keep the existing instance whatever path
            // they pass.
            if (instance == null)
            {
                if (customBasePath == null)
                {
                    try
                    {
                        var assemblies = AssemblyHelper.GetCallingLcAssemblies();
                        // The base is the parent of the calling assembly's folder, e.g.
                        // <root>/gui/Talrolia.dll gives <root>. If this fails the path stays
                        // null and the user default folders are used.
                        customBasePath =
                            Directory.GetParent(Path.GetDirectoryName(assemblies[0].Location))
                                .FullName;
                    }
                    catch (Exception e)
                    {
                        Logger.W($"Error detecting current base path: {e}");
                    }
                }

                if (customBasePath != null)
                {
                    // A base that already ends in the Talrolia path is walked up one level per
                    // segment, two here. For example, /home/u/.PRITEZO/Talrolia becomes
                    // /home/u, so MainFolder doesn't append the segments twice. On Windows the
                    // match also ignores case.
                    if (customBasePath.EndsWith(LcPath) || (OsHelper.OnWindows() && customBasePath.EndsWith(LcPath, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        for (var i = 0; i < LcPath.Count(p => p == Path.DirectorySeparatorChar) + 1; i++)
                        {
                            customBasePath = Directory.GetParent(customBasePath).FullName;
                        }
                    }
                    Directory.CreateDirectory(customBasePath);
                }
                instance = new Paths(customBasePath);
            }
        }

        // GUIEXE AND DLL RESOLUTION

        // Try reading the gui exe from alternative paths.
        //  On macOS, if the Talrolia.app folder exists in <LCROOT> (old style), return <LCROOT>/Talrolia.app.
        //   Else return <LCROOT>/gui/Talrolia.app.
        // On Win, if Talrolia.dll exists in <LCROOT> (old style), return <LCROOT>/Talrolia.dll.
        //   Else return the default (<LCROOT>/gui/Talrolia.dll).
        public string GuiExe()
        {
            // The legacy location wins when it exists. On macOS the .app bundle is a directory,
            // hence the directory check.
            if (File.Exists(GuiExeLegacy()) || Directory.Exists(GuiExeLegacy())) return GuiExeLegacy();
            if (OsHelper.OnMacOs()) return Path.Combine(GuiFolder(), APP_MAC_GUI);
            if (OsHelper.OnWindows() || OsHelper.OnLinux()) return Path.Combine(GuiFolder(), UseExe ? EXE_GUI : DLL_GUI);
            throw new NotImplementedException();
        }

        // same alternative paths, path to full executeable file
        public string FullGuiExe()
        {
            // On macOS this points inside the bundle at Contents/MacOS/Talrolia, which is a
            // file.
            if (File.Exists(FullGuiExeLegacy())) return FullGuiExeLegacy();
            if (OsHelper.OnMacOs()) return Path.Combine(GuiExe(), "Contents", "MacOS", EXE_MAC_GUI);

            return GuiExe();
        }

        // legacy path to gui
        private string GuiExeLegacy()
        {
            if (OsHelper.OnMacOs()) return Path.Combine(MainFolder(), APP_MAC_GUI);
            if (OsHelper.OnWindows() || OsHelper.OnLinux()) return Path.Combine(MainFolder(), UseExe ? EXE_GUI : DLL_GUI);
            throw new NotImplementedException();
        }

        // legacy path to full executable file
        private string FullGuiExeLegacy()
        {
            if (OsHelper.OnMacOs()) return Path.Combine(GuiExeLegacy(), "Contents", "MacOS", EXE_MAC_GUI);

            return GuiExeLegacy();
        }


        // C2LExe- ex or dll resolution
        // depends on os and mono or .net core
        public string C2LExe(bool autoCreateFolder = true)
        {
            return Path.Combine(Con2LabFolder(autoCreateFolder), UseExe ? EXE_C2L : DLL_C2L);
        }

        //G2OExe- ex or dll resolution
        // depends on os and mono or .net core
        public string Gdt2OaExe(bool autoCreateFolder = true)
        {
            return Path.Combine(Gdt2OaFolder(autoCreateFolder), UseExe ? EXE_GDT2OA : DLL_GDT2OA);
        }


        // Path to installer executable. uses mac specific files on mac
        public string InstallerExe(bool legacy = false)
        {
            if (OsHelper.OnMacOs())
                return Path.Combine(
                    InstallerFolder(legacy: legacy),
                    APP_MAC_INSTALLER);

            return Path.Combine(
                InstallerFolder(legacy: legacy),
                UseExe ? EXE_INSTALLER : DLL_INSTALLER);
        }

        // Path to installer executable including application bundles
        public string FullInstallerExe(string temporaryPath = null, bool legacy = false)
        {
            // A blank or whitespace-only temporaryPath counts as absent.
            var folder = !string.IsNullOrWhiteSpace(temporaryPath) ? temporaryPath : InstallerFolder(legacy: legacy);

            if (OsHelper.OnMacOs())
            {
                return Path.Combine(Path.Combine(folder,
                    APP_MAC_INSTALLER), "Contents", "MacOS", "installer");
            }
            return Path.Combine(folder, UseExe ? EXE_INSTALLER : DLL_INSTALLER);
        }

        // path to labtransfer executeable
        public string LabexchangeExe(bool autoCreateFolder = true)
        {
            return Path.Combine(LabexchangeFolder(autoCreateFolder), UseExe ? EXE_LE : DLL_LE);
        }
        // main folder in users profile folder - should be located in ~/.PRITEZO/Talrolia for basic installations
        // can be changed by parameter from setupinstance
        public string MainFolder(bool autoCreate = true)
        {
            var osSpecificBaseFolder = OsSpecificBaseFolder();

            string mainFolderPath;
            if (OsHelper.OnLinux())
            {
                // A base that already ends in the Talrolia path is used unchanged. Otherwise the
                // path is appended, with a leading "." on Linux, e.g. base /home/u gives
                // /home/u/.PRITEZO/Talrolia.
                mainFolderPath = (osSpecificBaseFolder.EndsWith(LcPath) ? osSpecificBaseFolder : Path.Combine(osSpecificBaseFolder, "." + LcPath));
            }
            else
            {
                mainFolderPath = (osSpecificBaseFolder.EndsWith(LcPath) ? osSpecificBaseFolder : Path.Combine(osSpecificBaseFolder, LcPath));
            }

            if (autoCreate) Directory.CreateDirectory(mainFolderPath);
            return mainFolderPath;
        }
        /// <summary>
        /// Unlike MainFolder, this neither checks for an already-appended Talrolia path nor
        /// creates the folder.
        /// </summary>
        public string BackupFolder()
        {
            if (OsHelper.OnLinux())
            {
                return Path.Combine(OsSpecificBaseFolder(), "." + LcBackupPath);
            }
            else
            {
                return Path.Combine(OsSpecificBaseFolder(), LcBackupPath);
            }
        }

        private string OsSpecificBaseFolder()
        {
            if (BasePath != null)
            {
                return BasePath;
            }

            return GetDefaultOsSpecificBaseFolder();
        }

        private static string GetDefaultOsSpecificBaseFolder()
        {
            if (OsHelper.OnWindows())
            {
                // This is the per-user roaming application data folder.
                var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appDataDir);
            }

            if (OsHelper.OnMacOs())
            {
                var userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var macOsBaseFolder = "~/Library/Application Support".Replace("~", userProfileDir);
                return Path.Combine(macOsBaseFolder);
            }

            if (OsHelper.OnLinux())
            {
                var userProfileDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                return Path.Combine(userProfileDir);
            }

            throw new NotImplementedException();
        }

        // sub folders for main folder
        public string EncConfigFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FOLDER_ENC_CONFIG);
        }

        public string AssetFolder()
        {
            return Path.Combine(MainFolder(), FOLDER_ASSETS);
        }

        /// <summary>
        /// autoCreate only creates the main folder. The session subfolder itself isn't created
        /// here.
        /// </summary>
        public string ConfigFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FolderConfig);
        }

        public string ConfigNoUserFolder()
        {
            return Path.Combine(MainFolder(false), FolderConfigNoUser);
        }

        public string InstallerFolder(bool autoCreate = true, bool legacy = false)
        {
            // macOS uses installer_mac unless legacy is set, which selects the shared installer
            // folder.
            return Path.Combine(MainFolder(autoCreate), OsHelper.OnMacOs() && !legacy ? FOLDER_INSTALLER_MAC : FOLDER_INSTALLER);
        }

        public string UpdateFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FOLDER_UPDATE);
        }

        public string LabexchangeFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FOLDER_LABEXCHANGE);
        }

        public string Gdt2OaFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FOLDER_GDT2OA);
        }

        public string Con2LabFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FOLDER_CON2LAB);
        }

        public string GuiFolder(bool autoCreate = true)
        {
            return Path.Combine(MainFolder(autoCreate), FOLDER_GUI);
        }

        public string WritebackFolder()
        {
            return Path.Combine(MainFolder(), FOLDER_WRITEBACK);
        }


        // CONFIG FILES - THOSE THAT EFFECT THE SESSION

        // config of launcher, including processes to start
        public string LauncherConfig()
        {
            return Path.Combine(ConfigFolder(), FILE_LAUNCHER_CONFIG);
        }

        // config of oat to oa convert
        public string Gdt2OaConfig()
        {
            return Path.Combine(ConfigFolder(), FILE_GDT2OA_CONFIG);
        }

        // config of order backup convert
        public string Gdt2ObConfig()
        {
            return Path.Combine(ConfigFolder(), FILE_GDT2OB_CONFIG);
        }

        // order backup profile
        public string ProfileConfig()
        {
            return Path.Combine(ConfigFolder(), FILE_PROFILE_CONFIG);
        }

        // printer.conf (legacy) file
        public string PrinterConfig()
        {
            return Path.Combine(ConfigFolder(), FILE_PRINTER_CONFIG);
        }


        // resources

        // icon file for toasts
        public string IconPng512()
        {
            return Path.Combine(MainFolder(), FILE_ICON_PNG_512);
        }

        // version file - read to display current version
        public string VersionFile()
        {
            return Path.Combine(MainFolder(), FILE_VERSION);
        }


        // CONFIG FILES - ADMIN - ONLY

        // con2lab.enc
        // not in session config folder, located in enc config folder
        public string EncConfig()
        {
            return Path.Combine(EncConfigFolder(), FILE_ENC_CONFIG);
        }

        // con2lab.enc.json
        // not in session config folder, located in enc config folder
        public string EncJsonConfig()
        {
            return Path.Combine(EncConfigFolder(), FILE_ENC_JSON_CONFIG);
        }

        // config of tranfer client (lim transfer)
        public string LabexchangeConfig(string appendix = null)
        {
            if (appendix != null)
            {
                var parts = FILE_LE_CONFIG.Split('.');
                // Inserts the appendix before the extension, e.g. appendix "lab2" gives
                // labexchangeconfig_lab2.txt. An empty appendix still adds the underscore, unlike
                // null.
                return Path.Combine(ConfigFolder(), $"{parts[0]}_{appendix}.{parts[1]}");
            }
            else
            {
                return Path.Combine(ConfigFolder(), FILE_LE_CONFIG);
            }
        }

        public string[] LabexchangeConfigPathsHavingAppendix()
        {
            var parts = FILE_LE_CONFIG.Split('.');
            // Only files named labexchangeconfig_*.txt match, so the underscore excludes the plain
            // labexchangeconfig.txt. Enumeration throws if the session config folder doesn't exist
            // yet.
            return Directory.EnumerateFiles(ConfigFolder()).Where(f => Path.GetFileName(f).StartsWith(parts[0] + "_") && f.EndsWith("." + parts[1])).ToArray();
        }


        // client certificate in config folder
        public string ClientcertFile()
        {
            return Path.Combine(ConfigFolder(), FILE_CLIENTCERT);
        }

        // path to custom client cert config txt
        // will be encrypted with custom key selectable from desired client cert 
        public string LegacyClientcertCustomConfig()
        {
            // Same file name as ClientcertCustomConfig, but it sits in the shared enc config
            // folder rather than the session folder.
            return Path.Combine(EncConfigFolder(), FILE_CUSTOM_CLIENTCERT_CONFIG);
        }

        public string ClientcertCustomConfig()
        {
            return Path.Combine(ConfigFolder(), FILE_CUSTOM_CLIENTCERT_CONFIG);
        }

        // MAC OS SPECIFIC STUFF

        // folder for self copying installer. nessessary on mac, as inno doesnt work from mono
        public string TemporaryMacosInstallerFolder()
        {
            return Path.Combine(MainFolder(), FOLDER_TEMPINSTALLER_MACOS);
        }

        // self copied installer executale (app)
        public string TemporaryMacosInstallerExe()
        {
            if (OsHelper.OnMacOs())
                return Path.Combine(
                    TemporaryMacosInstallerFolder(),
                    APP_MAC_INSTALLER);

            return Path.Combine(
                TemporaryMacosInstallerFolder(),
                UseExe ? EXE_INSTALLER : DLL_INSTALLER);
        }

        // self copied installer executale (app) that needs to be started
        public string TemporaryMacosFullInstallerExe(string temporaryPath = null)
        {
            var folder = !string.IsNullOrWhiteSpace(temporaryPath) ? temporaryPath : TemporaryMacosInstallerFolder();

            if (OsHelper.OnMacOs())
            {
                return Path.Combine(Path.Combine(folder,
                    APP_MAC_INSTALLER), "Contents", "MacOS", "installer");
            }

            return Path.Combine(folder, UseExe ? EXE_INSTALLER : DLL_INSTALLER);
        }

        // quick access to important properties


        // gets the launcher executable for the current os
        // can be mono or exe or dotnet
        // should be used to retrieve the command line to run lc executables
        public string Launcher
        {
            get
            {
                // Under Mono, or with ForceMono, assemblies run through mono. That is the fixed
                // macOS framework path if it exists, otherwise the bare "mono" command.
                if (IsRunningOnMono || ForceMono)
                {
                    if (OsHelper.OnMacOs() && File.Exists(MacMonoPath))
                    {
                        return MacMonoPath;
                    }

                    return "mono";
                }
                else if (OsHelper.OnLinux() || OsHelper.OnMacOs())
                {
                    return "dotnet";
                }

                // Null on Windows under .NET, where the component exe is started directly because
                // UseExe is true there.
                return null;
            }
        }

        // decides if gui and other components are exes or dlls
        public bool UseExe
        {
            get
            {
                // Dll names are used only on Linux and macOS under .NET, where they run through
                // "dotnet". Every other case uses exe names.
                if (!ForceMono && !IsRunningOnMono)
                {
                    if (OsHelper.OnLinux() || OsHelper.OnMacOs())
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // decides if execution is on mono
        public bool IsRunningOnMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// True when the base folder in use differs from this OS's user default.
        /// </summary>
        public bool IsInstalledAtCustomPath => (OsSpecificBaseFolder().ArePathsDifferent(GetDefaultOsSpecificBaseFolder()));
        private static int? GetCurrentSessionApid()
        {
            try
            {
                // A read exception is logged and yields null, so the session folder name falls
                // back as described at FolderConfig.
                return currentSessionApid ?? (currentSessionApid = C2LEnc.Read().Apid);
            }
            catch (Exception e)
            {
                Logger.D("No apid found (" + e.Message + "), either not registered yet or read error");
                return null;
            }
        }
        private static string GetCurrentSessionKennung()
        {
            try
            {
                return currentSessionKennung ??= C2LEnc.Read().Kennung;
            }
            catch (Exception e)
            {
                Logger.D("No user id ('kennung') found (" + e.Message + "), either not registered yet or read error");
                return null;
            }
        }
    }
}
