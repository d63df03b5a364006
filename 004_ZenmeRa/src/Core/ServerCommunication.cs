/*
 * Builds a request URL by appending a caller-supplied value to one of two fixed service endpoints,
 * then fetches the whole response body as UTF-8 text. Both public methods pass their URL to
 * ReadUrl, which returns a (url, error) tuple. On any exception, ReadUrl logs it and returns an
 * error message instead of throwing.
 */
using FendeLia.General;
using FendeLia.General.Logging;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace ZenmeRa.Core
{
    public static class ServerCommunication
    {
        //Main Server für die normalen Aufrufe
        public const string MainServerDomain = "mainserver.example";
        public const string MainServerHttps = "https://" + MainServerDomain;
        /// <summary>
        /// The kennung parameter comes last, so the caller's value is appended directly to the end
        /// of this string.
        /// </summary>
        public const string MainServerUrl = MainServerHttps + "/baseapi.php?keyx=YOUR_API_KEY&kennung=";

        //Domain der Server-Urls
        public const string UmsServerDomain = "urlservice.example";
        public const string UmsServerHttps = "https://" + UmsServerDomain;
        public const string UmsServerUrl = UmsServerHttps + "/labapps/ws_url.php?url=";

        public const string ServerUrlStringBeginId = "URLSTART|";
        public const string ServerUrlStringEndId = "|URLEND";

        //Holt die Url in UMS
        public static (string url, string error) RetrieveServerUrlFromUms(string kennung)
        {
            return ReadUrl(MainServerUrl + kennung, System.Text.Encoding.UTF8);
        }

        //Holt die Url in UMS
        public static (string url, string error) RetrieveWsServerUrlFromUms(string url)
        {
            return ReadUrl(UmsServerUrl + url, System.Text.Encoding.UTF8);
        }

        private static (string url, string error) ReadUrl(string umsUrl, System.Text.Encoding enc)
        {
            try
            {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(umsUrl);
                // Timeout is in milliseconds, so 3000000 allows 3000 seconds, i.e. 50 minutes, for
                // the response.
                wr.Timeout = 3000000;
                using (HttpWebResponse resp = (HttpWebResponse)wr.GetResponse())
                {
                    using (Stream stream = resp.GetResponseStream())
                    {
                        StreamReader sr = new StreamReader(stream, enc);
                        // The whole body is returned unparsed; error is null on success, so
                        // callers can test error for null.
                        return (sr.ReadToEnd(), null);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.E("error http conn " + ex.Message, null);
                // On failure url is an empty string rather than null, and error joins the
                // exception message with a German hint to check the connection and firewall.
                return ("", ex.Message + Environment.NewLine + "Bitte Internetverbindung prüfen und etwaige Firewallrestriktionen freigeben");
            }
        }
    }
}
