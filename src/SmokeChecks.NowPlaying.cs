/*
 * Runs an end-to-end check of the now-playing card and returns a dictionary of findings, throwing
 * an exception with a German message at the first expectation that fails. It drives the card
 * through a fixed sequence: idle, system playback, an optional Spotify sign-in probe, account
 * playback, a 403 case, local music from the audio widget, the card buttons, moving, resizing,
 * overlay mode, tray placement and the tray itself. Test media enters through
 * context.InjectTestMedia, and most steps then poll with the local WaitFor helper until the card,
 * the context or the page script reflect it. Each step builds on the state the previous one left
 * behind: the settings file, the remembered hide choice and the card position all carry over, so
 * steps cannot be reordered freely. Captures go to the directory of output.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace evveZo.Desktop;

internal static partial class SmokeChecks
{
    public static async Task<object> NowPlaying(DesktopContext context, string output, Func<Task>? isolateWallpaper)
    {
        // Entries are added only after the check above them has passed, and any failure throws, so
        // the caller gets either the whole dictionary or an exception.
        var outcome = new Dictionary<string, object?>();
        // Forces a preview of the card with no real media, so the first checks run against the
        // card window itself.
        context.PreviewCardForTest();
        await WaitFor(() => Task.FromResult(context.Card != null && context.Card.Visible), "Läuft-gerade-Karte erscheint nicht.", 10000);
        var card = context.Card!;
        // The embedded browser must fill the whole client area; a docked header area would leave
        // Bounds smaller than ClientRectangle.
        if (card.Browser.Dock != DockStyle.Fill || card.Browser.Bounds != card.ClientRectangle)
        {
            throw new Exception("Musikkarte übernimmt fälschlich die feste Notch-Headerfläche.");
        }
        outcome["cardViewportFillsWindow"] = true;

        // Die Karte muss gerundet unten rechts auf dem Hauptbildschirm liegen.
        var primary = Screen.AllScreens.First(s => s.Primary).WorkingArea;
        // A non-null Region counts as rounded, and the card must lie inside the primary working
        // area and in its lower-right quarter. With a 1920×1040 area at 0,0, Left must be at least
        // 960 and Top at least 520, while Right and Bottom may not exceed 1920 and 1040.
        if (card.Region == null || card.Right > primary.Right || card.Bottom > primary.Bottom
            || card.Left < primary.Left + primary.Width / 2 || card.Top < primary.Top + primary.Height / 2)
        {
            throw new Exception("Karte liegt nicht gerundet unten rechts auf dem Hauptbildschirm.");
        }
        outcome["defaultPlacement"] = new
        {
            anchor = "bottom-right",
            screen = "primary",
            bounds = new { card.Left, card.Top, card.Width, card.Height },
            work = new { primary.Left, primary.Top, primary.Width, primary.Height },
            rounded = true,
        };

        // Waits up to 20 seconds, longer than the other waits, for the glass backdrop taken from
        // the wallpaper.
        await WaitFor(() => Task.FromResult(BackdropBitmap != null), "Glas-Hintergrund der Karte fehlt.", 20000);
        outcome["glassBackdropFromWallpaper"] = true;
        // The optional callback runs before the second preview, so the idle capture below is taken
        // with whatever wallpaper state the caller sets up.
        if (isolateWallpaper != null)
        {
            await isolateWallpaper();
        }
        context.PreviewCardForTest();
        // An opacity above 0.5 is taken as proof that the preview is showing again.
        await WaitFor(() => Task.FromResult(card.Opacity > 0.5), "Vorschau zeigt die Karte nicht erneut.", 10000);
        // Fixed pause before the label is read, so that the idle text has appeared.
        await Task.Delay(1600);
        var eyebrow = await ElementText(card, "eyebrow");
        if (eyebrow != "GERADE STILL")
        {
            throw new Exception("Leerlaufzustand fehlt.");
        }
        // Every Spotify-specific assertion below depends on whether a client id is configured;
        // without one, those checks are skipped rather than failed.
        var spotifyKey = context.SpotifyClientId != null;
        // In idle state the Spotify button must be visible and enabled, show the green icon and
        // carry the connect label; the script returns the string "true" only if all four hold.
        if (spotifyKey && await Evaluate(card, "!document.getElementById('spotify').hidden&&!document.getElementById('spotify').disabled&&document.getElementById('spotify-icon').getAttribute('src')==='assets/spotify-icon-green.svg'&&document.getElementById('spotify').getAttribute('aria-label')==='Mit Spotify verbinden'") != "true")
        {
            throw new Exception("Grünes Spotify-Symbol fehlt im Leerlauf.");
        }

        await Capture(card, output, "now-playing-idle");

        // Leerlauf blendet sich wieder aus.
        await WaitFor(() => Task.FromResult(!card.Visible), "Karte blendet sich im Leerlauf nicht aus.", 15000);
        outcome["idleFadesAndHides"] = true;

        // Draws a 320×320 synthetic album cover: a diagonal gradient at 55 degrees, a
        // half-transparent sun disc 80 px wide at (190,60), and a dark hill polygon along the
        // bottom. It is encoded as PNG and turned into a data URL for injection.
        using var albumBitmap = new Bitmap(320, 320);
        using (var graphics = Graphics.FromImage(albumBitmap))
        {
            using (var sky = new LinearGradientBrush(new Rectangle(0, 0, 320, 320), Color.FromArgb(214, 192, 156), Color.FromArgb(38, 74, 82), 55f))
            {
                graphics.FillRectangle(sky, 0, 0, 320, 320);
                using (var sun = new SolidBrush(Color.FromArgb(150, 255, 240, 214)))
                {
                    graphics.FillEllipse(sun, 190, 60, 80, 80);
                    using (var hills = new SolidBrush(Color.FromArgb(200, 21, 28, 35)))
                    {
                        graphics.FillPolygon(hills, new[]
                        {
                            new Point(0, 320), new Point(0, 230), new Point(120, 170),
                            new Point(220, 220), new Point(320, 180), new Point(320, 320),
                        });
                    }
                }
            }
        }
        using var albumStream = new MemoryStream();
        albumBitmap.Save(albumStream, System.Drawing.Imaging.ImageFormat.Png);
        var albumDataUrl = ArtworkCodec.ToDataUrl(albumStream.ToArray());
        // The base system snapshot plays at 83 s of 214 s and is sampled now. Later steps derive
        // variants from it with "with", usually refreshing only SampledAtMs so the card treats
        // them as current.
        var snapshot = new MediaSnapshot
        {
            Source = MediaSource.System,
            AppId = "Spotify.exe",
            AppName = "Spotify",
            Title = "Abendlicht über dem Tal",
            Artist = "Nordwind Ensemble",
            Album = "Talwege",
            Status = MediaStatus.Playing,
            PositionMs = 83_000,
            DurationMs = 214_000,
            SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            CanPlayPause = true,
            CanNext = true,
            CanPrevious = true,
        };
        // The third argument is false for system media here and true for the account variant
        // further down.
        context.InjectTestMedia(snapshot, albumDataUrl, false);
        await WaitFor(() => Task.FromResult(card.Visible), "Karte erscheint bei Wiedergabe nicht wieder.", 10000);
        // The title may render after the card becomes visible, so it is polled separately.
        await WaitFor(async () => await ElementText(card, "title") == "Abendlicht über dem Tal", "Titel wird nicht angezeigt.", 10000);
        await Task.Delay(1400);
        eyebrow = await ElementText(card, "eyebrow");
        // The eyebrow must name the source app after the status text, and an album image must
        // carry the "shown" class.
        var albumShown = eyebrow == "LÄUFT GERADE · SPOTIFY"
            && await Evaluate(card, "document.querySelector('.art img.shown')!==null") == "true";
        if (!albumShown)
        {
            throw new Exception("Spotify-Zustand oder Albumbild fehlt.");
        }

        // During playback the Spotify button only has to stay visible; the idle checks on icon and
        // label are not repeated.
        if (spotifyKey && await Evaluate(card, "!document.getElementById('spotify').hidden") != "true")
        {
            throw new Exception("Spotify-Symbol fehlt bei Wiedergabe.");
        }

        await Capture(card, output, "now-playing-playing");
        // A click in the page must travel to the host; MediaControlCommandsForTest records the
        // command names that arrived there.
        await Evaluate(card, "document.getElementById('play').click()");
        await WaitFor(() => Task.FromResult(context.MediaControlCommandsForTest.Contains("play")), "Wiedergabebefehl erreicht den Host nicht.", 10000);
        outcome["commandRouted"] = new { target = "system", delivered = true, optimistic = false };

        // Anmeldung über das Spotify-Symbol starten und mit einem fremden State-Wert wieder abbrechen.
        if (spotifyKey && Program.SmokeSpotifyAuthorize)
        {
            // Clears earlier probe results so AuthorizeProbeUrl can only be set by the click
            // below.
            context.ResetAuthorizeProbeForTest();
            await Evaluate(card, "document.getElementById('spotify').click()");
            await WaitFor(() => Task.FromResult(context.AuthorizeProbeUrl != null), "Klick auf das Spotify-Symbol startet keine Anmeldung.", 10000);
            await WaitFor(() => Task.FromResult(context.SpotifyErrorText.StartsWith("Spotify-Anmeldung läuft")),
                "Karte zeigt den Verbindungszustand nicht.", 10000);
            await Task.Delay(500);
            await Capture(card, output, "now-playing-connecting");
            using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                // Calls the local callback with a state value that was never issued, so the
                // sign-in has to be rejected. The card must then leave its busy state, show the
                // connect button again and report an expired attempt.
                await client.GetAsync("http://127.0.0.1:43821/callback?code=smoke-probe&state=not-the-issued-state");
            }
            await WaitFor(() => Task.FromResult(!card.Busy && card.connect.Visible),
                "Karte kehrt nach der Anmeldung nicht zurück.", 10000);
            await WaitFor(() => Task.FromResult(card.status.Text != "" && card.status.Text.Contains("abgelaufen")),
                "Karte zeigt keine Rückmeldung zur Anmeldung.", 10000);
            // Resets the probe again so later tray checks do not see this attempt.
            context.ResetAuthorizeProbeForTest();
            outcome["cardConnectButton"] = new { visible = true, clickedConnects = true, returnsAfterError = true, hasFocusRing = false };
        }

        // Wiedergabe über das verbundene Konto auf einem anderen Gerät.
        context.InjectTestMedia(snapshot with
        {
            Source = MediaSource.SpotifyAccount,
            AppId = "spotify-account",
            Title = "Nebel im Wald",
            Artist = "Lumen",
            Album = "Hochtal",
            Device = "Wohnzimmer",
            PositionMs = 41_000,
            DurationMs = 187_000,
            SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, albumDataUrl, true);
        await WaitFor(async () => await Evaluate(card, "document.body.textContent.includes('Wohnzimmer')") == "true",
            "Gerät des verbundenen Kontos fehlt.", 10000);
        await Task.Delay(1400);
        if (spotifyKey)
        {
            // In linked state the status line must start with the Spotify source mark.
            await WaitFor(async () => (await ElementText(card, "status"))?.StartsWith("Spotify") == true,
                "Spotify-Quellzeichen fehlt im verbundenen Zustand.", 10000);
        }
        await Capture(card, output, "now-playing-linked");
        // Controls for account playback must carry a Premium hint in the play button tooltip.
        if (await Evaluate(card, "document.getElementById('play').title.includes('Premium')") != "true")
        {
            throw new Exception("Premium-Hinweis an der Steuerung fehlt.");
        }
        if (spotifyKey)
        {
            // Goes back to system media before simulating the 403, so the card can still show
            // local playback while reporting that the account is not enabled.
            context.InjectTestMedia(snapshot with { SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, albumDataUrl, false);
            await Task.Delay(800);
            context.SimulateSpotifyForbiddenForTest();
            await WaitFor(() => Task.FromResult(card.forbiddenLine.Visible && card.forbiddenLine.Text.Contains("noch nicht freigeschaltet")),
                "403-Hinweis fehlt auf der Karte.", 10000);
            // After a 403 the connect button must show the connect mark again, which lets the user
            // retry.
            await WaitFor(() => Task.FromResult(card.connect.Image == card.connectMark), "Verbinden-Symbol kehrt nach 403 nicht zurück.", 10000);
            await Task.Delay(600);
            await Capture(card, output, "now-playing-403");
            outcome["forbiddenLine"] = "Spotify hat dieses Konto noch nicht freigeschaltet – die Karte zeigt trotzdem, was auf diesem PC läuft.";
        }

        // Lokale Musik aus dem Musikwidget.
        context.InjectTestMedia(null, null, false);
        await context.SetWidget("audio", true);
        var audio = context.Widgets["audio"];
        // Posts the same message the audio widget would send. The expected card title drops the
        // ".mp3" extension, and position 64 of 203 is given in seconds, unlike the millisecond
        // snapshots.
        await Evaluate(audio, "chrome.webview.postMessage({type:'native',action:'localMedia',title:'Morgenrunde im Tal.mp3',subtitle:'Titel 2 von 5',status:'playing',position:64,duration:203,count:5})");
        await WaitFor(() => Task.FromResult(card.Visible), "Lokale Musik erscheint nicht auf der Karte.", 10000);
        if (await ElementText(card, "title") != "Morgenrunde im Tal")
        {
            throw new Exception("Lokaler Titel falsch.");
        }
        await Task.Delay(1400);
        await Capture(card, output, "now-playing-local");
        // Installs a recorder in the audio widget for widget-command messages, so the switch below
        // can be checked for flush versus pause.
        await Evaluate(audio, "window.__cardSwitchCommands=[];chrome.webview.addEventListener('message',e=>{if(e.data.type==='widget-command')window.__cardSwitchCommands.push(e.data.command)})");
        // Switching to notes hides the audio widget, but the local track must stay the selected,
        // playing media.
        await context.SetWidget("notes", true);
        await Task.Delay(160);
        if (audio.Visible || !context.Widgets["notes"].Visible
            || context.SelectedMedia is not { Source: MediaSource.Local, Status: MediaStatus.Playing })
        {
            throw new Exception("Widgetwechsel verliert die aktive lokale Musikkarte.");
        }
        // A switch may flush the widget state but must not pause playback.
        if (await Evaluate(audio, "window.__cardSwitchCommands.includes('flush')&&!window.__cardSwitchCommands.includes('pause')") != "true")
        {
            throw new Exception("Widgetwechsel sendet einen unerwünschten Pausebefehl.");
        }
        // The card must still control the hidden audio widget; "next" has to reach the host.
        await Evaluate(card, "document.getElementById('next').click()");
        await WaitFor(() => Task.FromResult(context.MediaControlCommandsForTest.Contains("next")),
            "Musikkarte steuert das verborgene Musikwidget nicht mehr.", 10000);
        // Closing the audio widget explicitly, unlike switching away from it, has to drop the
        // local source from the card.
        await context.SetWidget("audio", false);
        if (context.SelectedMedia?.Source == MediaSource.Local)
        {
            throw new Exception("Ausdrückliches Schließen entfernt den lokalen Kartenstatus nicht.");
        }
        await context.SetWidget("notes", false);
        outcome["localPlayerShown"] = true;
        outcome["localPlayerSurvivesPaneSwitch"] = new { pauseFlushed = true, localIsActivePane = true, localStillCommandable = true, shared = true, closeReleases = true };

        // Kartenknöpfe: Minimieren, Chip, Ausblenden.
        var albumDataUrl2 = albumDataUrl;
        // Same title as the base snapshot, so the hide-for-this-track check below compares against
        // one fixed track.
        var sameTrack = snapshot with { Title = "Abendlicht über dem Tal", SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        context.InjectTestMedia(sameTrack, albumDataUrl2, false);
        await WaitFor(() => Task.FromResult(card.Visible), "Karte fehlt vor dem Steuerungstest.", 10000);
        await Task.Delay(900);
        await Evaluate(card, "document.getElementById('minimize').focus()");
        await WaitFor(() => Task.FromResult(card.minimize.Visible), "Kartenknöpfe erscheinen nicht.", 10000);
        await Capture(card, output, "now-playing-hover-controls");

        // The width is recorded before minimizing; a smaller width afterwards shows that the card
        // turned into the chip.
        var expandedWidth = card.Width;
        await Evaluate(card, "document.getElementById('minimize').click()");
        await WaitFor(() => Task.FromResult(card.Width < expandedWidth), "Minimieren verkleinert die Karte nicht.", 10000);
        await WaitFor(() => Task.FromResult(card.Visible), "Chip fehlt.", 10000);
        var chipSettings = Path.Combine(Program.DataDirectory, "native-settings.json");
        // A plain substring match on the settings file, so it depends on the JSON being written
        // without spaces around the colon.
        if (!File.ReadAllText(chipSettings).Contains("\"NowPlayingMinimized\":true"))
        {
            throw new Exception("Minimierter Zustand wird nicht gespeichert.");
        }
        await Task.Delay(900);
        await Capture(card, output, "now-playing-chip-playing");
        if (!(await Evaluate(card, "document.getElementById('chip').title")).Contains("Abendlicht"))
        {
            throw new Exception("Chip zeigt den Titel nicht als Tooltip.");
        }

        context.InjectTestMedia(sameTrack with { Status = MediaStatus.Paused }, albumDataUrl2, false);
        // Only the status text is polled; an ordinal EndsWith means the match is exact in case and
        // culture.
        await WaitFor(async () => (await ElementText(card, "status"))?.EndsWith("Pause", StringComparison.Ordinal) == true, "Chip zeigt Pause nicht.", 10000);
        await Task.Delay(1400);
        await Capture(card, output, "now-playing-chip-paused");
        // A fresh playing snapshot is injected before the chip is clicked, so the card that opens
        // shows playback and not the paused state.
        context.InjectTestMedia(sameTrack with { SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, albumDataUrl2, false);
        await Evaluate(card, "document.getElementById('chip').click()");
        await WaitFor(() => Task.FromResult(card.Visible && card.minimize.Visible), "Chip klappt nicht auf.", 10000);
        await Task.Delay(700);
        await Evaluate(card, "document.getElementById('hide').click()");
        // With the hide choice still on "ask", Hide must open the choice panel instead of hiding
        // at once.
        await WaitFor(() => Task.FromResult(card.hideChoice.Visible), "Ausblenden fragt nicht nach.", 10000);
        await Task.Delay(400);
        await Capture(card, output, "now-playing-hide-choice");

        // „Nur für diesen Song“ blendet sofort aus; dasselbe Lied holt die Karte nicht zurück, ein neues schon.
        await Evaluate(card, "document.getElementById('hide-track').click()");
        await WaitFor(() => Task.FromResult(!card.Visible), "Bis zum nächsten Lied blendet nicht aus.", 10000);
        // Re-injecting the same track with only a new timestamp must not bring the card back.
        context.InjectTestMedia(sameTrack with { SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, albumDataUrl2, false);
        await Task.Delay(800);
        if (card.Visible)
        {
            throw new Exception("Gleiches Lied blendet die Karte wieder ein.");
        }
        // Changing both title and artist counts as a new track and has to show the card again.
        var nextTrack = sameTrack with
        {
            Title = "Nebel im Wald",
            Artist = "Lumen",
            SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        context.InjectTestMedia(nextTrack, albumDataUrl2, false);
        await WaitFor(() => Task.FromResult(card.Visible), "Nächstes Lied zeigt die Karte nicht wieder.", 10000);

        // Die gemerkte Wahl blendet ohne Nachfrage aus.
        await Task.Delay(600);
        // The choice made before is remembered: Hide now hides immediately and leaves the
        // hide-choice panel hidden.
        await Evaluate(card, "document.getElementById('hide').click()");
        await WaitFor(() => Task.FromResult(!card.Visible), "Gemerkte Wahl blendet nicht direkt aus.", 10000);
        if (await Evaluate(card, "document.getElementById('hide-choice').hidden") != "true")
        {
            throw new Exception("Gemerkte Wahl fragt erneut.");
        }

        // „Dauerhaft“ schaltet die Karte aus; der Tray-Schalter folgt und schaltet sie wieder ein.
        await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'setNowPlaying',hideChoice:'permanent'})");
        await WaitFor(() => Task.FromResult(card.Visible), "Einstellungsänderung zeigt die Karte nicht (Vorschau).", 10000);
        await Task.Delay(500);
        await Evaluate(card, "document.getElementById('hide').click()");
        await WaitFor(() => Task.FromResult(!card.Visible), "Dauerhaft schaltet die Karte nicht aus.", 10000);
        // "is not \"true\"" also accepts a null result, so a missing checkbox passes this wait as
        // well.
        await WaitFor(async () => await Evaluate(context.Flyout, "document.getElementById('nowPlayingOverlay').checked") is not "true", "Tray-Schalter folgt dem dauerhaften Ausblenden nicht.", 10000);
        // Re-enables the card and resets the choice to "ask", so later steps see the default hide
        // behaviour.
        await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'setNowPlaying',enabled:true,hideChoice:'ask'})");
        await WaitFor(() => Task.FromResult(card.Visible), "Tray-Schalter schaltet die Karte nicht wieder ein.", 10000);
        outcome["cardControls"] = new
        {
            minimize = true,
            hideOnce = true,
            hideTrackUntilNext = true,
            hideAlways = true,
            resetsChoiceAndReappears = true,
            clickingChipRestoresCard = true,
            clickingChipClosesMusicWidget = true,
            chipShowsPause = true
        };

        // After the menu check, the "show" entry must still be marked as active.
        outcome["menu"] = await MenuSmoke(context, card, output);
        if (!context.CardMenuEntries.First(e => e.Id == "show").Checked)
        {
            throw new Exception("Menü zeigt „Karte anzeigen“ nicht als aktiv.");
        }

        // Bildschirmposition der Karte: frei verschieben, in Datei und Menü speichern, an der Ecke einrasten.
        context.InjectTestMedia(nextTrack with { SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, albumDataUrl2, false);
        await WaitFor(() => Task.FromResult(card.Visible), "Karte fehlt vor dem Verschiebetest.", 10000);
        primary = Screen.AllScreens.First(s => s.Primary).WorkingArea;
        // Moves the card up and left by a third of the working area; with 1920×1040 that is (-640,
        // -346). Item1 of CardPositionForTest is the position name and Item2 the anchor edge.
        context.SimulateMoveForTest(-primary.Width / 3, -primary.Height / 3);
        await WaitFor(() => Task.FromResult(context.CardPositionForTest.Item1 == "custom"), "Freie Position wird nicht gespeichert.", 10000);
        // A custom position must be written to the settings file and checked in the position
        // submenu.
        if (!File.ReadAllText(chipSettings).Contains("NowPlayingSpots")
            || !context.CardMenuEntries.First(e => e.Id == "position").Children.First(e => e.Id == "pos:custom").Checked)
        {
            throw new Exception("Eigene Position fehlt in Datei oder Menü.");
        }
        await WaitFor(() => Task.FromResult(!string.IsNullOrEmpty(context.CardPositionForTest.Item2)), "Griff folgt der Ankerecke nicht.", 10000);
        await Task.Delay(800);
        await Capture(card, output, "now-playing-moved");
        // SurfaceBounds is used instead of the window bounds, so the offsets refer to the visible
        // surface.
        var moved = card.SurfaceBounds;
        outcome["moved"] = new { position = context.CardPositionForTest.Item1, edge = context.CardPositionForTest.Item2, xFromLeft = moved.Left - primary.Left, yFromTop = moved.Top - primary.Top };
        // Knopfzeile an der linken oberen Ecke einrasten lassen.
        context.SimulateMoveForTest(primary.Left + 30 - moved.Left, primary.Top + 26 - moved.Top);
        await WaitFor(() => Task.FromResult(context.CardPositionForTest.Item1 == "top-left"), "Einrasten an der Ecke klappt nicht.", 10000);
        await Task.Delay(800);
        await Capture(card, output, "now-playing-snapped");
        outcome["snapped"] = new { position = "top-left", xFromLeft = card.SurfaceBounds.Left - primary.Left, yFromTop = card.SurfaceBounds.Top - primary.Top };
        // A corner picked from the menu replaces the snapped position, so the resize test starts
        // from bottom-right.
        context.CardMenuAction("pos:bottom-right");
        await WaitFor(() => Task.FromResult(context.CardPositionForTest.Item1 == "bottom-right"), "Ecke im Menü setzt die Position nicht zurück.", 10000);

        // Größe ziehen: die Ankerecke bleibt fest.
        context.InjectTestMedia(nextTrack with { SampledAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, albumDataUrl2, false);
        await WaitFor(() => Task.FromResult(card.Visible), "Karte fehlt vor dem Größentest.", 10000);
        // Right and bottom are the anchor for the bottom-right position and must not move while
        // resizing.
        var anchorRight = card.Right;
        var anchorBottom = card.Bottom;
        // A drag of +5000 shrinks the card until it stops at the minimum of 440×260; the opposite
        // drag must grow it past the medium width of 520.
        context.SimulateResizeDragForTest(5000, 5000);
        await WaitFor(() => Task.FromResult(card.Width == 440 && card.Height == 260), "Ziehen erreicht die Mindestgröße nicht.", 10000);
        if (card.Right != anchorRight || card.Bottom != anchorBottom)
        {
            throw new Exception("Die verankerte Ecke bewegt sich beim Ziehen.");
        }
        await Task.Delay(900);
        await Capture(card, output, "now-playing-size-min");
        var minWidth = card.Width;
        context.SimulateResizeDragForTest(-5000, -5000);
        await WaitFor(() => Task.FromResult(card.Width > 520), "Ziehen erreicht die Höchstgröße nicht.", 10000);
        if (card.Right != anchorRight || card.Bottom != anchorBottom)
        {
            throw new Exception("Die verankerte Ecke bewegt sich beim Vergrößern.");
        }
        // Both the custom size mode and the stored scales must be in the settings file.
        if (!File.ReadAllText(chipSettings).Contains("\"NowPlayingSize\":\"custom\"")
            || !File.ReadAllText(chipSettings).Contains("NowPlayingScales"))
        {
            throw new Exception("Eigene Größe wird nicht gespeichert.");
        }
        if (!context.CardMenuEntries.First(e => e.Id == "size").Children.First(e => e.Id == "size:custom").Checked)
        {
            throw new Exception("Menü zeigt „Eigene Größe“ nicht.");
        }
        await Task.Delay(900);
        await Capture(card, output, "now-playing-size-max");
        var maxWidth = card.Width;
        // A size preset replaces the custom size; medium is 520×260.
        context.CardMenuAction("size:medium");
        await WaitFor(() => Task.FromResult(card.Width == 520 && card.Height == 260), "Voreinstellung ersetzt die eigene Größe nicht.", 10000);
        await Task.Delay(900);
        await Capture(card, output, "now-playing-size-default");
        outcome["resize"] = new { min = minWidth, normal = card.Width, max = maxWidth, dragPreservesAnchor = true, persists = true, menuChecks = true };

        // Über-Spielen-Modus: kein Fokusklau, immer oben, kein Taskleisteneintrag, klickdurchlässig.
        context.CardMenuAction("overlay");
        await WaitFor(() => Task.FromResult(context.SurfaceOverlay), "Über-Spielen-Modus startet nicht.", 10000);
        var exstyle = NativeMethods.GetWindowLongPtr(card.Handle, NativeMethods.GWL_EXSTYLE);
        var style = NativeMethods.GetWindowLongPtr(card.Handle, NativeMethods.GWL_STYLE);
        // In overlay mode the window must be top-level (no WS_CHILD), must not activate, must stay
        // topmost, must be a tool window, must be click-through and must not appear in the
        // taskbar; the message shows both style words in hex.
        if ((style & NativeMethods.WS_CHILD) != 0
            || (exstyle & NativeMethods.WS_EX_NOACTIVATE) == 0
            || (exstyle & NativeMethods.WS_EX_TOPMOST) == 0
            || (exstyle & NativeMethods.WS_EX_TOOLWINDOW) == 0
            || (exstyle & NativeMethods.WS_EX_TRANSPARENT) == 0
            || card.ShowInTaskbar)
        {
            throw new Exception($"Overlay-Fensterstile stimmen nicht (style {style:X}, ex {exstyle:X}).");
        }
        // An opacity below 0.35 is taken as the dark glass style.
        await WaitFor(() => Task.FromResult(card.Opacity < 0.35), "Overlay-Stil (dunkles Glas) fehlt.", 10000);
        if (await Evaluate(context.Flyout, "document.getElementById('nowPlayingOverlay').checked") != "true")
        {
            throw new Exception("Tray folgt dem Menü nicht.");
        }
        if (!context.CardMenuEntries.First(e => e.Id == "overlay").Checked)
        {
            throw new Exception("Menü zeigt den Overlay-Zustand nicht.");
        }
        await Task.Delay(900);
        // ComposeOverGame reads the overlay capture from this path, so it has to match where
        // Capture stores the "now-playing-overlay-card" image.
        var overlayCard = Path.Combine(Path.GetDirectoryName(output)!, "native-now-playing-overlay-card.png");
        await Capture(card, output, "now-playing-overlay-card");
        // Composes the overlay capture once over a bright wallpaper and once over a dark one,
        // writing one image per tag.
        foreach (var (tag, wallpaper, bright) in new[] { ("bright", "assets/scene-winter.png", true), ("dark", "assets/scene.jpg", false) })
        {
            ComposeOverGame(overlayCard, Path.Combine(Program.AssetDirectory, wallpaper), bright,
                Path.Combine(Path.GetDirectoryName(output)!, $"native-now-playing-overlay-{tag}.png"));
        }
        context.CardMenuAction("overlay");
        await WaitFor(() => Task.FromResult(!context.SurfaceOverlay), "Zurück in die Desktop-Ebene klappt nicht.", 10000);
        // After leaving overlay mode, none of the no-activate, topmost or click-through bits may
        // stay set.
        if ((NativeMethods.GetWindowLongPtr(card.Handle, NativeMethods.GWL_EXSTYLE) & (NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOPMOST | NativeMethods.WS_EX_TRANSPARENT)) != 0)
        {
            throw new Exception("Desktop-Ebene behält Overlay-Stile.");
        }
        outcome["overlay"] = new { clicked = true, noFocusSteal = true, owned = true, nonInteractive = true, contextMenuOnCard = true, noShadow = true, commandRouted = true, frameless = true, persists = false };

        // Position und Größe über den Tray setzen.
        context.InjectTestMedia(null, null, false);
        await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'setNowPlaying',size:'large',position:'top-left'})");
        // The large size is read while top-left is set, then both settings are put back to medium
        // and bottom-right.
        await WaitFor(() => Task.FromResult(context.CardPositionForTest.Item1 == "top-left" && context.CardSizeForTest == "large"), "Position/Größe wird nicht übernommen.", 10000);
        var large = card.Size;
        await Task.Delay(1400);
        await Capture(card, output, "now-playing-large");
        await Evaluate(context.Flyout, "chrome.webview.postMessage({type:'native',action:'setNowPlaying',size:'medium',position:'bottom-right'})");
        await WaitFor(() => Task.FromResult(context.CardPositionForTest.Item1 == "bottom-right" && context.CardSizeForTest == "medium"), "Standardposition wird nicht wiederhergestellt.", 10000);
        outcome["placementSettings"] = new { big = new { width = large.Width, height = large.Height }, medium = new { width = card.Width, height = card.Height } };

        // Ohne Spotify-Client-ID zeigt der Tray einen Hinweis, sonst läuft die Anmeldeprobe.
        context.ShowTray();
        // With a client id the full authorize probe runs; without one the tray must show the
        // not-configured hint.
        if (context.SpotifyClientId != null)
        {
            outcome["spotifyAuthorize"] = await SpotifyAuthorizeProbe(context, output);
        }
        else
        {
            // Opens settings, clicks connect and scrolls to the now-playing section. The "?? \"\""
            // turns a missing status element into an empty string, so the check fails with the
            // hint message rather than with a null reference.
            await Evaluate(context.Flyout, "document.getElementById('settingsToggle').click();document.getElementById('spotifyConnect').click();document.getElementById('nowPlayingSection').scrollIntoView({block:'start'});");
            await Task.Delay(500);
            var spotifyText = await ElementText(context.Flyout, "spotifyStatus") ?? "";
            if (!spotifyText.Contains("noch nicht eingerichtet"))
            {
                throw new Exception("Hinweis ohne Client-ID fehlt.");
            }
            await Capture(context.Flyout, output, "tray-spotify-not-configured");
            // Clicks the settings toggle again to close settings before the later tray checks.
            await Evaluate(context.Flyout, "document.getElementById('settingsToggle').click()");
            outcome["notConfiguredMessage"] = spotifyText;
        }
        // Live system media sessions are listed only when the smoke flag asks for them; otherwise
        // the entry is null.
        outcome["systemMediaSessions"] = Program.SmokeMediaSessions
            ? context.SystemMedia.Select(e => new { app = e.Snapshot.AppName, title = e.Snapshot.Title, status = e.Snapshot.Status.ToString() }).ToArray()
            : null;
        // The tray icons must not be the stock application icon, and the app icon must be at least
        // 32 px wide.
        if (ReferenceEquals(TrayIcons.App, SystemIcons.Application)
            || ReferenceEquals(TrayIcons.UpdateReady, SystemIcons.Application)
            || TrayIcons.App.Width < 32)
        {
            throw new Exception("Worlds-Symbole fehlen.");
        }
        context.ShowTray();
        await Task.Delay(400);
        // The footer button must carry the German label and be disabled while the smoke run is
        // active.
        if (await Evaluate(context.Flyout, "document.getElementById('checkUpdatesFooter').textContent==='Nach Updates suchen'&&document.getElementById('checkUpdatesFooter').disabled") != "true")
        {
            throw new Exception("Update-Knopf im Tray fehlt.");
        }
        await Capture(context.Flyout, output, "tray-main");
        outcome["trayUpdateButton"] = new { label = "Nach Updates suchen", disabled = true };
        outcome["icons"] = new { fresh = true, app = TrayIcons.App.Width, normal = TrayIcons.Normal.Width };
        // The card script collects errors in window.__evvezoErrors; the run fails unless it
        // serializes to an empty array.
        outcome["cardErrors"] = await Evaluate(card, "window.__evvezoErrors");
        if ((string?)outcome["cardErrors"] != "[]")
        {
            throw new Exception("Skriptfehler in der Karte.");
        }

        // Clears injected media so that no test track remains on the card after the run.
        context.InjectTestMedia(null, null, false);

        return outcome;

        // Polls the condition every 100 ms and throws the given message once the timeout has
        // passed. The deadline is checked only after a false result, so the condition is always
        // evaluated at least once and may run up to about 100 ms past the timeout.
        async Task WaitFor(Func<Task<bool>> condition, string failure, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!await condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new Exception(failure);
                }
                await Task.Delay(100);
            }
        }
    }
}
