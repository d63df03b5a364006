using System.Security.Cryptography.X509Certificates;

namespace FendeLia.General.Certificates
{
    /// <summary>
    /// Installs client certificates into the system's store and finds them again by serial number.
    /// </summary>
    public interface ICertManager
    {
        /// <summary>
        /// Returns null when no certificate has this serial number.
        /// </summary>
        X509Certificate2 GetCertificateBySerial(string certSerialNum);

        /// <summary>
        /// Installs the certificate of a pfx file and returns it with its serial number.
        /// </summary>
        X509Certificate2 InstallCertificate(string pfxFilePath, string password, out string certSerialNum);

        /// <summary>
        /// Installs the certificate of PKCS#12 data and returns it with its serial number.
        /// </summary>
        X509Certificate2 InstallCertificate(
            byte[] pkcs12,
            string password,
            out string certSerialNum,
            X509KeyStorageFlags storageFlags = X509KeyStorageFlags.DefaultKeySet);

        /// <summary>
        /// Installs the given certificate and returns it.
        /// </summary>
        X509Certificate2 InstallCertificate(X509Certificate2 certificate);
    }
}
