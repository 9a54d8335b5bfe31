/*
 * Keeps every wallpaper window showing the same scene and switches them together. A one-second
 * timer drives Tick. Tick starts a background manifest refresh, which downloads remote scene
 * images into the cache. It then asks SceneRotation for a scene and runs a two-phase handshake:
 * scene-prepare goes to each window, SceneBarrier collects their Ready replies for up to 25
 * seconds, and scene-commit then names a shared switch time. The barrier, participants, preparing
 * and ready fields together describe the single preparation in flight. They are cleared either by
 * CancelPreparation or after a commit. The timer only starts in Start, after the saved manifest
 * has been loaded.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace evveZo.Desktop;

internal sealed class SceneClient : IDisposable
{
    private readonly DesktopContext context;
    private readonly AnonymousClient anonymous;
    private readonly SceneCache? cache;
    private readonly HttpClient http;
    private readonly CancellationTokenSource lifetime = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly Dictionary<string, SceneSet> available = new();
    private SceneManifest? manifest;
    private SceneSet current = SceneSet.Builtin("original");
    private SceneSet? previous;
    private SceneSet? preparing;
    private SceneBarrier? barrier;
    private AppWindow[] participants = Array.Empty<AppWindow>();
    private TaskCompletionSource<bool>? ready;
    /// <summary>
    /// All are Unix milliseconds. nextNetwork gates refreshes, busyUntil holds ticks after a commit
    /// and retryAt is the failure backoff. currentUntil ends the current scene's 30-minute slot
    /// (1_800_000 ms), and the first slot counts from construction.
    /// </summary>
    private long nextNetwork, busyUntil, retryAt, currentUntil = Now + 1_800_000;
    /// <summary>
    /// Id of the latest due remote scene once it has been committed, so Choose stops forcing it and
    /// normal rotation resumes.
    /// </summary>
    private string? preferredRemote;
    private bool ticking, fetching, disposed;
    /// <summary>
    /// Starts true so the first tick prepares the windows even though the scene is unchanged.
    /// </summary>
    private bool synchronize = true;
    private int topologyVersion;
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    internal SceneClient(DesktopContext context, AnonymousClient anonymous)
    {
        this.context = context;
        this.anonymous = anonymous;
        // A failing cache is logged and left null, which disables saved manifests, downloads and
        // remote scenes.
        try { cache = new(Program.DataDirectory, Program.AssetDirectory); } catch (Exception exception) { Program.Log(exception); }
        // The infinite timeout leaves request cancellation to the lifetime token alone.
        http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.None
        })
        { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("evveZoWorlds/2.3.0");
        // Overlapping ticks are harmless because Tick returns early while the ticking flag is set.
        timer.Tick += async (_, _) => await Tick();
    }

    internal object Status => new
    {
        source = current.SceneId,
        kind = current.CacheFile is null ? "builtin" : "cached",
        preparing = preparing?.SceneId
    };

    internal async Task Start()
    {
        if (disposed) return;
        try
        {
            manifest = cache is null ? null : await Task.Run(cache.Load);
            // Only scenes whose image is already on disk become selectable. A load failure leaves
            // just the built-in styles.
            if (manifest is not null) foreach (RemoteScene scene in manifest.Scenes)
                    if (await Task.Run(() => cache!.Available(scene.Image))) available[scene.Id] = FromRemote(scene);
        }
        catch (Exception exception)
        {
            manifest = null;
            Program.Log(exception);
        }
        // Start awaited the cache, so Dispose may have run in the meantime.
        if (disposed) return;
        timer.Start();
        await Tick();
    }
    /// <summary>
    /// Only the main image and cache file name come from the remote scene; West and East stay the
    /// built-in assets of its style.
    /// </summary>
    private SceneSet FromRemote(RemoteScene scene) => SceneSet.Builtin(scene.Style) with
    {
        SceneId = scene.Id,
        Main = cache!.PublicUrl(scene.Image),
        CacheFile = scene.Image.FileName
    };

    /// <summary>
    /// Bumping topologyVersion makes an in-flight Prepare reject its result even if every window
    /// answered.
    /// </summary>
    internal void Synchronize()
    {
        if (disposed) return;
        synchronize = true;
        topologyVersion++;
        CancelPreparation();
    }

    internal void Ready(AppWindow sender, JsonElement message)
    {
        // Replies from windows outside the current preparation, or with an ok that is not a
        // boolean, are dropped.
        if (disposed || barrier is null || !participants.Contains(sender)) return;
        string revision = Text(message, "revision");
        string sceneId = Text(message, "sceneId");
        if (!(message.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind is JsonValueKind.True or JsonValueKind.False)) return;
        // Accept rejects stale revisions, other scenes and repeated replies, so each window counts
        // once.
        if (!barrier.Accept(sender.DisplayDeviceName ?? "", revision, sceneId, ok.GetBoolean())) return;
        // The first negative reply fails the whole handshake at once; the last positive one
        // completes it.
        if (barrier.Failed) { ready?.TrySetResult(false); return; }
        if (barrier.Complete) ready?.TrySetResult(true);
    }
    /// <summary>
    /// Absent or non-string values read as an empty string.
    /// </summary>
    private static string Text(JsonElement item, string key) =>
        item.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private async Task Tick()
    {
        if (disposed || ticking || context.IsQuitting) return;
        // Refresh is not awaited, so downloads run alongside scene switching.
        if (cache is not null && !Program.TestMode && !Program.DockQa && !fetching && Now >= nextNetwork) _ = Refresh();
        if (Now < busyUntil || Now < retryAt) return;
        // Once the post-commit hold has passed, the old scene is no longer protected from cache
        // cleanup in Refresh.
        previous = null;
        ticking = true;
        try
        {
            SceneSet candidate = Select();
            // With no topology change and the same scene, nothing is sent.
            if (synchronize || candidate.SceneId != current.SceneId) await Prepare(candidate);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any other failure pauses scene switching for 30 seconds.
            retryAt = Now + 30_000;
            Program.Log(exception);
        }
        finally { ticking = false; }
    }

    private SceneSet Select()
    {
        // Takes the last matching entry, so manifest order decides which due remote scene wins.
        RemoteScene? latestDueRemote = manifest?.Scenes.LastOrDefault(scene => scene.ActivateAt <= Now && available.ContainsKey(scene.Id));
        // Built-in styles come first, then due cached remote scenes in manifest order; this order
        // drives rotation.
        SceneSet[] catalog = SceneManifest.Styles.Select(SceneSet.Builtin)
            .Concat(manifest?.Scenes.Where(scene => scene.ActivateAt <= Now && available.ContainsKey(scene.Id)).Select(scene => available[scene.Id]) ?? [])
            .ToArray();
        string chosen = SceneRotation.Choose(current.SceneId, currentUntil, preferredRemote, latestDueRemote?.Id,
            catalog.Select(scene => scene.SceneId).ToArray(), Now);
        // Falls back to the current scene if the chosen id is not in the catalog.
        return catalog.FirstOrDefault(scene => scene.SceneId == chosen) ?? current;
    }

    private async Task Refresh()
    {
        fetching = true;
        // Set before the first await so later ticks do not start a second refresh.
        nextNetwork = Now + 60_000;
        try
        {
            string token = await anonymous.SceneToken(lifetime.Token);
            SceneManifest next = await SceneCache.FetchManifest(http, token, lifetime.Token);
            // An empty manifest keeps the previous manifest and available scenes.
            if (next.Scenes.Length == 0) return;
            RemoteScene[] wanted = next.Scenes;
            // File names the download step is given to keep: all new images plus those of the
            // current, previous and preparing scenes.
            HashSet<string> retained = wanted.Select(scene => scene.Image.FileName)
                .Concat(new[] { current.CacheFile, previous?.CacheFile, preparing?.CacheFile }.Where(value => value is not null).Cast<string>())
                .ToHashSet(StringComparer.Ordinal);
            foreach (RemoteScene scene in wanted)
            {
                await Task.Run(() => cache!.Download(http, token, scene.Image, retained, lifetime.Token), lifetime.Token);
                if (disposed) return;
                // Each scene becomes selectable as soon as its own download finishes, before the
                // manifest is replaced.
                available[scene.Id] = FromRemote(scene);
            }
            manifest = next;
            await Task.Run(()=>cache!.Save(next), lifetime.Token);
            // Drops scenes missing from the new manifest, except the current and previous ones.
            foreach (string id in available.Keys.Where(id => id != current.SceneId && id != previous?.SceneId && !wanted.Any(scene => scene.Id == id)).ToArray()) available.Remove(id);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { nextNetwork = Now + 60_000; Program.Log(exception); }
        finally { fetching = false; }
    }

    private async Task Prepare(SceneSet candidate)
    {
        AppWindow[] members = context.Wallpapers.Values.Where(window => !window.IsDisposed).ToArray();
        // If any window's browser is not ready, the method returns quietly and a later tick tries
        // again.
        if (members.Length == 0 || members.Any(window => !window.BrowserReady)) return;
        int foundationVersion = topologyVersion;
        // A fresh revision per attempt lets the barrier reject replies meant for an earlier
        // preparation.
        string revision = Guid.NewGuid().ToString("N");
        barrier = new SceneBarrier(members.Select(window => window.DisplayDeviceName ?? ""), revision, candidate.SceneId);
        participants = members;
        preparing = candidate;
        // Continuations run asynchronously, so Ready's TrySetResult does not resume this method
        // inline.
        ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        foreach (AppWindow window in members) DesktopContext.Send(window, candidate.Prepare(revision));
        bool complete;
        // Cancellation through lifetime escapes to Tick, which ignores it once disposal has begun.
        try { complete = await ready.Task.WaitAsync(TimeSpan.FromSeconds(25), lifetime.Token); }
        catch (TimeoutException) { complete = false; }
        if (disposed) return;
        // The commit is aborted on failure, timeout, topology change, a disposed window or a
        // different window list. Each case waits 15 seconds before retrying.
        if (!complete || foundationVersion != topologyVersion || members.Any(window => window.IsDisposed) ||
            !context.Wallpapers.Values.SequenceEqual(members))
        {
            CancelPreparation();
            retryAt = Now + 15_000;
            return;
        }
        // Every window gets the same switch time one second ahead, so the scenes change together.
        long switchAt = Now + 1_000;
        foreach (AppWindow window in members) DesktopContext.Send(window, new { s = "scene-commit", v = revision, scene = candidate.SceneId, at = switchAt, timeout = 12_000 });
        previous = current;
        current = candidate;
        currentUntil = switchAt + 1_800_000;
        if (manifest?.Scenes.LastOrDefault(scene => scene.ActivateAt <= Now && available.ContainsKey(scene.Id))?.Id == candidate.SceneId) preferredRemote = candidate.SceneId;
        // Ticks stay paused until 12 seconds after the switch, 13 seconds after the commit.
        busyUntil = switchAt + 12_000;
        synchronize = false;
        barrier = null;
        ready = null;
        preparing = null;
        participants = Array.Empty<AppWindow>();
    }

    /// <summary>
    /// Aborting the barrier makes late replies be ignored. Resolving ready with false wakes a
    /// waiting Prepare, and the windows are told to drop the prepared scene.
    /// </summary>
    private void CancelPreparation()
    {
        if (barrier is not null)
        {
            barrier.Abort();
            ready?.TrySetResult(false);
            foreach (AppWindow window in participants)
                DesktopContext.Send(window, new { s = "scene-abort", v = barrier.Revision, scene = barrier.SceneId });
        }
        barrier = null;
        preparing = null;
        ready = null;
        participants = Array.Empty<AppWindow>();
    }

    /// <summary>
    /// Test-only probe that clears the post-commit hold, bypasses retryAt, and reports whether the
    /// style became current.
    /// </summary>
    internal async Task<bool> ProbeBuiltin(string style)
    {
        if (!Program.TestMode || disposed || ticking || barrier is not null) return false;
        busyUntil = 0;
        await Prepare(SceneSet.Builtin(style));
        return current.SceneId == style;
    }
    /// <summary>
    /// The timer stops first so no new tick starts while the preparation is aborted and requests
    /// are cancelled.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        timer.Dispose();
        CancelPreparation();
        lifetime.Cancel();
        http.Dispose();
    }
}

internal sealed record SceneSet(string SceneId, string Style, string Main, string West, string East, string? CacheFile = null)
{
    /// <summary>
    /// The original style uses a JPEG main image; every other style follows the scene-{style}
    /// naming.
    /// </summary>
    internal static SceneSet Builtin(string style)
    {
        // Unknown styles throw, which also covers FromRemote when a remote scene names an unknown
        // style.
        if (!SceneManifest.Styles.Contains(style)) throw new ArgumentException("Unbekannte Talvariante.");
        return style == "original"
            ? new(style, style,
                "https://desktop.evvezo.local/assets/scene.jpg",
                "https://desktop.evvezo.local/assets/scene-west.png",
                "https://desktop.evvezo.local/assets/scene-east.png")
            : new(style, style,
                $"https://desktop.evvezo.local/assets/scene-{style}.png",
                $"https://desktop.evvezo.local/assets/scene-{style}-west.png",
                $"https://desktop.evvezo.local/assets/scene-{style}-east.png");
    }
    internal object Prepare(string revision) => new
    {
        s = "scene-prepare", v = revision, scene = SceneId, style = Style,
        assets = new { main = Main, west = West, east = East }
    };
}

/// <summary>
/// Tracks which member names have not yet replied for one revision and scene.
/// </summary>
internal sealed class SceneBarrier
{
    private readonly HashSet<string> waiting;
    public SceneBarrier(IEnumerable<string> members, string revision, string sceneId)
    {
        waiting = members.ToHashSet(StringComparer.Ordinal);
        Revision = revision;
        SceneId = sceneId;
    }
    internal string Revision { get; }
    internal string SceneId { get; }
    internal bool Failed { get; private set; }
    /// <summary>
    /// Complete needs every member to have answered and none to have failed.
    /// </summary>
    internal bool Complete => !Failed && waiting.Count == 0;
    internal bool Accept(string member, string incomingRevision, string incomingScene, bool ok)
    {
        // Remove fails for unknown or already-counted members, so duplicates return false.
        if (Failed || incomingRevision != Revision || incomingScene != SceneId || !waiting.Remove(member)) return false;
        if (!ok) Failed = true;
        return true;
    }
    internal void Abort() => Failed = true;
}

internal static class SceneRotation
{
    /// <summary>
    /// A new due remote scene preempts even mid-slot. Otherwise the current scene holds until
    /// currentUntil and then advances cyclically. Example: catalog [original, a, b], current b,
    /// index 2, so (2+1)%3 gives original. If current is not in the catalog, index stays -1 and the
    /// first entry is chosen.
    /// </summary>
    internal static string Choose(string? current, long currentUntil, string? preferredRemote, string? latestDueRemote, IReadOnlyList<string> catalog, long now)
    {
        if (latestDueRemote is not null && latestDueRemote != preferredRemote) return latestDueRemote;
        if (now < currentUntil) return current!;
        int index = -1;
        for (int value = 0; value < catalog.Count; value++)
            if (catalog[value] == current) { index = value; break; }
        return catalog.Count == 0 ? current! : catalog[(index + 1) % catalog.Count];
    }
}
