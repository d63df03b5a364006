/*
 * Installs certificates into the macOS login keychain. Only the overload taking a PFX file path is
 * implemented: it runs the security tool's import command, waits for its exit code, then loads the
 * same file to return the certificate and its serial number.
 */
using FendeLia.General.Certificates;
using FendeLia.General.Helper;
using FendeLia.General.Logging;
using FendeLia.General.ModuleStarter;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace FendeLia.MacOS.Certificates
{
	public class CertManager : ICertManager
	{
		private const string USER_LOGIN_KEYCHAIN = "~/Library/Keychains/login.keychain";
		/// <inheritdoc/>
		public X509Certificate2 GetCertificateBySerial(string certSerialNum)
		{
			throw new NotSupportedException();
		}

		/// <inheritdoc/>
		public X509Certificate2 InstallCertificate(
		byte[] pkcs12,
		string password,
		out string certSerialNum,
		X509KeyStorageFlags storageFlags = X509KeyStorageFlags.DefaultKeySet)
		{
			throw new NotSupportedException();
		}
		/// <inheritdoc/>
		public X509Certificate2 InstallCertificate(
			X509Certificate2 certificate)
		{
			throw new NotSupportedException();
		}

		// Returns certificate and serialNumber
		/// <inheritdoc/>
		public X509Certificate2 InstallCertificate(string pfxFilePath, string password, out string certSerialNum)
		{
            // The exit callback can run on another thread, so it reports back through this event
            // and a nullable exit code.
            var resetEvent = new AutoResetEvent(false);
            int? exitcode = null;

            // Double quotes in the path and the password are backslash-escaped so each stays a
            // single quoted argument.
            OnetimeModuleStarter.Start(
                "security",
                $"import \"{pfxFilePath?.Replace("\"", "\\\"")}\" -k \"{PathHelper.CompleteMacOsUserPath(USER_LOGIN_KEYCHAIN)}\" -P \"{password?.Replace("\"", "\\\"")}\"",
                exitAction: (retcode) =>
                {
                    exitcode = retcode;
                    resetEvent.Set();
                });

            if(!resetEvent.WaitOne(TimeSpan.FromSeconds(10)))
            {
                Logger.D("timeout at install certificate");
            }

            // After a timeout, exitcode is still null, and null != 0 is true, so a timeout also
            // throws.
            if (exitcode != 0)
            {
                throw new Exception($"MacOS returned exitcode {exitcode}, certificate installation failed.");
            }
            Logger.D($"Certificate installation success ('security import' returned exitcode {exitcode}).");

            // The certificate is read again from the file, because the import returns only an exit
            // code.
            var installedCert = new X509Certificate2(
                pfxFilePath,
                password);
            
            certSerialNum = installedCert.SerialNumber;
            return installedCert;
        }
    }
}
