using System.Text;

namespace evveZo.Desktop.Tests;

public class UpdateRulesTests
{
    private static byte[] Description(string body) => Encoding.UTF8.GetBytes(body);

    private const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void DescriptionTakesOnlyTheStrictForm()
    {
        var package = UpdatePackage.Parse(Description($$"""{"version":"1.2.0","file":"evveZo-Worlds-1.2.0-Setup.exe","bytes":4096,"sha256":"{{Hash}}"}"""));
        Assert.Equal(new Version(1, 2, 0), package.ParsedVersion);
        Assert.Equal("https://updates.example/downloads/evveZo-Worlds-1.2.0-Setup.exe", package.DownloadUrl.ToString());
        // The cache's manifest.json, which the update helper reads back.
        Assert.Equal(package, UpdatePackage.Parse(package.Json()));
        foreach (var body in new[]
        {
            // An extra key, a file name that does not repeat the version, a leading zero, an
            // upper-case hash, a size below 4096 and one above 256 MiB.
            $$"""{"version":"1.2.0","file":"evveZo-Worlds-1.2.0-Setup.exe","bytes":4096,"sha256":"{{Hash}}","x":1}""",
            $$"""{"version":"1.2.0","file":"evveZo-Worlds-1.3.0-Setup.exe","bytes":4096,"sha256":"{{Hash}}"}""",
            $$"""{"version":"1.02.0","file":"evveZo-Worlds-1.02.0-Setup.exe","bytes":4096,"sha256":"{{Hash}}"}""",
            $$"""{"version":"1.2.0","file":"evveZo-Worlds-1.2.0-Setup.exe","bytes":4096,"sha256":"{{Hash.ToUpperInvariant()}}"}""",
            $$"""{"version":"1.2.0","file":"evveZo-Worlds-1.2.0-Setup.exe","bytes":4095,"sha256":"{{Hash}}"}""",
            $$"""{"version":"1.2.0","file":"evveZo-Worlds-1.2.0-Setup.exe","bytes":268435457,"sha256":"{{Hash}}"}""",
        })
            Assert.Throws<InvalidDataException>(() => UpdatePackage.Parse(Description(body)));
        Assert.Throws<InvalidDataException>(() => UpdatePackage.Parse(new byte[4097]));
    }

    [Fact]
    public void VersionCompareCountsAMissingBuildAsZero()
    {
        var package = new UpdatePackage("1.2.0", "evveZo-Worlds-1.2.0-Setup.exe", 4096, Hash);
        Assert.False(package.IsNewerThan(new Version(1, 2)));
        Assert.False(package.IsNewerThan(new Version(1, 2, 0, 7)));
        Assert.True(package.IsNewerThan(new Version(1, 1, 9)));
        Assert.False(package.IsNewerThan(new Version(1, 10, 0)));
    }

    [Fact]
    public void StaleCleanupGoesOnPastAManifestItRefuses()
    {
        using var home = new TestFolder();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home.Path);
        try
        {
            // Two cache folders older than a week (Mono takes a folder's creation time from the older
            // of its change and write times): one whose manifest Parse refuses, one with only its owner file.
            var folders = new[] { """{"version":"1.2.0"}""", null }.Select(manifest =>
            {
                var folder = Directory.CreateDirectory(Path.Combine(UpdateFiles.CacheRoot, Guid.NewGuid().ToString("N"))).FullName;
                File.WriteAllText(Path.Combine(folder, "owner"), UpdateFiles.Owner);
                if (manifest is not null) File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
                Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddDays(-8));
                return folder;
            }).ToArray();
            UpdateFiles.CleanupStale();
            Assert.True(Directory.Exists(folders[0]));
            Assert.False(Directory.Exists(folders[1]));
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous); }
    }
}
