/*
 * Defines the scene manifest records and validates a UTF-8 JSON manifest strictly, throwing
 * InvalidDataException on any broken rule. A freshly received manifest is moved onto the local
 * clock: every scene time is shifted by receivedAt minus serverTime, and ServerTime becomes
 * receivedAt. With persisted set, the times are kept as written. Scenes come back ordered by
 * activation time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace evveZo.Desktop;

// Scene manifest; parsing rejects every unknown key.
internal sealed record SceneImage(
    string Sha256,
    long Bytes,
    string Mime,
    int Width,
    int Height)
{
    /// <summary>
    /// The extension follows the MIME type, which Parse allows only as JPEG or PNG.
    /// </summary>
    internal string Extension => Mime == "image/jpeg" ? ".jpg" : ".png";
    internal string FileName => Sha256 + Extension;
}

internal sealed record RemoteScene(
    string Id,
    long CreatedAt,
    long ActivateAt,
    string Style,
    SceneImage Image);

internal sealed record SceneManifest(long ServerTime, RemoteScene[] Scenes)
{
    /// <summary>
    /// The value is in milliseconds. It must match intervalMs and bounds both how far ahead
    /// activation may lie and its gap from creation.
    /// </summary>
    internal const int Interval = 1800000;
    internal const int MaximumBytes = 16384;
    internal static readonly string[] Styles = ["original", "dawn", "autumn", "winter"];

    /// <summary>
    /// The \A and \z anchors make the whole string be 64 lowercase hex characters, with no trailing
    /// newline.
    /// </summary>
    internal static bool Hash(string value) => Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// A repeated key pushes the property count above keys.Length, so duplicates fail just like
    /// unknown keys.
    /// </summary>
    private static bool Exact(JsonElement item, params string[] keys) =>
        item.ValueKind == JsonValueKind.Object
        && item.EnumerateObject().Count() == keys.Length
        && keys.All(key => item.TryGetProperty(key, out _));

    /// <summary>
    /// Non-numbers, fractions and values beyond the long range give -1, which each range check
    /// below rejects.
    /// </summary>
    private static long Number(JsonElement item, string key) =>
        item.GetProperty(key).ValueKind == JsonValueKind.Number && item.GetProperty(key).TryGetInt64(out var value) ? value : -1;

    private static string Text(JsonElement item, string key) =>
        item.GetProperty(key).ValueKind == JsonValueKind.String ? item.GetProperty(key).GetString() ?? "" : "";

    internal static SceneManifest Parse(byte[] bytes, long receivedAt, bool persisted = false)
    {
        if (bytes.Length > MaximumBytes) throw new InvalidDataException("Szenenmanifest zu groß.");
        // Size is checked before parsing. JsonDocument.Parse itself throws on malformed JSON or on
        // nesting past depth 6.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 6 });
        var root = document.RootElement;
        if (!Exact(root, "version", "serverTime", "intervalMs", "scenes") || Number(root, "version") != 1 || Number(root, "intervalMs") != Interval)
            throw new InvalidDataException("Ungültiges Szenenmanifest.");
        var serverTime = Number(root, "serverTime");
        if (serverTime is < 1577836800000L or > 4102444800000L) throw new InvalidDataException("Ungültige Szenenzeit.");
        var scenesElement = root.GetProperty("scenes");
        if (scenesElement.ValueKind != JsonValueKind.Array || scenesElement.GetArrayLength() > 3)
            throw new InvalidDataException("Zu viele Szenen.");
        var scenes = new List<RemoteScene>();
        var ids = new HashSet<string>();
        // The offset moves server times onto the local clock. For example, serverTime
        // 1,700,000,000,000 and receivedAt 1,700,000,005,000 add 5,000 ms to every createdAt and
        // activateAt.
        var offset = persisted ? 0 : receivedAt - serverTime;
        foreach (var item in scenesElement.EnumerateArray())
        {
            if (!Exact(item, "id", "createdAt", "activateAt", "style", "assets")) throw new InvalidDataException("Ungültige Szene.");
            var id = Text(item, "id");
            var style = Text(item, "style");
            var created = Number(item, "createdAt");
            var activate = Number(item, "activateAt");
            // These checks use the raw server values before the offset, so the local clock's skew
            // does not affect them.
            if (!Hash(id) || !ids.Add(id) || !Styles.Contains(style) || created < 1577836800000L || created > serverTime + 30000
                || activate < created || activate > serverTime + Interval || activate - created > Interval)
                throw new InvalidDataException("Ungültige Szenenmetadaten.");
            var assets = item.GetProperty("assets");
            if (assets.ValueKind != JsonValueKind.Array || assets.GetArrayLength() != 1)
                throw new InvalidDataException("Die Szene benötigt genau ein Hauptbild.");
            var asset = assets[0];
            if (!Exact(asset, "role", "sha256", "bytes", "mime", "width", "height") || Text(asset, "role") != "main")
                throw new InvalidDataException("Ungültige Bildrolle.");
            var sha = Text(asset, "sha256");
            var mime = Text(asset, "mime");
            var length = Number(asset, "bytes");
            var width = Number(asset, "width");
            var height = Number(asset, "height");
            // The byte cap comes from SceneCache.MaximumImageBytes. Width and height are checked
            // to at most 4096, so they fit the int casts, and the ratio must be within 1% of 16:9.
            if (!Hash(sha) || mime is not ("image/jpeg" or "image/png") || length is < 1 or > SceneCache.MaximumImageBytes
                || width is < 1280 or > 4096 || height is < 720 or > 4096 || Math.Abs((double)width / height / (16.0 / 9.0) - 1) > 0.01)
                throw new InvalidDataException("Ungültige Bildgrenzen.");
            scenes.Add(new(id, created + offset, activate + offset, style,
                new SceneImage(sha, length, mime, (int)width, (int)height)));
        }
        // A persisted manifest keeps its stored serverTime, while a fresh one reports receivedAt,
        // matching the shifted scene times.
        return new(persisted ? serverTime : receivedAt, [.. scenes.OrderBy(scene => scene.ActivateAt)]);
    }

    /// <summary>
    /// Writes the current, possibly shifted, times with the exact key set Parse requires, so
    /// parsing the output with persisted true leaves these times unchanged.
    /// </summary>
    internal byte[] Serialize()
    {
        var manifest = new
        {
            version = 1,
            serverTime = ServerTime,
            intervalMs = Interval,
            scenes = Scenes.Select(scene => new
            {
                id = scene.Id,
                createdAt = scene.CreatedAt,
                activateAt = scene.ActivateAt,
                style = scene.Style,
                assets = new[]
                {
                    new
                    {
                        role = "main",
                        sha256 = scene.Image.Sha256,
                        bytes = scene.Image.Bytes,
                        mime = scene.Image.Mime,
                        width = scene.Image.Width,
                        height = scene.Image.Height
                    }
                }
            })
        };
        return JsonSerializer.SerializeToUtf8Bytes(manifest);
    }
}
