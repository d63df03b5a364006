/*
 * Downloads a file in the background after checking with a HEAD request that the URL answers 200
 * OK. Progress percentages from the web client are forwarded to the delegate given at
 * construction. Any failure to start is raised as DownloadException.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using FendeLia.General.ErrorHandling;
using FendeLia.General.Logging;

namespace FendeLia.General.Helper
{
    public class AsyncFileDownloader : IDisposable
    {
        public delegate void DownloadProgress(int progress);

        private readonly DownloadProgress appDelegate;

        public AsyncFileDownloader(DownloadProgress downloadProgress)
        {
            // ServicePointManager settings are process-wide, so each construction changes the
            // protocols for every later request in the process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
            appDelegate = downloadProgress;
        }
        
		/// <summary>
		/// No resource is kept between calls, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}

		public void Download(string url, string fullFileName)
        {
            if (IsValidDownload(url))
            {
                try
                {
                    using var wc = new CertableWebClient();
                    wc.DownloadProgressChanged += OnDownloadProgressChanged;
                    // DownloadFileAsync returns once the transfer has begun. Progress then reaches
                    // appDelegate through OnDownloadProgressChanged.
                    wc.DownloadFileAsync(new Uri(url), fullFileName);
                }
                catch(Exception e)
                {
                    // Keeps the original error as the inner exception.
                    throw new DownloadException(e.Message, e);
                }
            }
            else
            {
                throw new DownloadException("Downloadlink is not reachable");
            }
        }

        protected void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs args)
        {
            appDelegate(args.ProgressPercentage);
        }

        //see https://stackoverflow.com/a/28399202
        protected bool IsValidDownload(string url, X509Certificate2 certificate = null)
        {
            // Any WebException, including an error status or the 3000 ms timeout, gives false, and
            // so does a response whose status is not 200 OK. The optional certificate is attached
            // for servers that demand a client certificate.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 3000;
            request.Method = "HEAD";
            if (certificate != null)
            {
                request.ClientCertificates.Add(certificate);
            }

            try
            {
                using var response = (HttpWebResponse)request.GetResponse();

                return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }

        }
    }
}
