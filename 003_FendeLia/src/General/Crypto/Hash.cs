using System;
using System.Security.Cryptography;
using System.Text;

namespace FendeLia.General.Crypto
{
    /// <summary>
    /// Hashes as lowercase hex strings.
    /// </summary>
    public static class Hash
    {
        public static string Md5string(byte[] data)
        {
            return Convert.ToHexStringLower(MD5.HashData(data));
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text.
        /// </summary>
        public static string Sha256string(string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
