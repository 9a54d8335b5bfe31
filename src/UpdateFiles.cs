/*
 * Holds the install and data paths and the rules for update cache directories under CacheRoot.
 * Each download lives in a directory named by a GUID in N form (32 hex digits) that holds an owner
 * file with the Owner marker. IsOwnedDirectory checks the parent, the name, the marker and that
 * the directory is not a reparse point before Cleanup or CleanupStale delete anything. Verify
 * checks a downloaded setup file against its package: size, SHA-256, executable headers and
 * version resource. IsInstalled compares the running paths with the fixed install location and its
 * uninstall registry entry.
 */
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Security.Cryptography;

namespace evveZo.Desktop;

internal static class UpdateFiles
{
    internal const string Owner = "evveZo-verified-update-v1";
    internal static string InstallDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "evveZo Worlds");
    internal static string InstalledExe => Path.Combine(InstallDirectory, "evveZo Worlds.exe");
    internal static string DataDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evveZo", "Desktop");
    internal static string CacheRoot => Path.Combine(DataDirectory, "updates");
    /// <summary>
    /// Test mode always gives false; otherwise both paths and the registered location must all
    /// match.
    /// </summary>
    internal static bool IsInstalled(string processPath, string dataPath, bool testMode) =>
        !testMode && PathEquals(processPath, InstalledExe) && PathEquals(dataPath, DataDirectory) &&
        HasRegisteredInstallLocation("{3D54BA49-9AF9-4C50-930C-ACCF2770DF28}_is1");
    private static bool HasRegisteredInstallLocation(string keyName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Path.Combine(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", keyName));
            return key?.GetValue("InstallLocation") is string location &&
                PathEquals(location, InstallDirectory);
        }
        catch { return false; }
    }
    /// <summary>
    /// Compares full paths with trailing separators removed and case ignored, so C:\A\B\ and c:\a\b
    /// are equal.
    /// </summary>
    internal static bool PathEquals(string first, string second) => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)), Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)), StringComparison.OrdinalIgnoreCase);
    internal static bool IsOwnedDirectory(string directory, string root)
    {
        string full = Path.GetFullPath(directory);
        // The parent must be the root itself, not a deeper folder. A missing owner file makes
        // ReadAllText throw an IOException, which the callers catch.
        return PathEquals(Path.GetDirectoryName(full)!, root) && Guid.TryParseExact(Path.GetFileName(full), "N", out _) &&
            (File.GetAttributes(full) & FileAttributes.ReparsePoint) == 0 &&
            File.ReadAllText(Path.Combine(full, "owner")) == Owner;
    }
    internal static async Task Verify(PreparedUpdate update, CancellationToken cancellation)
    {
        string path = update.SetupPath;
        // Rejects a reparse point or a size other than Package.Bytes before any hashing.
        if (((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) || new FileInfo(path).Length != update.Package.Bytes)
            throw new InvalidDataException("Updategröße stimmt nicht.");
        using (var file = File.OpenRead(path))
            if (!Convert.ToHexString(await SHA256.HashDataAsync(file, cancellation)).Equals(update.Package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update-Prüfsumme stimmt nicht.");
        using (var reader = new BinaryReader(File.OpenRead(path)))
        {
            if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Keine Windows-Programmdatei.");
            // Reads the header offset stored at 0x3C. It must lie beyond the first 64 bytes and
            // leave room for the four-byte signature read there.
            reader.BaseStream.Position = 0x3C; int offset = reader.ReadInt32();
            if (offset < 64 || offset > reader.BaseStream.Length - 4) throw new InvalidDataException("Ungültiger Programmheader.");
            reader.BaseStream.Position = offset;
            if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException("Ungültiger Programmheader.");
        }
        var info = FileVersionInfo.GetVersionInfo(path);
        var expected = update.Package.ParsedVersion;
        if (info.ProductName?.Trim() != "evveZo Worlds" || info.FileMajorPart != expected.Major || info.FileMinorPart != expected.Minor ||
            info.FileBuildPart != expected.Build || info.FilePrivatePart != 0 || info.ProductMajorPart != expected.Major ||
            info.ProductMinorPart != expected.Minor || info.ProductBuildPart != expected.Build || info.ProductPrivatePart != 0)
            throw new InvalidDataException("Programmversion stimmt nicht mit der Updatebeschreibung überein.");
    }
    internal static void Cleanup(PreparedUpdate update, string root)
    {
        try
        {
            if (!IsOwnedDirectory(update.Directory, root)) return;
            // Only these known names are deleted, and any that is a reparse point is skipped. An
            // IOException on one file is ignored, so the rest are still tried.
            foreach (string name in new[] { update.Package.File, "download.part", "manifest.json", "ready", "commit", "UpdateHost.exe" })
            {
                string path = Path.Combine(update.Directory, name);
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
                    try { File.Delete(path); } catch (IOException) { }
            }
            // The owner file and the directory are removed only when nothing else is left; any
            // other entry keeps the directory in place.
            if (Directory.EnumerateFileSystemEntries(update.Directory).All(path => Path.GetFileName(path) == "owner"))
            { File.Delete(Path.Combine(update.Directory, "owner")); Directory.Delete(update.Directory, false); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
    internal static void CleanupStale()
    {
        if (!Directory.Exists(CacheRoot)) return;
        foreach (string directory in Directory.EnumerateDirectories(CacheRoot))
        {
            try
            {
                // Only owned directories created more than seven days ago are touched.
                if (Directory.GetCreationTimeUtc(directory) > DateTime.UtcNow.AddDays(-7) || !IsOwnedDirectory(directory, CacheRoot))
                    continue;
                string manifest = Path.Combine(directory, "manifest.json");
                // A manifest of at most 4096 bytes supplies the setup file name for Cleanup; a
                // missing or larger manifest goes to the next branch.
                if (File.Exists(manifest) && new FileInfo(manifest).Length <= 4096)
                    Cleanup(new PreparedUpdate(directory, UpdatePackage.Parse(File.ReadAllBytes(manifest))), CacheRoot);
                else if (!Directory.EnumerateFileSystemEntries(directory).Any(p => Path.GetFileName(p) is not ("owner" or "UpdateHost.exe")))
                {
                    string host = Path.Combine(directory, "UpdateHost.exe");
                    if (File.Exists(host) && (File.GetAttributes(host) & FileAttributes.ReparsePoint) == 0) File.Delete(host);
                    File.Delete(Path.Combine(directory, "owner")); Directory.Delete(directory, false);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException or InvalidDataException) { }
        }
    }
}
