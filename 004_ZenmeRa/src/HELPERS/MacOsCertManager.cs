using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ZenmeRa.Utils;
using FendeLia.General.Certificates;
using FendeLia.General.Logging;
using FendeLia.MacOS.Certificates;

namespace ZenmeRa.HELPERS;

/// <summary>
/// Keeps the client certificate in a local pfx file protected by a generated key, instead of
/// relying on the keychain alone.
/// </summary>
public class MacOsCertManager : ICertManager
{
    readonly CertManager macCertManager = new CertManager();

    #region Implementation of ICertManager

    public void InstallCertificate(string pfxFilePath, string password, out string certSerialNum)
    {
        var certificate = macCertManager.InstallCertificate(pfxFilePath, password, out certSerialNum);
        
        // Do not pass the specific user password for client certificate into keychain.
        // We only store that private key in configuration as auto-import will set the key 'exportable'
        // when importing clientcert to keychain.
        // When we publish the client certificate file (with private key), we cannot
        // export it in the first place and we store it ourselves.
        try
        {
            // Re-exports with a generated key so the user's pfx password is never stored.
            byte[] privKeyEncPfxFile = certificate.Export(X509ContentType.Pfx, Keygen.Instance.GetKey("KEYGEN_SEED_PLACEHOLDER"));
            File.WriteAllBytes(Paths.Instance.ClientcertFile(), privKeyEncPfxFile);
        }
        catch (System.Exception e)
        {
            // A failed file write is only logged, so installation into the keychain still stands.
            Logger.W("Failed to install client certificate into file (due to " + e + ")");
        }
    }

    public X509Certificate2 GetCertificateBySerial(string certSerial = null)
    {
        try
        {
            // Without the file no certificate exists here, regardless of what the keychain holds.
            if (!File.Exists(Paths.Instance.ClientcertFile()))
            {
                Logger.I("No client certificate at " + Paths.Instance.ClientcertFile(), nameof(GetCertificateBySerial));
                return null;
            }

            var certificate = new X509Certificate2(Paths.Instance.ClientcertFile(), Keygen.Instance.GetKey("KEYGEN_SEED_PLACEHOLDER"));
            // A null serial accepts the stored certificate; a different serial gives null.
            if (certificate.SerialNumber == certSerial || certSerial == null)
            {
                return certificate;
            }
        }
        catch (Exception e)
        {
            Logger.W($"Client certificate could not be loaded from file (Error: {e})");
        }

        return null;
    }

    /// <summary>
    /// The explicit interface version returns the certificate reloaded from the written file, so it
    /// is null if that write failed.
    /// </summary>
    X509Certificate2 ICertManager.InstallCertificate(string pfxFilePath, string password, out string certSerialNum)
    {
        InstallCertificate(pfxFilePath, password, out certSerialNum);
        return GetCertificateBySerial(certSerialNum);
    }

    /// <summary>
    /// Only installs from a file path are supported on macOS.
    /// </summary>
    public X509Certificate2 InstallCertificate(byte[] pkcs12, string password, out string certSerialNum, X509KeyStorageFlags storageFlags = X509KeyStorageFlags.DefaultKeySet)
    {
        throw new NotSupportedException("Installing a certificate from raw data is not supported on macOS.");
    }

    public X509Certificate2 InstallCertificate(X509Certificate2 certificate)
    {
        throw new NotSupportedException("Installing a certificate object is not supported on macOS.");
    }

    #endregion
}
