/*
 * Drives the scene switch inside this process through RunningDesktop. The program sends
 * scene-prepare with a revision and scene id to the wallpaper pages, and tests answer with
 * sceneReady messages built by Ready. The transcript then shows whether scene-commit or
 * scene-abort followed. Prepared and Last read the newest message of a type across all pages, so
 * each check sees the latest round. The last test uses HTTP against StandInServers and
 * AnonymousClient's token to check SceneCache's manifest fetch and its request limits.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>The two-phase scene switch through the wallpapers' pages, and remote scenes.</summary>
public class SceneJobsTests
{
    /// <summary>
    /// The revision and scene id are copied from the prepare message unless a revision is passed,
    /// so a wrong-revision answer differs from a valid one in that field alone.
    /// </summary>
    private static object Ready(JsonElement prepare, bool ok, string? revision = null) => new
    {
        type = "native", action = "sceneReady", revision = revision ?? prepare.GetProperty("revision").GetString(),
        sceneId = prepare.GetProperty("sceneId").GetString(), ok
    };

    private static JsonElement Prepared(RunningDesktop desktop)
    {
        JsonElement prepare = default;
        // When no scene-prepare has been sent yet, LastOrDefault yields a default tuple whose
        // Message has ValueKind Undefined; the pattern rejects it and the poll goes on.
        RunningDesktop.Until(() => desktop.Sent().LastOrDefault(item => item.Message.GetProperty("type").GetString() == "scene-prepare") is { Message.ValueKind: JsonValueKind.Object } found && (prepare = found.Message).ValueKind == JsonValueKind.Object);
        return prepare;
    }

    /// <summary>
    /// Null means no message of that type has been sent to any page, so Assert.Null proves that no
    /// commit happened at all.
    /// </summary>
    private static string? Last(RunningDesktop desktop, string type) =>
        desktop.Sent().LastOrDefault(item => item.Message.GetProperty("type").GetString() == type) is { Message.ValueKind: JsonValueKind.Object } found
            ? found.Message.GetProperty("revision").GetString() : null;

    [Fact]
    public void SceneCommitsOnTheWallpapersOnlyWhenEveryOneIsReadyForThatRevision()
    {
        using var desktop = new RunningDesktop();
        var prepare = Prepared(desktop);
        var wallpapers = desktop.Context.Wallpapers.Values.ToArray();
        Assert.All(wallpapers, window => Assert.Equal(prepare.GetProperty("revision").GetString(),
            desktop.LastSent("/index.html?wallpaper=1", "scene-prepare").GetProperty("revision").GetString()));
        // Answers for another revision, and from a window that is no wallpaper, are ignored.
        desktop.Page(wallpapers[0], Ready(prepare, true, new string('0', 32)));
        // The dock's answer carries the right revision and scene, but the dock is no wallpaper, so
        // it must not count towards the barrier.
        desktop.Page(desktop.Context.Dock, Ready(prepare, true));
        Assert.Null(Last(desktop, "scene-commit"));
        foreach (var window in wallpapers) desktop.Page(window, Ready(prepare, true));
        // The commit is sent after the last answer is handled, so the test polls for it instead of
        // reading it at once.
        RunningDesktop.Until(() => Last(desktop, "scene-commit") == prepare.GetProperty("revision").GetString());
        var commit = desktop.LastSent("/index.html?wallpaper=1", "scene-commit");
        Assert.Equal(prepare.GetProperty("sceneId").GetString(), commit.GetProperty("sceneId").GetString());
        Assert.Equal(12000, commit.GetProperty("transMs").GetInt32());
        // The flyout's state is built on the UI thread and serialized, and its scenes.scene
        // switches to the prepared id once the commit has taken effect.
        RunningDesktop.Until(() => desktop.Ui(() => JsonSerializer.SerializeToElement(desktop.Context.State(desktop.Context.Flyout))).GetProperty("scenes").GetProperty("scene").GetString() == prepare.GetProperty("sceneId").GetString());
    }

    [Fact]
    public void RefusalSilenceOrADisplayChangeAbortsAndTheSwitchIsTriedAgain()
    {
        using var desktop = new RunningDesktop();
        var wallpaper = desktop.Context.Wallpapers.Values.First();
        var refused = Prepared(desktop);
        // A false answer from a single wallpaper is enough for an abort of that revision.
        desktop.Page(wallpaper, Ready(refused, false));
        RunningDesktop.Until(() => Last(desktop, "scene-abort") == refused.GetProperty("revision").GetString());
        Assert.Null(Last(desktop, "scene-commit"));

        // After 15 s the switch is prepared again; a display change aborts it at once.
        RunningDesktop.Until(() => Prepared(desktop).GetProperty("revision").GetString() != refused.GetProperty("revision").GetString(), 25);
        var second = Prepared(desktop);
        // No polling is needed: Ui returns only after DocumentReady has run on the UI thread, and
        // the abort must already be in the transcript by then.
        desktop.Ui(() => { desktop.Context.DocumentReady(wallpaper); return true; });
        Assert.Equal(second.GetProperty("revision").GetString(), Last(desktop, "scene-abort"));

        // Unanswered, the next one ends after 25 s.
        RunningDesktop.Until(() => Prepared(desktop).GetProperty("revision").GetString() != second.GetProperty("revision").GetString(), 25);
        var silent = Prepared(desktop);
        // The abort of an unanswered revision is allowed up to 35 seconds to appear.
        RunningDesktop.Until(() => Last(desktop, "scene-abort") == silent.GetProperty("revision").GetString(), 35);
        // A ready answer that arrives after its revision was aborted must not lead to a commit.
        desktop.Page(wallpaper, Ready(silent, true));
        Assert.Null(Last(desktop, "scene-commit"));
    }

    [Fact]
    public async Task RemoteManifestComesWithARelayTokenWithinItsLimits()
    {
        using var folder = new TestFolder();
        // One 1280x720 PNG in the scenes folder, which StandInServers serves as the single scene
        // of the manifest.
        using (var picture = new Bitmap(1280, 720)) picture.Save(folder.File("valley.png"), System.Drawing.Imaging.ImageFormat.Png);
        using var servers = new StandInServers(scenes: folder.Path);
        using var relay = new AnonymousClient(_ => { });
        var token = await relay.SceneToken(CancellationToken.None);
        using var http = new HttpClient();
        var manifest = await SceneCache.FetchManifest(http, token, CancellationToken.None);
        var scene = Assert.Single(manifest.Scenes);
        var bytes = File.ReadAllBytes(folder.File("valley.png"));
        Assert.Equal(BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), scene.Image.Sha256);
        Assert.Equal((bytes.Length, 1280, 720, "image/png"), (scene.Image.Bytes, scene.Image.Width, scene.Image.Height, scene.Image.Mime));
        // The manifest's server time must lie at most 5 seconds before the local clock read after
        // the fetch, and never after it.
        Assert.InRange(manifest.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -5000, 0);
        using var image = await http.SendAsync(SceneCache.Request("/scene/" + scene.Image.Sha256 + "/main", token));
        Assert.Equal(bytes, await image.Content.ReadAsByteArrayAsync());

        // The request takes only its two paths and a relay token.
        Assert.Throws<InvalidDataException>(() => SceneCache.Request("/scene/" + scene.Image.Sha256 + "/other", token));
        // An upper-cased copy of a valid token is refused, as is the unknown second path segment
        // above.
        Assert.Throws<InvalidDataException>(() => SceneCache.Request("/scenes", token.ToUpperInvariant()));
        var text = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}", Encoding.UTF8, "text/plain") };
        // A 200 answer with text/plain content is refused by FetchManifest.
        await Assert.ThrowsAsync<InvalidDataException>(() => SceneCache.FetchManifest(new HttpClient(new UpdateTransferTests.Answer(_ => text)), token, CancellationToken.None));
        // 16 × 1024 + 1 bytes, one byte over 16 KiB, with a JSON content type, must also be
        // refused.
        var large = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new MemoryStream(new byte[16 * 1024 + 1])) };
        large.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        await Assert.ThrowsAsync<InvalidDataException>(() => SceneCache.FetchManifest(new HttpClient(new UpdateTransferTests.Answer(_ => large)), token, CancellationToken.None));
    }
}
