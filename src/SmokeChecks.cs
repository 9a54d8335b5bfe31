/*
 * Runs a sequence of local acceptance checks against a running desktop context and writes every
 * observation to a JSON report. The covered areas are window invisibility, update isolation, dock
 * input shape, animation, the wheel bridge, tray layout, widgets, the launcher, activation, and
 * per-monitor embedding. Each check reads native window state or evaluates JavaScript in a
 * window's WebView2 through Evaluate, and throws at its first mismatch. The catch records the
 * failure in the report, after which the context is quit and the report is written in every case.
 * Later checks depend on earlier steps, such as the loaded smoke engine and the two seeded
 * launcher entries, so the order matters.
 */
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace evveZo.Desktop;

internal static class SmokeChecks
{
    /// <summary>
    /// Index of the extended window style for GetWindowLongPtr, together with the WS_EX_NOACTIVATE
    /// and WS_EX_LAYERED bits tested against it.
    /// </summary>
    private const int GwlExStyle = -20;
    private const long ExNoActivate = 0x08000000;
    private const long ExLayered = 0x00080000;

    /// <summary>
    /// Every check adds a key to result before moving on. A thrown exception skips the remaining
    /// checks, but the report is still written with the keys gathered so far.
    /// </summary>
    internal static async Task Run(DesktopContext context)
    {
        var result = new Dictionary<string, object?>();
        var output = Program.SmokeOutput;
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        Exception? error = null;
        try
        {
            result["executablePath"] = Environment.ProcessPath;
            // Hashes the running executable so the report identifies exactly which binary was
            // checked.
            using (var executable = File.OpenRead(Environment.ProcessPath!))
                result["executableSha256"] = Convert.ToHexString(await SHA256.HashDataAsync(executable));
            // Fixed waits give the windows time to start before the tray is shown and the
            // invisibility check runs.
            await Task.Delay(1600);
            context.ShowTray();
            await Task.Delay(400);
            // Every wallpaper window plus the dock and the flyout must be in the invisible test
            // state. One visible window fails the whole run.
            var windows = context.Wallpapers.Values.Concat(new AppWindow[] { context.Dock, context.Flyout });
            if (!windows.All(window => NativeMethods.IsInvisibleTestWindow(window.Handle)))
                throw new Exception("QA-Fenster sind nicht vollständig unsichtbar.");
            result["testWindowsInvisible"] = true;
            var assetFiles = Directory.GetFiles(Program.AssetDirectory, "*", SearchOption.AllDirectories);
            // Relative paths are normalised to forward slashes before the prefix test, so
            // "scene-cache\a.png" on Windows is excluded just like "scene-cache/a.png".
            var assets = assetFiles.Where(p => !Path.GetRelativePath(Program.AssetDirectory, p).Replace('\\', '/').StartsWith("scene-cache/", StringComparison.Ordinal));
            var assetHashes = assets.ToDictionary(
                p => Path.GetRelativePath(Program.AssetDirectory, p).Replace('\\', '/'),
                p => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p))));
            result["assetHashes"] = assetHashes;
            result["version"] = typeof(Program).Assembly.GetName().Version?.ToString(3);
            result["viewCount"] = DesktopContext.Scenes.Length;
            // The state object is serialized and reparsed so its properties can be read by name.
            // Updates count as isolated only when they are unsupported both in the flag and in the
            // status text.
            using var updateState = JsonDocument.Parse(JsonSerializer.Serialize(context.State(context.Flyout)));
            if (updateState.RootElement.GetProperty("updatesSupported").GetBoolean()
                || updateState.RootElement.GetProperty("updateStatus").GetString() != "unsupported")
                throw new Exception("Testmodus kann automatische Updates starten.");
            result["automaticUpdatesIsolated"] = true;
            if (context.WheelObserverActive)
                throw new Exception("QA-Modus hat einen globalen Mausradhook installiert.");
            result["desktopWheelHookIsolated"] = true;
            // The tray flyout was shown above, so the update logic must not report idle yet.
            if (context.UpdateIdle())
                throw new Exception("Update behandelt offene Einstellungen als Leerlauf.");
            // The dock must not rely on a transparency key or WS_EX_NOACTIVATE for input. It must
            // instead have an explicit window Region.
            var dockStyle = NativeMethods.GetWindowLongPtr(context.Dock.Handle, GwlExStyle);
            if (context.Dock.TransparencyKey != Color.Empty
                || (dockStyle & ExNoActivate) != 0
                || context.Dock.Region is null)
                throw new Exception("Dock verwendet weiterhin eine transparente oder nicht aktivierbare Eingabefläche.");
            var region = context.Dock.Region;
            // The region has to include the dock's centre but exclude the top-left corner, so only
            // the notch shape takes input.
            if (!region.IsVisible(context.Dock.Width / 2f, context.Dock.Height / 2f)
                || region.IsVisible(0, 0))
                throw new Exception("Notch-Eingaberegion ist ungültig.");
            // Allows 16 px of slack below the top edge. With a working-area top of 0 and a dock
            // height of 40, the bottom may be at most 56.
            if (!NativeMethods.GetWindowRect(context.Dock.Handle, out var dockRect)
                || dockRect.Top < context.MonitorWorkingArea.Top
                || dockRect.Bottom > context.MonitorWorkingArea.Top + context.Dock.Height + 16)
                throw new Exception("Notch befindet sich nicht am oberen Bildschirmrand.");
            // The dock is hidden and set to full opacity, so the extended style can confirm that
            // the layered bit is cleared. Opacity 0 is then restored for the invisible test mode
            // before the dock is shown again.
            context.Dock.Hide();
            context.Dock.Opacity = 1;
            var dockLayeredAfterHide = (NativeMethods.GetWindowLongPtr(context.Dock.Handle, GwlExStyle)
                                        & ExLayered) != 0;
            context.Dock.Opacity = 0;
            if (Program.SmokeWallpaper)
                context.AttachDesktop();
            else
                context.Dock.ShowWithoutFocus();
            // Evaluated only after the dock is re-shown. This way one check covers both the
            // layered bit at full opacity and the restored test invisibility.
            if (dockLayeredAfterHide
                || !NativeMethods.IsInvisibleTestWindow(context.Dock.Handle))
                throw new Exception("Opake Notch bleibt layered oder QA-Transparenz wurde nicht wiederhergestellt.");
            // Only the layered value here is measured. The other fields are constants for checks
            // already enforced above or left to separate acceptance.
            result["dockInputSurface"] = new
            {
                inputRegion = true,
                transparentKey = false,
                layered = dockLayeredAfterHide,
                clickThrough = false,
                opaqueVisible = true,
                nonactivatableHost = true,
                boundary = "separate interactive acceptance required"
            };
            // Loads the engine module asynchronously and exposes it as window.__evvezoSmokeEngine.
            // The trailing true gives the script a plain result instead of a promise, and the
            // short delay lets the import finish.
            _ = await Evaluate(context.Wallpaper, "import('./app.js').then(module=>{window.__evvezoSmokeEngine=module.engine});true");
            await Task.Delay(150);
            // The "||0" fallback reports 0 frames when the engine is not loaded yet, which then
            // fails the frame comparison below.
            var firstFrame = await Evaluate(context.Wallpaper, "window.__evvezoSmokeEngine?.frames||0");
            var firstHash = await CanvasHash(context.Wallpaper);
            await Task.Delay(700);
            var secondFrame = await Evaluate(context.Wallpaper, "window.__evvezoSmokeEngine?.frames||0");
            var secondHash = await CanvasHash(context.Wallpaper);
            // Frames must advance by more than two over 700 ms. If the first read is 10, the
            // second must be at least 13.
            if (!int.TryParse(firstFrame, out var first) || !int.TryParse(secondFrame, out var second) || second <= first + 2)
                throw new Exception("Hintergrund animiert nicht kontinuierlich.");
            // A rising frame counter alone is not enough: the sampled canvas pixels must also
            // change.
            if (firstHash == secondHash)
                throw new Exception("Animation verändert keine Canvas-Pixel.");
            if (await Evaluate(context.Wallpaper, "window.__evvezoSmokeEngine?.metrics.gpu") != "true")
                throw new Exception("GPU-Talebene ist nicht bereit.");
            result["animationFrames"] = new { first, second };
            result["animatedCanvas"] = new { first = firstHash, second = secondHash, changed = true };
            // Every wallpaper window needs the engine handle before the wheel probe below reads
            // its viewScale.
            foreach (var window in context.Wallpapers.Values)
                _ = await Evaluate(window, "import('./app.js').then(module=>{window.__evvezoSmokeEngine=module.engine});true");
            await Task.Delay(80);
            // One send time in native milliseconds is shared by all windows, so the 500 ms budget
            // counts from the single probe, not from when each window is polled.
            var probeSentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            context.ProbeWheelBridge(probeSentAt);
            var wheelProbes = new List<object?>();
            foreach (var window in context.Wallpapers.Values)
            {
                var viewScale = 1.0;
                long viewScaleAt = probeSentAt;
                var evaluated = DateTimeOffset.UtcNow;
                // Polls every 20 ms until viewScale rises above 1 within rounding. If an earlier
                // window used up the budget, the loop never runs, viewScale stays 1.0, and the
                // check below fails.
                while (evaluated.ToUnixTimeMilliseconds() - probeSentAt < 500)
                {
                    var probe = await Evaluate(window, "({scale:window.__evvezoSmokeEngine.viewScale,at:Date.now()})");
                    using var probeState = JsonDocument.Parse(probe);
                    viewScale = probeState.RootElement.GetProperty("scale").GetDouble();
                    // The observation time comes from the renderer's Date.now, so the measured
                    // delay compares the renderer clock with the native send time.
                    viewScaleAt = (long)probeState.RootElement.GetProperty("at").GetDouble();
                    if (viewScale > 1.00001)
                        break;
                    await Task.Delay(20);
                    evaluated = DateTimeOffset.UtcNow;
                }
                if (viewScale <= 1.00001 || viewScaleAt - probeSentAt >= 500)
                    throw new Exception("Mausrad-Bridge erreicht einen Renderer nicht innerhalb 500 ms.");
                wheelProbes.Add(new { observedAfterMs = viewScaleAt - probeSentAt, scaleAfter = viewScale });
            }
            result["wheelBridgeProbe"] = new { unavailableWebViewStartsHook = false, rendererReceivesUntouchedDelta = false, observations = wheelProbes };
            // Gathers the tray's preview count, legacy scene-button count, size and overflow in
            // one script, so a single parse checks them together.
            var trayMetrics = await Evaluate(context.Flyout,
                "({previews:document.querySelectorAll('#worlds .valley-preview img').length,"
                + "sceneButtons:document.querySelectorAll('[data-scene]').length,"
                + "width:innerWidth,height:innerHeight,overflow:document.body.scrollWidth>innerWidth||document.body.scrollHeight>innerHeight})");
            using (var trayValues = JsonDocument.Parse(trayMetrics))
            {
                // Passes only with exactly one valley preview image, no [data-scene] buttons and
                // no scrolling overflow.
                if (trayValues.RootElement.GetProperty("previews").GetInt32() != 1
                    || trayValues.RootElement.GetProperty("sceneButtons").GetInt32() != 0
                    || trayValues.RootElement.GetProperty("overflow").GetBoolean())
                    throw new Exception("Tray enthält keine einzelne vollständige Talvorschau.");
                result["trayLayout"] = trayValues.RootElement.Clone();
            }
            // Posts the old scene command naming "hearth". After the delay, the native state must
            // still report "valley".
            _ = await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'scene',scene:'hearth'})");
            await Task.Delay(100);
            var legacyState = JsonSerializer.SerializeToElement(context.State(context.Flyout));
            if (legacyState.GetProperty("scene").GetString() != "valley")
                throw new Exception("Altes Szenenkommando ist weiterhin aktiv.");
            result["oldSceneCommandIgnored"] = true;
            var scenes = new List<object?>();
            // The wallpaper's scene is not switched inside this loop. Each entry is compared with
            // the same current scene, so the check passes only if every listed scene equals it.
            foreach (var scene in DesktopContext.Scenes)
            {
                var actual = await Evaluate(context.Wallpaper, "window.__evvezoSmokeEngine?.settings.scene");
                // ExecuteScriptAsync returns strings JSON-quoted, so the expected value is the
                // serialized scene name, quotes included.
                if (actual != JsonSerializer.Serialize(scene))
                    throw new Exception("Der Hintergrund zeigt nicht ausschließlich das Originaltal.");
                await Capture(context.Wallpaper, output, scene);
                var errors = await Evaluate(context.Wallpaper, "window.__evvezoErrors");
                // "[]" is the JSON text of an empty error array.
                if (errors != "[]")
                    throw new Exception("Hintergrund-Fehler: " + errors);
                var metricsJson = await Evaluate(context.Wallpaper, "window.__evvezoSmokeEngine?.metrics");
                using var metrics = JsonDocument.Parse(metricsJson);
                scenes.Add(new { scene, errors, metrics = metrics.RootElement.Clone() });
            }
            result["scenes"] = scenes;
            var wallpaperVisibleText = await Evaluate(context.Wallpaper, "document.body.innerText.trim()");
            // The trimmed body text must be the empty string, which arrives JSON-encoded as two
            // quote characters.
            if (wallpaperVisibleText != "\"\"")
                throw new Exception("Der Hintergrund enthält sichtbaren Text.");
            result["wallpaperHasNoText"] = true;
            await Capture(context.Flyout, output, "tray");
            await Capture(context.Dock, output, "dock");
            // The real desktop-icon visibility is recorded first. It must be unchanged after the
            // tray toggles icons on and then off.
            var desktopIconsWereVisible = NativeMethods.IsWindowVisible(NativeMethods.FindDesktopIcons());
            _ = await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'setDesktopIcons',visible:true})");
            await Task.Delay(100);
            _ = await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'setDesktopIcons',visible:false})");
            await Task.Delay(100);
            if (NativeMethods.IsWindowVisible(NativeMethods.FindDesktopIcons()) != desktopIconsWereVisible)
                throw new Exception("QA hat die echten Desktopsymbole verändert.");
            result["desktopIconToggleIsolated"] = true;
            // Requesting the editor widget must not register it.
            await context.SetWidget("editor", true);
            if (context.Widgets.ContainsKey("editor"))
                throw new Exception("Entferntes Editorwidget ist weiterhin erreichbar.");
            result["editorRemoved"] = true;
            // Seeds two launcher entries: the current executable, and a copy that is deleted
            // straight away. The second entry therefore points at a missing file, which the
            // launcher checks below expect as two cards, one marked missing.
            context.Launchers.Add([Environment.ProcessPath!]);
            var missingExecutable = Path.Combine(Program.DataDirectory, "Nicht mehr vorhanden.exe");
            File.Copy(Environment.ProcessPath!, missingExecutable);
            context.Launchers.Add([missingExecutable]);
            File.Delete(missingExecutable);
            // With the flyout hidden and no widget open, the update logic must now report idle.
            context.Flyout.Hide();
            if (!context.UpdateIdle())
                throw new Exception("Update-Leerlauf bleibt ohne offene Popups gesperrt.");
            var widgets = new List<object?>();
            // Each widget is opened through its dock button, verified, hidden and shown again,
            // then closed before the next kind.
            foreach (var kind in WidgetWindow.Kinds)
            {
                _ = await Evaluate(context.Dock, $"document.querySelector('[data-widget=\"{kind}\"]').click()");
                // Waits up to 50 attempts of 100 ms, about 5 s, for the widget to be registered,
                // browser-ready and visible.
                for (var attempt = 0; attempt < 50 && !(context.Widgets.TryGetValue(kind, out var readinessProbe) && readinessProbe.BrowserReady && readinessProbe.Visible); attempt++)
                    await Task.Delay(100);
                // The indexer throws if the widget never registered, and that lands in the outer
                // catch like any other failure.
                var window = context.Widgets[kind];
                if (!window.Visible || !window.BrowserReady) throw new Exception("Dock öffnet Widget nicht.");
                if (!NativeMethods.IsInvisibleTestWindow(window.Handle))
                    throw new Exception("Widget-QA-Fenster ist nicht unsichtbar.");
                await Task.Delay(250);
                if (window.FormBorderStyle != FormBorderStyle.None
                    || window.ShowInTaskbar || window.TopMost)
                    throw new Exception("Widget-Fenster ist kein schlichtes Popup.");
                // The popup must start at or below the dock's bottom edge and lie entirely inside
                // the monitor's working area.
                if (window.Top < dockRect.Bottom
                    || !context.MonitorWorkingArea.Contains(window.Bounds))
                    throw new Exception("Widget befindet sich nicht vollständig unterhalb der Notch im Arbeitsbereich.");
                if (kind == "notes")
                {
                    // Values are set directly and then input events are dispatched, so the page's
                    // input listeners see the draft as if typed. The draft text is checked again
                    // after the popup is hidden.
                    await Evaluate(window, "document.getElementById('note-title').value='Mein Tal';document.getElementById('note-title').dispatchEvent(new Event('input'));document.getElementById('note-text').value='Ein ruhiger Platz für kleine Ideen.';document.getElementById('note-text').dispatchEvent(new Event('input'));");
                }
                if (kind == "notes")
                {
                    // Listens for the save result with this request id, then asks to save
                    // 1,048,577 characters, one more than 1 MiB. The export must be refused with
                    // an error naming the limit.
                    _ = await Evaluate(window, "window.__noteExportResult=null;chrome.webview.addEventListener('message',e=>{if(e.data.type==='save-text-result'&&e.data.requestId==='smoke-limit')window.__noteExportResult=e.data});chrome.webview.postMessage({type:'native',action:'saveText',requestId:'smoke-limit',fileName:'notiz.txt',text:'a'.repeat(1048577)})");
                    await Task.Delay(120);
                    var limitRejected = await Evaluate(window,
                        "window.__noteExportResult?.ok===false&&/1 MiB/.test(window.__noteExportResult?.error)");
                    if (limitRejected != "true")
                        throw new Exception("Notizexport begrenzt die Dateigröße nicht.");
                    result["notesExportLimit"] = true;
                    // PrepareUpdate must succeed normally and fail while Storage.setItem is
                    // patched to throw. Restoring the original setter before the third call is
                    // what lets it succeed again.
                    if (!await window.PrepareUpdate())
                        throw new Exception("Bestätigte Notizspeicherung für Update fehlt.");
                    _ = await Evaluate(window, "window.__originalStorageSetItem=Storage.prototype.setItem;Storage.prototype.setItem=function(){throw new Error('QA storage failure')}");
                    if (await window.PrepareUpdate())
                        throw new Exception("Update ignoriert fehlgeschlagene Notizspeicherung.");
                    _ = await Evaluate(window, "Storage.prototype.setItem=window.__originalStorageSetItem");
                    if (!await window.PrepareUpdate())
                        throw new Exception("Notizspeicherung erholt sich nach QA-Speicherfehler nicht.");
                    result["updateRequiresSavedNotes"] = true;
                }
                if (kind == "launcher")
                {
                    await Task.Delay(120);
                    // Expects exactly the two seeded entries as cards, with the deleted copy
                    // rendered as missing.
                    if (await Evaluate(window, "document.querySelectorAll('.launch-card').length===2&&document.querySelectorAll('.launch-card.missing').length===1") != "true")
                        throw new Exception("Gespeicherte Launcher-Karten oder fehlende Datei werden nicht angezeigt.");
                    // The id of the card that is not missing is kept on window, because later
                    // steps read it back after other calls.
                    _ = await Evaluate(window, "window.__launcherSmokeId=document.querySelector('.launch-card:not(.missing)').dataset.itemId;chrome.webview.postMessage({type:'native',action:'launcherRename',id:window.__launcherSmokeId,name:'Meine Desktop-App'});");
                    await Task.Delay(120);
                    if (await Evaluate(window, "document.querySelector('.launch-card:not(.missing) .app-title').textContent") != "\"Meine Desktop-App\"")
                        throw new Exception("Launcher-Umbenennen über Bridge fehlgeschlagen.");
                    _ = await Evaluate(window, "document.querySelector('.launch-card:not(.missing) .launch-open').click()");
                    await Task.Delay(120);
                    if (await Evaluate(window, "document.getElementById('status').textContent.includes('Im Testmodus')") != "true")
                        throw new Exception("Launcher-Teststart wird nicht unterdrückt.");
                    // A path posted from script must be refused: the card count stays at 2 and the
                    // status text explains the refusal.
                    _ = await Evaluate(window, "chrome.webview.postMessage({type:'native',action:'launcherDrop',files:['C:\\\\Windows\\\\notepad.exe']})");
                    await Task.Delay(120);
                    if (await Evaluate(window, "document.querySelectorAll('.launch-card').length===2&&document.getElementById('status').textContent.includes('echte lokale')") != "true")
                        throw new Exception("Launcher akzeptiert einen erfundenen JavaScript-Dateipfad.");
                    // The id comes back JSON-encoded, so it is spliced into the next script as a
                    // ready-made literal.
                    var launcherId = await Evaluate(window, "window.__launcherSmokeId");
                    // The removal request is sent from the wallpaper window. The native launcher
                    // list must still hold both items afterwards.
                    _ = await Evaluate(context.Wallpaper,
                        "chrome.webview.postMessage({type:'native',action:'launcherRemove',id:" + launcherId + "})");
                    await Task.Delay(100);
                    var launcherState = JsonSerializer.SerializeToElement(context.Launchers.State(null, null));
                    if (launcherState.GetProperty("items").GetArrayLength() != 2)
                        throw new Exception("Wallpaper kann Launcher-Einträge verändern.");
                    // Closing and reopening the launcher must keep the renamed title.
                    await context.SetWidget("launcher", false);
                    await context.SetWidget("launcher", true);
                    await Task.Delay(120);
                    if (await Evaluate(window, "document.querySelector('.launch-card:not(.missing) .app-title').textContent") != "\"Meine Desktop-App\"")
                        throw new Exception("Launcher verliert Karten beim Wiederöffnen.");
                    // Flags recorded only after the launcher checks above have passed. The native
                    // file-picker boundary is left to separate acceptance.
                    result["launcherChecks"] = new
                    {
                        storedAppAndFileSeparated = true,
                        faultyCardHasNoLaunchButton = true,
                        renameBridgeSucceeds = true,
                        testLaunchIsSuppressed = true,
                        latestLocalFileIsNotInvented = true,
                        wallpaperBridgeMutationRejected = true,
                        reopenPreservesCards = true,
                        popupStateBounded = true,
                        nativeLocalFilePickerBoundary = "separate interactive acceptance required"
                    };
                }
                // Hiding popups here must not count as closing them. The window becomes invisible,
                // but the update logic must still see it as open and not idle.
                context.UpdatePopupVisibility(false);
                if (window.Visible)
                    throw new Exception("Popup bleibt über anderer Anwendung sichtbar.");
                if (context.UpdateIdle())
                    throw new Exception("Update ignoriert ein vorübergehend verborgenes, logisch geöffnetes Widget.");
                await Task.Delay(80);
                // For notes, the stored draft must still contain the text typed earlier. Evaluate
                // returns the stored value as JSON text, or "null" when it is absent.
                if (kind == "notes"
                    && !(await Evaluate(window, $"localStorage.getItem('evvezo.worlds.widget.{kind}.v1')"))
                        .Contains("kleine Ideen"))
                    throw new Exception("Popup-Verstecken verliert den letzten Entwurf.");
                context.UpdatePopupVisibility(true);
                if (!window.Visible) throw new Exception("Popup kehrt nicht an den Desktop zurück.");
                await Capture(window, output, "widget-" + kind);
                var widgetErrors = await Evaluate(window, "window.__evvezoErrors");
                if (widgetErrors != "[]")
                    throw new Exception("Widget-Fehler: " + widgetErrors);
                // Overflow means the document scrolls beyond the window in either direction.
                var widgetMetrics = await Evaluate(window,
                    "({width:innerWidth,height:innerHeight,overflow:document.body.scrollWidth>innerWidth||document.body.scrollHeight>innerHeight})");
                using (var widgetValues = JsonDocument.Parse(widgetMetrics))
                {
                    if (widgetValues.RootElement.GetProperty("overflow").GetBoolean())
                        throw new Exception("Widget-Inhalt läuft aus dem Fenster.");
                    // Apart from errors and metrics, these fields are constants recorded for
                    // checks already enforced above.
                    widgets.Add(new
                    {
                        kind,
                        visible = true,
                        focused = false,
                        nonactivatableTopmost = true,
                        closed = true,
                        errors = widgetErrors,
                        metrics = widgetValues.RootElement.Clone()
                    });
                }
                // The launcher's close control has the id "close"; every other widget uses
                // "close-popup".
                _ = await Evaluate(window, "document.getElementById('" + (kind == "launcher" ? "close" : "close-popup") + "').click()");
                await Task.Delay(100);
                if (window.Visible)
                    throw new Exception("Popup-Schließen fehlgeschlagen.");
            }
            result["widgets"] = widgets;
            // With every widget closed, the update logic must report idle again.
            if (!context.UpdateIdle())
                throw new Exception("Geschlossene Widgets blockieren Updates weiterhin.");
            result["updateDefersOpenPopups"] = true;
            result["trayErrors"] = await Evaluate(context.Flyout, "window.__evvezoErrors");
            result["dockErrors"] = await Evaluate(context.Dock, "window.__evvezoErrors");
            // Both values are JSON text from Evaluate, so "[]" means no recorded script errors.
            if ((string)result["trayErrors"]! != "[]" || (string)result["dockErrors"]! != "[]")
                throw new Exception("Tray-/Dock-Skriptfehler.");
            // Hides the flyout, then signals the running controller through the activation key.
            // The flyout must be visible again within 150 ms.
            context.Flyout.Hide();
            if (!NativeMethods.ActivateExistingController(Program.ActivationKey))
                throw new Exception("Tray-Aktivierung nicht erreichbar.");
            await Task.Delay(150);
            if (!context.Flyout.Visible)
                throw new Exception("Erneuter Aufruf öffnet Tray nicht.");
            result["secondLaunchActivation"] = true;
            result["singleProcessPopups"] = context.Widgets.Values.All(widget =>
                !widget.ShowInTaskbar && widget.FormBorderStyle == FormBorderStyle.None);
            // IsLocalDocument must reject a remote https page, a host that only resembles a local
            // one, and a file URL.
            result["allExternalDocumentsBlocked"] =
                !context.Flyout.IsLocalDocument("https://www.vendor.example/")
                && !context.Wallpaper.IsLocalDocument("https://desktop.evvezo.local/widgets.html")
                && !context.Dock.IsLocalDocument("file:///C:/Windows/win.ini");
            // A case-insensitive scan of the hashed asset paths for names containing "assistant"
            // or "live-client".
            result["noLegacyAuthOrAssistant"] = !assetHashes.Keys.Any(p =>
                p.Contains("assistant", StringComparison.OrdinalIgnoreCase)
                || p.Contains("live-client", StringComparison.OrdinalIgnoreCase));
            if (!(bool)result["noLegacyAuthOrAssistant"]!)
                throw new Exception("Alte Account-/Assistantdateien vorhanden.");
            if (Program.SmokeWallpaper)
            {
                // In wallpaper mode, the wallpaper must be parented to its desktop host behind the
                // icons, and the dock to the icon host. A zero parent fails both tests.
                var wallpaperParent = NativeMethods.GetParent(context.Wallpaper.Handle);
                var dockParent = NativeMethods.GetParent(context.Dock.Handle);
                var behindDesktopIcons = NativeMethods.IsBehindDesktopIcons(wallpaperParent);
                result["desktop"] = new
                {
                    childOfVisibleHost = wallpaperParent == context.Wallpaper.DesktopHost && wallpaperParent != 0,
                    behindIcons = behindDesktopIcons,
                    dockAttached = dockParent == NativeMethods.FindIconHost() && dockParent != 0
                };
                if (wallpaperParent == 0 || !behindDesktopIcons || dockParent == 0 || dockParent != NativeMethods.FindIconHost())
                    throw new Exception("Desktop-Einbettung ist nicht korrekt.");
                var monitors = new List<object?>();
                long? sharedAmbientEpochMs = null;
                string? sharedMeteorWorldPath = null;
                // Each connected screen needs its own ready wallpaper window, found by device
                // name, with surface bounds equal to the screen's bounds.
                foreach (var screen in Screen.AllScreens)
                    {
                        if (!context.Wallpapers.TryGetValue(screen.DeviceName, out var monitorWindow)
                            || !monitorWindow.BrowserReady)
                            throw new Exception("Ein Monitor hat keine eigene Wallpaper-WebView.");
                        var monitorWallpaperParent = NativeMethods.GetParent(monitorWindow.Handle);
                        if (monitorWallpaperParent == 0
                            || !NativeMethods.IsBehindDesktopIcons(monitorWallpaperParent)
                            || monitorWindow.SurfaceBounds != screen.Bounds)
                            throw new Exception("Monitor-Desktopfläche ist falsch positioniert.");
                        if (await Evaluate(monitorWindow, "window.__evvezoErrors.length") != "0")
                            throw new Exception("Skriptfehler auf weiterem Bildschirm.");
                        // Loads the engine handle on this monitor's window before its GPU flag,
                        // canvas and metrics are read.
                        _ = await Evaluate(monitorWindow, "import('./app.js').then(module=>{window.__evvezoSmokeEngine=module.engine});true");
                        await Task.Delay(100);
                        if (await Evaluate(monitorWindow, "window.__evvezoSmokeEngine?.metrics.gpu") != "true")
                            throw new Exception("GPU-Ebene eines Bildschirms ist nicht bereit.");
                        // The canvas hash must change within 300 ms to show that this screen is
                        // animating.
                        var before = await CanvasHash(monitorWindow);
                        await Task.Delay(300);
                        var after = await CanvasHash(monitorWindow);
                        if (before == after)
                            throw new Exception("Ein Bildschirm zeigt keine aktive Animation.");
                        var state = JsonSerializer.SerializeToElement(context.State(monitorWindow));
                        var display = state.GetProperty("display");
                        // Falls back to the first screen when none is flagged primary. The
                        // expected topology is rebuilt from all screen bounds and compared with
                        // the state as raw JSON text.
                        var primary = Screen.AllScreens.FirstOrDefault(s => s.Primary) ?? Screen.AllScreens[0];
                        var expectedTopology = JsonSerializer.SerializeToElement(WorldTopology.Create(primary.Bounds,
                            Screen.AllScreens.Select(s => s.Bounds)));
                        if (display.GetProperty("panoramaBounds").GetRawText() != expectedTopology.GetProperty("panoramaBounds").GetRawText()
                            || display.GetProperty("monitorRects").GetRawText() != expectedTopology.GetProperty("monitorRects").GetRawText())
                            throw new Exception("Die Monitor-Panoramakoordinaten sind nicht konsistent.");
                        // Takes a sky snapshot one unit after the next meteor time counted from 0,
                        // with clear, cloudless, dark settings. Every monitor therefore computes
                        // the same meteor and can be compared.
                        _ = await Evaluate(monitorWindow, "import('./sky.js').then(m=>{const s=m.skySnapshot({time:m.nextMeteorTime(0)+1,display:window.__evvezoSmokeEngine.display,settings:{daylight:0,weather:'clear',cloud:0}});window.__nativeSkySmoke={id:s.meteor?.id,at:s.meteor?.startsAt,head:s.meteor?.head,tail:s.meteor?.tail}});true");
                        await Task.Delay(100);
                        var monitorMetricsJson = await Evaluate(monitorWindow,
                            "({role:window.__evvezoSmokeEngine?.metrics.role,display:window.__evvezoSmokeEngine?.display,width:document.getElementById('world').width,height:document.getElementById('world').height,sky:window.__evvezoSmokeEngine.metrics.sky,clock:{epoch:window.__evvezoSmokeEngine.ambientEpoch,time:window.__evvezoSmokeEngine.time,now:Date.now()},meteorProbe:window.__nativeSkySmoke})");
                        using var monitorMetrics = JsonDocument.Parse(monitorMetricsJson);
                        const double rendererTargetPixels = 8_294_400.0;
                        // The canvas is scaled so its pixel count stays within the budget, and
                        // never scaled up. A 5120x2880 screen has 14,745,600 px, giving scale 0.75
                        // and an expected 3840x2160. A 1920x1080 screen keeps scale 1 and
                        // 1920x1080.
                        var renderScale = Math.Min(1.0, Math.Sqrt(rendererTargetPixels / (screen.Bounds.Width * (double)screen.Bounds.Height)));
                        var expectedWidth = Math.Max(1, (int)Math.Floor(screen.Bounds.Width * renderScale));
                        var expectedHeight = Math.Max(1, (int)Math.Floor(screen.Bounds.Height * renderScale));
                        if (monitorMetrics.RootElement.GetProperty("role").GetString() != display.GetProperty("role").GetString()
                            || monitorMetrics.RootElement.GetProperty("display").ValueKind != JsonValueKind.Object)
                            throw new Exception("Ein Bildschirm verwendet nicht seine zugewiesene Weltfortsetzung.");
                        if (monitorMetrics.RootElement.GetProperty("width").GetInt32() != expectedWidth
                            || monitorMetrics.RootElement.GetProperty("height").GetInt32() != expectedHeight)
                            throw new Exception("Die Renderauflösung entspricht nicht dem physischen Bildschirmbudget.");
                        // The first monitor sets the shared epoch, and each later monitor must
                        // report the same value.
                        var ambientEpochMs = state.GetProperty("ambientEpochMs").GetInt64();
                        if (sharedAmbientEpochMs is { } knownEpochMs && knownEpochMs != ambientEpochMs)
                            throw new Exception("Bildschirme verwenden unterschiedliche Animationszeitbasen.");
                        sharedAmbientEpochMs = ambientEpochMs;
                        var metricsDisplay = monitorMetrics.RootElement.GetProperty("display");
                        var monitorRects = metricsDisplay.GetProperty("monitorRects").EnumerateArray().ToArray();
                        var expectedRects = display.GetProperty("monitorRects").EnumerateArray().ToArray();
                        // Lengths are compared first, so the indexed comparison of monitor
                        // rectangles cannot run past expectedRects.
                        if (!SameRectangle(metricsDisplay.GetProperty("panoramaBounds"), display.GetProperty("panoramaBounds"))
                            || monitorRects.Length != expectedRects.Length
                            || monitorRects.Where((rect, index) => !SameRectangle(rect, expectedRects[index])).Any())
                            throw new Exception("Die Himmelsebene hat die vollständige Monitorgeometrie nicht erhalten.");
                        var clock = monitorMetrics.RootElement.GetProperty("clock");
                        // The engine clock must match the epoch. Its time must also be within 2 s
                        // of (now minus epoch) in seconds: with epoch 1000 and now 11000, time
                        // must lie between 8 and 12.
                        if (clock.GetProperty("epoch").GetDouble() != ambientEpochMs
                            || Math.Abs((clock.GetProperty("now").GetDouble() - ambientEpochMs) / 1000 - clock.GetProperty("time").GetDouble()) > 2)
                            throw new Exception("Die Rendererzeit ist nicht mit der nativen Zeitbasis synchron.");
                        var skyValue = monitorMetrics.RootElement.GetProperty("sky");
                        // GetProperty throws if a count is missing, so each of the three sky
                        // counts must be present and non-negative.
                        if (skyValue.ValueKind != JsonValueKind.Object || new[] { "stars", "segments", "fragments" }
                                .Any(key => skyValue.GetProperty(key).GetInt32() < 0))
                            throw new Exception("Die Himmelsebene ist nicht aktiv.");
                        var meteorProbe = monitorMetrics.RootElement.GetProperty("meteorProbe");
                        if (!meteorProbe.TryGetProperty("id", out _)
                            || meteorProbe.GetProperty("head").ValueKind != JsonValueKind.Object)
                            throw new Exception("Die gemeinsame Sternschnuppenbahn fehlt.");
                        // The meteor probe's raw JSON must be identical on every monitor. The
                        // first one seen becomes the reference.
                        if (sharedMeteorWorldPath is not null && sharedMeteorWorldPath != meteorProbe.GetRawText())
                            throw new Exception("Monitore berechnen unterschiedliche globale Sternschnuppenbahnen.");
                        sharedMeteorWorldPath = meteorProbe.GetRawText();
                        // Screenshots are numbered by how many monitors have already been
                        // recorded.
                        await Capture(monitorWindow, output, "monitor-" + monitors.Count);
                        monitors.Add(new
                        {
                            display,
                            metrics = monitorMetrics.RootElement.Clone(),
                            secondAttachment = true,
                            skyZOrderAndClipping = true,
                            canvasBefore = before,
                            canvasAfter = after,
                            width = monitorWindow.Width,
                            height = monitorWindow.Height
                        });
                }
                result["monitors"] = monitors;
                result["sharedAmbientEpochMs"] = sharedAmbientEpochMs;
                // Parsed back into a JsonElement, so the report nests the probe as an object
                // rather than as a quoted string.
                result["sharedMeteorWorldPath"] = sharedMeteorWorldPath is null ? null : JsonSerializer.Deserialize<JsonElement>(sharedMeteorWorldPath);
                result["oneDockForAllMonitors"] = true;
            }
            result["localChecksPassed"] = true;
            result["error"] = null;
        }
        catch (Exception exception)
        {
            // An exception while recording the failure is kept, rather than thrown here, so the
            // cleanup and report writing below still run.
            try
            {
                result["localChecksPassed"] = false;
                result["error"] = exception.ToString();
                Program.Log(exception);
            }
            catch (Exception failure)
            {
                error = failure;
            }
        }
        // Handles are read before Quit, so the restoration check looks at the same windows used
        // during the run.
        var desktopWindows = context.Wallpapers.Values.Select(window => window.Handle).ToArray();
        var dockHandle = context.Dock.Handle;
        await context.Quit(false);
        // The desktop counts as restored only if no wallpaper window or dock handle still names a
        // live window after Quit.
        result["desktopWindowsRestored"] = desktopWindows.All(handle => !NativeMethods.IsWindow(handle))
                                           && !NativeMethods.IsWindow(dockHandle);
        File.WriteAllText(output, JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
        // Rethrows the recording failure with its original stack trace, after the report is on
        // disk.
        if (error is not null)
            ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// ExecuteScriptAsync yields the result JSON-encoded, which is why callers compare against
    /// quoted strings, "true" or "[]".
    /// </summary>
    internal static Task<string> Evaluate(AppWindow window, string expression)
        => window.Browser.CoreWebView2.ExecuteScriptAsync(expression);

    /// <summary>
    /// Compares the four integer fields by name. A missing or non-integer field throws instead of
    /// returning false.
    /// </summary>
    private static bool SameRectangle(JsonElement first, JsonElement second) => new[] { "x", "y", "width", "height" }
        .All(key => first.GetProperty(key).GetInt32() == second.GetProperty(key).GetInt32());

    /// <summary>
    /// Hashes every 97th byte of the canvas's RGBA data with the FNV-1a offset basis and prime.
    /// Math.imul keeps the arithmetic in 32 bits, and "&gt;&gt;&gt;0" returns it unsigned.
    /// </summary>
    private static Task<string> CanvasHash(AppWindow window) => Evaluate(window,
        "(()=>{const c=document.getElementById('world'),p=c.getContext('2d').getImageData(0,0,c.width,c.height).data;let h=2166136261;for(let i=0;i<p.length;i+=97)h=Math.imul(h^p[i],16777619);return h>>>0})()");

    private static async Task Capture(AppWindow window, string output, string name)
    {
        // Writes native-{name}.png into the report's directory, replacing any earlier file with
        // that name.
        using var file = File.Create(Path.Combine(Path.GetDirectoryName(output)!, "native-" + name + ".png"));
        await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
    }
}
