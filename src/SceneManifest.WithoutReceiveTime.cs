/*
 * Defines scene manifest records in which each scene has an id, creation and activation times, a
 * style and one main image described by hash, size, MIME type and dimensions. Parse validates a
 * UTF-8 JSON payload strictly and throws InvalidDataException on any broken rule; malformed JSON
 * fails in JsonDocument.Parse. It keeps the times exactly as sent and returns the scenes sorted by
 * activation time. Serialize writes the same keys back.
 */
namespace evveZo.Desktop;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal sealed record SceneImage(
    string Sha256,
    long Bytes,
    string Mime,
    int Width,
    int Height)
{
    /// <summary>
    /// Only image/jpeg maps to .jpg, and any other MIME type, which Parse limits to image/png, gets
    /// .png. The file name is the hash plus that extension.
    /// </summary>
    internal string Extension => Mime == "image/jpeg" ? ".jpg" : ".png";
    internal string FileName => Sha256 + Extension;
}

internal sealed record RemoteScene(string Id, long CreatedAt, long ActivateAt, string Style, SceneImage Image);

internal sealed record SceneManifest(long ServerTime, RemoteScene[] Scenes)
{
    internal static readonly string[] Styles = ["original", "dawn", "autumn", "winter"];
    /// <summary>
    /// The value is 30 minutes in milliseconds. The manifest's intervalMs must equal it, and it
    /// caps how far activation may lie ahead.
    /// </summary>
    internal const int Interval = 1_800_000;
    internal const int MaximumBytes = 16_384;

    /// <summary>
    /// Requires exactly 64 lowercase hex characters. Unlike $, the \z anchor rejects a trailing
    /// newline.
    /// </summary>
    internal static bool Hash(string value) =>
        Regex.IsMatch(value, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Counting properties as well as looking each one up rejects unknown keys and repeated keys,
    /// because a duplicate raises the count.
    /// </summary>
    private static bool Exact(JsonElement item, params string[] keys) =>
        item.ValueKind == JsonValueKind.Object &&
        item.EnumerateObject().Count() == keys.Length &&
        keys.All(key => item.TryGetProperty(key, out _));
    /// <summary>
    /// Returns -1 for a non-number, a fraction or an out-of-range value, and every caller's range
    /// check then rejects it.
    /// </summary>
    private static long Number(JsonElement item, string key) =>
        item.GetProperty(key).ValueKind == JsonValueKind.Number &&
        item.GetProperty(key).TryGetInt64(out var value) ? value : -1;
    private static string Text(JsonElement item, string key) =>
        item.GetProperty(key).ValueKind == JsonValueKind.String
            ? item.GetProperty(key).GetString() ?? ""
            : "";

    internal static SceneManifest Parse(
        byte[] bytes,
        long receivedAt,
        bool persisted = false)
    {
        // The byte limit is checked before parsing. MaxDepth 6 leaves room for the root, scenes
        // array, scene, assets array and asset, and cuts off deeper nesting.
        if (bytes.Length > MaximumBytes)
            throw new InvalidDataException("Szenenmanifest zu groß.");
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 6 });
        var root = document.RootElement;
        if (!Exact(root, "version", "serverTime", "intervalMs", "scenes") ||
            Number(root, "version") != 1 || Number(root, "intervalMs") != Interval)
            throw new InvalidDataException("Ungültiges Szenenmanifest.");
        var serverTime = Number(root, "serverTime");
        if (serverTime is < 1_577_836_800_000 or > 4_102_444_800_000)
            throw new InvalidDataException("Ungültige Szenenzeit.");
        var scenes = root.GetProperty("scenes");
        if (scenes.ValueKind != JsonValueKind.Array || scenes.GetArrayLength() > 3)
            throw new InvalidDataException("Zu viele Szenen.");
        var parsed = new List<RemoteScene>();
        var seen = new HashSet<string>();
        foreach (var scene in scenes.EnumerateArray())
        {
            if (!Exact(scene, "id", "createdAt", "activateAt", "style", "assets"))
                throw new InvalidDataException("Ungültige Szene.");
            var id = Text(scene, "id");
            var style = Text(scene, "style");
            var createdAt = Number(scene, "createdAt");
            var activateAt = Number(scene, "activateAt");
            // createdAt may be up to 30 seconds past serverTime. Activation must follow creation
            // by at most one interval and lie within one interval of serverTime. A repeated id
            // fails through HashSet.Add.
            if (!Hash(id) || !seen.Add(id) || !Styles.Contains(style) ||
                createdAt < 1_577_836_800_000 || createdAt > serverTime + 30_000 ||
                activateAt < createdAt || activateAt > serverTime + Interval ||
                activateAt - createdAt > Interval)
                throw new InvalidDataException("Ungültige Szenenmetadaten.");
            var assets = scene.GetProperty("assets");
            if (assets.ValueKind != JsonValueKind.Array || assets.GetArrayLength() != 1)
                throw new InvalidDataException("Die Szene benötigt genau ein Hauptbild.");
            var asset = assets[0];
            if (!Exact(asset, "role", "sha256", "bytes", "mime", "width", "height") ||
                Text(asset, "role") != "main")
                throw new InvalidDataException("Ungültige Bildrolle.");
            var sha = Text(asset, "sha256");
            var mime = Text(asset, "mime");
            var size = Number(asset, "bytes");
            var width = Number(asset, "width");
            var height = Number(asset, "height");
            // Dimensions must be at least 1280x720, at most 4096 on a side, and within 1% of 16:9.
            // For example, 1920x1080 gives 0, while 1280x800 gives 1.6/1.778-1 = -0.1 and fails.
            if (!Hash(sha) || mime is not ("image/jpeg" or "image/png") ||
                size is < 1 or > 16_777_216 || width < 1_280 || height < 720 ||
                width > 4_096 || height > 4_096 ||
                Math.Abs(width / (double)height / (16d / 9d) - 1) > .01)
                throw new InvalidDataException("Ungültige Bildgrenzen.");
            parsed.Add(new RemoteScene(
                id,
                createdAt,
                activateAt,
                style,
                new SceneImage(sha, size, mime, (int)width, (int)height)));
        }
        return new SceneManifest(serverTime, parsed.OrderBy(scene => scene.ActivateAt).ToArray());
    }

    /// <summary>
    /// Writes the exact key set Parse demands, with role fixed to main and one asset per scene.
    /// </summary>
    internal byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(new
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
    });
}
