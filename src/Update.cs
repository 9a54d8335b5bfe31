/*
 * Reads and checks a small update manifest, which must have exactly four fields, and turns it into
 * an UpdatePackage with download URL, JSON output and version comparison. PreparedUpdate combines
 * a chosen directory with a package to give the setup file path.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
namespace evveZo.Desktop;
internal sealed record UpdatePackage(string Version, string File, long Bytes, string Sha256)
{
    internal static readonly Uri ManifestUrl = new("https://updates.example/downloads/worlds-update.json");
    internal const long MaximumBytes = 256 * 1024 * 1024;
    internal Uri DownloadUrl => new("https://updates.example/downloads/" + File);
    internal System.Version ParsedVersion => System.Version.Parse(Version);
    /// <summary>
    /// Rules, in order: at most 4096 bytes; a JSON object whose field names, sorted, are exactly
    /// bytes, file, sha256 and version, so a repeated or extra field fails; a three-part version
    /// with no leading zeros and up to four digits per part; the file name built from that version;
    /// 64 lowercase hex characters; and a size from 4096 bytes to MaximumBytes.
    /// </summary>
    internal static UpdatePackage Parse(byte[] bytes)
    {
        if (bytes.Length > 4096) throw new InvalidDataException("Updatebeschreibung zu groß.");
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Ungültige Updatebeschreibung.");
        string[] fields = root.EnumerateObject().Select(p => p.Name).ToArray();
        if (fields.Length != 4 || !fields.Order(StringComparer.Ordinal).SequenceEqual(new[] { "bytes", "file", "sha256", "version" }, StringComparer.Ordinal)) throw new InvalidDataException("Ungültige Updatefelder.");
        string version = root.GetProperty("version").GetString() ?? "";
        string file = root.GetProperty("file").GetString() ?? "";
        string hash = root.GetProperty("sha256").GetString() ?? "";
        if (!Regex.IsMatch(version, @"^(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})\.(0|[1-9][0-9]{0,3})$") || file != "evveZo-Worlds-" + version + "-Setup.exe" || !Regex.IsMatch(hash, "^[a-f0-9]{64}$")) throw new InvalidDataException("Updateversion oder Dateiname ungültig.");
        if (!root.GetProperty("bytes").TryGetInt64(out long size) || size is < 4096 or > MaximumBytes) throw new InvalidDataException("Updategröße ungültig.");
        return new UpdatePackage(version, file, size, hash);
    }
    internal byte[] Json() => JsonSerializer.SerializeToUtf8Bytes(new { version = Version, file = File, bytes = Bytes, sha256 = Sha256 });
    /// <summary>
    /// Compares against the current version with its undefined build of -1 taken as 0 and its
    /// revision dropped, so with 1.2 running, 1.2.1 counts as newer and 1.2.0 does not.
    /// </summary>
    internal bool IsNewerThan(System.Version current) => ParsedVersion.CompareTo(new System.Version(current.Major, current.Minor, Math.Max(0, current.Build))) > 0;
}
internal sealed record PreparedUpdate(string Directory, UpdatePackage Package)
{
    internal string SetupPath => Path.Combine(Directory, Package.File);
}
