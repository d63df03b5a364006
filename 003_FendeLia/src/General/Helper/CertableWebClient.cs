/*
 * WebClient subclass that, on every HTTP request it creates, attaches an optional client
 * certificate and sets the Accept and User-Agent headers, with fixed defaults when none were
 * given. Addresses that do not produce an HttpWebRequest throw from GetWebRequest.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace FendeLia.General.Helper
{
    public class CertableWebClient : WebClient
    {
        private readonly X509Certificate2 certificate;
        private readonly string userAgentHeader;
        private readonly string acceptHeader;

        public CertableWebClient()
        {

        }

        public CertableWebClient(X509Certificate2 cert, string userAgent = null, string acceptHeader = null)
        {
            this.certificate = cert;
            this.userAgentHeader = userAgent;
            this.acceptHeader = acceptHeader;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            if (base.GetWebRequest(address) is HttpWebRequest request)
            {
                if (certificate != null)
                {
                    request.ClientCertificates.Add(certificate);
                }

                // The parameterless constructor leaves all three fields null, so its requests
                // carry no certificate and both default headers.
                request.Accept = acceptHeader ?? "*";
                request.UserAgent = userAgentHeader ?? "PRITEZO CertableWebClient";

                return request;
            }

            throw new Exception("not an http request, TODO");
        }
    }
}
