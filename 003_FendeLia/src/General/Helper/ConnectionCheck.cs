using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using FendeLia.General.Logging;

namespace FendeLia.General.Helper
{
    public class ConnectionCheck
    {
        public class TimeoutWebClient : WebClient
        {
            private readonly X509Certificate2 clientCert;
            private readonly string userAgentHeader;
            private readonly IWebProxy proxy;
            private readonly string acceptHeader;

            public TimeoutWebClient(X509Certificate2 clientCert = null, string userAgent = null, IWebProxy proxy = null, string acceptHeader = null)
            {
                this.clientCert = clientCert;
                this.userAgentHeader = userAgent;
                this.proxy = proxy;
                this.acceptHeader = acceptHeader;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                if (base.GetWebRequest(address) is HttpWebRequest request)
                {
                    request.UserAgent = userAgentHeader ?? "PRITEZO TimeoutWebClient";
                    request.Accept = acceptHeader ?? "*";
                    request.Proxy = proxy;
                    // Redirects are not followed, so a 3xx answer is raised as a WebException and
                    // handled by the caller's status check.
                    request.AllowAutoRedirect = false;
                    request.Timeout = 2000;

                    if (clientCert != null)
                    {
                        try
                        {
                            request.ClientCertificates.Add(clientCert);
                        }
                        catch (Exception ex)
                        {
                            Logger.D($"Cannot use client certificates at ConnectionCheck, {ex})");
                        }
                    }

                    return request;
                }

                throw new Exception("not an http request, TODO");
            }
        }
       
        /// <summary>
        /// A successful open counts as connected whatever the response body is; 403, 404 and 400
        /// also count as connected.
        /// </summary>
        public static bool CheckForInternetConnection(string httpAddress = "http://clients3.google.com/generate_204", X509Certificate2 clientCert = null, string userAgent = null, IWebProxy proxy = null)
        {
            try
            {
                using var client = new TimeoutWebClient(clientCert: clientCert, userAgent: userAgent, proxy: proxy);
                using var stream = client.OpenRead(httpAddress);

                // only proof response (which means that there is an internet connection), but do not use it as it could be a captcha or something else.
                return true;
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    if (ex.Response is HttpWebResponse response)
                    {

                        if (response.StatusCode == HttpStatusCode.Forbidden ||
                            response.StatusCode == HttpStatusCode.NotFound ||
                            response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            Logger.D("Webclient threw exception at CheckForInternetConnection but http statuscode exists " +
                                        $"(was '{response.StatusCode}') -> Internet connection success.");

                            // this is nasty, but we might get a status code of 403/404 from this request, which would result 
                            // in a web exception (for 403 and 404 at least). But no matter which code it is, it proofs that
                            // the remote server could be reached, which is all we're after. So return true, even though
                            // result is not what you'd expect when no exception is thrown.
                            return true;
                        }
                    }
                }

                Logger.D("Assuming no Internet connection, because of WebException error: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                Logger.D("Assuming no Internet connection, because of error: " + ex.Message);
                return false;
            }
        }

        public static async Task<bool> CheckTcpConnection(string host, int port, int timeout = 1000)
        {
            try
            {
                using var client = new TcpClient();
                var connectionTask = client.ConnectAsync(host, port);

                // A timeout returns false, and disposing the client ends the connect attempt; a
                // refused connection throws and is also reported as false.
                return (await Task.WhenAny(connectionTask, Task.Delay(timeout)) == connectionTask && client.Connected);
            }
            catch (Exception ex)
            {
                Logger.W($"CheckTcpConnection for {host}:{port} failed due to {ex.Message}");
                return false;
            }
        }
    }
}
