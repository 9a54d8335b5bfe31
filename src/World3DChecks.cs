/*
 * Runs an end-to-end check of the 3D journey across every wallpaper window and records the results
 * in a JSON report beside the smoke output path. Run drives each window's page through
 * SmokeChecks.Evaluate: it waits for the world to be ready, pins motion preferences, checks that
 * startup stays in the 2D artwork, starts a shared preview journey, then steps a virtual clock
 * through fixed seconds, taking a snapshot and a JPEG screenshot per monitor at each. It then
 * checks the end state, cancellation, reduced motion and the unavailable fallback. The report is
 * written and the app quits whether the checks pass or throw.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace evveZo.Desktop;

/// <summary>
/// Holds the page-side snapshot script and the shared visibility rule used by Run.
/// </summary>
static class World3DChecks
{
    /// <summary>
    /// Page script returning one JSON object per window. Without both world globals it returns only
    /// ready:false and boot errors. Otherwise ready also needs the artwork layer's loaded value to
    /// equal 3. The visibility helper fits a bounding sphere to an object and tests it against two
    /// frustums: the live camera, which keeps any view offset (inMonitor), and a clone with the
    /// offset cleared (inPanorama). It returns null until window.__qaThree is set by the module
    /// import in Run. The ambient part lists visible, nonzero-size text outside the four time
    /// fields and counts iframes.
    /// </summary>
    static readonly string Snapshot =
        "(()=>{const e=window.WORLD3D,v=window.WORLDVIEW,T=window.__qaThree;if(!e||!v)return {ready:false,bootErrors:window.__worldErrors||[]};\r\n" +
        "const visibility=object=>{if(!T||!object)return null;object.updateWorldMatrix(true,true);const sphere=new T.Box3().setFromObject(object).getBoundingSphere(new T.Sphere());\r\n" +
        "  const inside=c=>new T.Frustum().setFromProjectionMatrix(new T.Matrix4().multiplyMatrices(c.projectionMatrix,c.matrixWorldInverse)).intersectsSphere(sphere);\r\n" +
        "  const panorama=e.camera.clone();panorama.clearViewOffset();panorama.updateMatrixWorld();return {visible:object.visible,inMonitor:inside(e.camera),inPanorama:inside(panorama),center:sphere.center.toArray(),radius:sphere.radius};};\r\n" +
        "return {ready:e.ready&&v.available&&v.art.layer.loaded===3,frames:v.frames,errors:[...e.errors,...v.errors,...window.__worldErrors],lost:e.renderer.getContext().isContextLost(),camera:e.camera.position.toArray(),target:e.pose?.target,aspect:e.camera.aspect,view:e.camera.view,width:e.canvas.width,height:e.canvas.height,captureViewport:{width:innerWidth,height:innerHeight},metrics:e.metrics,wallpaper:v.metrics,journey:v.journey,moon:{requested:e.moonVisibility??0,shader:e.air.sky.material.uniforms.moonVisibility.value,canvasOpacity:Number(getComputedStyle(v.travelCanvas).opacity)},artGpu:!v.art.layer.failed,artError:v.art.layer.error||null,ship:visibility(e.life.ship),earth:visibility(e.air.earth),cloudsVisible:e.air.clouds.visible,activityVisible:e.air.activity.visible,ambient:(()=>{const overlays=document.querySelectorAll('#ambient-time'),overlay=overlays[0],names=['day','clock','date','temperature'];\r\n  const fields=Object.fromEntries(names.map(name=>[name,overlay?.querySelector('[data-time-'+name+']')||null]));\r\n  const visible=element=>{if(!element)return false;for(let p=element;p;p=p.parentElement){const s=getComputedStyle(p);if(p.hidden||s.display==='none'||s.visibility==='hidden'||s.visibility==='collapse'||Number(s.opacity)<=.001)return false;}return [...element.getClientRects()].some(r=>r.width>0&&r.height>0);};\r\n  const outside=[],walker=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);let node;\r\n  while(node=walker.nextNode()){if(!node.textContent.trim()||!visible(node.parentElement)||node.parentElement.closest('script,style,noscript,template'))continue;\r\n    const range=document.createRange();range.selectNodeContents(node);if(![...range.getClientRects()].some(r=>r.width>0&&r.height>0))continue;\r\n    if(!Object.values(fields).some(field=>field?.contains(node)))outside.push(node.textContent.trim());}\r\n  return {count:overlays.length,shape:!!overlay&&names.every(name=>overlay.querySelectorAll('[data-time-'+name+']').length===1),visible:visible(overlay),\r\n    fields:Object.fromEntries(names.map(name=>[name,fields[name]?.textContent.trim()||''])),outside:outside.join(' '),iframes:document.querySelectorAll('iframe').length};})()};})()";

    /// <summary>
    /// Requires that the object is visible and inside the full panorama on every monitor, and
    /// inside at least one monitor's own offset frustum. For example, a ship that falls only in the
    /// left monitor's slice still passes. An empty list fails, because Any is false.
    /// </summary>
    static bool VisibleInPanoramaAndMonitor(List<JsonElement> views, string key) =>
        views.All(v => v.GetProperty(key).GetProperty("visible").GetBoolean() && v.GetProperty(key).GetProperty("inPanorama").GetBoolean()) &&
        views.Any(v => v.GetProperty(key).GetProperty("inMonitor").GetBoolean());

    /// <summary>
    /// Expects context.Wallpapers to hold every monitor window and context.Wallpaper to be one of
    /// them. The steps must run in this order, because later checks rely on state set by earlier
    /// ones: the imported module, the fixed start time and the scene committed at 90 seconds.
    /// </summary>
    internal static async Task Run(DesktopContext context)
    {
        string output = Program.SmokeOutput;
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Static flags describing how the run is set up. Checks add their own keys later, and
        // "passed" becomes true only after every check has succeeded.
        var report = new Dictionary<string, object?> {
            ["version"] = typeof(Program).Assembly.GetName().Version?.ToString(3), ["profileIsolated"] = true, ["virtualTimeSampling"] = true, ["physicalInputGenerated"] = false
        };
        // The inner catch turns any failure into a report entry. The outer finally still writes
        // the report if the catch itself throws.
        try
        {
            try
            {
                report["executablePath"] = Environment.ProcessPath;
                // Hashes the running executable so the report identifies the exact binary that was
                // tested.
                await using (FileStream stream = File.OpenRead(Environment.ProcessPath!))
                    report["executableSha256"] = Convert.ToHexString(await SHA256.HashDataAsync(stream));
                // Polls up to 90 times at 500 ms, about 45 seconds. Each attempt rechecks every
                // window from the start and stops at the first one that is not ready.
                for (int attempt = 0; attempt < 90; attempt++)
                {
                    await Task.Delay(500);
                    bool ready = true;
                    foreach (AppWindow app in context.Wallpapers.Values)
                    {
                        string text = await SmokeChecks.Evaluate(app, Snapshot);
                        using JsonDocument document = JsonDocument.Parse(text);
                        JsonElement root = document.RootElement;
                        // Two or more rendered frames are needed as well as the ready flag, so a
                        // world that reports ready but has not drawn yet keeps waiting.
                        if (!root.GetProperty("ready").GetBoolean() || root.GetProperty("frames").GetInt32() < 2)
                            { ready = false; break; }
                        // Page errors fail at once, with no further retries.
                        if (root.GetProperty("errors").GetArrayLength() > 0) throw new Exception(root.GetProperty("errors").GetRawText());
                    }
                    if (ready) break;
                    // The last attempt throws with a fresh snapshot of the primary window for
                    // diagnosis.
                    if (attempt == 89) throw new Exception("3D world was not ready: " + await SmokeChecks.Evaluate(context.Wallpaper, Snapshot));
                }

                // Each monitor's motion preferences are recorded before they are overridden, so
                // the report shows the state the page started with. The list is stored in the
                // report first and filled as the loop runs.
                List<object> rendered = []; report["motionEnvironment"] = new { mediaFeature = "no-preference", settingsReducedMotion = false, monitors = rendered };
                foreach (AppWindow app in context.Wallpapers.Values)
                {
                    string artwork = await SmokeChecks.Evaluate(app, "({mediaReducedMotion:matchMedia('(prefers-reduced-motion: reduce)').matches,settingsReducedMotion:window.WORLDVIEW.settings.reducedMotion===true})");
                    using var motion = JsonDocument.Parse(artwork);
                    rendered.Add(new { monitor = app.DisplayDeviceName, state = motion.RootElement.Clone() });
                    // DevTools media emulation forces prefers-reduced-motion to no-preference. The
                    // check that follows throws if the page still matches reduce. The page setting
                    // is then cleared as well, so neither source can suppress the journey.
                    await app.Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Emulation.setEmulatedMedia",
                        "{\"features\":[{\"name\":\"prefers-reduced-motion\",\"value\":\"no-preference\"}]}");
                    if (await SmokeChecks.Evaluate(app, "matchMedia('(prefers-reduced-motion: reduce)').matches") != "false")
                        throw new Exception("The isolated journey motion fixture was not applied.");
                    await SmokeChecks.Evaluate(app, "window.WORLDVIEW.setSettings({reducedMotion:false});true");
                }

                // Waits 6.5 seconds so any automatic intro would have had time to start before the
                // 2D-only check runs.
                await Task.Delay(6500);
                foreach (AppWindow app in context.Wallpapers.Values)
                {
                    if (await SmokeChecks.Evaluate(app, "window.WORLDVIEW.weight===0&&!window.WORLDVIEW.journey") != "true")
                        throw new Exception("Startup must remain in the 2D artwork.");
                    // Same ambient probe as the one in Snapshot, run on its own here. At this
                    // point window.__qaThree is not yet loaded, so the full snapshot's visibility
                    // fields would be null.
                    string hudText = await SmokeChecks.Evaluate(app,
                        "(()=>{const overlays=document.querySelectorAll('#ambient-time'),overlay=overlays[0],names=['day','clock','date','temperature'];\r\n" +
                        "  const fields=Object.fromEntries(names.map(name=>[name,overlay?.querySelector('[data-time-'+name+']')||null]));\r\n" +
                        "  const visible=element=>{if(!element)return false;for(let p=element;p;p=p.parentElement){const s=getComputedStyle(p);if(p.hidden||s.display==='none'||s.visibility==='hidden'||s.visibility==='collapse'||Number(s.opacity)<=.001)return false;}return [...element.getClientRects()].some(r=>r.width>0&&r.height>0);};\r\n" +
                        "  const outside=[],walker=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT);let node;\r\n" +
                        "  while(node=walker.nextNode()){if(!node.textContent.trim()||!visible(node.parentElement)||node.parentElement.closest('script,style,noscript,template'))continue;\r\n" +
                        "    const range=document.createRange();range.selectNodeContents(node);if(![...range.getClientRects()].some(r=>r.width>0&&r.height>0))continue;\r\n" +
                        "    if(!Object.values(fields).some(field=>field?.contains(node)))outside.push(node.textContent.trim());}\r\n" +
                        "  return {count:overlays.length,shape:!!overlay&&names.every(name=>overlay.querySelectorAll('[data-time-'+name+']').length===1),visible:visible(overlay),\r\n" +
                        "    fields:Object.fromEntries(names.map(name=>[name,fields[name]?.textContent.trim()||''])),outside:outside.join(' '),iframes:document.querySelectorAll('iframe').length};})()");
                    using var hud = JsonDocument.Parse(hudText);
                    // The two true flags are the same ones Run passes at second 241, when the
                    // artwork is fully 2D again.
                    SmokeChecks.ValidateAmbientText(context, app, hud.RootElement, true, true);
                    // Load the render bridge only after the 2D UI check.
                    await SmokeChecks.Evaluate(app,
                        "import('./vendor/three/three.module.js').then(T=>window.__qaThree=T);true");
                }
                report["noStartupIntro"] = true;
                // Commits the built-in "original" picture. The loop that follows confirms that
                // committing a picture alone does not start a journey.
                if (!await context.SceneTimeline.ProbeBuiltin("original"))
                    throw new Exception("Initial artwork commit failed.");
                foreach (AppWindow app in context.Wallpapers.Values)
                    if (await SmokeChecks.Evaluate(app, "window.WORLDVIEW.weight===0&&!window.WORLDVIEW.journey") != "true")
                        throw new Exception("A picture commit started a journey.");
                // Requests a preview journey shared by all monitors. The 150 ms delay gives each
                // page time to receive the plan before it is read.
                if (!context.PreviewJourney()) throw new Exception("Native shared preview was not admitted.");
                await Task.Delay(150);
                string? firstJourney = null;
                long firstStart = 0;
                foreach (AppWindow app in context.Wallpapers.Values)
                {
                    using JsonDocument journey = JsonDocument.Parse(await SmokeChecks.Evaluate(app, "window.WORLDVIEW.journey"));
                    JsonElement plan = journey.RootElement;
                    // A plan must be a JSON object with a 240000 ms duration; null or a different
                    // length fails.
                    if (plan.ValueKind != JsonValueKind.Object || plan.GetProperty("durationMs").GetInt32() != 240000)
                        throw new Exception("A monitor did not accept the four-minute journey.");
                    string id = plan.GetProperty("id").GetString()!;
                    double timestamp = plan.GetProperty("startsAt").GetDouble();
                    // The start must be a whole number from 1 up to 2^53−1, the largest integer a
                    // JavaScript number holds exactly. This makes the cast to long lossless.
                    if (!double.IsFinite(timestamp) || timestamp != Math.Truncate(timestamp) || timestamp < 1 || timestamp > 9007199254740991d)
                        throw new Exception("Invalid journey timestamp.");
                    long start = (long)timestamp;
                    // Every monitor after the first must carry the same id and start time as the
                    // first one.
                    if (firstJourney != null && (id != firstJourney || start != firstStart)) throw new Exception("Monitors received different journey plans.");
                    firstJourney = id; firstStart = start;
                    await SmokeChecks.Evaluate(app, "window.WORLDVIEW.setSettings({daylight:.15,season:'summer',weather:'clear',cloud:.2,airship:true,parallax:false});window.WORLD3D.setPointer({x:0,y:0,smoothed:true});window.WORLDVIEW.acceptVisuals({version:2,startsAt:" + start + ",endsAt:" + (start + 30 * 60000L) + ",effects:[{kind:'aurora',zone:0,at:0,duration:180,strength:.2,source:'0123456789abcdef'}]});true");
                }
                report["journeyPreviewShared"] = true;
                report["journey"] = new { id = firstJourney, startsAt = firstStart, durationMs = 240000 };
                report["visualActivityFixture"] = new { kind = "aurora", monthBucketed = false, sourceDigest = "0123456789abcdef" };
                // Probes the automatic schedule 500 ms before its next slot. The returned plan
                // must start 720000 ms past a multiple of 1800000 and after the preview start. For
                // example, StartsAt 2,520,000 gives 1,800,000 after the offset, so the remainder
                // is 0 and it passes.
                var probeSchedule = new JourneySchedule(firstStart);
                JourneyPlan startup = probeSchedule.Tick(probeSchedule.NextSlot - 500, true, true).plan!;
                if (startup == null || ((startup.StartsAt - 720000L) % 1800000L) != 0 ||
                    startup.StartsAt <= firstStart)
                    throw new Exception("Global automatic journey schedule is invalid.");
                report["periodicJourneyScheduled"] = true;
                report["automaticScheduleProbe"] = new {
                    startupBounded = true,
                    nextStartsAt = startup.StartsAt,
                    intervalMs = 1800000,
                    offsetMs = 720000
                };
                // The captures and snapshots lists go into the report before they are filled, so
                // everything added later in the loop appears in the written JSON.
                var captures = new List<object>();
                report["captures"] = captures;
                report["capturePolicy"] = new { format = "jpeg", quality = 85, maxWidth = 1280, maxHeight = 720, fromSurface = true, maxPayloadKiB = 45 };
                var snapshots = new List<object>();
                report["snapshots"] = snapshots;
                int[] seconds = [0, 5, 20, 60, 90, 150, 165, 175, 220, 235, 241];
                for (int s = 0; s < seconds.Length; s++)
                {
                    int second = seconds[s];
                    if (second == 90 && !await context.SceneTimeline.ProbeBuiltin("dawn"))
                        throw new Exception("A picture could not be committed during the journey.");
                    // Sets the virtual clock on both globals to the same value and renders. The
                    // 200 ms delay lets the page settle before snapshots are taken.
                    foreach (AppWindow app in context.Wallpapers.Values)
                        await SmokeChecks.Evaluate(app, "window.WORLDVIEW.testTime=window.WORLD3D.testTime=" + (firstStart + second * 1000L) + ";window.WORLDVIEW.render();true");
                    await Task.Delay(200);
                    var views = new List<JsonElement>();
                    snapshots.Add(new { second, views });
                    // Per-second counter that numbers each monitor's capture file.
                    int captureIndex = 0;
                    foreach (AppWindow app in context.Wallpapers.Values)
                    {
                        using JsonDocument snapshot = JsonDocument.Parse(await SmokeChecks.Evaluate(app, Snapshot));
                        // Cloned because the parsed document is disposed at the end of the
                        // iteration, while the element stays in views and in the report.
                        JsonElement view = snapshot.RootElement.Clone();
                        views.Add(view);
                        if (view.GetProperty("lost").GetBoolean() || view.GetProperty("errors").GetArrayLength() > 0)
                            throw new Exception("Graphics error: " + view.GetRawText());
                        JsonElement art = view.GetProperty("wallpaper");
                        double weight = second is 5 or 235 ? 0.5 : second is 0 or 241 ? 0 : 1;
                        SmokeChecks.ValidateAmbientText(context, app, view.GetProperty("ambient"),
                            weight == 0, second == 241);
                        JsonElement moon = view.GetProperty("moon");
                        double requested = moon.GetProperty("requested").GetDouble();
                        double shader = moon.GetProperty("shader").GetDouble();
                        double canvasOpacity = moon.GetProperty("canvasOpacity").GetDouble();
                        // While the artwork is still partly visible (weight below 1), no moon may
                        // be requested for the 3D sky. During a partial handoff the shader's moon
                        // must also be 0, so only the painted moon shows.
                        if (((weight < 1) && requested != 0) || (weight > 0 && weight < 1 && shader != 0))
                            throw new Exception($"Spatial moon overlaps the painted moon during handoff: seconds={second}, moon={moon.GetRawText()}.");
                        // The travel canvas's CSS opacity must match the reported handoff weight
                        // within 0.00001.
                        if (Math.Abs(canvasOpacity - art.GetProperty("weight").GetDouble()) > 0.00001)
                            throw new Exception($"Travel canvas opacity differs from its handoff weight: seconds={second}, moon={moon.GetRawText()}.");
                        // At 60 seconds the journey is fully opaque, so the 3D moon must be fully
                        // on.
                        if (second == 60 && shader != 1)
                            throw new Exception("Spatial moon did not return inside the fully opaque journey.");
                        if (Math.Abs(art.GetProperty("weight").GetDouble() - weight) > 0.00001 ||
                            !view.GetProperty("artGpu").GetBoolean() ||
                            view.GetProperty("artError").ValueKind != JsonValueKind.Null)
                            throw new Exception("Artwork/journey handoff failed: " + view.GetRawText());
                        // Skipped at 241, after the 240-second journey has ended.
                        if (second < 240 && art.GetProperty("journeyId").GetString() != firstJourney)
                            throw new Exception("A picture commit interrupted the journey.");
                        // Only from the second monitor on, and only while the 3D world shows, each
                        // camera position, target and aspect is compared exactly with the first
                        // monitor's.
                        if (weight > 0 && views.Count > 1)
                        {
                            if (view.GetProperty("camera").GetRawText() != views[0].GetProperty("camera").GetRawText()
                                || view.GetProperty("target").GetRawText() != views[0].GetProperty("target").GetRawText()
                                || view.GetProperty("aspect").GetDouble() != views[0].GetProperty("aspect").GetDouble())
                                throw new Exception("Different world cameras.");
                        }
                        JsonElement captureView = view.GetProperty("captureViewport");
                        int sourceWidth = captureView.GetProperty("width").GetInt32();
                        int sourceHeight = captureView.GetProperty("height").GetInt32();
                        if (sourceWidth < 1 || sourceHeight < 1) throw new Exception("Invalid capture viewport.");
                        // Scales the viewport to fit within 1280×720 and never enlarges it. A
                        // 1920×1080 viewport gives min(1, 0.667, 0.667) = 0.667, so the capture is
                        // 1280×720. A 1024×600 viewport keeps scale 1.
                        double scale = Math.Min(1, Math.Min(1280d / sourceWidth, 720d / sourceHeight));
                        long started = Environment.TickCount64;
                        string request = JsonSerializer.Serialize(new {
                            format = "jpeg", quality = 85, fromSurface = true, captureBeyondViewport = false,
                            clip = new { x = 0, y = 0, width = sourceWidth, height = sourceHeight, scale }
                        });
                        // The capture fails with a timeout if DevTools does not answer within 45
                        // seconds.
                        string payload = await app.Browser.CoreWebView2.CallDevToolsProtocolMethodAsync(
                            "Page.captureScreenshot", request).WaitAsync(TimeSpan.FromSeconds(45));
                        using JsonDocument image = JsonDocument.Parse(payload);
                        byte[] jpeg = Convert.FromBase64String(image.RootElement.GetProperty("data").GetString()!);
                        // Checks for the FF D8 start-of-image marker that begins every JPEG.
                        if (jpeg.Length < 4 || jpeg[0] != 0xff || jpeg[1] != 0xd8) throw new Exception("Journey capture is not a JPEG.");
                        // File names look like world-60-monitor-1.jpg, saved in the report's
                        // folder.
                        string fileName = "world-" + second + "-monitor-" + captureIndex++ + ".jpg";
                        await File.WriteAllBytesAsync(Path.Combine(Path.GetDirectoryName(output)!, fileName), jpeg);
                        captures.Add(new { second, monitor = app.DisplayDeviceName, file = fileName,
                            width = sourceWidth, height = sourceHeight, scale, bytes = jpeg.Length,
                            sha256 = Convert.ToHexString(SHA256.HashData(jpeg)), elapsedMs = Environment.TickCount64 - started });
                    }
                    // At 60 seconds the ship must be in view under the panorama-and-monitor rule.
                    if (second == 60)
                    {
                        if (!VisibleInPanoramaAndMonitor(views, "ship")) throw new Exception("The merchant ship encounter is outside the rendered panorama.");
                        report["shipEncounterVisible"] = true;
                    }
                    // At 165 seconds every monitor must be in the space phase, with Earth in view
                    // and both the cloud and activity layers shown.
                    if (second == 165)
                    {
                        if (!VisibleInPanoramaAndMonitor(views, "earth") || views.Any(v =>
                            v.GetProperty("wallpaper").GetProperty("phase").GetString() != "space"
                            || !(v.GetProperty("cloudsVisible").GetBoolean() && v.GetProperty("activityVisible").GetBoolean())))
                            throw new Exception("Earth, clouds or fixture activity are absent from orbit.");
                        report["orbitEarthVisible"] = true;
                        report["orbitActivityFixtureVisible"] = true;
                    }
                }

                foreach (AppWindow app in context.Wallpapers.Values)
                {
                    // Renders once, records the travel frame count, then renders four more times.
                    // If the count does not change, the hidden travel layer is idle. The scene
                    // must be dawn, the weight 0 and no journey active.
                    string idle = await SmokeChecks.Evaluate(app, "(()=>{const v=window.WORLDVIEW;v.render();const f=v.travel.frames;for(let i=0;i<4;i++)v.render();return {scene:v.art.layer.currentSceneId,weight:v.weight,idle:f===v.travel.frames,journey:v.journey};})()");
                    using JsonDocument state = JsonDocument.Parse(idle);
                    JsonElement end = state.RootElement;
                    if (end.GetProperty("scene").GetString() != "dawn" || end.GetProperty("weight").GetDouble() != 0
                        || !end.GetProperty("idle").GetBoolean() || end.GetProperty("journey").ValueKind != JsonValueKind.Null)
                        throw new Exception("The new 2D artwork did not remain at journey end: " + idle);
                }

                // Cancels the journey and clears the virtual clock so the next preview runs on
                // real time. The page then saves the new plan and jumps 30 seconds in, to record
                // whether it is fully travelling.
                context.CancelJourney();
                foreach (AppWindow app in context.Wallpapers.Values)
                    await SmokeChecks.Evaluate(app,
                        "window.WORLDVIEW.testTime=undefined;window.WORLD3D.testTime=undefined;true");
                if (!context.PreviewJourney()) throw new Exception("A later preview was not available.");
                await Task.Delay(150);
                foreach (AppWindow app in context.Wallpapers.Values)
                    await SmokeChecks.Evaluate(app,
                        "(()=>{const v=window.WORLDVIEW;window.__fallbackPlan=v.journey;v.testTime=v.journey.startsAt+30000;v.render();window.__fallbackTravelling=v.weight===1;return true;})()");

                // Cancellation, reduced motion, and the unavailable path must
                // all restore or retain the 2D artwork.
                foreach (AppWindow app in context.Wallpapers.Values)
                {
                    using JsonDocument result = JsonDocument.Parse(await SmokeChecks.Evaluate(app,
                        "(()=>{const v=window.WORLDVIEW,p=window.__fallbackPlan,travelling=window.__fallbackTravelling;v.setSettings({reducedMotion:true});v.render();const reduced=v.weight===0&&!v.journey;v.setSettings({reducedMotion:false});const replayRejected=!v.acceptJourney(p);v.available=false;v.render();const fallback=v.weight===0;v.available=true;v.testTime=undefined;return {travelling,reduced,replayRejected,fallback};})()"));
                    // Every field must be true: travelling after the jump; immediate 2D when
                    // reduced motion is turned on; refusal to replay the saved plan; 2D when the
                    // world is marked unavailable. The script restores availability and the real
                    // clock before it returns.
                    if (result.RootElement.EnumerateObject().Any(p => !p.Value.GetBoolean()))
                        throw new Exception("Journey cancellation or fallback failed: " + result.RootElement.GetRawText());
                }
                // Cancels again so no journey is left running when the app quits.
                context.CancelJourney();

                report["snapshots"] = snapshots;
                report["monitors"] = context.Wallpapers.Count;
                report["sameCameraAndLens"] = true;
                report["twoDimensionalReturn"] = true;
                report["pictureCommitsApplied"] = true;
                report["singleMoonHandoff"] = true;
                report["sharedArtworkTravelHandoff"] = true;
                report["hiddenTravelIdle"] = true;
                report["reducedMotionAndFallback"] = true;
                report["ambientTimeOnlyNoIframes"] = true;
                report["passed"] = true;
                // Hashes every asset file except those under a scene-cache path. Keys use forward
                // slashes so they read the same on any platform.
                report["assetHashes"] = Directory.GetFiles(Program.AssetDirectory, "*", SearchOption.AllDirectories)
                    .Where(p => !Path.GetRelativePath(Program.AssetDirectory, p).StartsWith("scene-cache"))
                    .ToDictionary(p => Path.GetRelativePath(Program.AssetDirectory, p).Replace('\\','/'), p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))));
            }
            catch (Exception exception)
            {
                // A failure sets a nonzero process exit code, marks the report failed and stores
                // the full exception text.
                Environment.ExitCode = 1; report["passed"] = false; report["error"] = exception.ToString(); Program.Log(exception);
            }
        }
        finally
        {
            // The indented report is written in both cases, then the app quits.
            File.WriteAllText(output, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            await context.Quit(false);
        }
    }
}
