/*
 * Streams the installer named by an UpdateManifest into a uniquely named temp file, hashing the
 * bytes as they arrive. It compares the SHA-256 with the manifest's and only then returns the
 * path, which StartInstaller opens through the shell. The remaining types carry the address,
 * checksum, size, versions and progress between these steps.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace IntrastatInvoiceAssistant.Services;

/// <summary>
/// Downloads a new version's installer, checks it against the manifest's SHA-256 and starts it.
/// Only UpdateWindow uses it, and nothing in the program opens UpdateWindow.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// One client for the service's life, reused across downloads.
    /// </summary>
    private readonly HttpClient _http = new();

    /// <summary>
    /// Returns the path of the verified installer. A failed, cancelled or mismatching download
    /// leaves no file behind.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(UpdateManifest manifest, IProgress<UpdateDownloadProgress>? progress, CancellationToken cancellationToken)
    {
        // Both checks run before any file exists, so there is nothing to delete.
        if (string.IsNullOrWhiteSpace(manifest.InstallerUrl)) throw new InvalidOperationException("The update has no installer address.");
        if (string.IsNullOrWhiteSpace(manifest.Sha256)) throw new InvalidOperationException("The update has no SHA-256 checksum, so it cannot be verified.");

        // The name comes from the URL path without its query. The GUID prefix keeps downloads from
        // colliding, and an empty name becomes installer.exe.
        var fileName = Path.GetFileName(new Uri(manifest.InstallerUrl).LocalPath);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + (string.IsNullOrWhiteSpace(fileName) ? "installer.exe" : fileName));
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered.
            using var response = await _http.GetAsync(manifest.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The server's length wins, and the manifest size is the fallback. With neither, every
            // Percentage is null.
            var total = response.Content.Headers.ContentLength ?? (manifest.DownloadSizeBytes > 0 ? manifest.DownloadSizeBytes : (long?)null);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // The hash receives the same bytes as the file, in the same order, so the file
                    // is never read back.
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    // After 40,960 of 81,920 bytes, Percentage is 50. Min caps it at 100 if more
                    // arrives than announced.
                    progress?.Report(new UpdateDownloadProgress(received, total > 0 ? Math.Min(100, received * 100.0 / total.Value) : null));
                }
            }

            // ToHexString gives upper case, hence the case-insensitive comparison with the trimmed
            // manifest value.
            var actual = Convert.ToHexString(hash.GetHashAndReset());
            if (!actual.Equals(manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The downloaded installer does not match its published SHA-256 checksum and was deleted.");
            return path;
        }
        catch
        {
            // The streams were disposed when their using block was left, so the partial or
            // mismatching file can be deleted before the exception goes on.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// With UseShellExecute, the shell opens the path by its file association.
    /// </summary>
    public static void StartInstaller(string installerPath) =>
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
}

public sealed class UpdateManifest
{
    public string InstallerUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long DownloadSizeBytes { get; set; }
    public List<string> ReleaseNotes { get; set; } = [];
}

public sealed class UpdateCheckResult
{
    public Version CurrentVersion { get; set; } = new(0, 0, 0);
    public Version LatestVersion { get; set; } = new(0, 0, 0);
    public UpdateManifest? Manifest { get; set; }
}

/// <param name="Percentage">0-100; null when the size is unknown.</param>
public sealed record UpdateDownloadProgress(long BytesReceived, double? Percentage);
