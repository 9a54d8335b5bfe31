/*
 * Keeps a bounded on-disk cache of scene images and their manifest in a private data directory,
 * and mirrors each image into a visible asset directory. The constructor claims both directories
 * with a marker file, deletes leftover temp files and removes older mirrors under sibling
 * installation folders. Download first calls Available, which validates the private copy against
 * size, SHA-256, format and dimensions and then publishes it. Otherwise Download prunes unretained
 * images, streams the body to a temp file, validates it, moves it into place and publishes it.
 * Paths are passed through NoLinks before use, so a reparse point aborts the operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace evveZo.Desktop;

internal sealed class SceneCache
{
    /// <summary>
    /// MaximumImages caps how many image files other than the one being fetched may remain in the
    /// private directory after Download has pruned.
    /// </summary>
    internal const int MaximumImageBytes = 16 * 1024 * 1024, MaximumImages = 4;
    internal const string BaseUrl = "https://wallpapers.example/app/api/wallpaper-public";
    /// <summary>
    /// Exact text of each .cache-owner file; readers compare the file length with this string's
    /// length before reading and comparing the contents.
    /// </summary>
    private const string Marker = "evveZo.Worlds.SceneCache.v1";
    /// <summary>
    /// root holds the private, authoritative copies; visible holds the published copies that
    /// PublicUrl addresses.
    /// </summary>
    private readonly string root, visible;

    internal SceneCache(string dataDirectory, string assetDirectory)
    {
        root = OwnedDirectory(Path.Combine(dataDirectory, "scene-cache"));
        visible = OwnedDirectory(Path.Combine(assetDirectory, "scene-cache"));
        // visible is passed as the current mirror so the cleanup skips the directory just claimed.
        CleanupOldMirrors(Path.Combine(dataDirectory, "app"), visible);
    }

    /// <summary>
    /// The address is built from the file name alone, so it only resolves to a file once Publish
    /// has copied the image into visible.
    /// </summary>
    internal string PublicUrl(SceneImage image) => "https://desktop.evvezo.local/scene-cache/" + image.FileName;

    internal static void NoLinks(string path)
    {
        path = Path.GetFullPath(path);
        // Only drive-letter paths are accepted: "C:\x" passes, while a path starting with two
        // backslashes or lacking ':' at index 1 throws.
        if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.Length < 3 || path[1] != ':')
        {
            throw new InvalidDataException("Szenencache muss lokal sein.");
        }
        var current = Path.GetPathRoot(path)!;
        // Walks the path cumulatively from its root, so "C:\a\b" checks "C:\a" and then "C:\a\b"
        // for the reparse-point attribute.
        foreach (var part in path[current.Length..].Split(Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Szenencache darf keine Verknüpfungen enthalten.");
                }
            }
            catch (FileNotFoundException)
            {
                // The first missing component ends the walk, because nothing below it can exist;
                // paths not yet created therefore pass.
                break;
            }
            catch (DirectoryNotFoundException)
            {
                break;
            }
        }
    }

    private static string OwnedDirectory(string path)
    {
        // The link check runs before CreateDirectory so that creation never goes through a reparse
        // point.
        NoLinks(path);
        Directory.CreateDirectory(path);
        var owner = Path.Combine(path, ".cache-owner");
        if (File.Exists(owner))
        {
            NoLinks(owner);
            // The length is compared first so that an oversized owner file is rejected without
            // reading it.
            if (new FileInfo(owner).Length != Marker.Length || File.ReadAllText(owner) != Marker)
            {
                throw new InvalidDataException("Unbekannter Szenencache.");
            }
        }
        else
        {
            // A directory without an owner file must be empty, so an unrelated folder that already
            // has contents is never adopted and later pruned.
            if (Directory.EnumerateFileSystemEntries(path).Any())
            {
                throw new InvalidDataException("Szenencache-Verzeichnis wird bereits verwendet.");
            }
            File.WriteAllText(owner, Marker);
        }
        // Deletes only temp names made by Download, Save and AtomicCopy: a dot prefix, a kind, and
        // a 32-hex-digit Guid in "N" format.
        foreach (var transient in Directory.EnumerateFiles(path).Where(file => Regex.IsMatch(
            Path.GetFileName(file), @"\A\.(download|manifest|image)-[a-f0-9]{32}\.tmp\z")))
        {
            NoLinks(transient);
            File.Delete(transient);
        }
        return path;
    }

    internal static void CleanupOldMirrors(string appRoot, string current)
    {
        NoLinks(appRoot);
        if (!Directory.Exists(appRoot)) return;
        // Children of appRoot whose names are exactly 32 lowercase hex digits are treated as
        // installation folders.
        foreach (var installation in Directory.EnumerateDirectories(appRoot)
            .Where(path => Regex.IsMatch(Path.GetFileName(path), @"\A[a-f0-9]{32}\z")))
        {
            var mirror = Path.Combine(installation, "scene-cache");
            if (Path.GetFullPath(mirror).Equals(Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase))
                continue;
            // Failures are swallowed per installation, so one unreadable mirror neither stops the
            // loop nor makes the constructor throw.
            try
            {
                NoLinks(mirror);
                if (!Directory.Exists(mirror)) continue;
                var owner = Path.Combine(mirror, ".cache-owner");
                NoLinks(owner);
                // Only mirrors carrying the exact marker are touched; anything else is left alone.
                if (!File.Exists(owner) || new FileInfo(owner).Length != Marker.Length ||
                    File.ReadAllText(owner) != Marker) continue;
                foreach (var image in ImageFiles(mirror))
                {
                    NoLinks(image);
                    File.Delete(image);
                }
                // A count of one means only the owner file is left, so the owner and the directory
                // are removed; any other remaining entry keeps the mirror.
                if (Directory.EnumerateFileSystemEntries(mirror).Count() == 1)
                {
                    File.Delete(owner);
                    Directory.Delete(mirror);
                }
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or
                UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns normally only when every check passes; any mismatch throws InvalidDataException.
    /// </summary>
    internal static void ValidateImage(string path, SceneImage metadata)
    {
        NoLinks(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Hashing consumes the stream, which is why the position is reset to zero before decoding.
        if (stream.Length != metadata.Bytes ||
            !Convert.ToHexString(SHA256.HashData(stream)).Equals(metadata.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Szenenbild-Prüfsumme stimmt nicht.");
        }
        stream.Position = 0;
        using var image = Image.FromStream(stream, false, true);
        // Any Mime other than "image/jpeg" is expected to decode as PNG.
        var expected = metadata.Mime == "image/jpeg" ? ImageFormat.Jpeg.Guid : ImageFormat.Png.Guid;
        // Beyond matching the metadata, both sides are capped at 4096 pixels, and property 0x0112,
        // when present, must hold the value 1.
        if (image.RawFormat.Guid != expected || image.Width != metadata.Width || image.Height != metadata.Height ||
            image.Width > 4096 || image.Height > 4096 ||
            image.PropertyIdList.Contains(0x0112) && BitConverter.ToUInt16(image.GetPropertyItem(0x0112)!.Value!, 0) != 1)
        {
            throw new InvalidDataException("Szenenbild passt nicht zu den Metadaten.");
        }
        // Drawing into a 32-bit bitmap forces a full decode, so broken pixel data throws here; the
        // bitmap itself is discarded.
        using var canonical = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(canonical);
        graphics.DrawImageUnscaled(image, 0, 0);
    }

    /// <summary>
    /// Publishes as a side effect. The listed exceptions yield false, and other exception types
    /// propagate to the caller.
    /// </summary>
    internal bool Available(SceneImage image)
    {
        try
        {
            ValidateImage(Path.Combine(root, image.FileName), image);
            Publish(image);
            return true;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or ArgumentException or ExternalException or OutOfMemoryException) { return false; }
    }

    private void Publish(SceneImage image)
    {
        var target = Path.Combine(visible, image.FileName);
        NoLinks(target);
        // A valid existing copy is kept; one that fails validation is overwritten.
        if (File.Exists(target))
        {
            try { ValidateImage(target, image); return; }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                or ArgumentException or ExternalException or OutOfMemoryException) { }
        }
        AtomicCopy(Path.Combine(root, image.FileName), target);
    }

    internal async Task Download(HttpClient client, string token, SceneImage image,
        IReadOnlySet<string> retained, CancellationToken cancellation)
    {
        if (Available(image)) return;
        // The requested file is added to the retained set so pruning never deletes it before the
        // capacity check.
        Prune(retained.Append(image.FileName).ToHashSet(StringComparer.Ordinal));
        // Example: if four retained images other than this one are still present, the count is 4
        // and the download is refused.
        if (ImageFiles(root).Count(path => Path.GetFileName(path) != image.FileName) >= MaximumImages)
        {
            throw new IOException("Szenencache ist belegt.");
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The 35-second deadline spans the request, body streaming and validation; expiry surfaces
        // as an OperationCanceledException.
        deadline.CancelAfter(TimeSpan.FromSeconds(35));
        using var request = Request("/scene/" + image.Sha256 + "/main", token);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        // A missing Content-Length header is allowed; the copy loop then enforces the exact size.
        if (response.StatusCode != System.Net.HttpStatusCode.OK ||
            response.Content.Headers.ContentType?.MediaType != image.Mime ||
            response.Content.Headers.ContentLength is { } length && length != image.Bytes)
        {
            throw new InvalidDataException("Ungültige Bildantwort.");
        }
        var temporary = Path.Combine(root, ".download-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var source = await response.Content.ReadAsStreamAsync(deadline.Token))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                long total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, deadline.Token);
                    if (read == 0) break;
                    total += read;
                    // Stops as soon as the body exceeds the expected size, so no more than one
                    // extra buffer is ever read.
                    if (total > image.Bytes) throw new InvalidDataException("Szenenbild zu groß.");
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
                if (total != image.Bytes)
                    throw new InvalidDataException("Szenenbild unvollständig.");
                await output.FlushAsync(deadline.Token);
            }
            await Task.Run(() => ValidateImage(temporary, image), deadline.Token);
            // Rechecked after validation so an expired deadline never commits the file.
            deadline.Token.ThrowIfCancellationRequested();
            var target = Path.Combine(root, image.FileName);
            NoLinks(target);
            // The file in root is replaced only after validation passes, and it is then copied to
            // visible; the finally block deletes the temp file if the move did not happen.
            File.Move(temporary, target, true);
            Publish(image);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal static HttpRequestMessage Request(string suffix, string token)
    {
        // Only "/scenes" and a 64-digit lowercase hex scene path are accepted, so an uppercase
        // Sha256 in the metadata makes Download throw here; the token must be 48 lowercase hex
        // characters.
        if ((suffix != "/scenes" && !Regex.IsMatch(suffix, @"\A/scene/[a-f0-9]{64}/main\z")) ||
            token.Length != 48 || !token.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            throw new InvalidDataException("Ungültige Szenenanfrage.");
        }
        return new HttpRequestMessage(HttpMethod.Get, BaseUrl + suffix) { Headers = { { "X-Wallpaper-Token", token } } };
    }

    internal static async Task<SceneManifest> FetchManifest(HttpClient client, string token,
        CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        using var request = Request("/scenes", token);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        if (response.StatusCode != System.Net.HttpStatusCode.OK ||
            response.Content.Headers.ContentType?.MediaType != "application/json" ||
            response.Content.Headers.ContentLength > SceneManifest.MaximumBytes)
        {
            throw new InvalidDataException("Ungültige Manifestantwort.");
        }
        using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            var read = await input.ReadAsync(buffer, deadline.Token);
            if (read == 0) break;
            // Checked before writing, so the buffer never grows past MaximumBytes.
            if (output.Length + read > SceneManifest.MaximumBytes) throw new InvalidDataException("Szenenmanifest zu groß.");
            output.Write(buffer, 0, read);
        }
        // Passes the current Unix time in milliseconds and false, whereas Load passes 0 and true.
        return SceneManifest.Parse(output.ToArray(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false);
    }

    /// <summary>
    /// Any failure, including a missing file, yields null rather than an exception.
    /// </summary>
    internal SceneManifest? Load()
    {
        try
        {
            var path = Path.Combine(root, "manifest.json");
            NoLinks(path);
            if (new FileInfo(path).Length > SceneManifest.MaximumBytes) return null;
            return SceneManifest.Parse(File.ReadAllBytes(path), 0, true);
        }
        catch { return null; }
    }

    internal void Save(SceneManifest manifest)
    {
        var path = Path.Combine(root, "manifest.json");
        NoLinks(path);
        var temporary = Path.Combine(root, ".manifest-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Writing to a temp file and then moving it over the target means a reader sees either
            // the old manifest or the new one in full.
            File.WriteAllBytes(temporary, manifest.Serialize());
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    internal void Prune(IReadOnlySet<string> retained)
    {
        // Only file names matching the image pattern are deleted, so manifest.json, .cache-owner
        // and temp files survive, in both directories.
        foreach (var directory in new[] { root, visible })
        {
            NoLinks(directory);
            foreach (var image in ImageFiles(directory).Where(path => !retained.Contains(Path.GetFileName(path))))
            {
                NoLinks(image);
                File.Delete(image);
            }
        }
    }

    /// <summary>
    /// Matches 64 lowercase hex digits followed by ".jpg" or ".png".
    /// </summary>
    private static IEnumerable<string> ImageFiles(string directory) =>
        Directory.EnumerateFiles(directory).Where(path => Regex.IsMatch(Path.GetFileName(path),
            @"\A[a-f0-9]{64}\.(jpg|png)\z"));

    private static void AtomicCopy(string source, string target)
    {
        // The temp file is placed in the target's directory so the move is a rename within the
        // same volume.
        var temporary = Path.Combine(Path.GetDirectoryName(target)!,
            ".image-" + Guid.NewGuid().ToString("N") + ".tmp");
        try { File.Copy(source, temporary, false); File.Move(temporary, target, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
