/*
 * Entry point of the installer: Main sets up logging, then takes one of three paths chosen by the
 * command-line arguments. With getmachineid it only logs the sanitized machine id and returns.
 * Silent mode runs SilentInstaller and ends the process with its result code. Otherwise an Eto
 * application shows MainForm with the chosen start action. Before either install path, Main sets a
 * certificate check for ServicePointManager connections and registers code-page encodings.
 * Startoptions is parsed first and shared through a static field.
 */
using Eto.Drawing;
using ZenmeRa.HELPERS;
using ZenmeRa.Utils;
using FendeLia.General;
using FendeLia.General.Collections;
using FendeLia.General.Localization;
using FendeLia.General.Logging;
using DaltaLor.Desktop.Utils;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using DaltaLor.Logic;
using ZenmeRa;
using ZenmeRa.Models;

namespace DaltaLor.Desktop
{
  public static class Program
  {
    /// <summary>
    /// Receives every log message through the CustomLogAdapter registered in Main; 1000 is the size
    /// limit passed to the list.
    /// </summary>
    public static readonly MaxSizeList<string> LastLogs = new MaxSizeList<string>(1000);
    public static Startoptions Startoptions;
    [DllImport("Kernel32.dll")]
    static extern bool AttachConsole(int processId);
    [STAThread]
    public static void Main(string[] args)
    {
      Startoptions = new Startoptions(args);
      try
      {
        // Each run writes two new temp files named with a GUID in N format (32 hex digits, no
        // dashes): one at Debug and one at Info level. A failure here only skips log setup; the
        // installer keeps running.
        string dbgFile = Path.GetTempPath() + Path.DirectorySeparatorChar +
                         "lc_installer_debuglog" + Guid.NewGuid().ToString("N") + ".txt";
        string logFile = Path.GetTempPath() + Path.DirectorySeparatorChar +
                         "lc_installer_log" + Guid.NewGuid().ToString("N") + ".txt";
        Logger.AddLogAdapter(new FileLogAdapter(dbgFile, LogLevel.Debug));
        Logger.AddLogAdapter(new FileLogAdapter(logFile, LogLevel.Info));
        Logger.AddLogAdapter(new ExtendedConsoleLogAdapter(LogLevel.Debug));
        Logger.AddLogAdapter(new CustomLogAdapter(LastLogs.AddItemAndKeepMaxSize));
        Console.WriteLine("Logging at " + Path.GetTempPath());
      }
      catch (Exception e)
      {
        Console.WriteLine($"Cannot start logging. {e}");
      }

      if (args.Contains("getmachineid"))
      {
        // used to determine the machine id for the license
        try
        {
          string rr = Keygen.Instance.GetSanitizedMachineId();
          Logger.I("getmachineid result: " + rr);
        }
        catch (Exception e)
        {
          Logger.E($"getmachineid failed with error {e} | {e.GetType()} | {e.Message}");
        }
        Logger.I("bye");
        return;
      }
      // Accepts a server certificate only when there are no policy errors; otherwise it logs the
      // issuer, subject, expiry and serial and refuses the connection.
      ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
      {
        if (errors == System.Net.Security.SslPolicyErrors.None)
          return true;
        Logger.E($"Ssl error: {errors}");
        Logger.E($"Certificate details: Issuer '{certificate?.Issuer}', Subject '{certificate?.Subject}', " +
                 $"Expiration date '{certificate?.GetExpirationDateString()}', " +
                 $"Serial number '{certificate?.GetSerialNumberString()}'");
        return false;
      };
      Logger.I($"Starting Talrolia installer {GetVersionConstant()}/4 on {Eto.Platform.Detect}");
      Logger.V($"Talrolia installer was started with {args.Length} arguments.");
      // Uninstall is checked last, so it wins when both update and uninstall are given.
      var startAction = StartAction.Install;
      if (args.Contains("update"))
        startAction = StartAction.Update;
      if (args.Contains("uninstall"))
        startAction = StartAction.Uninstall;

      // register encoding for zip extraction, this may fail depending on the architecture
      try {
        System.Text.Encoding IBM437 = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(437);
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); 
      } catch (Exception e) {
        Logger.W($"Failed to register encoding '437', zip extraction may fail (Error: {e.Message})");
      }

      Translation.SetFilePrefix("installer");
      var logic = new Gui2LogicInterface();
      // Silent mode ends inside this block: Environment.Exit stops the process with the
      // InstallerExitcode value as exit code, so no window is ever created.
      if (Startoptions.IsSilent)
      {
        try
        {
          // -1 attaches to the parent process's console so console output reaches the calling
          // terminal; if the call fails, for example without Kernel32.dll, the exception is
          // swallowed.
          AttachConsole(-1);
        }
        // ReSharper disable once EmptyGeneralCatchClause
        catch {}
        Environment.Exit((int) SilentInstaller.Do(Startoptions, logic));
      }
      Eto.Forms.Application app = null;
      Eto.Forms.Dialog configForm = null;
      // Both objects are declared outside the try so the finally block can dispose whichever of
      // them was created, also after a crash.
      try
      {
        app = new Eto.Forms.Application(Eto.Platform.Detect);
        configForm = new MainForm(logic, startAction, Startoptions);
        ((MainForm)configForm).SetVersionString(GetVersionConstant());
        ((MainForm) configForm).SetInstallerApiVersion(InstallerWorkflow.INSTALLER_VERSION_NUMBER);
        app.Run(configForm);
      }
      catch (Exception ex)
      {
        Logger.E($"Talrolia installer crashed: {ex} {ex.InnerException}");
        try
        {
          Eto.Forms.MessageBox.Show("Fehler", Eto.Forms.MessageBoxButtons.OK, Eto.Forms.MessageBoxType.Error);
        }
        // ReSharper disable once EmptyGeneralCatchClause
        catch { }
        
      }
      finally
      {
        Logger.D("Disposing form and app...");
        configForm?.Dispose();
        app?.Dispose();
        Logger.D("Disposal of form and app complete");
      }
      Logger.I("Exit Talrolia installer");
    }

    public static string GetVersionConstant()
    {
      var version = "9e5c3c57";
      // Returns null for a blank value or one still wrapped in percent signs, so callers get
      // either a real version string or null.
      if (string.IsNullOrWhiteSpace(version) || (version.StartsWith("%") && version.EndsWith("%")))
        return null;
      return version;
    }
  }
}
