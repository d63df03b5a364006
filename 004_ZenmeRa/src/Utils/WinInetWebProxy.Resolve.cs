/*
 * Finds the proxy that the current user's Windows settings would use for one URL, through WinHTTP:
 * a fixed proxy from those settings is returned as it stands, and otherwise WinHTTP evaluates the
 * auto config script or auto detection for that URL. Null stands for no proxy or for a WinHTTP
 * call that failed. The strings WinHTTP allocates are copied into managed strings first and
 * released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenmeRa.Utils
{
    public partial class WinInetWebProxy
    {
        /// <summary>
        /// The resolving session itself goes direct, so fetching the script or running detection
        /// does not pass through a proxy.
        /// </summary>
        private const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;

        /// <summary>
        /// Resolves the proxy the system would use for targetUrl once, at construction.
        /// </summary>
        public WinInetWebProxy(string targetUrl)
        {
            proxyUri = ResolveProxyUri(targetUrl);
        }

        /// <summary>
        /// The current user's proxy string: the fixed proxy if one is set, otherwise the result of
        /// auto detection or the auto config script; null when there is none.
        /// </summary>
        private static string? GetSystemProxyInfo(string targetUrl)
        {
            // If the settings cannot be read, nothing was allocated yet, so this return sits
            // before the try whose finally frees the strings.
            if (!WinHttpGetIEProxyConfigForCurrentUser(out var ieConfig))
            {
                return null;
            }

            try
            {
                // A fixed proxy wins even when auto detection or a script is also set, and
                // targetUrl plays no part on this path.
                if (ieConfig.lpszProxy != IntPtr.Zero)
                {
                    return Marshal.PtrToStringUni(ieConfig.lpszProxy);
                }

                if (!ieConfig.fAutoDetect && ieConfig.lpszAutoConfigUrl == IntPtr.Zero)
                {
                    return null;
                }

                // A script URL takes precedence over detection: with both set, only
                // WINHTTP_AUTOPROXY_CONFIG_URL is used. fAutoLoginIfChallenged lets WinHTTP answer
                // an authentication challenge on the script download with the user's credentials.
                var options = new WINHTTP_AUTOPROXY_OPTIONS
                {
                    dwFlags = ieConfig.lpszAutoConfigUrl != IntPtr.Zero ? WINHTTP_AUTOPROXY_CONFIG_URL : WINHTTP_AUTOPROXY_AUTO_DETECT,
                    dwAutoDetectFlags = WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A,
                    lpszAutoConfigUrl = ieConfig.lpszAutoConfigUrl,
                    fAutoLoginIfChallenged = true
                };

                IntPtr session = WinHttpOpen("Talrolia", WINHTTP_ACCESS_TYPE_NO_PROXY, null, null, 0);
                if (session == IntPtr.Zero)
                {
                    return null;
                }

                try
                {
                    if (!WinHttpGetProxyForUrl(session, targetUrl, ref options, out var proxyInfo))
                    {
                        return null;
                    }

                    // The proxy string is copied before the unmanaged strings are freed on the
                    // next lines; a null pointer here means direct access.
                    string? proxy = proxyInfo.lpszProxy != IntPtr.Zero ? Marshal.PtrToStringUni(proxyInfo.lpszProxy) : null;
                    Marshal.FreeHGlobal(proxyInfo.lpszProxy);
                    Marshal.FreeHGlobal(proxyInfo.lpszProxyBypass);
                    return proxy;
                }
                finally
                {
                    // The session is closed on every path once it was opened, including the failed
                    // lookup.
                    WinHttpCloseHandle(session);
                }
            }
            finally
            {
                // This also runs after the early fixed-proxy return; that value was already copied
                // into a managed string.
                Marshal.FreeHGlobal(ieConfig.lpszAutoConfigUrl);
                Marshal.FreeHGlobal(ieConfig.lpszProxy);
                Marshal.FreeHGlobal(ieConfig.lpszProxyBypass);
            }
        }
    }
}
