/*
 * Routes the installer's HTTP traffic through one shared static HttpClient. The static constructor
 * calls Init, which builds that client with an optional client certificate, default proxy
 * credentials and the configured proxy; Reinitialize repeats this so later calls use a new client.
 * GetUserdata posts login or id data to a customer server and turns the JSON answer into an
 * InstallerWorkflow result. The async ReadUrl downloads bytes, optionally reporting a 0 to 1
 * fraction through HttpClientExtensions and StreamExtensions; a synchronous ReadUrl uses
 * WebRequest for the UMS lookup.
 */
using ZenmeRa.HELPERS;
using ZenmeRa.Models;
using ZenmeRa.Utils;
using FendeLia.General;
using FendeLia.General.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Encoding = System.Text.Encoding;

namespace DaltaLor.Desktop
{
  internal class ServerCommunication
  {
    #region statics for the central operations
    public const string MAIN_SERVER_DOMAIN = "mainportal.example";
    public const string MAIN_SERVER_HTTPS = "https://" + MAIN_SERVER_DOMAIN;
    private const string MAIN_SERVER_URL = MAIN_SERVER_HTTPS + "/baseapi.php?keyx=YOUR_API_KEY&kennung=";
    public const string UMS_SERVER_DOMAIN = "ums.regionalportal.example";
    public const string UMS_SERVER_HTTPS = "https://" + UMS_SERVER_DOMAIN;
    private const string UMS_SERVER_URL = UMS_SERVER_HTTPS + "/labapps/ws_url.php?url=";

    /// <summary>
    /// Runs once before the first use of any static member, so HttpClient exists before any request
    /// is made.
    /// </summary>
    static ServerCommunication()
    {
      Init();
    }

    /// <summary>
    /// Call after changing ServerCommunicationParams, since the certificate choice is only read
    /// when the client is built.
    /// </summary>
    public static void Reinitialize()
    {
      Init();
    }

    private static void Init()
    {
      var clientHandler = new HttpClientHandler();
      try
      {
        // A serial supplied by the user selects that certificate; otherwise one is picked
        // automatically. A found certificate is attached manually; with none, the handler chooses
        // certificates itself.
        var clientCert = ServerCommunicationParams.UserSuppliedClientCertificateSerial != null
        ? ClientCertificateHelper.GetCertificateBySerial(ServerCommunicationParams.UserSuppliedClientCertificateSerial)
        : ClientCertificateHelper.AutoGetCertificate();
        if (clientCert != null)
        {
          clientHandler.ClientCertificates.Add(clientCert);
          clientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
          Logger.D($"Using ClientCertificateOption.Manual with cert {clientCert.SerialNumber} ({clientCert.SubjectName.Format(false)}), issued by {clientCert.GetNameInfo(X509NameType.DnsName, true)})");
        }
        else
        {
          clientHandler.ClientCertificateOptions = ClientCertificateOption.Automatic;
          Logger.D("Using ClientCertificateOption.Automatic");
        }
      }
      catch (Exception e)
      {
        Logger.D($"Cannot use client certificates at server communication, {e})");
        // Any failure while looking up or attaching a certificate falls back to a new handler
        // without certificates, so a partly configured one is not used.
        clientHandler = new HttpClientHandler();
      }
      try
      {
        // Lets the default proxy authenticate with the current user's network credentials; a
        // failure is only logged and the client is still built.
        clientHandler.DefaultProxyCredentials = CredentialCache.DefaultNetworkCredentials;
      }
      catch (Exception e)
      {
        Logger.D("Failed to set DefaultWebProxy.Credentials (" + e.Message + ")", nameof(ServerCommunication));
      }
      clientHandler.Proxy = global::ZenmeRa.Core.Settings.GetWebProxyFromConfig();
      HttpClient = new HttpClient(clientHandler);
    }

    /// <summary>
    /// Replaced by every Init call; the async requests in this class all go through it.
    /// </summary>
    private static HttpClient HttpClient;

    /// <summary>
    /// Appends kennung to the main server URL as is and returns the body as a string; a non-success
    /// status makes GetStringAsync throw HttpRequestException.
    /// </summary>
    public static async Task<string> GetUrlForKennung(string kennung)
    {
      string url = MAIN_SERVER_URL + kennung;
      return await HttpClient.GetStringAsync(url);
    }

    /// <summary>
    /// When lcId is given, its apid and hash identify the caller and kennung and password are not
    /// sent; otherwise the credentials are sent. OS, installer version, installation scope and,
    /// when available, the runtime description are added in both cases.
    /// </summary>
    public static async Task<InstallerWorkflow.TalroliaVersionRequestResult> GetUserdata(string customerserver, string kennung = null,
      string password = null, (int apid, string hash)? lcId = null)
    {
      var scriptUrl = $"{customerserver}/talrolia/ajax.php?namespace=lc&cls=ajaxGetLcInstallParams";
      string requestUrl = customerserver + "/talrolia/install.php";
      var keyValuePairs = new List<KeyValuePair<string, string>>();
      if (!lcId.HasValue)
      {
        keyValuePairs.Add(new KeyValuePair<string, string>("kennung", kennung));
        keyValuePairs.Add(new KeyValuePair<string, string>("password", password));
      }
      else
      {
        keyValuePairs.Add(new KeyValuePair<string, string>("apid", $"{lcId.Value.apid}"));
        keyValuePairs.Add(new KeyValuePair<string, string>("key", lcId.Value.hash));
      }
      keyValuePairs.Add(new KeyValuePair<string, string>("os", InstallerWorkflow.GetOsString()));
      keyValuePairs.Add(new KeyValuePair<string, string>("installerVersion", InstallerWorkflow.INSTALLER_VERSION_NUMBER.ToString()));
      keyValuePairs.Add(new KeyValuePair<string, string>("installation", Paths.Instance.IsInstalledAtCustomPath ? "global" : "user"));
      try
      {
        // If reading the runtime description throws, the field is left out and the request still
        // goes ahead.
        keyValuePairs.Add(new KeyValuePair<string, string>("runtime", RuntimeInformation.FrameworkDescription));
      }
      catch (Exception e)
      {
        Logger.D("Cannot determine runtime for ajaxGetLcInstallParams (" + e.Message + ")");
      }
      var response = await HttpClient.PostAsync(requestUrl, new FormUrlEncodedContent(keyValuePairs));

      // install.php is tried first; any reply not declared as application/json, including one
      // without a content type, makes the same form go to the ajax.php script, and only that
      // second reply is evaluated.
      if (response.Content.Headers.ContentType?.MediaType != "application/json")
                response = await HttpClient.PostAsync(scriptUrl, new FormUrlEncodedContent(keyValuePairs));
      var resultString = await response.Content.ReadAsStringAsync();
      Logger.D($"Received userdata json with statuscode {response.StatusCode} and length {resultString.Length}.");

      // Checks run in order: 400 on the final response means a client certificate is needed, an
      // empty body or invalid JSON is an invalid response, and only then are the JSON fields
      // inspected.
      if (response.StatusCode == HttpStatusCode.BadRequest)
        return new InstallerWorkflow.TalroliaVersionRequestResult
        {
          Error = InstallerWorkflow.TalroliaVersionRequestError.ClientCertRequired
        };

      if (resultString.Length < 1)
      {
        Logger.W("Userdata JSON request did not return a response. HTTP response headers: " +
                 $"Statuscode {response.StatusCode}, Version {response.Version}");
        return new InstallerWorkflow.TalroliaVersionRequestResult
        {
          Error = InstallerWorkflow.TalroliaVersionRequestError.InvalidResponseError
        };
      }
      var result = new InstallerWorkflow.UserSpecificTalroliaSetupParams();
      UserdataServerResponse parsedResponse;
      try
      {
        // A body of the literal null deserializes to null; that case reaches the final OtherError
        // return with MinInstallerVersion 0.
        parsedResponse = JsonConvert.DeserializeObject<UserdataServerResponse>(resultString);
      }
      catch (JsonException e)
      {
        Logger.W("Userdata response is no valid JSON (" + e.Message + ")");
        return new InstallerWorkflow.TalroliaVersionRequestResult
        {
          Error = InstallerWorkflow.TalroliaVersionRequestError.InvalidResponseError
        };
      }
      // Set before the error checks so even the OtherError result tells the caller the minimum
      // installer version; a missing value means 0.
      result.MinInstallerVersion = parsedResponse?.minInstallerVersion ?? 0;

      // Apart from the 400 case, success depends only on the JSON: an object without an error
      // field. Any error value, even an empty string, falls through to the error cases.
      if (parsedResponse != null && parsedResponse.error == null)
      {
        result.Version = parsedResponse.version;
        result.DisabledApids = parsedResponse.disabledApids;
        result.BrandColors = GetColorschemeFromDict(parsedResponse.colorscheme);
        result.Checksum = Array.Empty<byte>(); //temporary used for sls
        result.WsserverUrl = parsedResponse.wsserverurl;
        result.UmsUrl = parsedResponse.umsurl;
        result.ServerUrl = parsedResponse.serverurl;
        result.DownloadUrl = parsedResponse.downloadurl;
        // True only when features has a multiclient key whose value is true; missing features or
        // key yield false.
        result.IsMulticlientEnabled = parsedResponse.features != null && parsedResponse.features.ContainsKey("multiclient") && parsedResponse.features["multiclient"];
        result.Runtime = parsedResponse.runtime;
        // A missing forcelocalums means false.
        result.ForceLocalUms = parsedResponse.forcelocalums ?? false;
        return new InstallerWorkflow.TalroliaVersionRequestResult
        {
          Param = result
        };
      }
      // Only exactly 1 counts as wrong credentials; other values fall through.
      if (parsedResponse != null && parsedResponse.wrongUsernameOrPassword == 1)
      {
        return new InstallerWorkflow.TalroliaVersionRequestResult
        {
          Error = InstallerWorkflow.TalroliaVersionRequestError.WrongCredentials
        };
      }
      if (parsedResponse?.errorCode != null && parsedResponse.errorCode == "adminInstallationFeatureMissing")
      {
        return new InstallerWorkflow.TalroliaVersionRequestResult
        {
          Error = InstallerWorkflow.TalroliaVersionRequestError.AdminInstallationFeatureMissing
        };
      }
      // Param carries only MinInstallerVersion here, as no other field of result was filled.
      return new InstallerWorkflow.TalroliaVersionRequestResult
      {
        Error = InstallerWorkflow.TalroliaVersionRequestError.OtherError,
        Param = result
      };
    }

    /// <summary>
    /// Copies only the known color keys; missing keys, or no colorscheme at all, leave the
    /// Colorscheme defaults untouched.
    /// </summary>
    private static Colorscheme GetColorschemeFromDict(IReadOnlyDictionary<string, string> parsedResponseColorscheme)
    {
      var colorscheme = new Colorscheme();
      if (parsedResponseColorscheme == null)
        return colorscheme;
      if (parsedResponseColorscheme.ContainsKey("background"))
        colorscheme.Background = parsedResponseColorscheme["background"];
      if (parsedResponseColorscheme.ContainsKey("highlight"))
        colorscheme.Highlight = parsedResponseColorscheme["highlight"];
      if (parsedResponseColorscheme.ContainsKey("button"))
        colorscheme.Button = parsedResponseColorscheme["button"];
      if (parsedResponseColorscheme.ContainsKey("headertext"))
        colorscheme.Headertext = parsedResponseColorscheme["headertext"];
      if (parsedResponseColorscheme.ContainsKey("text"))
        colorscheme.Text = parsedResponseColorscheme["text"];
      if (parsedResponseColorscheme.ContainsKey("textbackground"))
        colorscheme.Textbackground = parsedResponseColorscheme["textbackground"];
      if (parsedResponseColorscheme.ContainsKey("logoBase64"))
        colorscheme.LogoBase64 = parsedResponseColorscheme["logoBase64"];
      return colorscheme;
    }

    /// <summary>
    /// Synchronous; url is appended unescaped to the UMS lookup URL and the body is decoded as
    /// UTF-8.
    /// </summary>
    private static string GetUrlForWsServer(string url)
    {
      return ReadUrl(UMS_SERVER_URL + url, Encoding.UTF8);
    }

    private static string ReadUrl(string url, Encoding enc)
    {
      try
      {
        var request = (HttpWebRequest) WebRequest.Create(url);
        // 30000 * 100 is 3,000,000 ms, which is 50 minutes.
        request.Timeout = 30000 * 100;
        // Keeps the request's default proxy when the configuration supplies none.
        request.Proxy = global::ZenmeRa.Core.Settings.GetWebProxyFromConfig() ?? request.Proxy;
        using (var response = (HttpWebResponse)request.GetResponse())
        {
          using (var responseStream = response.GetResponseStream())
          {
            using (var reader = new StreamReader(responseStream, enc))
            {
              return reader.ReadToEnd();
            }
          }
        }
      }
      catch (Exception e)
      {
        // Every failure, including timeouts and HTTP error statuses, is rethrown with the URL in
        // the message and the cause as inner exception.
        throw new Exception("Cannot read url " + url, e);
      }
    }

    /// <summary>
    /// Without a handler the whole body is fetched in one call. With one and a known content
    /// length, handler gets fractions from 0 to 1 ending with 1; without a content length it gets
    /// no calls. A non-success status throws in both cases.
    /// </summary>
    public static async Task<byte[]> ReadUrl(string url, Action<float> progressHandler = null)
    {
      if (progressHandler == null)
        return await HttpClient.GetByteArrayAsync(url);
      IProgress<float> progress = new MyProgress<float>(progressHandler);
      return await HttpClientExtensions.DownloadToByteArrayAsync(HttpClient, url, progress);
    }

    #endregion

    #region Helper classes

    /// <summary>
    /// The response of the userdata server to the userdata query
    /// </summary>
    // ReSharper disable once ClassNeverInstantiated.Local
#pragma warning disable 649
    // ReSharper disable InconsistentNaming
    public class UserdataServerResponse
    {
      /// <summary>
      /// Property names are the JSON keys; nullable types let a missing key read as null so
      /// GetUserdata can apply its own defaults.
      /// </summary>
      public string version { get; set; }
      public ICollection<int> disabledApids { get; set; }
      public Dictionary<string, string> colorscheme { get; set; }
      public int? checksum { get; set; }
      public string error { get; set; }
      public string errorCode { get; set; }
      public int? wrongUsernameOrPassword { get; set; }
      public string wsserverurl { get; set; }
      public string umsurl { get; set; }
      public string serverurl { get; set; }
      public string downloadurl { get; set; }
      public Dictionary<string, bool> features { get; set; }
      public string runtime { get; set; }
      public bool? forcelocalums { get; set; }
      public int? minInstallerVersion { get; set; }
    }
    // ReSharper enable InconsistentNaming

#pragma warning restore 649

    #endregion
  }

  /// <summary>
  /// Calls the handler synchronously on whichever thread reports, unlike Progress&lt;T&gt;, which
  /// posts to the context captured at construction; with a null handler reports are dropped.
  /// </summary>
  internal class MyProgress<T> : IProgress<T>
  {
    private readonly Action<T> progressHandler;
    public MyProgress(Action<T> progressHandler = null)
    {
      this.progressHandler = progressHandler;
    }
    #region IProgress<T> interface

    void IProgress<T>.Report(T value)
    {
      this.progressHandler?.Invoke(value);
    }

    #endregion
  }

  public static class HttpClientExtensions
  {
    /// <summary>
    /// Example: with a Content-Length of 200000, a first read that fills the 81920-byte buffer
    /// reports 0.4096, and the final report of 1 follows the copy.
    /// </summary>
    public static async Task DownloadAsync(this HttpClient client, string requestUri, Stream destination,
      IProgress<float> progress)
    {
      // Get the http headers first to examine the content length
      using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead))
      {
        // Throws HttpRequestException before any byte is copied, so destination stays untouched on
        // an error status.
        response.EnsureSuccessStatusCode();
        var contentLength = response.Content.Headers.ContentLength;

        using (var download = await response.Content.ReadAsStreamAsync())
        {

          // Ignore progress reporting when no progress reporter was 
          // passed or when the content length is unknown
          if (progress == null || !contentLength.HasValue)
          {
            Logger.D("no progress reporter passed or content length unknown");
            await download.CopyToAsync(destination);
            return;
          }

          // Convert absolute progress (bytes downloaded) into relative progress (0% - 100%)
          var relativeProgress = new MyProgress<long>(totalBytes => 
            progress.Report((float)totalBytes / contentLength.Value));
          // Use extension method to report progress while downloading
          await download.CopyToAsync(destination, 81920, relativeProgress);
          // A final report of 1 ensures completion is signalled, also when the body was empty or
          // shorter than its announced length.
          progress.Report(1);
        }
      }
    }

    /// <summary>
    /// Buffers the whole download in memory and returns its bytes as a new array.
    /// </summary>
    public static async Task<byte[]> DownloadToByteArrayAsync(HttpClient client, string requestUri,
      IProgress<float> progress)
    {
      var ms = new MemoryStream();
      await client.DownloadAsync(requestUri, ms, progress);
      return ms.ToArray();
    }
  }

  public static class StreamExtensions
  {
    /// <summary>
    /// Only reached when a progress argument is passed: a two-argument call binds to the built-in
    /// Stream.CopyToAsync, because instance methods win over extensions. progress gets the running
    /// total, e.g. 81920 then 163840 after two full buffers.
    /// </summary>
    public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize,
      IProgress<long> progress = null)
    {
      if (source == null)
        throw new ArgumentNullException(nameof(source));
      if (!source.CanRead)
        throw new ArgumentException("Has to be readable", nameof(source));
      if (destination == null)
        throw new ArgumentNullException(nameof(destination));
      if (!destination.CanWrite)
        throw new ArgumentException("Has to be writable", nameof(destination));
      if (bufferSize < 0)
        throw new ArgumentOutOfRangeException(nameof(bufferSize));

      var buffer = new byte[bufferSize];
      long totalBytesRead = 0;
      int bytesRead;
      // ConfigureAwait(false) keeps continuations off the caller's context, so with MyProgress the
      // reports can arrive on thread-pool threads.
      while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0)
      {
        await destination.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
        totalBytesRead += bytesRead;
        progress?.Report(totalBytesRead);
      }
    }
  }
}
