/*
 * Fetches the update manifest and downloads the package it describes, using an HttpClient that
 * follows no redirects, sends no cookies and does no decompression. Check reads at most 4096 bytes
 * of manifest within 15 seconds and returns the package only when it is newer than the running
 * version. Download creates a fresh owned directory under root and streams the body to
 * download.part with an exact byte count. It then renames the file to the setup path, runs
 * UpdateFiles.Verify and writes manifest.json last. Any failure deletes the directory's files and
 * rethrows.
 */
using System.Net.Http;
using System.IO;

namespace evveZo.Desktop;

internal static class UpdateTransfer
{
    internal static HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None })
    { Timeout = Timeout.InfiniteTimeSpan };
    internal static async Task<UpdatePackage?> Check(HttpClient client, Version current, CancellationToken cancellation)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await client.GetAsync(UpdatePackage.ManifestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // A declared length over 4096 fails early; the loop below keeps the same limit when the
        // length is missing or wrong.
        if (response.Content.Headers.ContentLength > 4096) throw new InvalidDataException("Updatebeschreibung zu groß.");
        using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        byte[] buffer = new byte[1024]; int bytes;
        while ((bytes = await stream.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // Checked before writing, so exactly 4096 bytes pass and 4097 fail.
            if (output.Length + bytes > 4096) throw new InvalidDataException("Updatebeschreibung zu groß.");
            await output.WriteAsync(buffer.AsMemory(0, bytes), timeout.Token);
        }
        var package = UpdatePackage.Parse(output.ToArray());
        return package.IsNewerThan(current) ? package : null;
    }
    internal static async Task<PreparedUpdate> Download(HttpClient client, UpdatePackage package, string root, CancellationToken cancellation)
    {
        Directory.CreateDirectory(root);
        // A new GUID in N form gives a name that IsOwnedDirectory accepts.
        var update = new PreparedUpdate(Path.Combine(root, Guid.NewGuid().ToString("N")), package);
        Directory.CreateDirectory(update.Directory);
        // The owner marker is written first, so Cleanup recognises the directory even if the
        // download fails.
        File.WriteAllText(Path.Combine(update.Directory, "owner"), UpdateFiles.Owner);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            using var response = await client.GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A Content-Length that differs from the expected size fails before any data is read;
            // a missing one is allowed, and the byte count below checks the size.
            if (response.Content.Headers.ContentLength is { } size && size != package.Bytes) throw new InvalidDataException("Updategröße stimmt nicht.");
            string temporary = Path.Combine(update.Directory, "download.part");
            using (var source = await response.Content.ReadAsStreamAsync(timeout.Token))
            using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                byte[] buffer = new byte[64 * 1024]; long total = 0; int bytes;
                while ((bytes = await source.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    // Stops as soon as the total passes the expected size, for example at byte
                    // 1001 of a 1000-byte package.
                    total += bytes; if (total > package.Bytes) throw new InvalidDataException("Update zu groß.");
                    await destination.WriteAsync(buffer.AsMemory(0, bytes), timeout.Token);
                }
                if (total != package.Bytes) throw new InvalidDataException("Update unvollständig.");
            }
            File.Move(temporary, update.SetupPath);
            await UpdateFiles.Verify(update, timeout.Token);
            // manifest.json is written only after the file is verified; CleanupStale later reads
            // it to learn the setup file name.
            await File.WriteAllBytesAsync(Path.Combine(update.Directory, "manifest.json"), package.Json(), timeout.Token);
            return update;
        }
        catch { UpdateFiles.Cleanup(update, root); throw; }
    }
}
