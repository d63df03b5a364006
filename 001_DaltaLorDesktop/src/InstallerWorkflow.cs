/*
 * Runs the desktop client's install, update and uninstall sequences. Each of the three public
 * entry points runs a fixed chain of steps, reports progress through status callbacks, and returns
 * an InstallerExitcode naming where it stopped. Install looks up the customer server for the
 * user's identifier, fetches per-user setup parameters, downloads and unpacks the package, and
 * then runs the client executable in registration mode. Update refreshes server settings from the
 * stored configuration and replaces the files, while Uninstall first moves itself out of the
 * installation folder when needed. All three clear conflicting processes and back up the main
 * folder before touching files, and restore that backup when a file step fails. State is shared
 * through Paths.Instance, the C2LEnc configuration and the file system.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using FendeLia.General.IPC;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Reflection;
using DaltaLor.Desktop.Utils;
using ZenmeRa;
using ZenmeRa.Core;
using ZenmeRa.Enums;
using ZenmeRa.Models;
using ZenmeRa.Utils;
using FendeLia.General.ModuleStarter;
using ZenmeRa.HELPERS;
using FendeLia.Windows.Helpers;
using ZenmeRa.Startmenu;
using ZenmeRa.Autostart;
using System.Linq;
using System.Security.Principal;
using Newtonsoft.Json;


namespace DaltaLor.Desktop
{
    /// <summary>
    /// Holds no instance state. Every step reads or writes shared state only through
    /// Paths.Instance, the configuration read by C2LEnc, and the file system, so the order of calls
    /// in the workflows matters.
    /// </summary>
    internal static class InstallerWorkflow
    {
        /// <summary>
        /// Result of the per-user parameter request. On success Param is filled; on failure Param
        /// is null and Error gives the reason. Install maps Error to an exit code and treats a null
        /// Error as a generic request failure.
        /// </summary>
        public class TalroliaVersionRequestResult
        {
            public UserSpecificTalroliaSetupParams? Param { get; set; }
            public TalroliaVersionRequestError? Error { get; set; }
        }

        /// <summary>
        /// GetTalroliaVersion itself only produces ConnectionError, when the request throws. Any
        /// other value reaches Install unchanged from ServerCommunication.GetUserdata.
        /// </summary>
        public enum TalroliaVersionRequestError
        {
            WrongCredentials,
            ConnectionError,
            InvalidResponseError,
            ClientCertRequired,
            AdminInstallationFeatureMissing,
            OtherError
        }

        /// <summary>
        /// Setup parameters returned by the customer server for one user. Install uses them to pick
        /// the package version, runtime, download source and which prompts to show. Update uses a
        /// refreshed copy to rewrite the colors and server URLs.
        /// </summary>
        public class UserSpecificTalroliaSetupParams
        {
            public string? Version { get; set; }
            /// <summary>
            /// When this collection is non-empty, Install hands it to the UI through ApidAction so
            /// the user can choose an APID for re-registration.
            /// </summary>
            public ICollection<int>? DisabledApids { get; set; }
            public Colorscheme? BrandColors { get; set; }
            public byte[]? Checksum { get; set; }
            /// <summary>
            /// Web socket server address. It is passed to registration and serves as the reference
            /// value GetValidCustomerserver compares against before a new server URL is accepted.
            /// </summary>
            public string? WsserverUrl { get; set; }
            public string? UmsUrl { get; set; }
            public string? ServerUrl { get; set; }
            /// <summary>
            /// When set, Install downloads from exactly this URL instead of building one from
            /// UmsUrl or the default UMS host.
            /// </summary>
            public string? DownloadUrl { get; set; }
            /// <summary>
            /// When true, Install asks the UI for RegisterOptions before registering, which can add
            /// the multi-client switch to the registration arguments.
            /// </summary>
            public bool IsMulticlientEnabled { get; set; }
            /// <summary>
            /// The value "mono" sets Paths.Instance.ForceMono. On macOS an empty value is treated
            /// as "mono".
            /// </summary>
            public string? Runtime { get; set; }
            /// <summary>
            /// When true, Install downloads from UmsUrl even when it is not in offline mode.
            /// </summary>
            public bool ForceLocalUms { get; set; }
            /// <summary>
            /// Lowest installer version the server accepts. For example, a value of 5 against
            /// INSTALLER_VERSION_NUMBER 4 makes Install stop with InstallerVersionTooLow.
            /// </summary>
            public int MinInstallerVersion { get; set; }
        }

        /// <summary>
        /// Upper bound for the registration run. 120000 ms is two minutes, after which
        /// RegisterTalrolia kills the process and returns null.
        /// </summary>
        private const int REGISTER_TIMEOUT_MS = 120000;
        /// <summary>
        /// Install only proceeds while the server's MinInstallerVersion is at most this value.
        /// </summary>
        public const int INSTALLER_VERSION_NUMBER = 4;

        /// <summary>
        /// Removes the installation in four stages. It first makes sure the running executable is
        /// not inside the folder it will delete, then clears conflicting processes, backs up and
        /// deletes the folder, and finally removes autostart, links and the OS program entry. A
        /// relaunch from a temp location returns UninstallContinuedInNewProcess and leaves the work
        /// to the new process. A failed delete restores the backup, while autostart and link
        /// failures are only logged and still end in UninstallSuccess.
        /// </summary>
        public static async Task<InstallerExitcode> Uninstall(UninstallationCallbacks callbacks)
        {
            Action<InstallerStatus> statusCallback = callbacks.StatusCallback;
            Logger.D("Starting uninstall procedure, assembly " + Assembly.GetExecutingAssembly().Location, nameof(InstallerWorkflow));

            // These checks decide how to move out. An executable inside the main folder cannot
            // delete that folder. One inside the installer or GUI subfolder is moved together with
            // that whole subfolder, so the files next to it travel along.
            bool isInsideMainFolder = await Task.Run(() => PathHelper.InsideDirectory(Assembly.GetExecutingAssembly().Location, Paths.Instance.MainFolder(false), null));
            bool isInsideInstallerFolder = await Task.Run(() => PathHelper.InsideDirectory(Assembly.GetExecutingAssembly().Location, Paths.Instance.InstallerFolder(false, false), null));
            bool isInsideGuiFolder = await Task.Run(() => PathHelper.InsideDirectory(Assembly.GetExecutingAssembly().Location, Paths.Instance.GuiFolder(false), null));
            // A path containing "7ZipSfx" marks a copy unpacked by a self-extracting archive. Such
            // a copy is also relaunched from a temp location, unless it already is the relaunched
            // process.
            bool callingAssemblyOnSfx = Assembly.GetExecutingAssembly().Location.Contains("7ZipSfx");

            // if inside Talrolia, move installer and self (self only if packed with 7zip sfx)
            if (isInsideMainFolder)
            {
                Logger.I("Installer is located inside Talrolia directory, moving out in order to be able to remove it.");

                /* No MacOs movement yet.
                 * The following code works on MacOs, yet trying to remove itself (that exe) fails, so we have
                 * no use for it yet.
                 */
                if (!OsHelper.OnWindows())
                {
                    return InstallerExitcode.UninstallDirectoryConflict;
                }

                string? movedExePath = null;
                // Chooses between moving the whole installer or GUI subfolder and moving only the
                // single executable through FileHelper.MoveExecutableToTemp.
                if (isInsideInstallerFolder | isInsideGuiFolder)
                {
                    DirectoryInfo toBeMovedRoot;
                    if (isInsideInstallerFolder)
                    {
                        toBeMovedRoot = new DirectoryInfo(Paths.Instance.InstallerFolder(false, false));
                    }
                    else
                    {
                        toBeMovedRoot = new DirectoryInfo(Paths.Instance.GuiFolder(false));
                    }
                    // A random name under the system temp folder keeps each relocation in its own
                    // directory. The moved executable's new path is its original file name inside
                    // that directory.
                    string randomTempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    DirectoryInfo tempTarget = Directory.CreateDirectory(randomTempDirectory);
                    FileHelper.MoveFilesRecursively(toBeMovedRoot, tempTarget);

                    movedExePath = Path.Combine(randomTempDirectory, Path.GetFileName(Assembly.GetExecutingAssembly().Location));
                }
                else
                {
                    movedExePath = FileHelper.MoveExecutableToTemp(Assembly.GetExecutingAssembly().Location);
                }

                // IsMovedExe stops a relaunched copy from relaunching itself again. Such a copy
                // that still finds itself inside the main folder ends with
                // UninstallDirectoryConflict instead of looping.
                if (movedExePath != null && !Program.Startoptions.IsMovedExe)
                {
                    // The new process gets the original arguments plus "movedexe" and a
                    // parameter-file argument carrying the current BasePath. This lets it target
                    // the same installation while running from elsewhere.
                    Process.Start(movedExePath,
                        string.Join(" ", Program.Startoptions.plainArgs.Concat(["movedexe", ParamFile
                        .WriteAndGetArgument(new Dictionary<string, string> { { "basepath", Paths.Instance.BasePath } }).Trim()])));
                    return InstallerExitcode.UninstallContinuedInNewProcess;
                }
                return InstallerExitcode.UninstallDirectoryConflict;
            }

            // Only reached when the executable is outside the main folder.
            if (callingAssemblyOnSfx && !Program.Startoptions.IsMovedExe)
            {
                Logger.I("Installer is located inside 7zipsfx temp directory, moving out in case the packed installer is run from Paths.Instance.MainFolder.");
                // This moves the installer executable path taken from Paths, not the location of
                // the running assembly.
                string? movedExePath = FileHelper.MoveExecutableToTemp(Paths.Instance.InstallerExe(false));

                if (movedExePath != null)
                {
                    Process.Start(movedExePath,
                        string.Join(" ", Program.Startoptions.plainArgs.Concat(["movedexe", ParamFile
                        .WriteAndGetArgument(new Dictionary<string, string> { { "basepath", Paths.Instance.BasePath } }).Trim()])));
                    return InstallerExitcode.UninstallContinuedInNewProcess;
                }
                return InstallerExitcode.UninstallDirectoryConflict;
            }

            Logger.D("Executable directory ok - " + Assembly.GetExecutingAssembly().Location + " is not inside " + Paths.Instance.MainFolder(false));
            statusCallback(InstallerStatus.CheckingConflictProcesses);

            // Conflict handling runs at most one kill attempt: a check, a kill, and a final check.
            // Only the second failed check aborts.
            if (!(await CheckConflictProcesses()))
            {
                Logger.I("Running processes prevent uninstallation, trying to kill them.");
                await KillConflictProcesses();

                if (!(await CheckConflictProcesses()))
                {
                    Logger.E("Running processes prevent uninstallation, killing them did not work. Cannot continue uninstallation");
                    return InstallerExitcode.ConflictingProcessesRunning;
                }
            }

            statusCallback(InstallerStatus.BackingupInstallation);

            // Takes the backup without moving configuration (moveConfig false). It gives
            // RestoreOldInstallation something to roll back to if the recursive delete stops
            // halfway.
            if (!(await BackupOldInstallation(false)))
            {
                Logger.E("Could not backup Talrolia installation, cannot continue uninstallation");
                return InstallerExitcode.BackupFailed;
            }

            statusCallback(InstallerStatus.RemovingFiles);
            // Deletes the whole main folder recursively. A partial failure can leave some files
            // already removed, which is why this path restores the backup.
            if (!(await DeleteTalroliaFiles()))
            {
                Logger.E("Removing files failed, will roll back");
                statusCallback(InstallerStatus.RollingBack);
                await RestoreOldInstallation();
                return InstallerExitcode.RemovingFilesFailed;
            }

            // IsInstalledAtCustomPath selects the machine-wide autostart entry, otherwise the
            // per-user one. The same switch picks the level for link removal below.
            bool autostartDisabled = await DisableAutostart(Paths.Instance.IsInstalledAtCustomPath);

            if (autostartDisabled)
            {
                Logger.I("Success disabling autostart");
            }
            else
            {
                Logger.W("Disabling autostart did not work");
            }

            bool success = await RemoveLinksAndProgramentry(Paths.Instance.IsInstalledAtCustomPath);

            if (success)
            {
                Logger.I("Success removing links and program entry");
            }
            else
            {
                Logger.W("Removing links did not work");
            }
            // Autostart and link results were only logged above and do not change this result.
            return InstallerExitcode.UninstallSuccess;
        }

        /// <summary>
        /// Replaces the installed files with the given version while keeping the existing
        /// registration. When the global hosts are unreachable it falls back to offline mode using
        /// the stored UMS URL. It refreshes server parameters with the stored APID and salt, then
        /// downloads, backs up, unzips and sets rights. Only unzip and rights failures roll back;
        /// the later steps log warnings.
        /// </summary>
        public static async Task<InstallerExitcode> Update(UpdateCallbacks callbacks, string version, string? offlineUmsUrl = null, bool localMode = false)
        {
            Action<InstallerStatus> statusCallback = callbacks.StatusCallback;
            Action<float> progressCallback = callbacks.DownloadProgressAction;
            bool offlineMode = offlineUmsUrl != null;
            // A custom-path installation is detected by comparing the shared Paths instance with a
            // freshly built default Paths. Any difference in MainFolder counts as custom.
            bool isCustomPathsInstallation = (Paths.Instance.MainFolder() != new Paths().MainFolder());
            if (localMode)
            {
                Logger.E("Localmode is not supported yet!");
                return InstallerExitcode.DownloadFailed;
            }

            if (version == null)
            {
                Logger.E("Update must be started with a version. Cannot continue update.");
                return InstallerExitcode.InvalidArguments;
            }

            statusCallback(InstallerStatus.CheckingDirectoryStatus);

            // Calling GetInstallFolder here also creates the main folder if it does not exist yet.
            if (!await CheckDirectoryStatus(GetInstallFolder()))
            {
                Logger.E("Installation directory not available or already installed");
                return InstallerExitcode.DirectoryStatusCheckFailed;
            }

            if (!offlineMode)
            {
                statusCallback(InstallerStatus.CheckingOpenConnections);

                if (!(await CheckConnections()))
                {
                    // The stored configuration keeps the UMS URL of the existing installation.
                    // With it the download can go to that UMS instead of the blocked global host;
                    // without it the update stops.
                    C2LEnc.Config lcConfig = C2LEnc.Read();

                    // for user installations, still offline update is possible because the current installation
                    // is referenced... try to use that information
                    if (!string.IsNullOrEmpty(lcConfig.UmsUrl))
                    {
                        Logger.I("Some connections blocked, trying local ums config.");
                        offlineMode = true;
                        offlineUmsUrl = lcConfig.UmsUrl;
                    }
                    else
                    {
                        Logger.E("Some connections blocked, cannot continue update");
                        return InstallerExitcode.ConnectionCheckFailed;
                    }
                }
            }


            statusCallback(InstallerStatus.CheckingConflictProcesses);

            // The first check is retried up to two more times with 100 ms pauses, giving processes
            // that are closing by themselves a chance to exit before anything is killed. The check
            // after the kill is a single try.
            if (!(await CheckConflictProcesses(2)))
            {
                Logger.I("Running processes prevent installation, trying to kill them.");
                await KillConflictProcesses();

                if (!(await CheckConflictProcesses()))
                {
                    Logger.E("Running processes prevent installation, killing them did not work. Cannot continue update");
                    return InstallerExitcode.ConflictingProcessesRunning;
                }
            }


            // User data might have changed since last installation, load it!
            // also load potential server changes, so the installation is the most robust
            // against wrong scode server data
            C2LEnc.Config? lcConf = null;
            // The refreshed parameters are optional. Any failure leaves them null, which makes
            // ReloadSettings skip writing and leaves the runtime choice to the macOS default
            // below.
            UserSpecificTalroliaSetupParams? refreshedVersionParameters = null;
            try
            {
                lcConf = C2LEnc.Read();
                // Authenticates with the stored APID and salt instead of credentials, since Update
                // receives no password.
                TalroliaVersionRequestResult refreshResult = await GetTalroliaVersion(lcConf.Url!, lcId: (lcConf.Apid, lcConf.Salt));
                refreshedVersionParameters = refreshResult.Param;
                Logger.D("Refreshed version parameters result: " + (refreshResult.Param != null ? "ok" : refreshResult.Error.ToString()));
            }
            catch (Exception e)
            {
                Logger.W($"Cannot load refreshed client settings from server due to {e}");
            }

            // Opening cons with custom base paths might sadly set this permanently to mono
            if (refreshedVersionParameters?.Runtime == "mono" || (OsHelper.OnMacOs() && string.IsNullOrWhiteSpace(refreshedVersionParameters?.Runtime)))
            {
                // Runtime "mono" sets ForceMono on the shared Paths instance before any files are
                // written. On macOS an empty runtime does the same, and that includes a failed
                // refresh.
                Paths.Instance.ForceMono = true;
            }

            // install from local directory or from ums server
            string? installerPath;
            if (!localMode)
            {
                statusCallback(InstallerStatus.DownloadingTalrolia);

                // A null offlineUmsUrl makes BuildDownloadUrl use the default UMS host. An
                // existing local zip is not reused here, because useLocalFileIfExists keeps its
                // default of false.
                installerPath = await DownloadInstaller(version, progressCallback, offlineUmsUrl);

                if (installerPath == null)
                {
                    Logger.E("Could not download talrolia installer from ums server, cannot continue update");
                    return InstallerExitcode.DownloadFailed;
                }
            }
            else
            {
                statusCallback(InstallerStatus.DownloadingTalrolia);

                string fileName = "update.zip";
                installerPath = Path.Combine(Paths.Instance.UpdateFolder(), fileName);

                if (!File.Exists(installerPath))
                {
                    return InstallerExitcode.DownloadFailed;
                }
            }

            statusCallback(InstallerStatus.BackingupInstallation);

            if (!(await BackupOldInstallation(false)))
            {
                Logger.E("Could not backup old talrolia installations, cannot continue update");
                return InstallerExitcode.BackupFailed;
            }

            statusCallback(InstallerStatus.Unzipping);

            // Unzip and rights failures restore the backup because they leave a partly replaced
            // folder. Failures after these steps keep the new files.
            if (!(await UnzipInstallation(installerPath)))
            {
                Logger.E("Could not extract the talrolia package, cannot continue update");
                statusCallback(InstallerStatus.RollingBack);
                await RestoreOldInstallation();
                return InstallerExitcode.UnzipFailed;
            }

            statusCallback(InstallerStatus.SettingRights);

            if (!(await SetRights()))
            {
                Logger.E("Could not set rights for the talrolia files, cannot continue update");
                statusCallback(InstallerStatus.RollingBack);
                await RestoreOldInstallation();
                return InstallerExitcode.SettingRightsFailed;
            }

            statusCallback(InstallerStatus.SettingRights);

            if (!(await SetPostRegistrationRights()))
            {
                Logger.W("Update complete but could not set post registration rights");
            }

            statusCallback(InstallerStatus.WritingOsProgramEntryAndLinks);

            // isCustomPathsInstallation selects machine-wide links and program entry instead of
            // per-user ones.
            if (!(await WriteLinksAndProgramentry(version, isCustomPathsInstallation)))
            {
                // Another dependency error might have been the case, but that would mean these occured also. So only showing the last error here in order to avoid further complication.
                Logger.W("Update complete but could not make shortcuts or register installation in OS");
            }

            // ReloadSettings gets the stored web socket URL. A changed server URL is written only
            // when the new server's UMS reports that same web socket address.
            statusCallback(InstallerStatus.LoadingNewSettings);

            // load setting from the server
            if (!await ReloadSettings(refreshedVersionParameters, lcConf?.WsUrl))
            {
                Logger.W("Update complete but could not load settings into config file");
            }

            statusCallback(InstallerStatus.DeletingBackupInstallation);

            if (!(await DeleteInstallationBackup()))
            {
                Logger.W("Update complete but could not delete installation backup");
            }

            statusCallback(InstallerStatus.DeletingInstallerFiles);

            // remove backup/update folder files
            bool tempFilesDeleted = await DeleteInstallerFiles();
            if (!tempFilesDeleted)
            {
                Logger.W("Update complete but could not delete temporary installer files");
            }

            Logger.I(tempFilesDeleted ? "Update complete" : "Update complete but could not delete installation backup");
            statusCallback(InstallerStatus.Complete);
            return InstallerExitcode.UpdateSuccess;
        }

        /// <summary>
        /// Installs the client for one user identifier. It finds the customer server (unless an
        /// offline server URL is given), fetches the user's setup parameters, and asks the UI the
        /// questions those parameters call for. It then downloads and unpacks the package and
        /// registers it by running the client executable. Each early check returns its own exit
        /// code, and unzip, rights and registration failures restore the backup.
        /// </summary>
        public static async Task<InstallerExitcode> Install
        (
            InstallationCallbacks callbacks,
            string kennung,
            string password,
            string langcode,
            string? offlineModeServerUrl = null,
            string? customMainFolder = null)
        {
            Action<Colorscheme> brandAction = callbacks.BrandAction;
            Action<InstallerStatus> statusCallback = callbacks.StatusCallback;
            Action<string> versionAction = callbacks.VersionAction;
            Action<Tuple<Action<int?>, ICollection<int>>> apidAction = callbacks.ApidAction;
            Action<float> progressCallback = callbacks.DownloadProgressAction;
            Action<string>? umsUrlAction = callbacks.UmsUrlAction;
            // The UI prompts (overwrite, register options, APID) are answered through callbacks
            // that complete TaskCompletionSources. The workflow awaits each one only at the point
            // where its answer is needed.
            Action<Action<RegisterOptions>> registerOptionsAction = callbacks.RegisterOptionsAction;

            // With an offline server URL, the global identifier lookup and the global connection
            // check are skipped, and the package is downloaded from the user's UmsUrl.
            bool offlineMode = offlineModeServerUrl != null;

            statusCallback(InstallerStatus.CheckingSystem);
            if (!await CheckSystem())
            {
                Logger.E("Required components not available in system");
                return InstallerExitcode.SystemCheckFailed;
            }

            statusCallback(InstallerStatus.CheckingDirectoryStatus);
            if (!await CheckDirectoryStatus(GetInstallFolder()))
            {
                Logger.E("Installation directory not available or already installed");
                return InstallerExitcode.DirectoryStatusCheckFailed;
            }

            if (!offlineMode)
            {
                statusCallback(InstallerStatus.CheckingOpenConnections);

                if (!(await CheckConnections()))
                {
                    Logger.E("Some connections blocked, cannot continue installation");
                    return InstallerExitcode.ConnectionCheckGlobalUrlFailed;
                }
            }

            // Installation assumes that no processes are running, because all files are overwritten.
            // Can be turned off of course, which will lead to overwrite errors of course.
            statusCallback(InstallerStatus.CheckingConflictProcesses);

            if (!(await CheckConflictProcesses()))
            {
                Logger.I("Running processes prevent installation, trying to kill them.");
                await KillConflictProcesses();

                if (!(await CheckConflictProcesses()))
                {
                    Logger.E("Running processes prevent installation, killing them did not work. Cannot continue update");
                    return InstallerExitcode.ConflictingProcessesRunning;
                }
            }

            statusCallback(InstallerStatus.GettingCustomerserverUrl);

            string customerserverUrl;
            if (!offlineMode)
            {
                // Resolves the identifier to a customer server URL. A null result means the lookup
                // threw or the response lacked its markers.
                string? tmpCustomerserverUrl = await GetCustomerserverUrl(kennung);
                if (tmpCustomerserverUrl == null)
                {
                    Logger.E("Could not get customerserver url, cannot continue installation");
                    return InstallerExitcode.ServerUrlRequestFailed;
                }
                customerserverUrl = tmpCustomerserverUrl;
            }
            else
            {
                customerserverUrl = offlineModeServerUrl!;
            }

            statusCallback(InstallerStatus.CheckingOpenConnections);

            // The customer server is checked in both modes, so an offline server URL must also be
            // reachable.
            if (!(await CheckConnection(customerserverUrl)))
            {
                Logger.E("Customerserver connection (" + customerserverUrl + ") blocked, cannot continue installation");
                return InstallerExitcode.ConnectionCheckFailed;
            }

            statusCallback(InstallerStatus.GettingVersionForUser);

            TalroliaVersionRequestResult requestResult = await GetTalroliaVersion(customerserverUrl, kennung, password);
            UserSpecificTalroliaSetupParams? version = requestResult.Param;

            if (version == null)
            {
                Logger.E("Could not get talrolia version from customerserver, cannot continue installation");
                if (requestResult.Error != null)
                {
                    // ConnectionError and OtherError have no case of their own and fall to the
                    // default, UserparamRequestFailed.
                    switch (requestResult.Error)
                    {
                        case TalroliaVersionRequestError.WrongCredentials: return InstallerExitcode.WrongCredentials;
                        case TalroliaVersionRequestError.InvalidResponseError: return InstallerExitcode.UserparamRequestFailedWithInvalidResponse;
                        case TalroliaVersionRequestError.ClientCertRequired: return InstallerExitcode.ClientCertRequired;
                        case TalroliaVersionRequestError.AdminInstallationFeatureMissing: return InstallerExitcode.AdminInstallationFeatureMissing;
                        default: return InstallerExitcode.UserparamRequestFailed;
                    }
                }
                return InstallerExitcode.UserparamRequestFailed;
            }
            else
            {
                // For example, MinInstallerVersion 4 or lower passes, and 5 stops here.
                if (version.MinInstallerVersion > INSTALLER_VERSION_NUMBER)
                {
                    Logger.E($"This installer is too old for the server. {version.MinInstallerVersion}<{INSTALLER_VERSION_NUMBER}", "Versioncheck");
                    return InstallerExitcode.InstallerVersionTooLow;
                }

                // A custom main folder needs a server version that VersionSpecifics reports as
                // supporting custom base paths.
                if (customMainFolder is not null && !VersionSpecifics.IsCustomBasePathSupported(version.Version))
                {
                    return InstallerExitcode.ServerLcVersionTooLow;
                }

                // Don't even try mono install when on macOS without mono installation
                if (OsHelper.OnMacOs() && string.IsNullOrWhiteSpace(version.Runtime))
                {
                    // Filling in "mono" here makes the next block force mono. On macOS it also
                    // requires the Mono framework launcher file to exist.
                    version.Runtime = "mono";
                }

                if (version.Runtime == "mono")
                {
                    Paths.Instance.ForceMono = true;
                    if (OsHelper.OnMacOs() && !File.Exists("/Library/Frameworks/Mono.framework/Versions/Current/Commands/mono"))
                    {
                        return InstallerExitcode.MonoLauncherMissing;
                    }
                }

                // The UI learns the version, and the brand colors when the server sent any, before
                // anything is downloaded.
                versionAction(version.Version!);
                if (version.BrandColors != null)
                {
                    brandAction(version.BrandColors);
                }
            }

            statusCallback(InstallerStatus.CheckingDirectoryStatus);
            TaskCompletionSource<bool>? ignoreOverwriteSetTaskCompletionSource = null;

            // A failure to read the workstation configs counts as "not installed", so the install
            // then continues without asking.
            LcInstallationData currentInstallationCheck = CheckWorkingLcInstalled();

            // Can fallback by simply going ahead iff current installation is not detected
            if (currentInstallationCheck.IsInstalled)
            {
                // The source exists only when an installation was found; otherwise ignoreOverwrite
                // stays null.
                ignoreOverwriteSetTaskCompletionSource = new TaskCompletionSource<bool>();
                // will eventually continue installation only if user says yes to overwrite/install anyway
                callbacks.IgnoreOverwriteAction(currentInstallationCheck, (bool overwrite) =>
                {
                    ignoreOverwriteSetTaskCompletionSource.SetResult(overwrite);
                }
                );
            }
            bool? ignoreOverwrite = null;

            if (ignoreOverwriteSetTaskCompletionSource != null)
            {
                // Waits with no timeout until the UI invokes the callback.
                ignoreOverwrite = await RetrievePromptResponse(ignoreOverwriteSetTaskCompletionSource);
            }
            // Null (no prompt shown) and true both continue; only an explicit false stops the
            // install.
            if (ignoreOverwrite == false)
            {
                Logger.I("Stopping LC installation, user doesn't want to overwrite existing installation.");
                return InstallerExitcode.UserRequestedPreservingExistingInstallation;
            }

            TaskCompletionSource<RegisterOptions>? registerOptionsSetTaskCompletionSource = null;

            // These two prompts are started here but awaited only after unzip. The user can answer
            // while the download and extraction run.
            if (version.IsMulticlientEnabled)
            {
                registerOptionsSetTaskCompletionSource = new TaskCompletionSource<RegisterOptions>();
                registerOptionsAction((RegisterOptions options) =>
                {
                    registerOptionsSetTaskCompletionSource.SetResult(options);
                }
                );
            }

            TaskCompletionSource<int?>? apidSetTaskCompletionSource = null;

            if (version.DisabledApids != null && version.DisabledApids.Count > 0)
            {
                apidSetTaskCompletionSource = new TaskCompletionSource<int?>();
                // The callback and the disabled APID list go to the UI as one tuple. The chosen
                // value, which may be null, becomes the APID passed to registration.
                apidAction(new Tuple<Action<int?>, ICollection<int>>((int? apid) =>
                {
                    apidSetTaskCompletionSource.SetResult(apid);
                }, version.DisabledApids)
                );
            }

            // Installation package source can be forced to be from local ums server always, even if downloaded from scode, for example
            // when using on-prem cd installations.
            bool useLocalFileIfExists = true;
            statusCallback(InstallerStatus.DownloadingTalrolia);
            // Source priority: an explicit DownloadUrl wins. Otherwise UmsUrl is used when offline
            // or ForceLocalUms is set, and the default UMS host in all other cases. A valid
            // package already at the target path is reused because useLocalFileIfExists is true.
            string? installerPath = await DownloadInstaller(version.Version!, progressCallback, offlineMode || version.ForceLocalUms ? version.UmsUrl : null, version.DownloadUrl, useLocalFileIfExists);
            if (installerPath == null)
            {
                Logger.E("Could not download talrolia installer from ums server, cannot continue installation");
                return InstallerExitcode.DownloadFailed;
            }

            umsUrlAction?.Invoke(version.UmsUrl);

            statusCallback(InstallerStatus.BackingupInstallation);

            // Unlike update and uninstall, a fresh install backs up with moveConfig set to true.
            if (!(await BackupOldInstallation(true)))
            {
                Logger.E("Could not backup old talrolia installations, cannot continue installation");
                return InstallerExitcode.BackupFailed;
            }

            statusCallback(InstallerStatus.Unzipping);

            if (!(await UnzipInstallation(installerPath)))
            {
                Logger.E("Could not extract the talrolia package, cannot continue installation");
                statusCallback(InstallerStatus.RollingBack);
                await RestoreOldInstallation();
                return InstallerExitcode.UnzipFailed;
            }

            statusCallback(InstallerStatus.SettingRights);

            if (!(await SetRights()))
            {
                Logger.E("Could not set rights for the talrolia files, cannot continue update");
                statusCallback(InstallerStatus.RollingBack);
                await RestoreOldInstallation();
                return InstallerExitcode.SettingRightsFailed;
            }

            statusCallback(InstallerStatus.LoadingNewSettings);

            // Switches to the parameters' ServerUrl only when that server's UMS reports the same
            // web socket URL as WsserverUrl. If ServerUrl or WsserverUrl is null, or verification
            // fails, the URL found earlier is kept.
            customerserverUrl = await GetValidCustomerserver(customerserverUrl, version.ServerUrl, version.WsserverUrl);

            statusCallback(InstallerStatus.WaitingForUserInput);

            RegisterOptions? registerOptions = null;

            if (registerOptionsSetTaskCompletionSource != null)
            {
                registerOptions = await RetrievePromptResponse(registerOptionsSetTaskCompletionSource);
            }

            int? reregisterApid = null;
            if (apidSetTaskCompletionSource != null)
            {
                reregisterApid = await RetrievePromptResponse(apidSetTaskCompletionSource);
            }

            statusCallback(InstallerStatus.Registering);

            // Registration returns true, false, or null on timeout. Null maps to RegisterTimedOut
            // and false to RegisterFailed, both after the backup is restored.
            bool? registerSuccess = await RegisterTalrolia
            (kennung, password, reregisterApid, langcode, customerserverUrl, version.WsserverUrl, version.BrandColors, version.UmsUrl, registerOptions);

            if (registerSuccess != true)
            {
                Logger.E("Could not register the talrolia package, cannot continue installation");
                statusCallback(InstallerStatus.RollingBack);
                await RestoreOldInstallation();
                return registerSuccess == null ? InstallerExitcode.RegisterTimedOut : InstallerExitcode.RegisterFailed;
            }

            statusCallback(InstallerStatus.SettingRights);

            if (!(await SetPostRegistrationRights()))
            {
                // Not a show stopper for installation, but not sure if this is not recoverable
                Logger.W("Installation complete but could not set post registration rights");
            }

            statusCallback(InstallerStatus.WritingOsProgramEntryAndLinks);

            if (!(await WriteLinksAndProgramentry(version.Version!, Paths.Instance.IsInstalledAtCustomPath)))
            {
                Logger.W("Installation complete but could not make shortcuts or register installation in OS");
            }              

            // on flutter era, keep autostart enabled, this time by default. can be disabled in settings by user anytime.
            string[] splitVersion = version.Version?.Split('.') ?? [];
            if(splitVersion.Length == 3 && Version.TryParse(version.Version, out var flutterVersion) &&
                flutterVersion >= new Version(6, 12, 40))
            {
                statusCallback(InstallerStatus.WritingOsAutostartEntry);
                if (!(await EnableAutostart(Paths.Instance.IsInstalledAtCustomPath)))
                {
                    Logger.W("Installation complete but could not make autostart entry");
                }
            }

            statusCallback(InstallerStatus.DeletingBackupInstallation);

            if (!(await DeleteInstallationBackup()))
            {
                Logger.W("Update complete but could not delete installation backup");
            }

            statusCallback(InstallerStatus.DeletingInstallerFiles);

            // remove backup/update folder files
            if (!await DeleteInstallerFiles())
            {
                Logger.W("Update complete but could not delete temporary installer files");
            }

            statusCallback(InstallerStatus.CleanupTempFiles);

            // Removes the ConfigNoUserFolder directory. A missing directory counts as success.
            bool cleanupSuccess = await CleanupTempFiles();

            if (!cleanupSuccess)
            {
                Logger.D("Could not complete deletion of some temporary files");
            }

            Logger.I(cleanupSuccess ? "Installation complete" : "Installation complete but could not delete installation backup");

            statusCallback(InstallerStatus.Complete);

            return InstallerExitcode.InstallSuccess;
        }

        /// <summary>
        /// Reports an existing installation when any workstation config is found. The configs are
        /// listed as "identifier (APID n)" entries joined by commas, so the overwrite prompt can
        /// show them all.
        /// </summary>
        private static LcInstallationData CheckWorkingLcInstalled()
        {
            try
            {
                Logger.D("Checking for existing LC workstation configs");
                C2LEnc.Workplace[] allConfigs = C2LEncHelper.GetAllApidsAndLanrs();
                if (allConfigs.Length == 0)
                {
                    return new LcInstallationData { IsInstalled = false };
                }
                return new LcInstallationData { IsInstalled = true, Kennung = string.Join(", ", allConfigs.Select(ap => $"{ap.Kennung} (APID {ap.Apid})")) };
            }
            catch(Exception ex)
            {
                // assume false on any exception, add log for debug purposes
                Logger.W("Error CheckWorkingLcInstalled (assuming false): " + ex.Message);
                return new LcInstallationData { IsInstalled = false };
            }
        }



        /// <summary>
        /// Every path returns true, including the one after a logged exception, so this check never
        /// stops Install.
        /// </summary>
        private static async Task<bool> CheckSystem()
        {
            try
            {
                if (OsHelper.OnWindows())
                {
                    // For now, just assume Windows 10 -> .net 6 -> GUI will work
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.E("Could not check system requirements because of " + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Windows needs no permission changes. On macOS, an elevated install to a custom path gets
        /// mode 755 recursively on the whole main folder; otherwise only the GUI executable and
        /// whichever installer executable exists are made executable. Other systems fall through to
        /// true.
        /// </summary>
        private static async Task<bool> SetRights()
        {
            try
            {
                if (OsHelper.OnWindows())
                {
                    return true;
                }

                if (OsHelper.OnMacOs())
                {
                    if (Paths.Instance.IsInstalledAtCustomPath && IsAdministrator())
                    {
                        await Util.SetRights(Paths.Instance.MainFolder(false), "755", true);
                    }
                    else
                    {
                        await Util.SetExecutableRights(Paths.Instance.FullGuiExe());

                        string? installerPath = null;
                        // The installer may exist under either form of FullInstallerExe's second
                        // argument. The first one found is used, and if neither exists the step
                        // fails.
                        if (File.Exists(Paths.Instance.FullInstallerExe(null, false)))
                        {
                            installerPath = Paths.Instance.FullInstallerExe(null, false);
                        }
                        else if (File.Exists(Paths.Instance.FullInstallerExe(null, true)))
                        {
                            installerPath = Paths.Instance.FullInstallerExe(null, true);
                        }
                        else
                        {
                            Logger.E("Could not set program rights - macOS installer not found");
                            return false;
                        }
                        await Util.SetExecutableRights(installerPath);
                    }
                }


                return true;
            }
            catch (Exception e)
            {
                Logger.E("Could not set program rights because of " + e.Message);
                return false;
            }
        }

        private static async Task<bool> SetPostRegistrationRights()
        {
            try
            {
                // macOS, but only administrator, because only this way we can set acls
                if (OsHelper.OnMacOs() && IsAdministrator())
                {
                    // give all write access to config folders, that might contain other config directories
                    // and log files. Even if this is not configured, these files (usually ~/lc/config and ~/auf)
                    // are readable by all local users per default.
                    // The only way to gain write-access to them is to WRITE on the directory they lie in, irrespective
                    // of their own rights
                    foreach (string configdir in Directory.GetDirectories(Paths.Instance.MainFolder(false), "config*", SearchOption.TopDirectoryOnly))
                    {
                        // Mode 777 on each matching folder lets every local user create and
                        // replace files in it. The "config*" pattern also matches "configs*"
                        // folders, so those get both mode 777 and full ACLs.
                        await Util.SetRights(configdir, "777", true);
                    }

                    // configs..., which can contain spinlock files: same relative as before
                    foreach (string configdir in Directory.GetDirectories(Paths.Instance.MainFolder(false), "configs*", SearchOption.TopDirectoryOnly))
                    {
                        await Util.SetFullAcls(configdir, dirInherit: true);
                    }

                    // All lc user transfer data is stored in writeback files, and they need to be writeable for the users to get any data exchange going
                    await Util.SetFullAcls(Paths.Instance.WritebackFolder());
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.E("Could not set program rights because of " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true when no client components are running. With retries null it checks once;
        /// with retries n it checks up to n + 1 times, each after a 100 ms pause, and stops as soon
        /// as nothing runs. For retries 2 the loop runs check, 2 &gt; 0, check, 1 &gt; 0, check, 0
        /// &gt; 0 false: three checks. A missing main folder returns true at once.
        /// </summary>
        private static async Task<bool> CheckConflictProcesses(int? retries = null)
        {
            if (!Directory.Exists(Paths.Instance.MainFolder(false)))
            {
                return true;
            }

            bool? status = null;


            do
            {
                // Give last call buffer time to settle
                await Task.Delay(TimeSpan.FromMilliseconds(100));
                // status is true when no components are found running.
                status = !(await PathUtils.AsyncAreLcComponentsRunning());
                if (status == false && retries is not null)
                {
                    // continue jumps to the while condition, which decrements retries.
                    continue;
                }
                break;
            }
            while (retries-- > 0);

            return status!.Value;
        }

        private static async Task<bool> KillConflictProcesses()
        {
            if (!Directory.Exists(Paths.Instance.MainFolder(false)))
            {
                return true;
            }

            // Inverts the kill helper's result. The callers shown here ignore this value and
            // re-check with CheckConflictProcesses.
            return !(await PathUtils.KillAllLcProcesses());
        }

        /// <summary>
        /// Creates the folder when absent so callers can write into it directly. An existing folder
        /// is left untouched.
        /// </summary>
        private static string GetInstallFolder()
        {
            string installFolder = Paths.Instance.MainFolder();

            Directory.CreateDirectory(installFolder);

            return installFolder;
        }

        private static string GetBackupFolder()
        {
            string backupFolder = Paths.Instance.BackupFolder();

            Directory.CreateDirectory(backupFolder);

            return backupFolder;
        }

        /// <summary>
        /// Returns true in every case; installFolder is not read.
        /// </summary>
        private static async Task<bool> CheckDirectoryStatus(string installFolder)
        {
            // nothing to do anymore, directory creation is safe
            // can be extended to directory clearing or directory backup

            return await Task.Run(() =>
            {
                return true;
            });
        }

        /// <summary>
        /// When the configured or system proxy maps the main server to another address, a direct
        /// TCP probe would not show reachability through the proxy, so the check is skipped and
        /// passes. Without a proxy, both hosts are probed on port 443 in parallel and both must
        /// answer.
        /// </summary>
        private static async Task<bool> CheckConnections()
        {
            IWebProxy? proxy = Settings.GetWebProxyFromConfig() ?? WebRequest.GetSystemWebProxy();
            Uri? mainserverUri = new Uri("https://mainserver.example");
            Uri? checkUri = proxy?.GetProxy(mainserverUri);
            // A null or unchanged proxy result means a direct connection.
            if (!((String.IsNullOrEmpty(checkUri?.AbsoluteUri) || checkUri.AbsoluteUri == mainserverUri.AbsoluteUri)))
            {
                Logger.W("System is using a proxy server. Will bypass connection check!");
                return true;
            }

            Task<bool> mainserverCheck = ConnectionCheck.CheckTcpConnection("mainserver.example", 443);
            Task<bool> umsserverCheck = ConnectionCheck.CheckTcpConnection("ums.mainserver.example", 443);

            await Task.WhenAll(mainserverCheck, umsserverCheck);

            return await mainserverCheck && await umsserverCheck;
        }

        private static async Task<bool> CheckConnection(string serverUrl)
        {
            return await Util.CheckConnection(serverUrl);
        }

        /// <summary>
        /// Returns the trimmed URL between the response markers, or null on any failure, including
        /// a response without both markers.
        /// </summary>
        private static async Task<string?> GetCustomerserverUrl(string kennung)
        {
            try
            {
                Logger.D("Getting urlforkennung " + kennung);

                string urlTupleString = await ServerCommunication.GetUrlForKennung(kennung);

                if (!urlTupleString.StartsWith("URLSTART", StringComparison.Ordinal)
                    || !urlTupleString.EndsWith("URLEND", StringComparison.Ordinal))
                {
                    throw new Exception("Bad response");
                }

                string url = urlTupleString.Substring(9);
                url = url.Substring(0, url.Length - 7);

                url = url.Trim();

                Logger.D("Received urlforkennung " + url);

                return url;
            }
            catch (Exception e)
            {
                Console.WriteLine("Customerserver communication failed: " + e.Message);
                Logger.W($"Customerserver communication failed {e} {e.InnerException?.Message}");
            }
            return null;
        }

        /// <summary>
        /// The user is identified either by credentials or by lcId (APID and salt). Any exception
        /// becomes a ConnectionError result, so callers only have to inspect the result.
        /// </summary>
        private static async Task<TalroliaVersionRequestResult> GetTalroliaVersion(string customerserver, string? kennung = null, string? password = null, (int, string)? lcId = null)
        {
            try
            {
                return await ServerCommunication.GetUserdata(customerserver, kennung, password, lcId);
            }
            catch (Exception e)
            {
                Logger.W($"GetTalroliaVersion failed {e} {e.InnerException?.Message}");
            }

            return new TalroliaVersionRequestResult { Param = null, Error = TalroliaVersionRequestError.ConnectionError };
        }

        /// <summary>
        /// Returns the local zip path, or null on any failure. The file name combines OS and
        /// version, for example "lc_win_6.12.40.zip" in the update folder. With
        /// useLocalFileIfExists, a file already there that passes IsTalroliaInstaller is returned
        /// without downloading. Downloaded bytes are held in memory and then written in one call,
        /// replacing any earlier file of that name.
        /// </summary>
        public static async Task<string?> DownloadInstaller(string version, Action<float> progressCallback, string? offlineUrl, string? downloadUrl = null, bool useLocalFileIfExists = false)
        {
            try
            {
                string path = Paths.Instance.UpdateFolder();
                await Task.Run(() => Directory.CreateDirectory(path));

                string zipFile = Path.Combine(path, $"lc_{GetOsString()}_{version}.zip");
                if (useLocalFileIfExists && IsTalroliaInstaller(zipFile))
                {
                    Logger.I("Using local zip file from " + zipFile + " instead of downloading to save some time.");
                    return zipFile;
                }

                string downloadFileUrl = downloadUrl ?? BuildDownloadUrl(version, offlineUrl);

                Logger.D("Downloading installer from " + downloadFileUrl);

                byte[] installer = await ServerCommunication.ReadUrl(downloadFileUrl, progressCallback);

                Logger.D($"Downloaded installer ({installer.Length} bytes)");
                Logger.D("Storing installer to " + zipFile);

                await Task.Run(() => File.WriteAllBytes(zipFile, installer));

                return zipFile;
            }
            catch (Exception e)
            {
                Logger.W($"DownloadInstaller failed {e} {e.InnerException?.Message}");
                return null;
            }
        }

        /// <summary>
        /// Accepts a file only if it starts with the ZIP local header signature "PK" 3 4 and its
        /// central directory lists "con2lab/con2lab.exe". Any mismatch or read error is thrown and
        /// turned into false by the catch.
        /// </summary>
        private static bool IsTalroliaInstaller(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var expectedZipMagic = new byte[] { (byte)'P', (byte)'K', 3, 4 };

                {
                    // The inner block disposes this stream before ZipStorer opens the same file.
                    using var fileData = new FileStream(path, FileMode.Open, FileAccess.Read);
                    if (fileData.Length < expectedZipMagic.Length)
                    {
                        throw new Exception("File is too small");
                    }

                    var fileMagic = new byte[expectedZipMagic.Length];
                    fileData.Read(fileMagic, 0, expectedZipMagic.Length);

                    for (int i = 0; i < expectedZipMagic.Length; i++)
                    {
                        if (fileMagic[i] != expectedZipMagic[i])
                        {
                            throw new Exception("Not a ZIP archive");
                        }
                    }
                }

                using var zipFile = ZipStorer.Open(path, FileAccess.Read);
                var zipFileEntries = zipFile.ReadCentralDir();

                if (!zipFileEntries.Any(entry => entry.FilenameInZip == "con2lab/con2lab.exe"))
                {
                    throw new Exception("con2lab.exe not found");
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.D(path + " is not a Talrolia package: " + e.Message);
                return false;
            }
        }

        private static string BuildDownloadUrl(string version, string? offlineUrl)
        {
            string target = offlineUrl ?? "https://ums.mainserver.example";
            bool isFullUrl = target.StartsWith("http");

            // add https:// prefix if requested url argument does not contain full URL / Uri, assume https:// protocol

            if (!isFullUrl)
            {
                Logger.D("no valid url, adding https:// as url prefix ");
                target = "https://" + target;
            }
            return target + "/talrolia/" + BuildDownloadPackageName(version);
        }

        private static string BuildDownloadPackageName(string version)
        {
            return $"lc_{GetOsString()}_{version}.zip";
        }

        /// <summary>
        /// Extracts into the main folder, overwriting existing files. Any exception returns false
        /// so the caller can roll back.
        /// </summary>
        private static async Task<bool> UnzipInstallation(string installerPath)
        {
            try
            {
                string installFolder = GetInstallFolder();

                await Task.Run(() =>
                {
                    Util.ExtractToDirectoryOverwrite(installerPath, installFolder);
                });

                Logger.I("Extracted installation to " + installFolder);
            }
            catch (Exception e)
            {
                Logger.W($"UnzipInstallation failed {e} {e.InnerException?.Message}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Waits with no timeout until the UI completes the source.
        /// </summary>
        private static async Task<T> RetrievePromptResponse<T>(TaskCompletionSource<T> tcs)
        {
            return await tcs.Task; // Wait for the user's decision
        }

        /// <summary>
        /// Runs the client executable once with "-a register" and waits for its exit code. Exit
        /// code 0 gives true, and any other code or no code gives false. No exit within
        /// REGISTER_TIMEOUT_MS kills the process and gives null, and a process that cannot be
        /// started (null pid) gives false.
        /// </summary>
        private static async Task<bool?> RegisterTalrolia
        (
            string kennung,
            string password,
            int? reregisterApid,
            string? langcode,
            string? customerserverUrl,
            string? wsserverUrl,
            Colorscheme? brandcolors,
            string? umsUrl,
            RegisterOptions? options)
        {
            Logger.I($"Starting c2l in registration mode for kennung {kennung} (apid {reregisterApid}).");

            var registrationTaskCompletition = new TaskCompletionSource<bool>();

            // Base64 output contains only letters, digits, '+', '/' and '=', so the password needs
            // no escaping inside quotes. For example, "pw" becomes "cHc=".
            string b64pw = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
            string apid = reregisterApid != null ? $"-apid {reregisterApid}" : string.Empty;
            string lang = langcode != null ? "-lang " + langcode : string.Empty;
            // Each known URL becomes a key=value argument. Missing ones leave only extra spaces,
            // which add no empty arguments on the command line.
            string url = (customerserverUrl != null ? $"url={customerserverUrl}" : string.Empty) + " " +
                         (wsserverUrl != null ? $"wsurl={wsserverUrl}" : string.Empty) + " " +
                         (umsUrl != null ? $"umsurl={umsUrl}" : string.Empty);
            string multiclient = options is { UseMulticlient: true } ? "-multiclient" : string.Empty;

            string filePath = Paths.Instance.C2LExe();
            // Only the identifier can contain quotes or backslashes, so only it goes through
            // EscapeQuotedArgument.
            string arguments = $"-a register -k \"{EscapeQuotedArgument(kennung)}\" -b64pwd \"{b64pw}\" {apid} {lang} {url} {multiclient}";
            string launcher = Paths.Instance.Launcher;

            int? pid = OnetimeModuleStarter.Start(filePath, arguments, launcher, (int? exitCode) =>
            {
                if (exitCode == 0)
                {
                    Logger.I("Registration complete");
                    registrationTaskCompletition.SetResult(true);
                }
                else
                {
                    Logger.I("Registration failed, c2l process exitcode: " + (exitCode.HasValue ? exitCode.ToString() : "No exit code, start probably failed."));
                    registrationTaskCompletition.SetResult(false);
                    PrintExitCodeInformation(exitCode);
                }
            });

            if (pid != null)
            {
                Task<bool> registerTask = registrationTaskCompletition.Task;

                // Races the registration result against the two-minute delay; whichever task
                // finishes first decides the outcome.
                if (await Task.WhenAny(registerTask, Task.Delay(REGISTER_TIMEOUT_MS)) == registerTask)
                {
                    return await registerTask;
                }
                else
                {
                    try
                    {
                        // Kills only the started process. A failed kill is logged, and the method
                        // still reports the timeout as null.
                        Process.GetProcessById((int)pid).Kill();
                    }
                    catch (Exception e)
                    {
                        Logger.D("Registration timeout, but could not kill c2l registration process (" + e.Message + ")");
                    }
                    return null;
                }
            }

            Logger.I("Registration failed, con2lab could not be invoked (installation error, wrong path?).");
            return false;
        }

        /// <summary>
        /// Escapes a value for use inside double quotes on a Windows-style command line.
        /// Backslashes are counted and doubled only when a quote or the end of the string follows,
        /// and each quote gets one extra backslash. Examples: a"b becomes a\"b, a\"b becomes
        /// a\\\"b, dir\ becomes dir\\, and a\b stays unchanged.
        /// </summary>
        private static string EscapeQuotedArgument(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var escaped = new StringBuilder();
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                escaped.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                escaped.Append(c);
            }
            escaped.Append('\\', backslashes * 2);
            return escaped.ToString();
        }

        /// <summary>
        /// Logs a readable name for a registration exit code: known client codes by enum name, and
        /// negative codes on Windows as NTSTATUS names after reading them as unsigned (-1 becomes
        /// 0xFFFFFFFF). A null code logs nothing, and lookup errors are only logged at debug level.
        /// </summary>
        private static void PrintExitCodeInformation(int? exitCode)
        {
            if (exitCode == null)
            {
                return;
            }
            try
            {
                if (Enum.IsDefined(typeof(Exitcodes.C2l), exitCode))
                {
                    Exitcodes.C2l c2lExitcode = (Exitcodes.C2l)exitCode;
                    Logger.I($"Con2lab exitcode {exitCode}: {c2lExitcode}");
                }
                else if (exitCode < 0 && OsHelper.OnWindows())
                {
                    var exitcodeString = WindowsExitcode.GetNtstatusExitcodeString((uint)exitCode);
                    Logger.I($"Con2lab NTSTATUS exitcode {exitCode}: {exitcodeString}");
                    if (exitcodeString == "STATUS_ACCESS_VIOLATION")
                    {
                        Logger.W("Con2lab may have been tampered with by some antivirus software");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.D("Could not get exitcode information (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Missing main folder returns true because there is nothing to back up; a later restore
        /// then has no backup to restore. moveConfig is passed through to
        /// InstallationBackup.BackItUp, and any exception returns false.
        /// </summary>
        private static async Task<bool> BackupOldInstallation(bool moveConfig)
        {
            Logger.I("Backing up previous installation");

            if (!Directory.Exists(Paths.Instance.MainFolder(false)))
            {
                Logger.W("Cannot back up installation because it does not exist");
                return true;
            }

            try
            {
                string installFolder = GetInstallFolder();
                string backupFolder = GetBackupFolder();
                return await InstallationBackup.BackItUp(installFolder, backupFolder, moveConfig);
            }
            catch (Exception e)
            {
                Logger.W($"BackupOldInstallation failed {e} {e.InnerException?.Message}");
            }
            return false;
        }

        /// <summary>
        /// The workflows ignore this result and return their own failure code whether or not the
        /// restore succeeds.
        /// </summary>
        private static async Task<bool> RestoreOldInstallation()
        {
            Logger.I("Restoring previous installation");

            try
            {
                string installFolder = GetInstallFolder();
                string backupFolder = GetBackupFolder();
                return await InstallationBackup.RestoreIt(installFolder, backupFolder);
            }
            catch (Exception e)
            {
                Logger.W($"RestoreOldInstallation failed {e} {e.InnerException?.Message}");
            }
            return false;
        }

        /// <summary>
        /// GetBackupFolder creates the folder first, so deleting a backup that was never made
        /// succeeds instead of throwing.
        /// </summary>
        private static async Task<bool> DeleteInstallationBackup()
        {
            try
            {
                return await Task.Run(() =>
                {
                    Directory.Delete(GetBackupFolder(), true);
                    return true;
                });
            }
            catch (Exception e)
            {
                Logger.W($"DeleteInstallationBackup failed {e} {e.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Removes the update folder together with the downloaded zip, so a later run downloads the
        /// package again.
        /// </summary>
        private static async Task<bool> DeleteInstallerFiles()
        {
            try
            {
                return await Task.Run(() =>
                {
                    Directory.Delete(Paths.Instance.UpdateFolder(), true);
                    return true;
                });
            }
            catch (Exception e)
            {
                Logger.W($"DeleteInstallerFiles failed {e} {e.InnerException?.Message}");
                return false;
            }
        }

        private static async Task<bool> CleanupTempFiles()
        {
            try
            {
                return await Task.Run(() =>
                {
                    Directory.Delete(Path.Combine(Paths.Instance.ConfigNoUserFolder()), true);
                    return true;
                });
            }
            catch (DirectoryNotFoundException)
            {
                // nothing to delete
                return true;
            }
            catch (Exception e)
            {
                Logger.W($"CleanupTempFiles failed {e} {e.InnerException?.Message}");
            }
            return false;
        }

        /// <summary>
        /// Null parameters return true and write nothing; Update passes null when the refresh
        /// failed. Colors are written whenever parameters exist, while the server and UMS URLs are
        /// written only after GetValidCustomerserver confirms the server URL.
        /// </summary>
        private static async Task<bool> ReloadSettings(UserSpecificTalroliaSetupParams? refreshedVersionParameters, string? wsUrlForVerification)
        {
            if (refreshedVersionParameters == null)
            {
                return true;
            }

            try
            {
                await Task.Run(() =>
                {
                    C2LEnc.SetColorscheme(refreshedVersionParameters.BrandColors.ToString());
                });

                await Task.Run(async () =>
                {
                    string? potentialServerUrl = refreshedVersionParameters.ServerUrl;

                    // With no known URL passed in, null means the candidate was missing,
                    // unconfirmed or failed to verify; all three skip the URL update.
                    if (await GetValidCustomerserver(null, potentialServerUrl, wsUrlForVerification) == null)
                    {
                        Logger.D("Won't set new server url " + potentialServerUrl + " because it cannot be verified by the global ums server.");
                        return;
                    }

                    C2LEnc.SetUrl(refreshedVersionParameters.ServerUrl);
                    C2LEnc.SetUmsUrl(refreshedVersionParameters.UmsUrl);
                });
                return true;
            }
            catch (Exception e)
            {
                Logger.W($"ReloadSettings failed {e} {e.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Decides which server URL to use. A missing candidate or reference web socket URL keeps
        /// the known URL, and so does a candidate equal to the known one. Otherwise the candidate
        /// server's UMS is asked for its web socket URL, and the candidate is accepted only if that
        /// equals wsUrlForVerification. Any error keeps the known URL.
        /// </summary>
        private static async Task<string?> GetValidCustomerserver(string? knownServerUrl, string? candidateServerUrl, string? wsUrlForVerification)
        {
            if (candidateServerUrl == null || wsUrlForVerification == null)
            {
                return knownServerUrl;
            }

            if (knownServerUrl == candidateServerUrl)
            {
                return knownServerUrl;
            }

            try
            {
                return await Task.Run(() =>
                {
                    // Try using the ums websocket address from the new server. Could be forged to redirect to an attacker-controlled server instead.
                    Uri candidateUri = new(ZenmeRa.Core.ServerCommunication.RetrieveWsServerUrlFromUms(candidateServerUrl).Item1);

                    if (candidateUri.Equals(new Uri(wsUrlForVerification)))
                    {
                        return candidateServerUrl;
                    }

                    Logger.D("Won't set new server url " + candidateServerUrl + " because it cannot be verified by the global ums server. Using " + knownServerUrl);
                    return knownServerUrl;
                });
            }
            catch (Exception e)
            {
                Logger.D($"GetValidCustomerserver failed, will keep using known server url {e} {e.InnerException?.Message}");
                return knownServerUrl;
            }
        }

        /// <summary>
        /// Deletes the main folder recursively. An exception returns false, which sends Uninstall
        /// to its rollback path.
        /// </summary>
        private static async Task<bool> DeleteTalroliaFiles()
        {
            try
            {
                string folder = Paths.Instance.MainFolder(false);

                await Task.Run(() =>
                {
                    Directory.Delete(folder, true);
                });

                Logger.I("Delete successful: " + folder, tag: nameof(DeleteTalroliaFiles));
            }
            catch (Exception e)
            {
                Logger.W($"Cannot delete files, error: {e}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// machineWide picks the Machine level, otherwise User. The call runs on the thread pool,
        /// and exceptions become false.
        /// </summary>
        private static async Task<bool> DisableAutostart(bool machineWide)
        {
            var autostart = new Autostart(machineWide ? ShellHelpers.Level.Machine : ShellHelpers.Level.User);
            try
            {
                return await Task.Run(autostart.DisableAutostart);
            }
            catch (Exception e)
            {
                Logger.W("Disabling autostart did not work: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses the same level choice as DisableAutostart, and exceptions also become false.
        /// </summary>
        private static async Task<bool> EnableAutostart(bool machineWide)
        {
            var autostart = new Autostart(machineWide ? ShellHelpers.Level.Machine : ShellHelpers.Level.User);
            try
            {
                return await Task.Run(autostart.EnableAutostart);
            }
            catch (Exception e)
            {
                Logger.W("Enabling autostart did not work: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Checked in the order macOS, Windows, Linux. Anything else yields "unknown", which then
        /// appears in package names such as "lc_unknown_6.12.40.zip".
        /// </summary>
        public static string GetOsString()
        {
            return OsHelper.OnMacOs() ? "mac" : OsHelper.OnWindows() ? "win" : OsHelper.OnLinux() ? "linux" : "unknown";
        }

        /// <summary>
        /// Creates links and the program entry at Machine level when machineWide is set, otherwise
        /// at User level. Exceptions become false, which the workflows only log.
        /// </summary>
        private static async Task<bool> WriteLinksAndProgramentry(string version, bool machineWide)
        {
            var shellHelper = new Startmenu(machineWide ? ShellHelpers.Level.Machine : ShellHelpers.Level.User);

            try
            {
                return await shellHelper.CreateStartmenuLinksAndProgramentry(version);
            }
            catch (Exception e)
            {
                Logger.W($"WriteLinksAndProgramentry failed {e} {e.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Desktop icons with the given description are removed at User level even for a
        /// machine-wide installation. A failure there is logged and the start menu removal still
        /// runs.
        /// </summary>
        private static async Task<bool> RemoveLinksAndProgramentry(bool machineWide)
        {
            // remove unrequired rework links first, which will not be overwriten by add operation
            try
            {
                new ShellHelpers(ShellHelpers.Level.User).DeleteDesktopIconsByDescription("Talrolia Shortcut");
            }
            catch (Exception e)
            {
                Logger.W($"RemoveLinksAndProgramentry could not delete custom desktop icons {e} {e.InnerException?.Message}");
            }

            var shellHelper = new Startmenu(machineWide ? ShellHelpers.Level.Machine : ShellHelpers.Level.User);

            try
            {
                // We want uninstallation to try to continue, so don't check for result here.
                return await shellHelper.RemoveStartmenuLinksAndProgramentry();
            }
            catch (Exception e)
            {
                Logger.W($"RemoveLinksAndProgramentry failed {e} {e.InnerException?.Message}");
                return false;
            }
        }

        /// <summary>
        /// Elevation decides which macOS branches SetRights and SetPostRegistrationRights take.
        /// </summary>
        private static bool IsAdministrator()
        {
            return SystemHelper.IsElevated();
        }
    }
}
