/*
 * Finds and installs client certificates through a platform-specific ICertManager, the Windows
 * manager or MacOsCertManager. The installed certificate's serial is taken from the C2LEnc config
 * first. If that serial matches no certificate, lines from a custom config file are tried, from
 * the current path or else the legacy path; each line may hold a serial or, on Windows, an issuer
 * name. GetClientCertParam and AutoGetCertificate build on that lookup and log failures instead of
 * throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZenmeRa.Core;
using ZenmeRa.Gui;
using ZenmeRa.Utils;
using FendeLia.General.Certificates;
using FendeLia.General.Helper;
using FendeLia.General.Logging;

namespace ZenmeRa.HELPERS;

public static class ClientCertificateHelper
{
    /// <summary>
    /// Each get builds a fresh manager and overwrites the field. On other OSes it only logs a
    /// warning and returns the previous field value, which is null if nothing was ever set.
    /// </summary>
    private static ICertManager CertManager
    {
        get
        {
            if (OsHelper.OnWindows())
                _certManager = new FendeLia.Windows.Certificates.CertManager();
            else if (OsHelper.OnMacOs())
                _certManager = new MacOsCertManager();
            else Logger.W("ClientCertificates are not supported on this OS.");
            return _certManager;
        }
    }


    private static ICertManager _certManager;

    /// <param name="pfxFilePath">The path to the pfx to install</param>
    /// <param name="certSerialNum">The newly installed certificates serial number</param>
    public static void InstallCertificate(string pfxFilePath, string password, out string certSerialNum)
    {
        var pfxFileInfo = new FileInfo(pfxFilePath);
        // Rejects a missing file, or one larger than 50 * 1024 = 51200 bytes, before the manager
        // sees it.
        if (!pfxFileInfo.Exists || pfxFileInfo.Length > 50 * 1024)
            throw new Exception("Invalid client certificate file (does not exist or exceeds max size)");

        CertManager.InstallCertificate(pfxFilePath, password, out certSerialNum);
    }

    public static X509Certificate2 GetCertificateBySerial(string certSerialNum)
    {
        return CertManager.GetCertificateBySerial(certSerialNum);
    }

    public static X509Certificate2 GetCertificateByIssuerName(string issuerName)
    {
        // Issuer lookup exists only on the Windows manager, so the cast is guarded by the OS
        // check. Other OSes get null.
        if (OsHelper.OnWindows())
            return ((FendeLia.Windows.Certificates.CertManager)CertManager).GetCertificateByIssuerName(
                issuerName);

        return null;
    }

    public static string GetInstalledClientCertificateSerialNumber()
    {
        string cfgSerial = null;
        try
        {
            // A failed config read is only logged. cfgSerial stays null and still goes through the
            // lookup below.
            cfgSerial = C2LEncHelper.GetClientCertSerial();
        }
        catch (Exception e)
        {
            Logger.D(
                "Could not read client certificate serial from enc config due to " + e.Message);
        }

        // With MacOsCertManager, a null serial matches the stored certificate whatever its serial
        // is.
        X509Certificate2 certBySerial = GetCertificateBySerial(cfgSerial);
        if (certBySerial != null)
            return cfgSerial;

        try
        {
            // The legacy path is used only when the current custom config file does not exist.
            var custClCertCfg = Paths.Instance.ClientcertCustomConfig();
            if (!File.Exists(custClCertCfg))
                custClCertCfg = Paths.Instance.LegacyClientcertCustomConfig();
            if (!File.Exists(custClCertCfg))
            {
                if (cfgSerial == null)
                    Logger.D(
                        "Cannot read certificate with serial=" + cfgSerial);
                Logger.D(
                    "Custom clientcert config does not exist (if needed, create it at " +
                    Paths.Instance.ClientcertCustomConfig() + ").");
                return null;
            }

            Logger.D(
                $"Serial {cfgSerial} does not correspond to a certificate, looking for a " +
                $"client certificate serial in {custClCertCfg} ");

            var lines = File.ReadAllLines(custClCertCfg);
            // Lines are tried in file order, and the first one that matches by serial, or failing
            // that by issuer name, wins.
            foreach (var line in lines)
            {
                var entry = line.Trim();
                if (GetCertificateBySerial(entry) != null)
                    return entry;
                if (GetCertificateByIssuerName(entry) != null)
                    return GetCertificateByIssuerName(entry).SerialNumber;
            }
        }
        catch (Exception e)
        {
            Logger.D("Get certificate serial/issuer from file failed (" + e.Message + ")");
        }

        return null;
    }

    public static string GetClientCertParam(string paramName = "certificate")
    {
        string serial = null;
        try
        {
            serial = GetInstalledClientCertificateSerialNumber();
        }
        catch (Exception e)
        {
            Logger.W("GetInstalledClientCertificateSerialNumber failed with error " + e.Message);
        }

        // Returns an empty string rather than null so callers can append the result directly. For
        // example, serial 01AB with the default name gives " certificate=01AB", including the
        // leading space.
        if (string.IsNullOrWhiteSpace(serial))
            return string.Empty;
        return " " + paramName + "=" + serial;
    }

    public static X509Certificate2 AutoGetCertificate()
    {
        X509Certificate2 cert = null;
        string certConfigSerial = null;

        try
        {
            certConfigSerial = GetInstalledClientCertificateSerialNumber();
            if (certConfigSerial != null)
                Logger.D("Found client certificate configuration (serial " + certConfigSerial + ")");

            // The serial is passed on even when it is null, which leaves the outcome to the
            // platform manager.
            cert = GetCertificateBySerial(certConfigSerial);
            if (cert != null)
                Logger.D(
                    $"Found client certificate ({cert.SubjectName.Format(false)}, serial {cert.SerialNumber})");
        }
        catch (Exception e)
        {
            Logger.D(
                $"Automatically fetch certificate failed (serial {certConfigSerial}, error {e.Message})");
        }

        if (cert == null)
            Logger.D("AutoGetCertificate could not return a certificate.");
        return cert;
    }
}
