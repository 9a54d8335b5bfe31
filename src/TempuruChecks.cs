/*
 * Runs an end-to-end smoke check of the Tempuru wallpaper in every WebView and serves Tempuru's
 * data requests through a filtered, cached proxy. TempuruChecks.Run injects scripts, polls page
 * state through the Snapshot script, saves screenshots, and writes a JSON report before quitting
 * the app. The checks run in a fixed order: orbit mode readiness, frame progress, the camera
 * matching across monitors with a pinned clock, then the valley shader and its click impulses.
 * TempuruGateway intercepts one local host, allows only a fixed set of paths, and fetches them one
 * at a time from a remote origin. Those fetches share a cache and a failure cooldown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace evveZo.Desktop;

/// <summary>End-to-end WebGL, same-view multi-monitor and interaction proof for Tempuru.</summary>
internal static class TempuruChecks
{
    /// <summary>
    /// Runs inside the page and returns one flat object describing the journey-orbit iframe's
    /// globe, world and journey flags. Reading contentWindow is wrapped in try/catch, so an
    /// inaccessible frame leaves s undefined and every derived field falls back to null, false or 0
    /// instead of throwing. The driver name comes from the debug-renderer extension when it is
    /// available, otherwise from the plain RENDERER parameter.
    /// </summary>
    private const string Snapshot =
        "(()=>{const j=window.__tempuruTestJourney,f=document.getElementById('journey-orbit');let s;\n" +
        "try{s=f?.contentWindow?.TEMPURU;}catch{}\n" +
        "const v=s?.view,g=v?.gl,w=s?.world,c=f?.contentDocument?.getElementById('painting');\n" +
        "let driver=null;if(g){const ext=g.getExtension('WEBGL_debug_renderer_info');driver=ext?g.getParameter(ext.UNMASKED_RENDERER_WEBGL):g.getParameter(g.RENDERER);}\n" +
        "return {at:Date.now(),loaded:j?.loaded===true,ready:j?.ready===true,groupReady:j?.groupReady===true,failed:j?.failed===true,frameUrl:f?.getAttribute('src'),\n" +
        "  globe:v?.constructor?.name||null,webgl:!!g,driver,lost:g?g.isContextLost():null,linked:g&&v.prog?g.getProgramParameter(v.prog,g.LINK_STATUS):false,\n" +
        "  flat:c?.classList.contains('flat')??null,lastFrame:v?.lastFrame||0,worldReady:w?.ready===true,remainingPaint:w?.introLeft?.()??null,\n" +
        "  camera:v?.cam||null,aspect:v?.aspect,panorama:v?.panorama,layout:j?.panorama,width:c?.width||0,height:c?.height||0,worldWidth:w?.W||0,desktopProfile:v?.desktop??null,photographic:v?.photographic===true,photoWidth:v?.photoDay?.naturalWidth||0,artAtlas:!!v?.atlas,\n" +
        "  frameOpacity:f?getComputedStyle(f).opacity:null,solar:j?.pose?.solar===true,\n" +
        "  errors:window.__evvezoErrors||[],sourceTimes:w?.data?.serverTime??null};})()";

    /// <summary>Runs a complete native renderer smoke check and writes its report.</summary>
    internal static async Task Run(DesktopContext context)
    {
        string output = Program.SmokeOutput;
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        Dictionary<string, object> report = new()
        {
            ["version"] = typeof(Program).Assembly.GetName().Version?.ToString(3),
            ["runtime"] = CoreWebView2Environment.GetAvailableBrowserVersionString(),
            ["profileIsolated"] = true,
            ["existingAppUntouched"] = true,
        };
        List<JsonElement> samples = [];
        try
        {
            // Hashes every asset file except those whose relative path starts with scene-cache.
            // Backslashes become forward slashes, so the keys look the same on any path separator.
            report["assetHashes"] = Directory.GetFiles(Program.AssetDirectory, "*", SearchOption.AllDirectories)
                .Where(p => !Path.GetRelativePath(Program.AssetDirectory, p).StartsWith("scene-cache"))
                .ToDictionary(p => Path.GetRelativePath(Program.AssetDirectory, p).Replace('\\', '/'), p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))));
            // Orbit mode is configured in every wallpaper window before polling starts, because
            // the later multi-monitor comparison needs all windows on the same journey.
            foreach (var one in context.Wallpapers.Values) await SmokeChecks.Evaluate(one, $"import('./app.js').then(m=>{{window.__tempuruTestJourney=m.journey;m.journey.configure({{...m.journey.prefs,journeyMode:'orbit'}});}});true");
            var main = context.Wallpaper;
            JsonElement first = default; bool ready = false;
            // Polls up to 100 times at 600 ms each, which is the 60-second budget named in the
            // timeout message below.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                await Task.Delay(600);
                using JsonDocument doc = JsonDocument.Parse(await SmokeChecks.Evaluate(main, Snapshot).WaitAsync(TimeSpan.FromSeconds(4)));
                // Clone is required because the JsonDocument is disposed at the end of each
                // iteration.
                var root = doc.RootElement.Clone(); samples.Add(root);
                if (root.GetProperty("failed").GetBoolean()) throw new Exception("Tempuru entry failed before rendering.");
                if (root.GetProperty("ready").GetBoolean() && root.GetProperty("groupReady").GetBoolean()) { first = root; ready = true; break; }
            }
            if (!ready) throw new Exception("Tempuru was not ready within 60 seconds.");
            if (!first.GetProperty("webgl").GetBoolean() || first.GetProperty("globe").GetString() != "Globe" || first.GetProperty("flat").GetBoolean() || !first.GetProperty("linked").GetBoolean() || first.GetProperty("lost").GetBoolean()) throw new Exception("Tempuru is not running the linked 3D Globe renderer.");
            await Task.Delay(3500);
            JsonElement second;
            using (JsonDocument doc = JsonDocument.Parse(await SmokeChecks.Evaluate(main, Snapshot))) { second = doc.RootElement.Clone(); samples.Add(second); }
            // lastFrame must strictly increase across the 3.5-second gap. An equal value means the
            // render loop has stalled.
            if (second.GetProperty("lastFrame").GetDouble() <= first.GetProperty("lastFrame").GetDouble() || second.GetProperty("lost").GetBoolean()) throw new Exception("Globe is not advancing frames.");
            for (int shot = 0; shot < 2; shot++)
            {
                string shotPath = Path.Combine(Path.GetDirectoryName(output)!, $"tempuru-native-{shot}.png");
                // FileMode.CreateNew throws if the PNG already exists, so a second run into the
                // same output directory ends in a failed report.
                using (FileStream stream = new(shotPath, FileMode.CreateNew, FileAccess.Write)) await main.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
                if (shot == 0) await Task.Delay(2000);
            }
            // Rounds the current time down to a multiple of 1,440,000 ms and adds 1,200,000 ms.
            // For example, a time of 3,000,000 gives 2 × 1,440,000 + 1,200,000 = 4,080,000. Every
            // window then gets the same fixed clock value, so their cameras can be compared
            // exactly.
            long fixedTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1_440_000L * 1_440_000L + 1_200_000L;
            foreach (var one in context.Wallpapers.Values) await SmokeChecks.Evaluate(one, $"document.getElementById('journey-orbit').contentWindow.TEMPURU.world.clock=()=>{fixedTime};true");
            await Task.Delay(1000);
            List<JsonElement> views = [];
            int index = 0;
            foreach (var window in context.Wallpapers.Values)
            {
                string result = await SmokeChecks.Evaluate(window, Snapshot);
                using JsonDocument doc = JsonDocument.Parse(result);
                var value = doc.RootElement.Clone(); views.Add(value);
                if (!value.GetProperty("webgl").GetBoolean() || value.GetProperty("lost").GetBoolean()) throw new Exception("A monitor is not rendering the 3D panorama.");
                // Each window is compared with the first one enumerated. The camera is compared as
                // raw JSON text and the aspect by exact double equality, so any rounding
                // difference counts as a mismatch.
                if (views.Count > 1 && (value.GetProperty("camera").GetRawText() != views[0].GetProperty("camera").GetRawText() || value.GetProperty("aspect").GetDouble() != views[0].GetProperty("aspect").GetDouble())) throw new Exception("Monitors disagree on camera or lens.");
                using FileStream stream = new(Path.Combine(Path.GetDirectoryName(output)!, $"panorama-monitor-{index++}.png"), FileMode.CreateNew, FileAccess.Write);
                await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            }
            report["panoramaViews"] = views;
            report["sameCameraAndLens"] = true;
            // Exposes the engine on window.__surfaceEngine and switches every window to valley
            // mode. The probe below and the expiry check after it rely on that global.
            foreach (var one in context.Wallpapers.Values) await SmokeChecks.Evaluate(one, "import('./app.js').then(m=>{window.__surfaceEngine=m.engine;m.journey.configure({...m.journey.prefs,journeyMode:'valley'});});true");
            await Task.Delay(1600);
            List<JsonElement> surfaces = [];
            index = 0;
            foreach (var window in context.Wallpapers.Values)
            {
                // Sends two clicks at normalized coordinates. Because receiveClick is evaluated
                // before the || with accepted, both clicks are always sent, and the check passes
                // if either one is accepted.
                string surfaceJs = "(()=>{const e=window.__surfaceEngine,g=e.layer.gl;let accepted=false;for(const [x,y] of [[.32,.7],[.62,.52]])accepted=e.receiveClick({x,y,at:Date.now()})||accepted;return {gpu:!!g&&!e.layer.failed,linked:g?g.getProgramParameter(e.layer.program,g.LINK_STATUS):false,error:e.layer.error||null,samples:e.somaField.samples,workerFailed:e.somaField.failed,pose:e.somaField.pose,clickAccepted:accepted,impulses:e.surfaceResponse.items.length};})()";
                string result = await SmokeChecks.Evaluate(window, surfaceJs);
                using JsonDocument doc = JsonDocument.Parse(result);
                var value = doc.RootElement.Clone(); surfaces.Add(value);
                if (!value.GetProperty("gpu").GetBoolean() || !value.GetProperty("linked").GetBoolean() || value.GetProperty("workerFailed").GetBoolean() || value.GetProperty("samples").GetInt32() < 1 || !value.GetProperty("clickAccepted").GetBoolean() || value.GetProperty("impulses").GetInt32() < 1) throw new Exception("Valley shader, SOMA worker or click response failed.");
                await Task.Delay(500);
                using FileStream stream = new(Path.Combine(Path.GetDirectoryName(output)!, $"valley-soma-monitor-{index++}.png"), FileMode.CreateNew, FileAccess.Write);
                await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
            }
            await Task.Delay(3500);
            // Any result other than the literal string false fails, including an evaluation error.
            // After 3.5 seconds every impulse uniform must be back to zero.
            foreach (var window in context.Wallpapers.Values) if (await SmokeChecks.Evaluate(window, "window.__surfaceEngine.surfaceResponse.uniforms(Date.now()).some(v=>v!==0)") != "false") throw new Exception("Click impulse did not expire.");
            report["surfaces"] = surfaces;
            report["surfaceImpulsesExpired"] = true;
            report["monitors"] = context.Wallpapers.Count;
            report["passed"] = true;
        }
        catch (Exception exception)
        {
            // Any failed step lands here. The exception text goes into the report in place of the
            // later fields.
            report["passed"] = false;
            report["error"] = exception.ToString();
        }
        finally
        {
            // The report and all collected samples are written even when a step threw, and the app
            // always quits afterwards.
            report["samples"] = samples;
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            await context.Quit(false);
        }
    }
}

/// <summary>
/// Serves Tempuru's data requests through an isolated, allow-listed and cached native
/// gateway; all other requests keep normal WebView2 behavior.
/// </summary>
internal static class TempuruGateway
{
    /// <summary>
    /// One client is shared by every gateway request. Redirects are not followed, so a 3xx response
    /// fails EnsureSuccessStatusCode instead of leaving the fixed origin. Cookies are disabled.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
    })
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    /// <summary>
    /// Maps a request path to its response. This cache is only touched while Gate is held.
    /// </summary>
    private static readonly Dictionary<string, Entry> Cache = [];
    /// <summary>
    /// A single-slot semaphore, so at most one upstream fetch or cache lookup runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// A TickCount64 deadline set 60 seconds after a failed fetch. Until then, only cached entries
    /// are served.
    /// </summary>
    private static long retryAfter;

    /// <summary>Only the formats Tempuru itself consumes are accepted.</summary>
    internal static bool Allowed(string path) => System.Text.RegularExpressions.Regex.IsMatch(
        path, "^/api/(world|places|fires|clouds\\.png|sun\\.png|wind\\.bin|rain/r[0-9]{10}\\.png|photo/[a-f0-9]{16}\\.jpg|art/[a-z0-9][a-z0-9_-]{0,100}\\.png)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Attaches the isolated gateway to a Tempuru WebView.</summary>
    internal static void Attach(CoreWebView2 core)
    {
        core.AddWebResourceRequestedFilter("https://tempuru-data.evvezo.local/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += async (_, e) =>
        {
            // The same host is rechecked after parsing, and anything that fails to parse or names
            // another host is left to normal WebView2 handling.
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? uri) || uri.Host != "tempuru-data.evvezo.local") return;
            using CoreWebView2Deferral deferral = e.GetDeferral();
            // These headers go on every response, including 403 and 503, so the desktop origin can
            // read them and nothing is cached by the browser.
            string headers = "Access-Control-Allow-Origin: https://desktop.evvezo.local\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\n";
            try
            {
                // Only plain GET requests to the default port without user info and with an
                // allowed path pass. The query must be empty or a single v parameter of at most
                // 160 characters.
                if (e.Request.Method != "GET" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 || !Allowed(uri.AbsolutePath) ||
                    uri.Query.Length > 160 || (uri.Query.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(uri.Query, "^\\?v=[a-zA-Z0-9_.%-]+$"))) { e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, "Forbidden", headers); return; }
                Entry entry = await Read(uri.AbsolutePath);
                // The MemoryStream is created read-only over the cached bytes, so the response
                // cannot write back into the shared cache entry.
                e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(entry.Bytes, false), 200, "OK", headers + $"Content-Type: {entry.Type}\r\n");
            }
            catch { e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 503, "Unavailable", headers); }
        };
    }

    private static async Task<Entry> Read(string path)
    {
        // The gate wait sits outside the try, so a busy gate throws without setting the cooldown
        // and without releasing a slot it never took.
        if (!await Gate.WaitAsync(TimeSpan.FromSeconds(3))) throw new IOException("Source busy.");
        try
        {
            long now = Environment.TickCount64;
            // A fresh cache hit is returned before the cooldown check, so cached data keeps
            // flowing during an outage.
            if (Cache.TryGetValue(path, out Entry? cached) && cached.Until > now) return cached;
            if (now < retryAfter) throw new IOException("Source unavailable.");
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://tempuru.com" + path);
            request.Headers.UserAgent.ParseAdd("evveZoWorlds/" + (typeof(TempuruGateway).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
            using HttpResponseMessage response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // This early rejection uses the declared length of 8 MiB. The loop below enforces the
            // same limit when the length is absent or wrong.
            if (response.Content.Headers.ContentLength is > 8_388_608) throw new IOException("Response too large.");
            string type = response.Content.Headers.ContentType?.MediaType ?? "";
            // The expected media type comes from the file extension. Paths without one, such as
            // /api/world, must return application/json.
            string expected = path.EndsWith(".png") ? "image/png" : path.EndsWith(".jpg") ? "image/jpeg" : path.EndsWith(".bin") ? "application/octet-stream" : "application/json";
            if (type != expected) throw new IOException("Invalid response type.");
            using Stream stream = await response.Content.ReadAsStreamAsync();
            using MemoryStream buffer = new();
            var chunk = new byte[32_768];
            using CancellationTokenSource deadline = new(TimeSpan.FromSeconds(12));
            for (int read; (read = await stream.ReadAsync(chunk, deadline.Token)) > 0;)
            {
                if (buffer.Length + read > 8_388_608) throw new IOException("Response too large.");
                buffer.Write(chunk, 0, read);
            }
            byte[] bytes = buffer.ToArray();
            // /api/world stays fresh for 60 seconds and every other path for 5 minutes, counted on
            // TickCount64.
            Entry entry = new(bytes, type, now + (path == "/api/world" ? 60_000 : 300_000));
            // When 48 entries exist, or adding this one would pass 24 MiB in total, the whole
            // cache is dropped rather than evicting single entries.
            if (Cache.Count >= 48 || Cache.Values.Sum(v => (long)v.Bytes.Length) + bytes.Length > 25_165_824) Cache.Clear();
            return Cache[path] = entry;
        }
        catch { retryAfter = Environment.TickCount64 + 60_000; throw; }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Until is an absolute TickCount64 value, compared with the current tick count on lookup.
    /// </summary>
    private sealed record Entry(byte[] Bytes, string Type, long Until);
}
