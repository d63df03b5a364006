using System.Net;
using FendeLia.General.Helper;
using ZenmeRa.Utils;

namespace ZenmeRa.Core;

public static class Settings
{
    /// <summary>
    /// The user's system proxy configuration on Windows; elsewhere null, so callers fall back to
    /// their defaults.
    /// </summary>
    public static IWebProxy GetWebProxyFromConfig()
    {
        return OsHelper.OnWindows() ? new WinInetWebProxy(ServerCommunication.MainServerHttps) : null;
    }
}
