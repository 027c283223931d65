/*
 * Serves the same 200,000 random bytes twice from a local HttpListener. The first download is
 * checked against their lowercase hex SHA-256 and must return a file with those bytes and a final
 * progress of 100. The second uses a wrong hash and must throw an error naming SHA-256 without
 * leaving an extra *-setup.exe file in the temp folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using IntrastatInvoiceAssistant.Services;

namespace IntrastatInvoiceAssistant.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task Verified_download_holds_the_bytes_and_a_wrong_hash_leaves_no_file()
    {
        var payload = RandomNumberGenerator.GetBytes(200_000);
        // Port 0 lets the OS choose a free port; the listener is stopped at once so HttpListener
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var serving = Task.Run(async () =>
        {
            // Exactly two requests are answered, one per download call; awaiting serving at the
            // end makes sure both were served.
            for (var i = 0; i < 2; i++)
            {
                var context = await http.GetContextAsync();
                // A declared length lets the client know the total size while reading.
                context.Response.ContentLength64 = payload.Length;
                await context.Response.OutputStream.WriteAsync(payload);
                context.Response.Close();
            }
        });
        var service = new UpdateService();
        var reports = new List<UpdateDownloadProgress>();
        var manifest = new UpdateManifest { InstallerUrl = $"http://127.0.0.1:{port}/setup.exe", Sha256 = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant() };

        var path = await service.DownloadAndVerifyAsync(manifest, new SyncProgress(reports), CancellationToken.None);

        Assert.Equal(payload, File.ReadAllBytes(path));
        Assert.Equal(100d, reports[^1].Percentage);
        File.Delete(path);
        // Counted after the good file is deleted, so any file left by the failed download would
        // raise the count.
        var before = Directory.GetFiles(Path.GetTempPath(), "*-setup.exe").Length;
        // Has the 64-character length of a hex SHA-256 digest but differs from the payload's.
        manifest.Sha256 = new string('0', 64);
        // Passing null also checks that a download runs with no progress reporter.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAndVerifyAsync(manifest, null, CancellationToken.None));
        Assert.Contains("SHA-256", error.Message);
        Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "*-setup.exe").Length);
        await serving;
    }

    /// <summary>
    /// Records on the calling thread, unlike Progress&lt;T&gt;, which can post callbacks later, so
    /// reports[^1] is the last value once the download returns.
    /// </summary>
    private sealed class SyncProgress(List<UpdateDownloadProgress> reports) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => reports.Add(value);
    }
}
