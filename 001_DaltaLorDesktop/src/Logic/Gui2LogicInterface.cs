using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using DaltaLor.Desktop;
using DaltaLor.Desktop.Utils;
using FendeLia.General.Helper;
using FendeLia.General.Localization;
using FendeLia.General.Logging;
using FendeLia.General.ModuleStarter;
using ZenmeRa.Core;
using ZenmeRa.HELPERS;
using ZenmeRa.Utils;

namespace DaltaLor.Logic
{
  /// <summary>
  /// The window's logic: hands its calls on to the installer workflow, the translations, the paths
  /// and the config of the installation.
  /// </summary>
  public class Gui2LogicInterface : ILogicInterface
  {
    private static readonly string[] Languages = { "de", "en" };
    private string installationFolder;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The folder an administrator chose for the installation; null for the user's own folder.
    /// </summary>
    public string InstallationFolder => installationFolder;

    public Task<InstallerExitcode> Install(string kennung, string password, string customServerUrl, InstallationCallbacks callbacks)
    {
      // A chosen folder has to be set before Paths.Instance is first read.
      if (installationFolder != null)
        Paths.SetupInstance(installationFolder);
      return InstallerWorkflow.Install(callbacks, kennung, password, Translation.GetLanguage(), customServerUrl, installationFolder);
    }

    public Task<InstallerExitcode> Update(string version, bool offlineMode, bool localMode, IReadOnlyDictionary<string, string> startArgs, UpdateCallbacks callbacks)
    {
      SetupPaths(startArgs);
      // Offline, the package comes from the UMS of the installed config.
      string offlineUmsUrl = offlineMode ? C2LEnc.Read()?.UmsUrl : null;
      return InstallerWorkflow.Update(callbacks, version, offlineUmsUrl, localMode);
    }

    public Task<InstallerExitcode> Uninstall(IReadOnlyDictionary<string, string> startArgs, UninstallationCallbacks callbacks)
    {
      SetupPaths(startArgs);
      return InstallerWorkflow.Uninstall(callbacks);
    }

    /// <summary>
    /// A moved uninstaller gets the base path of the installation handed on as "basepath".
    /// </summary>
    private static void SetupPaths(IReadOnlyDictionary<string, string> startArgs)
    {
      if (startArgs != null && startArgs.TryGetValue("basepath", out string basePath) && !string.IsNullOrEmpty(basePath))
        Paths.SetupInstance(basePath);
    }

    public bool StartTalroliaAndQuit(Action errorHandler, bool wasUpdate, string updateId = null)
    {
      string args = wasUpdate && updateId != null ? $"updateid={updateId}" : string.Empty;
      string guiExe = Paths.Instance.FullGuiExe();
      int? pid = File.Exists(guiExe) ? OnetimeModuleStarter.Start(guiExe, args, Paths.Instance.Launcher) : null;
      if (pid == null)
      {
        Logger.E("Cannot start Talrolia at " + guiExe);
        errorHandler();
        return false;
      }
      Logger.I($"Started Talrolia ({pid})");
      return true;
    }

    public void SetLanguage(string id)
    {
      Translation.SetLanguage(id);
    }

    public string Translate(string id)
    {
      return Translation.GetTranslationForId(id);
    }

    public string[] GetLanguageList()
    {
      return Languages;
    }

    public bool CheckUrlValidity(string url)
    {
      return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && uri.Host.Length > 0;
    }

    public void WriteVersionToConfig(string version)
    {
      VersionFile.Write(new VersionFile.Version { VersionString = version });
    }

    public void WriteToConfig(string brandColors, string umsUrl)
    {
      C2LEnc.SetColorscheme(brandColors);
      C2LEnc.SetUmsUrl(umsUrl);
    }

    /// <summary>
    /// False when the file cannot be opened with the password; installing it in the system's store
    /// throws where that is not supported.
    /// </summary>
    public bool SetUserSuppliedClientcertPath(string path, string password)
    {
      try
      {
        X509CertificateLoader.LoadPkcs12FromFile(path, password).Dispose();
      }
      catch (Exception e)
      {
        Logger.W($"Cannot open client certificate {path}: {e.Message}");
        return false;
      }
      ClientCertificateHelper.InstallCertificate(path, password, out string serial);
      UseClientCertificate(serial);
      return true;
    }

    public void SetUserSuppliedClientcert(int index)
    {
      UseClientCertificate(GetSystemCertificates()[index].SerialNumber);
    }

    private static void UseClientCertificate(string serial)
    {
      Logger.I("Using client certificate " + serial);
      ServerCommunicationParams.UserSuppliedClientCertificateSerial = serial;
      Desktop.ServerCommunication.Reinitialize();
    }

    public IList<string> GetSystemCertificateList()
    {
      return GetSystemCertificates().Select(c => $"{c.GetNameInfo(X509NameType.SimpleName, false)} ({c.SerialNumber})").ToList();
    }

    /// <summary>
    /// The current user's certificates that have a private key.
    /// </summary>
    private static X509Certificate2[] GetSystemCertificates()
    {
      using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      return store.Certificates.Where(c => c.HasPrivateKey).ToArray();
    }

    public bool HasUserSuppliedCert()
    {
      return ServerCommunicationParams.UserSuppliedClientCertificateSerial != null;
    }

    public bool IsAdministrator()
    {
      return SystemHelper.IsElevated();
    }

    /// <summary>
    /// The user's own main folder; read from a new Paths, so a folder chosen later can still set up
    /// Paths.Instance.
    /// </summary>
    public string GetMainFolder()
    {
      return new Paths().MainFolder(false);
    }

    public void SetInstallationFolder(string mainFolder)
    {
      installationFolder = mainFolder;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InstallationFolder)));
    }

    public bool IsCustomInstallationFolder()
    {
      return installationFolder != null;
    }

    public string GetDefaultProgramFolder()
    {
      if (OsHelper.OnWindows())
        return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
      return OsHelper.OnMacOs() ? "/Library/Application Support" : "/opt";
    }

    public string GetInstallationFolderSelection()
    {
      return installationFolder ?? GetDefaultProgramFolder();
    }

    public bool OnLinux()
    {
      return OsHelper.OnLinux();
    }

    public bool OnMacOs()
    {
      return OsHelper.OnMacOs();
    }

    public bool OnWindows()
    {
      return OsHelper.OnWindows();
    }

    public string GetMsgForExitcode(InstallerExitcode exitCode)
    {
      return Translation.GetTranslationForId("EXITCODE_" + exitCode);
    }

    public string[] GetLogs()
    {
      return Program.LastLogs.ToArray();
    }

    public void RestartAsAdmin()
    {
      Util.RestartAsAdmin();
    }
  }
}
