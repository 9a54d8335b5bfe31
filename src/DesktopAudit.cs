/*
 * Records a desktop wallpaper diagnostic session as one JSON object per line in a new log file,
 * with JPEG captures in a sibling folder whose name ends in a random suffix. In live mode, after a
 * start delay it captures up to 40 paired image-and-metrics frames from at most two wallpaper
 * windows. Otherwise it runs a 250 ms timer that waits for the first meteor, takes two startup
 * samples, and takes a timed sample series after accepted wheel input. Every record passes the
 * Active gate, which bounds run time and record count. Dispose writes the single closing summary,
 * cancels pending delays and closes the log.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace evveZo.Desktop;

internal sealed class DesktopAudit : IDisposable
{
    /// <summary>
    /// One monitor's result in a live frame; the lower-case member names are serialized as they
    /// stand and become the JSON keys of each entry in "monitors".
    /// </summary>
    private sealed record LiveSample(
        int index,
        bool ok,
        long requestedAt,
        long completedAt,
        string? image,
        JsonElement? metrics,
        string? error);

    /// <summary>
    /// Live timing: wait 35 s, then sample every 500 ms for up to 40 frames, all inside a 120 s
    /// budget counted from construction.
    /// </summary>
    private const int LiveDelayMs = 35_000;
    private const int LiveIntervalMs = 500;
    private const int LiveMaximumFrames = 40;
    private const int LiveDurationMs = 120_000;
    private readonly DesktopContext context;
    private readonly StreamWriter output;
    /// <summary>
    /// WinForms timer, so Tick runs on the UI thread; it drives Poll only in the non-live mode.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 250 };
    private readonly CancellationTokenSource stop = new();
    private readonly HashSet<AppWindow> initialized = [];
    private readonly long started = Environment.TickCount64;
    private readonly string captureDirectory;
    private readonly bool liveCapture;
    /// <summary>
    /// Per-monitor count of successful live frames, sized to match the Take(2) window limit in
    /// CaptureLive.
    /// </summary>
    private readonly int[] liveFrames = new int[2];
    private int liveMonitorCount;
    private int records;
    private int sequenceCount;
    private int accepted;
    private int rejected;
    private bool disposed;
    private bool pollPending;
    private bool sequencePending;
    private bool meteorCaptured;
    private string liveEndReason = "stopped";
    /// <summary>
    /// Returns null until the engine global is set; otherwise a read-only snapshot. The director
    /// index counts 5-minute slots since the plan start, capped at 5, so a plan started 11 minutes
    /// ago gives index 2 and seed (seed + 1994) &gt;&gt;&gt; 0, an unsigned 32-bit value. The
    /// director, plan id and bundled asset name are reported only when they match the checks, and
    /// are null otherwise.
    /// </summary>
    private static readonly string SnapshotScript = """
(() => {
  const world = window.__evvezoAuditEngine;
  if (!world) return null;
  // app.engine is WorldView; its artwork renderer owns the 2D metrics.
  const e = world.art || world;
  const c = document.getElementById("world"), m = e.metrics || {}, s = m.sky || {}, at = Date.now();
  const p = window.__evvezoAuditSky?.skySnapshot({ time: e.time, display: e.display, width: c.width, height: c.height, settings: e.settings })?.meteor;
  // Read the current plan without invoking current(), which may renew an
  // expired plan. Diagnostics never change the director's state.
  const plan = e.director?.plan, index = plan ? Math.min(5, Math.floor(Math.max(0, at - plan.startsAt) / 300000)) : null;
  const director = plan && /^[A-Za-z0-9._:-]{1,100}$/.test(plan.id) && Number.isSafeInteger(plan.seed)
    ? { planId: plan.id, index, seed: (plan.seed + (index * 997)) >>> 0 } : null;
  const asset = e.layer?.active?.assetName;
  const scene = e.layer?.sceneState || m.sceneSet || {};
  return {
    at, epoch: e.ambientEpoch, phase: e.time, frames: e.frames, paused: world.paused || e.paused,
    gpu: m.gpu === true, viewScale: e.viewScale, width: c.width, height: c.height, role: m.role, display: e.display, director,
    sceneId: e.layer?.currentSceneId ?? null,
    bundledAsset: typeof asset === "string" && /^scene-(dawn|autumn|winter)(-west|-east)?\.png$/.test(asset) ? asset : null,
    sceneSet: {
      sceneId: scene.sceneId ?? null, nextSceneId: scene.nextSceneId ?? null,
      progress: scene.progress ?? 0, activateAt: scene.activateAt ?? null, preparedId: scene.preparedId ?? null
    }, flowReady: !!e.layer?.active?.atmosphereMotion, travelWeight: world.metrics?.weight ?? 0,
    reducedMotion: e.settings?.reducedMotion === true, parallax: e.settings?.parallax !== false,
    sky: { stars: s.stars ?? 0, segments: s.segments ?? 0, fragments: s.fragments ?? 0, id: s.meteorId ?? null, age: s.meteorAge ?? null },
    meteor: p ? { id: p.id, startsAt: p.startsAt, age: p.age, head: p.head, tail: p.tail } : null,
    errorCount: window.__evvezoErrors?.length || 0
  };
})()
""";

    internal DesktopAudit(DesktopContext context, string path, bool liveCapture = false)
    {
        this.context = context;
        this.liveCapture = liveCapture;
        string directory = Path.GetDirectoryName(path)!;
        // The log's folder must already exist, and CreateNew on the next line throws rather than
        // overwrite an existing log.
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Der Diagnoseordner muss bereits vorhanden sein.");
        // AutoFlush puts each record on disk as it is written, so the log holds what was recorded
        // even if the process ends without Dispose.
        output = new(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(false)) { AutoFlush = true };
        // The capture folder is only named here; CaptureLive and CaptureSample create it when they
        // first need it.
        captureDirectory = Path.Combine(directory, Path.GetFileNameWithoutExtension(path) + "-captures-" + Guid.NewGuid().ToString("N"));
        timer.Tick += async (_, _) => await Poll();
        Write(new
        {
            kind = liveCapture ? "live-capture-start" : "startupHookStatus",
            at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            startupHook = context.WheelObserverActive,
            appVersion = typeof(Program).Assembly.GetName().Version?.ToString(3),
            appMvid = typeof(Program).Assembly.ManifestModule.ModuleVersionId.ToString("N"),
            plannedCaptureMs = liveCapture ? LiveDurationMs : DesktopAuditLimits.DurationMs,
            captureDirectoryName = Path.GetFileName(captureDirectory),
            synthetic = false,
            background = false
        });
    }

    internal void Start()
    {
        if (disposed) return;
        if (liveCapture)
        {
            // The token is cancelled at the 120 s deadline, which ends any pending delay; the
            // meteor timer is not started in live mode.
            stop.CancelAfter(LiveDurationMs);
            _ = CaptureLive();
            return;
        }
        timer.Start();
        _ = CaptureStartup();
    }

    private async Task CaptureLive()
    {
        try
        {
            await Task.Delay(LiveDelayMs, stop.Token);
            // Only wallpaper windows whose browser is ready are used, at most two, matching the
            // size of liveFrames.
            AppWindow[] windows = [.. context.Wallpapers.Values.Where(w => w.Kind == WindowKind.Wallpaper && w.BrowserReady && !w.IsDisposed).Take(2)];
            liveMonitorCount = windows.Length;
            if (windows.Length == 0)
            {
                liveEndReason = "no-ready-wallpaper";
                return;
            }
            Directory.CreateDirectory(captureDirectory);
            Write(new
            {
                kind = "live-capture-ready",
                at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                monitorCount = windows.Length,
                plannedFrames = LiveMaximumFrames,
                intervalMs = LiveIntervalMs,
                startDelayMs = LiveDelayMs
            });
            for (int frame = 0; frame < LiveMaximumFrames && Active; frame++)
            {
                long sampleStarted = Environment.TickCount64;
                long sampleAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Captures all monitors of one frame in parallel and writes them together as one
                // frame record.
                LiveSample[] samples = await Task.WhenAll(windows.Select((window, index) => CaptureLiveMonitor(window, index, frame)));
                Write(new { kind = "live-capture-frame", frame, sampleAt, capturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), monitors = samples });
                // A single failed monitor ends the whole live run.
                if (samples.Any(sample => !sample.ok))
                {
                    liveEndReason = "capture-unavailable";
                    return;
                }
                if (frame + 1 == LiveMaximumFrames)
                {
                    liveEndReason = "completed";
                    return;
                }
                // The interval is measured from the start of the frame, so a capture taking 180 ms
                // is followed by a 320 ms wait, and one taking over 500 ms by none.
                long remaining = sampleStarted + LiveIntervalMs - Environment.TickCount64;
                if (remaining > 0) await Task.Delay((int)remaining, stop.Token);
            }
            // Reached when Active turned false, such as when the time or record limit ran out.
            liveEndReason = "deadline";
        }
        catch (OperationCanceledException)
        {
            // Dispose sets disposed before it cancels, so a cancellation caused by Dispose reads
            // as "stopped" and one from the CancelAfter deadline reads as "deadline".
            liveEndReason = disposed ? "stopped" : "deadline";
        }
        catch
        {
            liveEndReason = "capture-unavailable";
        }
        finally
        {
            // Writes the live-capture-complete summary with the end reason.
            Dispose();
        }
    }

    private async Task<LiveSample> CaptureLiveMonitor(AppWindow window, int index, int frame)
    {
        long requestedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string fileName = $"live-{frame:D2}-monitor-{index}.jpg";
        try
        {
            // Before each capture, checks that the window is still a ready, registered wallpaper;
            // any failure turns into the ok=false sample below.
            if (!Active || window.Kind != WindowKind.Wallpaper || window.IsDisposed || !window.BrowserReady || !context.Wallpapers.Values.Contains(window)) throw new InvalidOperationException();
            Task<JsonElement?> metricsTask = ReadMetrics(window);
            Task<bool> imageTask = CaptureLiveImage(window, Path.Combine(captureDirectory, fileName));
            JsonElement? metrics = await metricsTask;
            // Both tasks are already running. Either a null snapshot or an image not finished
            // within 3 s fails the sample.
            if (!await imageTask.WaitAsync(TimeSpan.FromSeconds(3), stop.Token) || metrics is null) throw new InvalidOperationException();
            liveFrames[index]++;
            return new LiveSample(index, true, requestedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), fileName, metrics, null);
        }
        catch
        {
            return new LiveSample(index, false, requestedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), null, null, "capture-unavailable");
        }
    }

    private async Task<bool> CaptureLiveImage(AppWindow window, string path)
    {
        // The JPEG is written under a ".pending" name and moved afterwards, so a file with the
        // final name is always complete.
        string pendingPath = path + ".pending";
        bool created = false;
        try
        {
            using MemoryStream image = new();
            await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, image);
            // Empty images and images over 32 MiB are dropped, as are images arriving after the
            // run ended.
            if (!Active || stop.IsCancellationRequested || image.Length is <= 0 or > 33_554_432) return false;
            image.Position = 0;
            using (FileStream file = new(pendingPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            {
                // Set once the pending file exists, so that finally deletes it on any failure
                // before the move.
                created = true;
                await image.CopyToAsync(file, stop.Token);
            }
            if (!Active || stop.IsCancellationRequested) return false;
            // The move does not overwrite, so an existing file with the target name makes the
            // capture fail.
            File.Move(pendingPath, path, false);
            created = false;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (created)
            {
                try { File.Delete(pendingPath); }
                catch { }
            }
        }
    }

    private async Task CaptureStartup()
    {
        try
        {
            await Task.Delay(10_000, stop.Token);
            while (Active && sequencePending) await Task.Delay(100, stop.Token);
            if (Active) await CaptureSample("startup", 0, true);
            // The second startup sample comes 8 s after the first finishes, not 18 s after Start.
            await Task.Delay(8_000, stop.Token);
            while (Active && sequencePending) await Task.Delay(100, stop.Token);
            if (Active) await CaptureSample("startup-plus-8s", 0, true);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Live mode checks its own 120 s window and the shared record cap. TickCount64 is monotonic,
    /// and the first comparison guards the subtraction. The other mode defers to
    /// DesktopAuditLimits.
    /// </summary>
    private bool Active => !disposed && (liveCapture
        ? Environment.TickCount64 >= started && Environment.TickCount64 - started < LiveDurationMs && records < DesktopAuditLimits.MaximumRecords
        : DesktopAuditLimits.Active(started, Environment.TickCount64, records));

    private void Write(object value)
    {
        // After the limits are reached, records are dropped silently instead of failing the
        // caller.
        if (!Active) return;
        try
        {
            output.WriteLine(JsonSerializer.Serialize(value));
            records++;
        }
        catch
        {
            // A serialization or I/O failure ends the whole audit, not just this record.
            Dispose();
        }
    }

    internal void Pointer(string window, string name, string target)
    {
        // Only these three pointer events are logged, each with its target cut to 100 characters.
        if (name is not ("pointerdown" or "click" or "contextmenu")) return;
        Write(new { kind = "pointer", at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), window, name, target = target.Length > 100 ? target[..100] : target, synthetic = true });
    }

    internal void Wheel(DesktopWheel input, bool wasAccepted, string reason, string category)
    {
        // Accepted and rejected wheels are counted only while the audit is active, so the totals
        // in the summary match the logged wheel records.
        if (!Active) return;
        if (wasAccepted) accepted++;
        else rejected++;
        Write(new
        {
            kind = "wheel",
            at = input.At,
            routedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            accepted = wasAccepted,
            reason,
            category,
            notches = DesktopWheelPolicy.Notches(input.Delta, false),
            control = input.Control,
            synthetic = input.Injected
        });
    }

    internal void BeforeAcceptedWheel(DesktopWheel input)
    {
        // DesktopAuditLimits decides from the count and the pending flag whether a new sequence
        // may start. The flag is set before the async sequence begins, so a wheel arriving during
        // it is ignored.
        if (!Active || !DesktopAuditLimits.CanStartSequence(sequenceCount, sequencePending)) return;
        sequencePending = true;
        int number = ++sequenceCount;
        // Captured now so every sample delay in the sequence is measured from this wheel, not from
        // when a sample finishes.
        long origin = Environment.TickCount64;
        _ = WheelSequence(number, origin, input.At);
    }

    internal void SyntheticBridgeProbe(long at)
    {
        // Works only in test mode. It writes a probe record, then starts a wheel sample sequence
        // from a wheel input built here instead of a real one.
        if (!Program.TestMode) return;
        Write(new { kind = "synthetic-bridge-probe", at, background = false, synthetic = false });
        BeforeAcceptedWheel(new DesktopWheel(Point.Empty, DesktopWheelPolicy.WheelDelta, false, at, 0, true, false));
    }

    private async Task WheelSequence(int number, long origin, long eventAt)
    {
        try
        {
            // Offsets are from origin, so a slow capture shortens the next wait instead of
            // shifting it. Labels read like "wheel-2-1200", and the 0 ms sample records metrics
            // without an image.
            foreach (int delay in new[] { 0, 450, 1200, 3600 })
            {
                long remaining = origin + delay - Environment.TickCount64;
                if (remaining > 0) await Task.Delay((int)remaining, stop.Token);
                if (!Active) return;
                await CaptureSample("wheel-" + number + "-" + delay, eventAt, delay != 0);
            }
        }
        catch (OperationCanceledException) { }
        catch { Write(new { kind = "diagnostic-error", detail = "wheel-capture", at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }); }
        finally { sequencePending = false; }
    }

    private async Task InitializeEngine(AppWindow window)
    {
        // A window is marked initialized only once the script finds both modules set. A timeout
        // throws, and an import that failed or is still loading is started again, on the next read.
        if (initialized.Contains(window)) return;
        // Evaluates to true when both globals are set. Otherwise it starts the two imports in the
        // background and evaluates to false right away; the result arrives as the JSON text "true"
        // or "false".
        string ready = await window.Browser.CoreWebView2.ExecuteScriptAsync("""
window.__evvezoAuditEngine && window.__evvezoAuditSky ? true : (Promise.all([import("./app.js"), import("./sky.js")]).then(([app, sky]) => {
  window.__evvezoAuditEngine = app.engine;
  window.__evvezoAuditSky = sky;
}), false)
""").WaitAsync(TimeSpan.FromSeconds(3), stop.Token);
        if (ready == "true") initialized.Add(window);
    }

    private async Task<JsonElement?> ReadMetrics(AppWindow window)
    {
        // Returns null instead of calling into a browser that is not ready or is disposed.
        if (!Active || !window.BrowserReady || window.IsDisposed) return null;
        await InitializeEngine(window);
        using JsonDocument document = JsonDocument.Parse(await window.Browser.CoreWebView2.ExecuteScriptAsync(SnapshotScript).WaitAsync(TimeSpan.FromSeconds(3), stop.Token));
        // A null result, from an engine that is not loaded yet, maps to null. Clone is needed
        // because the parsed document is disposed when the method returns.
        return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
    }

    private async Task CaptureSample(string label, long eventAt, bool captureImage = true)
    {
        if (!Active) return;
        long sampleAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            Directory.CreateDirectory(captureDirectory);
            // Samples at most eight ready windows, starting all of them in parallel, and writes
            // them as one record per sample.
            AppWindow[] windows = [.. context.Wallpapers.Values.Where(w => w.BrowserReady && !w.IsDisposed).Take(8)];
            object[] monitors = await Task.WhenAll(windows.Select((window, index) => CaptureMonitor(window, index, label, captureImage)));
            Write(new { kind = "wallpaper-sample", label, sampleAt, eventAt, captureImage, capturedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), monitors });
        }
        catch { Write(new { kind = "diagnostic-error", detail = "sample", at = sampleAt }); }
    }

    private async Task<object> CaptureMonitor(AppWindow window, int index, string label, bool captureImage)
    {
        long requestedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // For example, "startup-monitor-0.jpg"; the label keeps each sample's files apart.
        string fileName = label + "-monitor-" + index + ".jpg";
        try
        {
            // Started before the image capture, so the metrics script and the preview capture run
            // at the same time.
            Task<JsonElement?> metricsTask = ReadMetrics(window);
            if (!captureImage)
            {
                JsonElement? metrics = await metricsTask;
                return new { index, requestedAt, completedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), metrics };
            }
            Task<bool> captureTask = CaptureImage(window, Path.Combine(captureDirectory, fileName));
            JsonElement? snapshot = await metricsTask;
            // If the image does not finish within 3 s, the entry reports only the error and the
            // snapshot already read is discarded.
            if (!await captureTask.WaitAsync(TimeSpan.FromSeconds(3), stop.Token))
                return new { index, requestedAt, error = "capture-unavailable" };
            return new { index, requestedAt, completedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), image = fileName, metrics = snapshot };
        }
        catch { return new { index, requestedAt, error = "capture-unavailable" }; }
    }

    private static async Task<bool> CaptureImage(AppWindow window, string path)
    {
        try
        {
            using FileStream image = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg, image);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task Poll()
    {
        // The timer is the only thing that notices in non-live mode that the limits have run out,
        // so this is where the audit ends.
        if (!Active)
        {
            Dispose();
            return;
        }
        // Tick keeps firing during the awaits below; pollPending blocks overlapping polls, and
        // meteorCaptured makes the meteor capture happen once.
        if (pollPending || meteorCaptured) return;
        pollPending = true;
        try
        {
            JsonElement?[] snapshots = await Task.WhenAll(context.Wallpapers.Values.Where(w => w.BrowserReady && !w.IsDisposed).Take(8).Select(ReadMetrics));
            // A meteor counts as visible when any window reports more than zero sky segments or
            // fragments; a missing property throws and is logged as a meteor-poll error.
            if (snapshots.Any(snapshot => snapshot is { } value && value.TryGetProperty("sky", out JsonElement sky) && (sky.GetProperty("segments").GetInt32() > 0 || sky.GetProperty("fragments").GetInt32() > 0)))
            {
                // Set before the samples are awaited, so later ticks cannot start a second
                // capture.
                meteorCaptured = true;
                long origin = Environment.TickCount64;
                await CaptureSample("first-meteor", 0, true);
                // The follow-up sample is timed 600 ms from detection, minus however long the
                // first sample took.
                long remaining = origin + 600 - Environment.TickCount64;
                if (remaining > 0) await Task.Delay((int)remaining, stop.Token);
                if (Active) await CaptureSample("first-meteor-600", 0, true);
            }
        }
        catch (OperationCanceledException) { }
        catch { Write(new { kind = "diagnostic-error", detail = "meteor-poll", at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }); }
        finally { pollPending = false; }
    }

    public void Dispose()
    {
        // The disposed guard means only the first call writes a summary.
        if (disposed) return;
        try
        {
            // Writes straight to the stream, bypassing Write and Active, so the summary still
            // appears after the time or record limit ran out.
            if (liveCapture)
                output.WriteLine(JsonSerializer.Serialize(new { kind = "live-capture-complete", at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), reason = liveEndReason, monitorCount = liveMonitorCount, frames = liveFrames.Take(liveMonitorCount).ToArray(), records, elapsedMs = Environment.TickCount64 - started, background = false, synthetic = false, effectiveProjection = false }));
            else
                output.WriteLine(JsonSerializer.Serialize(new { kind = "audit-complete", at = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), accepted, rejected, wheelSequences = sequenceCount, meteorCaptured, records }));
        }
        catch { }
        // Set before cancelling, which CaptureLive relies on to report "stopped", and so that
        // tasks resuming after this see Active as false.
        disposed = true;
        timer.Stop();
        timer.Dispose();
        // Cancelling ends every pending delay and timed wait before the stream is closed.
        stop.Cancel();
        output.Dispose();
    }
}
