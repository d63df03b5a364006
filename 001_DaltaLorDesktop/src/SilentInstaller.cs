using FendeLia.General;
using FendeLia.General.Localization;
using FendeLia.General.Logging;
using System.Threading.Tasks;
using ZenmeRa.Models;
using ZenmeRa.Utils;

// ReSharper disable once CheckNamespace
namespace DaltaLor.Desktop
{
  public static class SilentInstaller
  {
    /// <summary>
    /// Runs the install without UI prompts; username and password are required, and a missing one
    /// ends with InvalidArguments.
    /// </summary>
    public static InstallerExitcode Do(Startoptions startOptions, ILogicInterface logic)
    {
      if (!startOptions.IsSilent || startOptions.Password == null || startOptions.Username == null)
      {
        Logger.E("Silent installation mode needs username and password set");
        return InstallerExitcode.InvalidArguments;
      }

      Logger.I("Starting silent installation");
      // A custom main folder has to be set before Paths.Instance is first read.
      if (startOptions.CustomMainFolder != null)
        Paths.SetupInstance(startOptions.CustomMainFolder);
      Logger.D("Using base path " + Paths.Instance.BasePath);
      // Blocks on the async install through Task.Run, so the workflow does not need to resume on
      // this thread.
      var result = Task.Run(() => InstallerWorkflow.Install(new InstallationCallbacks
      {
        BrandAction = _ => { },
        StatusCallback = status => Logger.I($"Status: {status}"),
        VersionAction = version => Logger.D("Installing version " + version),
        ApidAction = apidActionParam => {
          // The apid choice is answered with null instead of prompting the user.
          apidActionParam.Item1(null);
        },
        RegisterOptionsAction = registerOptionsParam => {
          // The register options are answered with the defaults instead of prompting the user.
          registerOptionsParam(new RegisterOptions());
        },
        IgnoreOverwriteAction = (installationData, ignoreOverwriteParam) => {
          // An existing installation is overwritten instead of prompting the user.
          ignoreOverwriteParam(true);
        },
        DownloadProgressAction = (progress)
          => Logger.D($"Downloadstatus {progress*100}%")
      }, startOptions.Username, startOptions.Password, Translation.GetLanguage(), customMainFolder: startOptions.CustomMainFolder)).Result;
      Logger.I($"Exit. Result: {result}", "SilentInstallation");
      if (result != InstallerExitcode.InstallSuccess)
        ShowMessage(logic.GetMsgForExitcode(result));
      // The client is started only after a successful install, and only when starting the GUI is
      // not disabled.
      if (result == InstallerExitcode.InstallSuccess && !startOptions.IsDisabledGuiStart)
        logic.StartTalroliaAndQuit(
          () => { ShowMessage(Translation.GetTranslationForId("LCSTARTNOTPOSSIBLESILENT")); }
          , false);
      return result;
    }

    /// <summary>
    /// Silent mode starts no window platform, so a message box can fail to show; the message is
    /// logged in any case.
    /// </summary>
    private static void ShowMessage(string message)
    {
      Logger.I(message, "SilentInstallation");
      try
      {
        Eto.Forms.MessageBox.Show(message);
      }
      // ReSharper disable once EmptyGeneralCatchClause
      catch { }
    }
  }
}
