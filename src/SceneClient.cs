/*
 * Decides which scene every wallpaper window shows. A one-second timer calls Tick, which starts a
 * background manifest Refresh about once a minute. Outside transition and retry pauses, Tick picks
 * a scene with Select and runs Prepare. Prepare is a two-step round: it sends scene-prepare to
 * each window, collects each display's reply through a SceneBarrier fed by Ready, then sends
 * either scene-commit with a shared activation time or scene-abort through CancelPreparation.
 * Synchronize forces a new round and invalidates any round in flight.
 */
using System.Text.Json;

namespace evveZo.Desktop;

internal sealed class SceneClient : IDisposable
{
    private readonly DesktopContext context;
    private readonly AnonymousClient anonymous;
    /// <summary>
    /// Null when the cache could not be created; Start then loads nothing and Tick never starts a
    /// Refresh, so only built-in styles are offered.
    /// </summary>
    private readonly SceneCache? cache;
    private readonly HttpClient http;
    private readonly CancellationTokenSource lifetime = new();
    private readonly System.Windows.Forms.Timer timer;
    private readonly Dictionary<string, SceneSet> available = [];
    private SceneManifest? manifest;
    private SceneSet current = SceneSet.Builtin("original");
    private SceneSet? previous;
    private SceneSet? preparing;
    private SceneBarrier? barrier;
    private AppWindow[] participants = [];
    private TaskCompletionSource<bool>? ready;
    /// <summary>
    /// Earliest Now at which Tick may start another Refresh; pushed 60 s ahead at each attempt.
    /// </summary>
    private long nextNetwork;
    /// <summary>
    /// End of the running transition: commit time plus the 12 s sent as transMs, during which Tick
    /// neither selects nor prepares.
    /// </summary>
    private long busyUntil;
    /// <summary>
    /// Back-off after a failed Tick (30 s) or a rejected round (15 s).
    /// </summary>
    private long retryAt;
    private string? preferredRemote;
    private long currentUntil;
    private bool ticking;
    private bool fetching;
    private bool disposed;
    private bool synchronize = true;
    /// <summary>
    /// Bumped by Synchronize; Prepare compares it before committing, so a change during the wait
    /// discards the round.
    /// </summary>
    private int topologyVersion;

    internal SceneClient(DesktopContext context, AnonymousClient anonymous)
    {
        this.context = context;
        this.anonymous = anonymous;
        try { cache = new SceneCache(Program.DataDirectory, Program.AssetDirectory); } catch (Exception ex) { Program.Log(ex); }
        // The client itself never times out; the calls shown here pass lifetime.Token, so Dispose
        // is what ends a hanging request.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("evveZoWorlds/" + (typeof(SceneClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
        timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += async (_, _) => await Tick();
    }

    /// <summary>
    /// Unix milliseconds shifted by anonymous.ClockOffset; every schedule here (nextNetwork,
    /// busyUntil, retryAt, ActivateAt checks, the rotation slot) uses this clock.
    /// </summary>
    private long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + anonymous.ClockOffset;
    internal object Status => new { scene = current.SceneId, kind = current.CacheFile is null ? "builtin" : "cached", preparing = preparing?.SceneId };

    internal async Task Start()
    {
        if (disposed) return;
        try
        {
            // A cached scene becomes selectable only if its image file is already present; on any
            // failure manifest stays null, so Select offers built-in styles only.
            manifest = cache is null ? null : await Task.Run(cache.Load);
            if (manifest is not null)
                foreach (var scene in manifest.Scenes)
                    if (await Task.Run(() => cache!.Available(scene.Image))) available[scene.Id] = FromRemote(scene);
        }
        catch (Exception ex) { manifest = null; Program.Log(ex); }
        // Dispose may run during the awaits above; this check keeps a disposed timer from being
        // started.
        if (disposed) return;
        timer.Start();
        await Tick();
    }

    /// <summary>
    /// Starts from the built-in set of the scene's style, so only the main image comes from the
    /// cache while the west and east images stay built-in.
    /// </summary>
    private SceneSet FromRemote(RemoteScene scene) =>
        SceneSet.Builtin(scene.Style) with { SceneId = scene.Id, Main = cache!.PublicUrl(scene.Image), CacheFile = scene.Image.FileName };

    internal void Synchronize()
    {
        if (disposed) return;
        synchronize = true;
        topologyVersion++;
        CancelPreparation();
    }

    internal void Ready(AppWindow sender, JsonElement message)
    {
        // Replies count only while a round is open and only from windows that received its
        // scene-prepare; an ok that is not a JSON boolean drops the message.
        if (disposed || barrier is null || !participants.Contains(sender)) return;
        var revision = Text(message, "revision");
        var scene = Text(message, "sceneId");
        if (!message.TryGetProperty("ok", out var okElement) || okElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return;
        // A false ok fails the round at once; the round completes when the last display has
        // answered true.
        if (!barrier.Accept(sender.DisplayDeviceName ?? "", revision, scene, okElement.GetBoolean())) return;
        if (barrier.Failed) ready?.TrySetResult(false);
        else if (barrier.Complete) ready?.TrySetResult(true);
    }

    private static string Text(JsonElement item, string key) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private async Task Tick()
    {
        // ticking stops overlapping runs, since the timer keeps firing while Prepare waits up to
        // 25 s.
        if (disposed || ticking || context.IsQuitting) return;
        // Refresh is not awaited, so downloads never delay switching; fetching keeps a second
        // refresh from starting meanwhile.
        if (cache is not null && !Program.TestMode && !Program.DockQa && !fetching && Now >= nextNetwork) _ = Refresh();
        if (Now < busyUntil || Now < retryAt) return;
        // Reached only after busyUntil, so the outgoing scene stays in previous, and is protected
        // in Refresh, for the whole transition.
        previous = null;
        ticking = true;
        try
        {
            var selected = Select();
            // A pending Synchronize resends even an unchanged scene.
            if (synchronize || selected.SceneId != current.SceneId) await Prepare(selected);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { retryAt = Now + 30_000; Program.Log(ex); }
        finally { ticking = false; }
    }

    private SceneSet Select()
    {
        var due = (manifest?.Scenes ?? []).Where(scene => scene.ActivateAt <= Now && available.ContainsKey(scene.Id)).OrderByDescending(scene => scene.ActivateAt).ToArray();
        // A remote scene that became due within the last hour wins outright; if several are due,
        // the one with the latest ActivateAt wins.
        if (due.Length > 0 && Now - due[0].ActivateAt < 3_600_000) return available[due[0].Id];
        // Otherwise the scenes rotate through the built-in styles followed by the due remote
        // scenes in ordinal id order. For example, with four entries and Now / Interval = 10, the
        // slot is 10 % 4 = 2, the third entry.
        var catalog = SceneManifest.Styles.Select(SceneSet.Builtin).Concat(due.OrderBy(scene => scene.Id, StringComparer.Ordinal).Select(scene => available[scene.Id])).ToArray();
        return catalog[(int)((Now / SceneManifest.Interval) % catalog.Length)];
    }

    private async Task Refresh()
    {
        fetching = true;
        // Set before the first await, so the next Tick cannot start a parallel refresh.
        nextNetwork = Now + 60_000;
        try
        {
            var token = await anonymous.SceneToken(lifetime.Token);
            var next = await SceneCache.FetchManifest(http, token, lifetime.Token);
            // An empty manifest is ignored, and the previous scenes are kept.
            if (next.Scenes.Length == 0) return;
            var wanted = next.Scenes;
            // File names passed to each Download: every scene of the new manifest plus the files
            // of the current, outgoing and preparing sets.
            var retained = wanted.Select(scene => scene.Image.FileName).Concat((new[] { current.CacheFile, previous?.CacheFile, preparing?.CacheFile }).Where(value => value is not null).Cast<string>()).ToHashSet(StringComparer.Ordinal);
            foreach (var scene in wanted)
            {
                // Downloads run one at a time. If a later one throws, earlier scenes are already
                // in available, but manifest keeps its old value, so Select offers them only if
                // the old manifest lists them.
                await Task.Run(() => cache!.Download(http, token, scene.Image, retained, lifetime.Token), lifetime.Token);
                if (disposed) return;
                available[scene.Id] = FromRemote(scene);
            }
            manifest = next;
            await Task.Run(() => cache!.Save(next), lifetime.Token);
            // Drops scenes no longer listed, except the one on screen and the one just replaced.
            foreach (var id in available.Keys.Where(id => id != current.SceneId && id != previous?.SceneId && !wanted.Any(scene => scene.Id == id)).ToArray()) available.Remove(id);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { nextNetwork = Now + 60_000; Program.Log(ex); }
        finally { fetching = false; }
    }

    private async Task Prepare(SceneSet candidate)
    {
        var windows = context.Wallpapers.Values.Where(window => !window.IsDisposed).ToArray();
        // Nothing is sent unless every live window has a loaded browser; the next Tick tries
        // again.
        if (windows.Length == 0 || windows.Any(window => !window.BrowserReady)) return;
        var version = topologyVersion;
        // A fresh revision per round lets the barrier and the windows tell this round's replies
        // and aborts from stale ones.
        var revision = Guid.NewGuid().ToString("N");
        barrier = new SceneBarrier(windows.Select(window => window.DisplayDeviceName ?? ""), revision, candidate.SceneId);
        participants = windows;
        preparing = candidate;
        // RunContinuationsAsynchronously keeps Ready's TrySetResult from running the rest of
        // Prepare inline inside the reply handler.
        ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        foreach (var window in windows) DesktopContext.Send(window, candidate.Prepare(revision));
        bool accepted;
        // A timeout counts as rejection; lifetime cancellation throws instead, and Tick swallows
        // it.
        try { accepted = await ready.Task.WaitAsync(TimeSpan.FromSeconds(25), lifetime.Token); }
        catch (TimeoutException) { accepted = false; }
        if (disposed) return;
        // Commits only if every display agreed and the wallpaper windows are still the same, in
        // the same order. For example, a Synchronize during the wait resolves ready with false
        // through CancelPreparation and lands here, so the next round waits 15 s.
        if (!accepted || version != topologyVersion || windows.Any(window => window.IsDisposed) || !context.Wallpapers.Values.SequenceEqual(windows))
        {
            CancelPreparation(); retryAt = Now + 15_000; return;
        }
        // Activating one second ahead gives every window the same target moment.
        var activateAt = Now + 1_000;
        foreach (var window in windows) DesktopContext.Send(window, new { type = "scene-commit", revision, sceneId = candidate.SceneId, activateAt, transMs = 12000, sleeping = false });
        previous = current; current = candidate; currentUntil = activateAt + SceneManifest.Interval;
        if (manifest?.Scenes.LastOrDefault(scene => scene.ActivateAt <= Now && available.ContainsKey(scene.Id))?.Id == candidate.SceneId) preferredRemote = candidate.SceneId;
        busyUntil = activateAt + 12_000;
        synchronize = false;
        // Closes the round; later Ready calls stop at the barrier null check.
        barrier = null; ready = null; preparing = null; participants = [];
    }

    private void CancelPreparation()
    {
        // Aborting first makes Accept reject late replies. ready resolves false so a waiting
        // Prepare gives up, and the windows get scene-abort with the round's revision.
        if (barrier is not null)
        {
            barrier.Abort();
            ready?.TrySetResult(false);
            foreach (var window in participants) DesktopContext.Send(window, new { type = "scene-abort", revision = barrier.Revision, sceneId = barrier.SceneId });
        }
        barrier = null; preparing = null; ready = null; participants = [];
    }

    internal async Task<bool> ProbeBuiltin(string style)
    {
        // Test-only direct switch. It refuses while a Tick or round is running, and it stops the
        // timer so automatic ticks no longer compete.
        if (!Program.TestMode || disposed || ticking || barrier is not null) return false;
        timer.Stop();
        busyUntil = 0;
        await Prepare(SceneSet.Builtin(style));
        // Success is read from current, so this is also true when the style was already showing
        // and no round committed.
        return current.SceneId == style;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The windows are told to abort before lifetime cancels pending waits and network calls.
        timer.Stop(); timer.Dispose();
        CancelPreparation();
        lifetime.Cancel();
        http.Dispose();
    }
}

/// <summary>
/// Image URLs of one scene plus its id; CacheFile is set only for cached scenes, and Status uses it
/// to report them as cached.
/// </summary>
internal sealed record SceneSet(string SceneId, string Style, string Main, string West, string East, string? CacheFile = null)
{
    internal static SceneSet Builtin(string style)
    {
        if (!SceneManifest.Styles.Contains(style)) throw new ArgumentException("Unbekannte Talvariante.");
        // The original style uses its own file names, for example scene.jpg rather than
        // scene-original.png.
        return style == "original"
            ? new SceneSet(style, style, "https://desktop.evvezo.local/assets/scene.jpg", "https://desktop.evvezo.local/assets/scene-west.png", "https://desktop.evvezo.local/assets/scene-east.png")
            : new SceneSet(style, style, $"https://desktop.evvezo.local/assets/scene-{style}.png", $"https://desktop.evvezo.local/assets/scene-{style}-west.png", $"https://desktop.evvezo.local/assets/scene-{style}-east.png");
    }
    internal object Prepare(string revision) => new { type = "scene-prepare", revision, sceneId = SceneId, style = Style, urls = new { main = Main, west = West, east = East } };
}

/// <summary>
/// One prepare round: the display names still to answer, the round's revision and scene, and
/// whether it failed.
/// </summary>
internal sealed class SceneBarrier
{
    private readonly HashSet<string> waiting;
    /// <summary>
    /// Names are deduplicated, so windows sharing a display name, including those mapped to the
    /// empty string, need only one reply between them.
    /// </summary>
    public SceneBarrier(IEnumerable<string> members, string revision, string sceneId) { waiting = members.ToHashSet(StringComparer.Ordinal); Revision = revision; SceneId = sceneId; }
    internal string Revision { get; }
    internal string SceneId { get; }
    internal bool Failed { get; private set; }
    internal bool Complete => !Failed && waiting.Count == 0;
    internal bool Accept(string member, string incomingRevision, string incomingScene, bool ok)
    {
        // Rejects replies after a failure, replies for another round or scene, and replies from a
        // member that already answered or never belonged; the return value says whether the reply
        // counted.
        if (Failed || incomingRevision != Revision || incomingScene != SceneId || !waiting.Remove(member)) return false;
        if (!ok) Failed = true;
        return true;
    }
    internal void Abort() => Failed = true;
}
