/*
 * Runs UpdateManager.CheckForUpdateAsync against a loopback HttpListener that answers one request,
 * covering a newer version, the running version and a missing file. CheckAgainstServer finds a
 * free port, serves the given JSON at /version.json or a 404 when it is null, then waits for the
 * server task so nothing is left running.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MidaLor.Tests
{
    public class UpdateManagerTests
    {
        // 127.0.0.1 の空きポートで version.json だけを返す更新サーバーに問い合わせる
        private static async Task<UpdateInfo?> CheckAgainstServer(string? versionJson)
        {
            // Port 0 makes the OS pick a free port; the probe is stopped again so HttpListener can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The server handles exactly one request and then the task ends, matching the single
            // GET that CheckForUpdateAsync sends.
            var serving = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                if (versionJson != null && context.Request.Url!.AbsolutePath == "/version.json")
                {
                    var body = Encoding.UTF8.GetBytes(versionJson);
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing the response sends it; without this the client would keep waiting.
                context.Response.Close();
            });

            try
            {
                // A plain http URL works here because the HTTPS requirement lives only in
                // CheckAndNotifyUpdateAsync.
                return await new UpdateManager($"http://127.0.0.1:{port}/").CheckForUpdateAsync();
            }
            finally
            {
                // Awaiting in finally keeps the listener from being disposed mid-response and
                // rethrows any server-side exception.
                await serving;
            }
        }

        [Fact]
        public async Task NewerVersionIsReturned()
        {
            // 99.1.0 exceeds any running assembly version with a major number below 99.
            var info = await CheckAgainstServer(
                "{\"version\": \"99.1.0\", \"releaseNotes\": \"新機能\", \"isCritical\": true, \"downloadUrl\": \"http://127.0.0.1/MidaLor-Setup.exe\"}");

            Assert.NotNull(info);
            Assert.Equal("99.1.0", info!.Version);
            Assert.Equal("新機能", info.ReleaseNotes);
            Assert.True(info.IsCritical);
            Assert.Equal("http://127.0.0.1/MidaLor-Setup.exe", info.DownloadUrl);
        }

        [Fact]
        public async Task RunningVersionGivesNull()
        {
            var running = typeof(UpdateManager).Assembly.GetName().Version!.ToString();
            Assert.Null(await CheckAgainstServer($"{{\"version\": \"{running}\", \"downloadUrl\": \"http://127.0.0.1/MidaLor-Setup.exe\"}}"));
        }

        [Fact]
        public async Task MissingVersionFileThrows()
        {
            // The 404 reaches GetFromJsonAsync as an HttpRequestException, and CheckForUpdateAsync
            // lets it propagate uncaught.
            await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => CheckAgainstServer(null));
        }
    }
}
