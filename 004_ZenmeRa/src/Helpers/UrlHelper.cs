using System;

namespace ZenmeRa.Helpers;

public static class UrlHelper
{
    public enum ProtocolPrefix
    {
        Https
    }

    /// <summary>
    /// Trims the url and its trailing slashes, and puts the prefix in front when it has no
    /// scheme, e.g. "server.example/" gives "https://server.example".
    /// </summary>
    public static string NormalizeUrl(string url, ProtocolPrefix prefix)
    {
        string normalized = url.Trim().TrimEnd('/');
        if (!normalized.Contains("://"))
        {
            normalized = prefix.ToString().ToLowerInvariant() + "://" + normalized;
        }
        return normalized;
    }
}
