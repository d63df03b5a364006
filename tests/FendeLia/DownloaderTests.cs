/*
 * Checks AsyncFileDownloader against a throwaway HttpListener on a free loopback port: a
 * 300000-byte file must arrive byte for byte, with progress values in 0..100 that end at 100. A
 * second test checks that a port with no listener gives a DownloadException and leaves no file
 * behind. Dispose puts the TLS setting back after each test.
 */
using System.Net;
using System.Net.Sockets;
using FendeLia.General.ErrorHandling;
using FendeLia.General.Helper;

namespace Tests.FendeLiaTests;

// The downloader sets the process-wide TLS versions; the installation tests' connections need the
// system's, so these run apart from them and put the default back.
[Collection(nameof(InstallationCollection))]
public class DownloaderTests : IDisposable
{
    /// <summary>
    /// xUnit disposes the instance after each test, so the reset happens even when an assertion
    /// failed.
    /// </summary>
    public void Dispose() => ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;

    /// <summary>
    /// Port 0 lets the system pick an unused port. The listener is stopped again, so the port is
    /// free for HttpListener, or left with no listener in the unreachable test.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task DownloadsAFileFromALoopbackServerAndReportsProgress()
    {
        var payload = new byte[300_000];
        // The fixed seed makes the payload the same on every run.
        new Random(7).NextBytes(payload);
        string url = $"http://127.0.0.1:{FreePort()}/";
        using var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        var serving = Task.Run(async () =>
        {
            // server.Stop in the finally makes GetContextAsync throw, which ends this loop so that
            // awaiting serving completes.
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = await server.GetContextAsync(); } catch (Exception) { return; }
                // HEAD is the reachability check, GET the download itself.
                context.Response.ContentLength64 = payload.Length;
                if (context.Request.HttpMethod == "GET")
                {
                    await context.Response.OutputStream.WriteAsync(payload);
                }
                context.Response.Close();
            }
        });
        string folder = Directory.CreateTempSubdirectory("fendelia-download-").FullName;
        try
        {
            string target = Path.Combine(folder, "package.zip");
            var progress = new List<int>();
            var complete = new TaskCompletionSource();
            // The callback can come from another thread, hence the lock. TrySetResult tolerates a
            // repeated 100.
            using var downloader = new AsyncFileDownloader(p =>
            {
                lock (progress) progress.Add(p);
                if (p == 100) complete.TrySetResult();
            });

            downloader.Download(url + "package.zip", target);

            // Completion is signalled by the 100 callback, not by Download returning. WaitAsync
            // throws a TimeoutException after 20 seconds.
            await complete.Task.WaitAsync(TimeSpan.FromSeconds(20));
            byte[] written = [];
            // The file can still be open or short right after 100 arrives, so it is read again up
            // to 100 times, 50 ms apart, which is about 5 seconds. IOException is swallowed.
            for (int i = 0; i < 100 && written.Length != payload.Length; i++)
            {
                try { written = File.ReadAllBytes(target); } catch (IOException) { }
                await Task.Delay(50);
            }
            Assert.Equal(payload, written);
            lock (progress)
            {
                Assert.Equal(100, progress.Last());
                Assert.All(progress, p => Assert.InRange(p, 0, 100));
            }
        }
        finally
        {
            server.Stop();
            await serving;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void UnreachableUrlThrowsDownloadException()
    {
        using var downloader = new AsyncFileDownloader(_ => { });
        string target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // FreePort leaves nothing listening on that port, so the connection is refused.
        var e = Assert.Throws<DownloadException>(() => downloader.Download($"http://127.0.0.1:{FreePort()}/x.zip", target));

        Assert.Equal("Downloadlink is not reachable", e.Message);
        Assert.False(File.Exists(target));
    }
}
