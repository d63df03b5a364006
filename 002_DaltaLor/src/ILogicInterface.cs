/*
 * Defines the installer's outcome codes, progress stages and start modes, and the contract a front
 * end uses to drive installation, update and uninstallation, pick language, certificates and
 * folders, and query the platform. Install, Update and Uninstall run asynchronously, report
 * through their callback objects and finish with an InstallerExitcode that GetMsgForExitcode turns
 * into text. Because the interface extends INotifyPropertyChanged, a bound view can follow
 * InstallationFolder as SetInstallationFolder changes it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace DaltaLor
{
    /// <summary>
    /// Members carry implicit values counted from zero in declaration order, so InstallSuccess is 0
    /// and UpdateSuccess is 1. Inserting or reordering a member shifts every later value, which
    /// matters wherever the number rather than the name is stored or compared.
    /// </summary>
    public enum InstallerExitcode
    {
        InstallSuccess,
        UpdateSuccess,
        UnknownError,
        RegisterFailed,
        UnzipFailed,
        BackupFailed,
        DownloadFailed,
        UserparamRequestFailed,
        UserparamRequestFailedWithInvalidResponse,
        ServerUrlRequestFailed,
        ConnectionCheckFailed,
        ConnectionCheckGlobalUrlFailed,
        DirectoryStatusCheckFailed,
        ConflictingProcessesRunning,
        InvalidArguments,
        WrongCredentials,
        ClientCertRequired,
        SettingRightsFailed,
        RegisterTimedOut,
        SystemCheckFailed,
        RemovingFilesFailed,
        MonoLauncherMissing,
        UninstallDirectoryConflict,
        UninstallContinuedInNewProcess,
        UninstallSuccess,
        InstallerVersionTooLow,
        PermissionCheckFailed,
        PermissionCheckFailedNoAdminUpdate,
        PermissionCheckFailedNoAdminUninstall,
        ServerLcVersionTooLow,
        ClientDowngradeNotPossible,
        AdminInstallationFeatureMissing,
        UserRequestedPreservingExistingInstallation
    }

    /// <summary>
    /// Unknown is first, so it is value 0 and the default of an uninitialised InstallerStatus
    /// field.
    /// </summary>
    public enum InstallerStatus
    {
        Unknown,
        Complete,
        Registering,
        DeletingBackupInstallation,
        DeletingInstallerFiles,
        BackingupInstallation,
        Unzipping,
        GettingCustomerserverUrl,
        DownloadingTalrolia,
        WritingOsProgramEntryAndLinks,
        CleanupTempFiles,
        CheckingOpenConnections,
        CheckingDirectoryStatus,
        GettingVersionForUser,
        RollingBack,
        CheckingConflictProcesses,
        SettingRights,
        CheckingSystem,
        LoadingNewSettings,
        WaitingForUserInput,
        RemovingFiles,
        WritingOsAutostartEntry
    }

    /// <summary>
    /// The three modes match the three asynchronous entry points Install, Update and Uninstall
    /// below.
    /// </summary>
    public enum StartAction
    {
        Install,
        Update,
        Uninstall
    }

    public interface ILogicInterface : INotifyPropertyChanged
    {
        /// <summary>
        /// The installation folder chosen through SetInstallationFolder; a change raises
        /// PropertyChanged with this name.
        /// </summary>
        string InstallationFolder { get; }
        /// <summary>
        /// The Task completes with an exit code rather than throwing for expected failures; callers
        /// await it and read the code, for example WrongCredentials or ClientCertRequired.
        /// </summary>
        Task<InstallerExitcode> Install(string kennung, string password, string customServerUrl, InstallationCallbacks callbacks);
        /// <summary>
        /// startArgs is read-only, so the implementation gets the parsed start options without
        /// being able to change them.
        /// </summary>
        Task<InstallerExitcode> Update(string version, bool offlineMode, bool localMode, IReadOnlyDictionary<string, string> startArgs, UpdateCallbacks callbacks);
        Task<InstallerExitcode> Uninstall(IReadOnlyDictionary<string, string> startArgs, UninstallationCallbacks callbacks);
        /// <summary>
        /// updateId is optional and defaults to null; the bool return reports whether the start
        /// succeeded, and errorHandler is passed in for the failure path.
        /// </summary>
        bool StartTalroliaAndQuit(System.Action errorHandler, bool wasUpdate, string updateId = null);
        void SetLanguage(string id);
        string Translate(string id);
        string[] GetLanguageList();
        bool CheckUrlValidity(string url);
        void WriteVersionToConfig(string version);
        void WriteToConfig(string brandColors, string umsUrl);
        /// <summary>
        /// A certificate can be given either as a file with its password, which reports success as
        /// a bool, or chosen by integer index without a result.
        /// </summary>
        bool SetUserSuppliedClientcertPath(string path, string password);
        void SetUserSuppliedClientcert(int index);

        /// <summary>
        /// Returned as a mutable IList of strings rather than an array.
        /// </summary>
        IList<string> GetSystemCertificateList();
        bool HasUserSuppliedCert();
        bool IsAdministrator();
        string GetMainFolder();
        void SetInstallationFolder(string mainFolder);
        bool IsCustomInstallationFolder();
        string GetDefaultProgramFolder();
        string GetInstallationFolderSelection();
        /// <summary>
        /// The platform is exposed as three separate bool queries instead of one enum value.
        /// </summary>
        bool OnLinux();
        bool OnMacOs();
        bool OnWindows();
        string GetMsgForExitcode(InstallerExitcode exitCode);
        string[] GetLogs();
        void RestartAsAdmin();
    }
}
