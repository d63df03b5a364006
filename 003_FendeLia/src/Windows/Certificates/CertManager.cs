/*
 * Manages certificates in the current user's personal store on Windows. It installs them from
 * PKCS#12 bytes, a PFX file or a certificate object, and finds them by serial number or issuer
 * name. It also lists the certificates that have a private key, each under a readable label. Each
 * lookup searches twice, first among certificates that pass validation and then among all matches,
 * so a valid certificate wins over an expired one with the same serial or issuer.
 */
using FendeLia.General.Certificates;
using FendeLia.General.Logging;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace FendeLia.Windows.Certificates
{
    public class CertManager : ICertManager
    {
        /// <inheritdoc/>
        public X509Certificate2 GetCertificateBySerial(string certSerialNum)
        {
            // A null serial returns null here instead of reaching Find.
            if (certSerialNum == null)
            {
                Logger.D("Cannot fetch certificate by serial number if it is null.");
                return null;
            }

            X509Certificate2 certificate = null;

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                // Read-only access is enough for Find, and the using block closes the store.
                store.Open(OpenFlags.ReadOnly);

                // Valid Verification
                var cers = store.Certificates.Find(
                    X509FindType.FindBySerialNumber,
                    certSerialNum,
                    true);
                // When several certificates match, the first one in store order is returned.
                if (cers.Count > 0)
                {
                    certificate = cers[0];
                    return certificate;
                }

                // Expired Verification
                cers = store.Certificates.Find(
                    X509FindType.FindBySerialNumber,
                    certSerialNum,
                    false);
                // The second pass, with validOnly false, also finds expired or otherwise invalid
                // certificates.
                if (cers.Count > 0)
                {
                    certificate = cers[0];
                }
            }

            return certificate;
        }

        /// <inheritdoc/>
        public X509Certificate2 InstallCertificate(
            byte[] pkcs12,
            string password,
            out string certSerialNum,
            X509KeyStorageFlags storageFlags = X509KeyStorageFlags.DefaultKeySet)
        {
            if (pkcs12 == null)
            {
                throw new ArgumentNullException("cert");
            }

            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }

            // The key is always persisted: a certificate in the store is of no use without it.
            var installedCert = new X509Certificate2(pkcs12, password, storageFlags | X509KeyStorageFlags.PersistKeySet);
            // Installs into the current user's personal store, the same store that the lookup
            // methods search.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(installedCert);
            store.Close();

            // This serial number can be passed to GetCertificateBySerial later to find the same
            // certificate.
            certSerialNum = installedCert.SerialNumber;
            Logger.D(
                $"Installed client certificate with HasPrivateKey={installedCert.HasPrivateKey}, "
                + $"Thumbprint={installedCert.Thumbprint}, FriendyName={installedCert.FriendlyName}, "
                + $"IssuerName={installedCert.IssuerName.Name}");

            return installedCert;
        }

        /// <inheritdoc />
        public X509Certificate2 InstallCertificate(X509Certificate2 certificate)
        {
            if(certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            // The certificate is added as given, so whether its key is kept depends on the flags
            // it was loaded with. The other overloads add PersistKeySet.
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
            store.Close();

            Logger.D(
                $"Installed client certificate with HasPrivateKey={certificate.HasPrivateKey}, "
                + $"Thumbprint={certificate.Thumbprint}, FriendyName={certificate.FriendlyName}, "
                + $"IssuerName={certificate.IssuerName.Name}");

            return certificate;
        }

        // Returns certificate and serialNumber
        /// <inheritdoc/>
        public X509Certificate2 InstallCertificate(string pfxFilePath, string password, out string certSerialNum)
        {

            // Unlike the byte-array overload, the flags here are fixed: the key goes into the user
            // key set, is persisted and can be exported again. There are no null checks, so errors
            // come from the constructor.
            var installedCert = new X509Certificate2(
                pfxFilePath,
                password,
                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(installedCert);
            store.Close();

            certSerialNum = installedCert.SerialNumber;
            Logger.D(
            $"Installed client certificate with HasPrivateKey={installedCert.HasPrivateKey}, "
            + $"Thumbprint={installedCert.Thumbprint}, FriendyName={installedCert.FriendlyName}, "
            + $"IssuerName={installedCert.IssuerName.Name}");
            return installedCert;
        }

        /// <summary>
        /// Uses the same two passes as GetCertificateBySerial and returns null if neither pass
        /// finds anything.
        /// </summary>
        public X509Certificate2 GetCertificateByIssuerName(string issuerName)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                // Valid Verification
                var cers = store.Certificates.Find(
                    X509FindType.FindByIssuerName,
                    issuerName,
                    true);
                if (cers.Count > 0)
                {
                    return cers[0];
                }

                // Expired Verification
                cers = store.Certificates.Find(
                    X509FindType.FindByIssuerName,
                    issuerName,
                    false);
                if (cers.Count > 0)
                {
                    return cers[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a new list on each call.
        /// </summary>
        public IList<Tuple<string, X509Certificate2>> GetSystemCertificates()
        {
            return GetSystemCertificatesInternal();
        }

        private List<Tuple<string, X509Certificate2>> GetSystemCertificatesInternal()
        {
            var result = new List<Tuple<string, X509Certificate2>>();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    if (!cert.HasPrivateKey) continue;
                    // The label joins "Certificate ", the serial, the email name in angle
                    // brackets, the subject in parentheses and the issuer's DNS name. The tuple
                    // pairs that label with the certificate, and only certificates with a private
                    // key get this far.
                    string name =
                        $"Certificate {cert.SerialNumber} <{cert.GetNameInfo(X509NameType.EmailName, false)}> ({cert.SubjectName.Format(false)}), issued by {cert.GetNameInfo(X509NameType.DnsName, true)}";
                    result.Add(new(name, cert));
                }
            }

            return result;
        }
    }
}
