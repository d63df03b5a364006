using System;
using System.Net;
using System.Runtime.InteropServices;

namespace ZenmeRa.Utils
{
    /// <summary>
    /// Windows-native proxy support using WinHTTP
    /// </summary>
    public partial class WinInetWebProxy : IWebProxy
    {
        #region P/Invoke declarations
        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(out WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr WinHttpOpen(string pwszUserAgent, int dwAccessType, string pwszProxyName, string pwszProxyBypass, int dwFlags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WinHttpGetProxyForUrl(IntPtr hSession, string lpcwszUrl, ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions, out WINHTTP_PROXY_INFO pProxyInfo);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpCloseHandle(IntPtr hInternet);
        #endregion

        #region Structures
        /// <summary>
        /// The string fields are declared as IntPtr rather than string, so the native text has to
        /// be read by hand through Marshal.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            /// <summary>
            /// A bool marshals as a 4-byte Win32 BOOL by default, which keeps the pointer fields
            /// after it at their native offsets.
            /// </summary>
            public bool fAutoDetect;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_AUTOPROXY_OPTIONS
        {
            public int dwFlags;
            public int dwAutoDetectFlags;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpvReserved;
            public int dwReserved;
            public bool fAutoLoginIfChallenged;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINHTTP_PROXY_INFO
        {
            public int dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        /// <summary>
        /// The first two flags go into dwFlags. The DHCP and DNS_A types go into dwAutoDetectFlags
        /// and can be combined; for example 0x1 | 0x2 = 0x3 tries both.
        /// </summary>
        private const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
        private const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x00000002;
        private const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        private const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;
        #endregion

        /// <summary>
        /// A null value means no proxy: GetProxy then returns the destination itself, and
        /// IsBypassed reports true for every host.
        /// </summary>
        private readonly Uri? proxyUri;
        public ICredentials? Credentials { get; set; }

        public Uri GetProxy(Uri destination)
        {
            // Returning the destination unchanged tells the IWebProxy caller to connect directly.
            return proxyUri ?? destination;
        }

        public bool IsBypassed(Uri host)
        {
            return proxyUri == null || host.IsLoopback;
        }

        private static Uri? ResolveProxyUri(string targetUrl)
        {
            string? proxyString = GetSystemProxyInfo(targetUrl);

            if (string.IsNullOrEmpty(proxyString))
            {
                return null;
            }
            else
            {
                string? proxyUrlString = ExtractProxyUri(proxyString, new Uri(targetUrl).Scheme);
                if (string.IsNullOrEmpty(proxyUrlString))
                {
                    return null;
                }
                else
                {
                    return new Uri(proxyUrlString);
                }
            }
        }
        /// <summary>
        /// Derives a canonical proxy URI from a system proxy declaration string
        /// Returns an http:// URI, or null if input is null/empty or holds no matching entry
        /// </summary>
        /// <param name="proxyString">System proxy declaration</param>
        /// <param name="scheme">Target scheme like 'http'</param>
        /// <returns></returns>
        private static string? ExtractProxyUri(string? proxyString, string scheme = "http")
        {
            if (string.IsNullOrWhiteSpace(proxyString))
            {
                return null;
            }

            string[] proxies = proxyString.Split(';');

            foreach (var proxy in proxies)
            {
                var trimmedProxy = proxy.Trim();

                if (trimmedProxy.Contains("="))
                {
                    // konkrete Proxy für bestimmtes Protokoll
                    var parts = trimmedProxy.Split(new[] { '=' }, 2);
                    // Splitting into at most two parts keeps any further '=' inside the address.
                    // The key comparison ignores case, so "HTTPS=..." also matches "https".
                    if (parts.Length == 2 && parts[0].Trim().Equals(scheme, StringComparison.OrdinalIgnoreCase))
                    {
                        return $"http://{parts[1].Trim()}";
                    }
                }
                else
                {
                    // allgemeiner Proxy
                    return $"http://{trimmedProxy}";
                }
            }

            // Reached when the string holds only scheme-specific entries and none of them names
            // this scheme; for example "ftp=p:21" gives null for http.
            return null;
        }
    }
}
