/*
 * Builds the absolute labexchange listing URL for one file type on a server. It returns null when
 * the combined URL is not http or https.
 */
using System;
using FendeLia.General.Logging;
using ZenmeRa.Enums;

namespace ZenmeRa.HELPERS;

public static class LcUrlHelper
{
    public static string GetLeListUrl(LeType type, string serverUrl, int aid, string arztPassKey)
    {
        string scriptUri;
        // The nested url query is already percent-encoded (%2F is '/', %3F is '?', %3D is '='), so
        // the function name below is appended directly after func=.
        var uri = $"index.php?ID={aid}&key={arztPassKey}&url=labexchange%2Findex.php%3Ffunc%3D";
        switch (type)
        {
            case LeType.Ldt:
                scriptUri = "listFiles";
                break;
            case LeType.Pdf:
                scriptUri = "listPDFFiles";
                break;
            case LeType.So:
                scriptUri = "sonstigefiles";
                break;
            case LeType.Hl7:
                scriptUri = "listHL7Files";
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
        uri += scriptUri;

        if (Uri.TryCreate(new Uri(serverUrl), uri, out var url) &&
            (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
        {
            return url.AbsoluteUri;
        }

        return null;
    }
}
