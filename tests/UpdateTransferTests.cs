using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace evveZo.Desktop.Tests;

/// <summary>Check, download and verify through the program's classes, answered in process.</summary>
public class UpdateTransferTests
{
    /// <summary>Answers every request in process.</summary>
    internal sealed class Answer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The reply is already complete when returned, and the cancellation token is not
        /// consulted.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) => Task.FromResult(answer(request));
    }

    /// <summary>The setup stand-in, built as version 1.1.0 with the tests.</summary>
    internal static readonly string Setup = Path.Combine(StandInServers.Stubs, "setup", "bin", "Debug", "net48", "evveZo-Worlds-Setup.exe");

    /// <summary>
    /// A declared value replaces the stated Content-Length, so a test can claim a size that differs
    /// from the body actually sent.
    /// </summary>
    private static HttpClient Serving(byte[] body, long? declared = null) => new(new Answer(_ =>
    {
        // The stream is made inside the answer, so every request reads the body from its start.
        var content = new StreamContent(new MemoryStream(body));
        content.Headers.ContentLength = declared;
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }));

    /// <summary>
    /// The hash is lower-case hex without dashes, the only form Parse accepts. Passing "1.2.0"
    /// names the file evveZo-Worlds-1.2.0-Setup.exe while the binary stays built as 1.1.0.
    /// </summary>
    private static UpdatePackage Package(byte[] setup, string version = "1.1.0") =>
        new(version, $"evveZo-Worlds-{version}-Setup.exe", setup.Length, BitConverter.ToString(SHA256.Create().ComputeHash(setup)).Replace("-", "").ToLowerInvariant());

    [Fact]
    public async Task CheckTakesOnlyANewerDescriptionWithinFourKilobytes()
    {
        var description = Encoding.UTF8.GetBytes($$"""{"version":"1.1.0","file":"evveZo-Worlds-1.1.0-Setup.exe","bytes":6144,"sha256":"{{new string('a', 64)}}"}""");
        Assert.Equal("1.1.0", (await UpdateTransfer.Check(Serving(description), new Version(1, 0, 0), CancellationToken.None))!.Version);
        Assert.Null(await UpdateTransfer.Check(Serving(description), new Version(1, 1, 0, 3), CancellationToken.None));
        // Spaces keep the JSON valid and bring the body to exactly 4097 bytes, so only its size
        // causes the refusal.
        var padded = description.Concat(Enumerable.Repeat((byte)' ', 4097 - description.Length)).ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateTransfer.Check(Serving(padded), new Version(1, 0, 0), CancellationToken.None));
        // The body is small, but the declared length of 5000 is over the limit, so the stated size
        // alone is refused.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateTransfer.Check(Serving(description, 5000), new Version(1, 0, 0), CancellationToken.None));
    }

    [Fact]
    public async Task DownloadKeepsOnlyAVerifiedSetupAndRemovesATamperedOne()
    {
        using var root = new TestFolder();
        var setup = File.ReadAllBytes(Setup);
        var update = await UpdateTransfer.Download(Serving(setup), Package(setup), root.Path, CancellationToken.None);
        Assert.Equal(["evveZo-Worlds-1.1.0-Setup.exe", "manifest.json", "owner"], Directory.GetFiles(update.Directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        // The download folder counts as owned, which needs both a GUID name and the owner text.
        Assert.True(UpdateFiles.IsOwnedDirectory(update.Directory, root.Path));

        // Size and hash match these bytes, so only the check that the file is a Windows program
        // fails.
        var notProgram = Encoding.UTF8.GetBytes(new string('x', 6144));
        var tampered = (byte[])setup.Clone();
        // Flipping the lowest bit of the last byte keeps the size but changes the SHA-256.
        tampered[^1] ^= 1;
        foreach (var (body, package, message) in new[]
        {
            (tampered, Package(setup), "Update-Prüfsumme stimmt nicht."),
            (setup.Take(5000).ToArray(), Package(setup), "Update unvollständig."),
            (notProgram, Package(notProgram), "Keine Windows-Programmdatei."),
            (setup, Package(setup, "1.2.0"), "Programmversion stimmt nicht mit der Updatebeschreibung überein."),
        })
        {
            // Each case must fail with exactly its own message, so one cause cannot be reported as
            // another.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateTransfer.Download(Serving(body), package, root.Path, CancellationToken.None));
            Assert.Equal(message, error.Message);
        }
        // The declared length is one byte more than the body sent.
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateTransfer.Download(Serving(setup, setup.Length + 1), Package(setup), root.Path, CancellationToken.None));
        // Only the first successful download remains, so every failed download left no folder
        // behind.
        Assert.Equal([update.Directory], Directory.GetDirectories(root.Path));
    }

    [Fact]
    public void CleanupTouchesOnlyOwnedFoldersAndKnownNames()
    {
        using var root = new TestFolder();
        var setup = File.ReadAllBytes(Setup);
        var owned = new PreparedUpdate(Path.Combine(root.Path, Guid.NewGuid().ToString("N")), Package(setup));
        Directory.CreateDirectory(owned.Directory);
        File.WriteAllText(Path.Combine(owned.Directory, "owner"), UpdateFiles.Owner);
        // The setup file, download.part, ready and commit are names Cleanup knows; notes.txt is
        // not.
        foreach (var name in new[] { owned.Package.File, "download.part", "ready", "commit", "notes.txt" })
            File.WriteAllText(Path.Combine(owned.Directory, name), "x");
        UpdateFiles.Cleanup(owned, root.Path);
        // Known names go, but owner and the folder stay while an unknown file is still inside.
        Assert.Equal(["notes.txt", "owner"], Directory.GetFiles(owned.Directory).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        File.Delete(Path.Combine(owned.Directory, "notes.txt"));
        UpdateFiles.Cleanup(owned, root.Path);
        // On a second run only known names are left, so the whole folder is removed.
        Assert.False(Directory.Exists(owned.Directory));

        // A folder without the owner text, or not named as a GUID, is left as it is.
        var foreign = new PreparedUpdate(Path.Combine(root.Path, Guid.NewGuid().ToString("N")), Package(setup));
        Directory.CreateDirectory(foreign.Directory);
        File.WriteAllText(Path.Combine(foreign.Directory, "owner"), "someone else");
        File.WriteAllText(Path.Combine(foreign.Directory, foreign.Package.File), "x");
        // The owner text does not match, so Cleanup leaves even the setup file in place.
        UpdateFiles.Cleanup(foreign, root.Path);
        Assert.True(File.Exists(Path.Combine(foreign.Directory, foreign.Package.File)));
        var named = Path.Combine(root.Path, "cache");
        Directory.CreateDirectory(named);
        File.WriteAllText(Path.Combine(named, "owner"), UpdateFiles.Owner);
        // The owner text matches, but "cache" is not a GUID name, so the folder is not owned.
        Assert.False(UpdateFiles.IsOwnedDirectory(named, root.Path));
    }

    [Fact]
    public void HelperInstallsOnlyWithTheCommitOfItsSetupAndRefusesMalformedCalls()
    {
        using var root = new TestFolder();
        var update = new PreparedUpdate(root.Path, new UpdatePackage("1.1.0", "evveZo-Worlds-1.1.0-Setup.exe", 6144, new string('a', 64)));
        // With no commit file there is no install, and a commit holding another hash is refused as
        // well.
        Assert.False(UpdateHandoff.ShouldInstallAfterExit(update));
        File.WriteAllText(Path.Combine(root.Path, "commit"), new string('b', 64));
        Assert.False(UpdateHandoff.ShouldInstallAfterExit(update));
        File.WriteAllText(Path.Combine(root.Path, "commit"), new string('a', 64));
        Assert.True(UpdateHandoff.ShouldInstallAfterExit(update));
        var installer = UpdateHandoff.InstallerStart(update);
        Assert.Equal(update.SetupPath, installer.FileName);
        // The install directory is passed quoted inside the /DIR argument.
        Assert.Contains("\"/DIR=" + UpdateFiles.InstallDirectory + "\"", installer.Arguments);

        // TryRun returns false only when the call is not an --apply-update call. Every
        // --apply-update form below returns true, even when its values are missing or malformed.
        Assert.False(UpdateHandoff.TryRun([]));
        Assert.False(UpdateHandoff.TryRun(["--wallpaper"]));
        foreach (var arguments in new[]
        {
            new[] { "--apply-update" },
            ["--apply-update", "1", "2"],
            ["--apply-update", "x", "2", root.Path],
            ["--apply-update", "1", "2", root.Path],
        })
            Assert.True(UpdateHandoff.TryRun(arguments));
        // After all four calls the folder still holds only commit, so none of them added or
        // removed a file there.
        Assert.Equal(["commit"], Directory.GetFiles(root.Path).Select(Path.GetFileName));
    }
}
