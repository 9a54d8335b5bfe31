/*
 * Hosts the desktop app as a WinForms ApplicationContext that owns every native window: one
 * WebView2 wallpaper per screen, a dock, a tray flyout and widget windows created on demand. The
 * constructor loads preferences, builds the windows and wires timers and system events, then posts
 * Initialize to the Flyout's message loop to show the windows, start their browsers, pin them into
 * the desktop and start the background services. Native state reaches the pages as JSON built by
 * State and delivered by Broadcast or Send, and page messages come back through HandleMessage. A
 * 300 ms tick and a 50 ms pointer timer keep visibility, render pausing, desktop attachment and
 * the screen set in step, while desktop wheel events are checked again before they are forwarded
 * to the wallpapers. The flags quitting, initializing, reconciling and attaching block re-entry,
 * and Quit tears everything down once.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace evveZo.Desktop;

/// <summary>
/// All callbacks from timers, SystemEvents, the wheel observer and the anonymous client are
/// marshalled onto the Flyout's UI thread, so the fields below are only touched on that thread.
/// </summary>
internal sealed class DesktopContext : ApplicationContext
{
    /// <summary>
    /// The constructor rewrites any other stored scene to the single entry here.
    /// </summary>
    internal static readonly string[] Scenes = ["valley"];
    private readonly NotifyIcon tray;
    private ContextMenuStrip? dockMenu;
    /// <summary>
    /// Drives Tick; the heavier desktop checks inside Tick run at most once every 3 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 300 };
    /// <summary>
    /// Drives BroadcastPointer, which sends a wallpaper a message only when its pointer target has
    /// changed.
    /// </summary>
    private readonly System.Windows.Forms.Timer pointerTimer = new() { Interval = 50 };
    private readonly AnonymousClient anonymous;
    private readonly SceneClient scenes;
    private readonly LauncherStore launchers;
    private readonly DesktopIconLease desktopIcons;
    private readonly AutoUpdater updater;
    private DesktopWheelObserver? wheelObserver;
    private DesktopAudit? desktopAudit;
    /// <summary>
    /// True while a wheel event waits on the asynchronous icon-list check; wheel events that arrive
    /// in that time are dropped rather than queued.
    /// </summary>
    private bool wheelClassifying;
    /// <summary>
    /// Every window that receives broadcasts; wallpapers and widgets are added and removed here
    /// together with their own dictionaries.
    /// </summary>
    private readonly List<AppWindow> windows = [];
    /// <summary>
    /// Keyed by widget kind. A widget is created on first open and only hidden when closed, so
    /// membership in enabledWidgets, not presence here, tells whether it is open.
    /// </summary>
    private readonly Dictionary<string, WidgetWindow> widgets = [];
    /// <summary>
    /// Keyed by Screen.DeviceName, the same key used by lastPointers and by the screen loops in
    /// AttachDesktop and BroadcastPointer.
    /// </summary>
    private readonly Dictionary<string, AppWindow> wallpapers = [];
    private readonly HashSet<string> enabledWidgets = [];
    private readonly string preferencesPath = Path.Combine(Program.DataDirectory, "native-settings.json");
    private readonly NativePreferences preferences;
    /// <summary>
    /// Created once by the first GetEnvironment call and shared by all windows.
    /// </summary>
    private Task<CoreWebView2Environment>? environment;
    private bool quitting, locked, initializing = true, attaching, reconciling, applyingUpdate;
    private string? desktopIconsError;
    /// <summary>
    /// Last pointer target sent per device name; cleared on display reconciliation so the next tick
    /// sends fresh positions.
    /// </summary>
    private readonly Dictionary<string, Point> lastPointers = [];
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "evveZoDesktop";
    /// <summary>
    /// Captured once at construction and sent unchanged in every state message.
    /// </summary>
    private readonly long ambientEpochMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    /// <summary>
    /// Index of the primary screen; it is reset on reconciliation, and the monitor properties clamp
    /// it in case screens were removed.
    /// </summary>
    private int monitor;
    /// <summary>
    /// Environment.TickCount64 value of the last slow check in Tick; it starts at zero, so the
    /// first tick after initialization runs the checks.
    /// </summary>
    private long lastDesktopCheck;

    /// <summary>
    /// Returns the primary screen's wallpaper, or else the first registered one when the primary
    /// device has no window.
    /// </summary>
    internal AppWindow Wallpaper =>
        wallpapers.TryGetValue(Screen.AllScreens[ResolveMonitor()].DeviceName, out var window)
            ? window
            : wallpapers.Values.First();
    internal IReadOnlyDictionary<string, AppWindow> Wallpapers => wallpapers;
    internal AppWindow Dock { get; }
    internal AppWindow Flyout { get; }
    internal IReadOnlyDictionary<string, WidgetWindow> Widgets => widgets;
    internal LauncherStore Launchers => launchers;
    internal bool ModalOpen { get; private set; }
    /// <summary>
    /// The clamp keeps the index valid if the screen count dropped below the stored index.
    /// </summary>
    internal Rectangle MonitorBounds => Screen.AllScreens[Math.Clamp(monitor, 0, Screen.AllScreens.Length - 1)].Bounds;
    internal Rectangle MonitorWorkingArea => Screen.AllScreens[Math.Clamp(monitor, 0, Screen.AllScreens.Length - 1)].WorkingArea;
    internal bool IsQuitting => quitting;
    internal bool WheelObserverActive => wheelObserver?.Active == true;
    internal SceneClient SceneTimeline => scenes;

    internal DesktopContext()
    {
        // Missing, unreadable or invalid JSON all fall back to default preferences instead of
        // failing startup.
        try
        {
            preferences = File.Exists(preferencesPath)
                ? JsonSerializer.Deserialize<NativePreferences>(File.ReadAllText(preferencesPath)) ?? new()
                : new();
        }
        catch
        {
            preferences = new();
        }
        // Only one scene exists, so any other stored value is replaced and written back at once.
        if (preferences.Scene != "valley")
        {
            preferences.Scene = "valley";
            SavePreferences();
        }
        monitor = ResolveMonitor();
        launchers = new LauncherStore(Program.DataDirectory);
        desktopIcons = new DesktopIconLease(Program.DataDirectory);
        // Runs before any wallpaper or dock window is created.
        desktopIcons.RecoverPrevious();
        foreach (var screen in Screen.AllScreens)
        {
            // One wallpaper per screen that exists at startup; later changes go through
            // ReconcileDisplays.
            AddWallpaper(screen);
        }
        Dock = new AppWindow(this, WindowKind.Dock, "/dock.html", new Size(204, 58));
        Flyout = new AppWindow(this, WindowKind.Tray, "/tray.html", new Size(520, 570));
        windows.AddRange([Dock, Flyout]);
        // Reading Handle forces the Flyout's native handle to be created, because BeginInvoke on
        // it below and in every cross-thread callback needs a handle.
        _ = Flyout.Handle;
        // The callback may run off the UI thread, so it posts through the Flyout; an
        // InvalidOperationException when the handle is already gone is ignored.
        anonymous = new AnonymousClient(value =>
        {
            if (quitting || Flyout.IsDisposed) return;
            try
            {
                Flyout.BeginInvoke(() =>
                {
                    if (quitting) return;
                    // A snapshot is iterated because windows can change while messages are sent.
                    foreach (var window in windows.ToArray()) Send(window, value);
                });
            }
            catch (InvalidOperationException) { }
        });
        scenes = new SceneClient(this, anonymous);
        // The updater is told whether this is an installed copy (test and dock-QA runs pass true
        // for the third argument), whether automatic updates are on, how to rebroadcast state and
        // how to apply a prepared update.
        updater = new AutoUpdater(
            UpdateFiles.IsInstalled(Environment.ProcessPath, Program.DataDirectory, Program.TestMode || Program.DockQa),
            preferences.AutomaticUpdates,
            () => { if (!quitting) Broadcast(); },
            ApplyUpdate);
        // In test and dock-QA modes the tray icon stays hidden.
        tray = new NotifyIcon { Icon = Program.AppIcon, Text = "evveZo Worlds", Visible = !Program.TestMode && !Program.DockQa };
        // Left and right clicks both open the flyout near the cursor.
        tray.MouseClick += (_, e) => { if (e.Button is MouseButtons.Left or MouseButtons.Right) ShowTray(); };
        timer.Tick += (_, _) => Tick();
        pointerTimer.Tick += (_, _) => BroadcastPointer();
        // These static event subscriptions are removed in Quit; until then they keep this context
        // reachable.
        SystemEvents.DisplaySettingsChanged += DisplayChanged;
        SystemEvents.SessionSwitch += SessionChanged;
        // Outside test modes an existing autostart entry is repointed at the current executable.
        if (!Program.TestMode && !Program.DockQa) RefreshStartupPath();
        // The constructor cannot await, so Initialize is posted to run once the message loop is
        // pumping.
        Flyout.BeginInvoke(async () => await Initialize());
    }

    /// <summary>
    /// Runs once on the UI thread: windows are shown, browsers start one after another, then
    /// desktop attachment, services and timers start; any failure shows an error, or writes a
    /// failed smoke result in test mode, and quits.
    /// </summary>
    private async Task Initialize()
    {
        try
        {
            // Wallpapers are shown before their browsers start; in dock-QA mode they stay hidden.
            if (!Program.DockQa) foreach (var window in wallpapers.Values) window.Show();
            if (Program.DockQa) Dock.Bounds = DockBounds();
            Dock.Show();
            foreach (var window in wallpapers.Values) await window.InitializeBrowser();
            await Flyout.InitializeBrowser();
            await Dock.InitializeBrowser();
            // Attachment runs after every browser is initialized; it throws when Windows provides
            // no desktop host, which lands in the catch below and quits.
            if (!Program.DockQa && (!Program.TestMode || Program.SmokeWallpaper)) AttachDesktop();
            if (preferences.HideDesktopIcons)
            {
                // Hiding icons at startup failing is reported to the UI through desktopIconsError
                // instead of stopping startup.
                try { desktopIcons.Apply(false); }
                catch (Exception ex)
                {
                    // Do not break the wallpaper when Windows refuses to change its icon airspace.
                    desktopIconsError = "Desktopsymbole bleiben sichtbar, weil ihre sichere Wiederherstellung nicht bereit ist.";
                    Program.Log(ex);
                }
            }
            // Clearing this flag enables Tick, BroadcastPointer and ReconcileDisplays, all of
            // which return early until now.
            initializing = false;
            // A forced broadcast sends every window its first full state.
            Broadcast();
            if (!Program.DockQa && !Program.TestMode) anonymous.Start();
            if (!Program.DockQa) scenes.Start();
            timer.Start();
            pointerTimer.Start();
            if (!Program.TestMode && !Program.DockQa)
            {
                try
                {
                    // Observer events may come from another thread and are handed to
                    // HandleDesktopWheel on the UI thread; failing to create the observer only
                    // disables wheel forwarding.
                    wheelObserver = new DesktopWheelObserver(value =>
                    {
                        if (quitting || Flyout.IsDisposed) return;
                        try { Flyout.BeginInvoke(() => HandleDesktopWheel(value)); }
                        catch (InvalidOperationException) { }
                    });
                }
                catch (Exception ex) { Program.Log(ex); }
            }
            if (Program.PointerAuditOutput is not null || Program.LiveCaptureOutput is not null)
            {
                try
                {
                    // A live-capture output path, when given, takes precedence only if no
                    // pointer-audit path is set; the third argument records whether live capture
                    // was requested.
                    desktopAudit = new(this, Program.PointerAuditOutput ?? Program.LiveCaptureOutput, Program.LiveCaptureOutput is not null);
                    desktopAudit.Start();
                }
                catch (Exception ex) { Program.Log(ex); }
            }
            updater.Start();
            // In test mode one of two check suites runs after the full startup path.
            if (Program.TestMode) await (Program.TempuruTest ? TempuruChecks.Run(this) : SmokeChecks.Run(this));
        }
        catch (Exception ex)
        {
            Program.Log(ex);
            if (Program.TestMode)
                File.WriteAllText(
                    Program.SmokeOutput,
                    JsonSerializer.Serialize(new { passed = false, error = ex.ToString() }));
            else MessageBox.Show(
                ex is WebView2RuntimeNotFoundException
                    ? "Microsoft Edge WebView2 fehlt. Bitte starte das evveZo-Setup erneut, um WebView2 einzurichten."
                    : "Der Hintergrund konnte nicht starten.\n\n" + ex.Message,
                "evveZo Worlds", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Quit also runs when startup fails, so a half-started app does not keep running.
            await Quit();
        }
    }
    /// <summary>
    /// The user data folder is a "browser" directory under the app data directory; every window
    /// awaits the same creation task.
    /// </summary>
    internal Task<CoreWebView2Environment> GetEnvironment() =>
        environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDirectory, "browser"));

    /// <summary>
    /// A wallpaper page becoming ready triggers a scene resync so it picks up the current timeline.
    /// </summary>
    internal void DocumentReady(AppWindow window)
    {
        if (window.Kind == WindowKind.Wallpaper) scenes.Synchronize();
    }

    /// <summary>
    /// Returns the index of the primary screen, or 0 when no screen reports itself as primary.
    /// </summary>
    private int ResolveMonitor()
    {
        var primary = Array.FindIndex(Screen.AllScreens, screen => screen.Primary);
        return primary < 0 ? 0 : primary;
    }

    /// <summary>
    /// Registers the window in both wallpapers and windows; Dictionary.Add throws on a duplicate
    /// device name, so ReconcileDisplays checks ContainsKey first.
    /// </summary>
    private AppWindow AddWallpaper(Screen screen)
    {
        var window = new AppWindow(this, WindowKind.Wallpaper, "/index.html?wallpaper=1", screen.Bounds.Size)
        {
            DisplayDeviceName = screen.DeviceName
        };
        wallpapers.Add(screen.DeviceName, window);
        windows.Add(window);
        return window;
    }

    /// <summary>
    /// Brings the wallpaper set in line with the current screens: new screens get a window first,
    /// windows of vanished screens are then disposed, and everything is reattached and rebroadcast.
    /// It is triggered by display events, RelayoutDisplays and Tick, and the flags prevent
    /// overlapping runs.
    /// </summary>
    private async Task ReconcileDisplays()
    {
        if (quitting || initializing || reconciling) return;
        reconciling = true;
        try
        {
            // Keep the old physical surfaces untouched until replacements exist.
            monitor = ResolveMonitor();
            foreach (var screen in Screen.AllScreens)
            {
                if (wallpapers.ContainsKey(screen.DeviceName)) continue;
                var window = AddWallpaper(screen);
                if (!Program.DockQa) window.Show();
                // Each new browser is awaited before moving on, which is why reconciling stays set
                // across the awaits.
                await window.InitializeBrowser();
            }
            var present = Screen.AllScreens.Select(screen => screen.DeviceName).ToHashSet();
            // Materialized with ToArray because the dictionary is changed inside the loop.
            foreach (var stale in wallpapers.Where(pair => !present.Contains(pair.Key)).ToArray())
            {
                windows.Remove(stale.Value);
                wallpapers.Remove(stale.Key);
                stale.Value.Dispose();
            }
            // Clearing forces BroadcastPointer to send every wallpaper its position again for the
            // new geometry.
            lastPointers.Clear();
            AttachDesktop();
            Broadcast();
            scenes.Synchronize();
        }
        catch (Exception ex) { Program.Log(ex); }
        finally { reconciling = false; }
    }

    /// <summary>
    /// Centres the dock horizontally at the top of the monitor's working area with an 8 px inset.
    /// Example: with PreferredPixelSize 204x58 and a working area of 1920x1040 at (0,0), width
    /// stays 204, x = (1920 - 204) / 2 = 858 and y = 8.
    /// </summary>
    private Rectangle DockBounds()
    {
        var area = MonitorWorkingArea;
        // Math.Max(1, ...) keeps the size positive on tiny working areas, where the 16 px margin
        // would otherwise go to zero or below.
        var width = Math.Min(Dock.PreferredPixelSize.Width, Math.Max(1, area.Width - 16));
        var height = Math.Min(Dock.PreferredPixelSize.Height, Math.Max(1, area.Height - 16));
        return new(area.Left + (area.Width - width) / 2, area.Top + 8, width, height);
    }
    /// <summary>
    /// Pins each wallpaper into the desktop's wallpaper host and the dock into the icon host, then
    /// reapplies the icon policy and widget positions. It throws InvalidOperationException when a
    /// host is missing or a pin fails; callers either quit (startup) or log (Tick, reconciliation).
    /// </summary>
    internal void AttachDesktop()
    {
        if (quitting || attaching) return;
        // Dock-QA mode skips all desktop hosts and only places the dock and widgets as ordinary
        // windows.
        if (Program.DockQa)
        {
            Dock.Bounds = DockBounds();
            foreach (var widget in widgets.Values) PositionWidget(widget);
            return;
        }
        // Guards against re-entry while a Tick or reconciliation is already attaching.
        attaching = true;
        try
        {
            var host = NativeMethods.FindWallpaperHost();
            var icons = NativeMethods.FindIconHost();
            if (host == 0 || icons == 0) throw new InvalidOperationException("Windows hat keine Desktop-Fläche bereitgestellt.");
            foreach (var screen in Screen.AllScreens)
            {
                // Screens without a registered wallpaper are skipped rather than treated as
                // errors.
                if (wallpapers.TryGetValue(screen.DeviceName, out var wallpaper)
                    && !wallpaper.AttachToDesktop(host, screen.Bounds))
                    throw new InvalidOperationException("Die Desktop-Fläche konnte nicht angeheftet werden.");
            }
            if (!Dock.AttachToDesktop(icons, DockBounds())) throw new InvalidOperationException("Die Desktop-Leiste konnte nicht angeheftet werden.");
            // The icon policy is reasserted only while the lease is active, since reattaching can
            // change the desktop windows.
            if (desktopIcons.Active) desktopIcons.Apply(!preferences.HideDesktopIcons);
            foreach (var widget in widgets.Values) PositionWidget(widget);
        }
        finally { attaching = false; }
    }

    /// <summary>
    /// Opens the flyout above and to the left of the cursor, clamped 8 px inside that screen's
    /// working area. Example: cursor (1800,1000), area 1920x1040 at (0,0), flyout 520x570 gives x =
    /// clamp(1300, 8, 1392) = 1300 and y = clamp(422, 8, 462) = 422.
    /// </summary>
    internal void ShowTray()
    {
        if (quitting) return;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // The size is capped to the working area less 16 px so the clamps below have room.
        Flyout.Size = new(Math.Min(Flyout.PreferredPixelSize.Width, area.Width - 16), Math.Min(Flyout.PreferredPixelSize.Height, area.Height - 16));
        var x = Math.Clamp(Cursor.Position.X - Flyout.Width + 20, area.Left + 8, Math.Max(area.Left + 8, area.Right - Flyout.Width - 8));
        var y = Math.Clamp(Cursor.Position.Y - Flyout.Height - 8, area.Top + 8, Math.Max(area.Top + 8, area.Bottom - Flyout.Height - 8));
        Flyout.Location = new(x, y);
        Flyout.Show();
        Flyout.Activate();
        Broadcast();
    }

    /// <summary>
    /// With enabled null the widget toggles; true always opens it and false always closes it.
    /// Closing pauses and hides the window but keeps it for reuse; opening creates it on first use,
    /// positions it below the dock and takes focus from the flyout.
    /// </summary>
    internal async Task SetWidget(string kind, bool? enabled = null)
    {
        // Unknown kinds and calls during shutdown are ignored.
        if (!WidgetWindow.Kinds.Contains(kind) || quitting)
            return;
        // An explicit open is a retry, not a toggle that closes the window.
        if (!(enabled ?? !enabledWidgets.Contains(kind)))
        {
            enabledWidgets.Remove(kind);
            // The pause command is sent before hiding so the page can stop its work.
            if (widgets.TryGetValue(kind, out var widget))
            {
                Send(widget, new { type = "widget-command", command = "pause" });
                widget.Hide();
            }
            Broadcast();
            return;
        }
        if (!widgets.TryGetValue(kind, out var window))
        {
            window = new WidgetWindow(this, kind);
            widgets[kind] = window;
            windows.Add(window);
            // Browser startup is awaited, so quitting is checked again after it.
            await window.InitializeBrowser();
        }
        if (quitting) return;
        enabledWidgets.Add(kind);
        // A freshly opened launcher is sent its entries at once, without waiting for a getState
        // request.
        if (kind == "launcher") Send(window, launchers.State());
        PositionWidget(window);
        Flyout.Hide();
        window.Show();
        window.Activate();
        Broadcast();
    }

    /// <summary>
    /// Places a widget just below the dock, centred on it horizontally and clamped 8 px inside the
    /// working area; its height is limited to the space under the dock. Example: dock bottom 66,
    /// area bottom 1040 and preferred height 600 give height min(600, 958) = 600 at top 74.
    /// </summary>
    private void PositionWidget(WidgetWindow widget)
    {
        var dock = DockBounds();
        var area = MonitorWorkingArea;
        var width = Math.Min(widget.PreferredPixelSize.Width, Math.Max(1, area.Width - 16));
        var height = Math.Min(widget.PreferredPixelSize.Height, Math.Max(1, area.Bottom - dock.Bottom - 16));
        var left = Math.Clamp(dock.Left + (dock.Width - width) / 2, area.Left + 8, Math.Max(area.Left + 8, area.Right - width - 8));
        widget.Bounds = new(left, dock.Bottom + 8, width, height);
    }

    /// <summary>
    /// Builds a fresh context menu at the cursor over the dock: widget kinds get open or close
    /// entries (notes also get a new-note entry), and every menu offers the flyout and closing all
    /// widgets.
    /// </summary>
    private void ShowDockMenu(string kind)
    {
        if (quitting) return;
        // Only one dock menu exists at a time; a menu still open is disposed first.
        dockMenu?.Dispose();
        var menu = dockMenu = new ContextMenuStrip { ShowImageMargin = false };
        if (WidgetWindow.Kinds.Contains(kind))
        {
            var title = kind == "notes" ? "Notizen" : kind == "audio" ? "Musik" : "Programme";
            Add(title + (enabledWidgets.Contains(kind) ? " schließen" : " öffnen"), () => SetWidget(kind));
            if (kind == "notes") Add("Neue Notiz", async () =>
            {
                // The widget is opened explicitly, not toggled, before the new-note command, so an
                // already open notes widget stays open.
                await SetWidget("notes", true);
                if (widgets.TryGetValue("notes", out var notes))
                    Send(notes, new { type = "widget-command", command = "newNote" });
            });
            menu.Items.Add(new ToolStripSeparator());
        }
        Add("Tal-Menü öffnen", () => { ShowTray(); return Task.CompletedTask; });
        Add("Alle Widgets schließen", async () =>
        {
            // A snapshot is used because SetWidget removes entries from enabledWidgets.
            foreach (var widget in enabledWidgets.ToArray()) await SetWidget(widget, false);
        });
        menu.Closed += (_, _) =>
        {
            // The field is cleared only if no newer menu has replaced this one.
            if (dockMenu == menu) dockMenu = null;
            // Disposal is posted through the Flyout instead of running inside the Closed handler;
            // if posting fails because the handle is gone, the menu is disposed directly.
            try { Flyout.BeginInvoke(() => menu.Dispose()); }
            catch (InvalidOperationException) { menu.Dispose(); }
        };
        menu.Show(Dock, Dock.PointToClient(Cursor.Position));
        return;
        // Click handlers are async void, so each action's exceptions are logged here instead of
        // escaping to the message loop.
        void Add(string label, Func<Task> action) => menu.Items.Add(label).Click += async (_, _) =>
        {
            try { await action(); } catch (Exception ex) { Program.Log(ex); }
        };
    }

    /// <summary>
    /// Requests to close are ignored while a native dialog is open; widgets are closed through
    /// SetWidget, the tray flyout is only hidden, and other windows are left alone.
    /// </summary>
    internal void ClosePopup(AppWindow window)
    {
        if (ModalOpen || quitting) return;
        if (window is WidgetWindow widget) _ = SetWidget(widget.Kind, false);
        else if (window.Kind == WindowKind.Tray) window.Hide();
    }

    /// <summary>
    /// Heartbeat for visibility, render-pause changes and, throttled to every 3 seconds, icon
    /// policy, screen-set changes and lost desktop hosts.
    /// </summary>
    private void Tick()
    {
        if (quitting || initializing) return;
        if (!Program.TestMode && !ModalOpen)
        {
            // Widgets count as visible only when the session is unlocked, the flyout is closed,
            // and the desktop or one of this app's windows is in the foreground.
            var desktopVisible = !locked && !Flyout.Visible && NativeMethods.DesktopOrOwnForeground();
            UpdatePopupVisibility(desktopVisible);
        }
        // Without force, only windows whose render-pause state changed receive a new state.
        Broadcast(false);
        // The slow checks below run at most once every 3000 ms of tick count.
        if (Environment.TickCount64 - lastDesktopCheck < 3_000) return;
        lastDesktopCheck = Environment.TickCount64;
        if (desktopIcons.Active)
        {
            // Only reassert the icon policy while the lease is active.
            try { desktopIcons.Apply(!preferences.HideDesktopIcons); }
            catch (Exception ex) { Program.Log(ex); }
        }
        // A different screen count or an unknown device name starts a reconciliation, and the
        // reattach check is skipped for this tick.
        if (Screen.AllScreens.Length != wallpapers.Count
            || Screen.AllScreens.Any(screen => !wallpapers.ContainsKey(screen.DeviceName)))
        {
            // Use this heartbeat as the convergence barrier for display changes.
            _ = ReconcileDisplays();
            return;
        }
        if (!Program.DockQa && (!Program.TestMode || Program.SmokeWallpaper))
        {
            // Explorer restarts can remove the desktop hosts; reattach to the new ones.
            if (wallpapers.Values.Any(window => !NativeMethods.IsWindow(window.DesktopHost)) || !NativeMethods.IsWindow(Dock.DesktopHost))
                try { AttachDesktop(); } catch (Exception ex) { Program.Log(ex); }
        }
    }

    /// <summary>
    /// Shows enabled widgets without taking focus when the desktop is visible and hides all widgets
    /// otherwise; only widgets whose visibility must change are touched.
    /// </summary>
    internal void UpdatePopupVisibility(bool desktopVisible)
    {
        foreach (var widget in widgets.Values)
        {
            var target = desktopVisible && enabledWidgets.Contains(widget.Kind);
            if (widget.Visible == target) continue;
            if (target) widget.ShowWithoutFocus();
            else
            {
                // A flush command goes out before hiding so pending edits in the page can be
                // saved.
                Send(widget, new { type = "widget-command", command = "flush" });
                widget.Hide();
            }
        }
    }
    /// <summary>
    /// Any window pauses while the session is locked. Wallpapers also pause in dock-QA mode or,
    /// outside test mode, when another app is fullscreen over their surface; other windows pause
    /// while hidden.
    /// </summary>
    private bool RenderPaused(AppWindow window) =>
        locked
        || (window.Kind == WindowKind.Wallpaper
            ? Program.DockQa || (!Program.TestMode && NativeMethods.IsOtherAppFullscreen(window.SurfaceBounds))
            : !window.Visible);

    /// <summary>
    /// Describes a wallpaper's screen relative to the primary screen; non-wallpaper windows get
    /// null. The relation is checked in order west, east, north, south: with a 1920x1080 primary at
    /// (0,0), a screen at (-1920,0) is west, one at (1920,0) is east, one at (0,-1080) is north and
    /// one at (0,1080) is south.
    /// </summary>
    private object? DisplayState(AppWindow window)
    {
        if (window.Kind != WindowKind.Wallpaper) return null;
        // A window whose device has disappeared is described as if it were on the primary screen.
        var screen = Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == window.DisplayDeviceName)
            ?? Screen.AllScreens[ResolveMonitor()];
        var primary = Screen.AllScreens[ResolveMonitor()].Bounds;
        var bounds = screen.Bounds;
        var dx = bounds.Left - primary.Left;
        var dy = bounds.Top - primary.Top;
        // Any screen that is neither west, east nor north falls through to south, including one
        // that overlaps the primary's horizontal range.
        var relative = screen.Primary ? "main"
            : dx < 0 ? "west" : dx >= primary.Width ? "east" : dy < 0 ? "north" : "south";
        var topology = WorldTopology.Create(primary, Screen.AllScreens.Select(screen => screen.Bounds));
        return new
        {
            id = screen.DeviceName,
            primary = screen.Primary,
            relative,
            virtualBounds = new { x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height },
            bounds = new { x = dx, y = dy, width = bounds.Width, height = bounds.Height },
            primaryBounds = new { width = primary.Width, height = primary.Height },
            panoramaBounds = topology.panoramaBounds,
            monitorRects = topology.monitorRects
        };
    }

    /// <summary>
    /// Builds the full state message for one window; only display and renderPaused depend on the
    /// window, the rest is shared.
    /// </summary>
    internal object State(AppWindow window) => new
    {
        type = "native-state",
        scene = preferences.Scene,
        monitor,
        monitors = Screen.AllScreens.Select((screen, index) => new
        {
            index,
            name = $"Bildschirm {index + 1}",
            primary = screen.Primary,
            width = screen.Bounds.Width,
            height = screen.Bounds.Height
        }).ToArray(),
        startup = StartupEnabled(),
        widgets = WidgetWindow.Kinds.ToDictionary(kind => kind, kind => enabledWidgets.Contains(kind)),
        iconsVisible = Program.TestMode || Program.DockQa
            ? !preferences.HideDesktopIcons
            : NativeMethods.IsWindowVisible(NativeMethods.FindDesktopIcons()),
        desktopIconsError = desktopIconsError,
        updatesEnabled = preferences.AutomaticUpdates,
        updatesSupported = updater.Supported,
        updateStatus = updater.Status,
        display = DisplayState(window),
        motion = true,
        ambientEpochMs,
        scenes = scenes.Status,
        renderPaused = RenderPaused(window),
        version = typeof(Program).Assembly.GetName().Version?.ToString(3)
    };

    /// <summary>
    /// Updates every window's memory target each time, then sends state to all windows when forced,
    /// or only to those whose render-pause state changed.
    /// </summary>
    internal void Broadcast(bool force = true)
    {
        if (quitting) return;
        foreach (var window in windows.ToArray())
        {
            var paused = RenderPaused(window);
            // A window that is paused or hidden is given the reduced memory target even when no
            // state is sent.
            window.UpdateMemoryTarget(paused || !window.Visible);
            if (!force && window.LastRenderPaused == paused) continue;
            window.LastRenderPaused = paused;
            Send(window, State(window));
        }
    }

    /// <summary>
    /// Posts one JSON message to a window's page; it is silently skipped until the browser is ready
    /// or after the window is disposed.
    /// </summary>
    internal static void Send(AppWindow window, object data)
    {
        if (!window.BrowserReady || window.IsDisposed) return;
        try { window.Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(data)); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // WebView2 can reject a late message while the window itself is
            // already leaving the message loop.
            Program.Log(ex);
        }
    }

    /// <summary>
    /// Routes page messages by action; most actions are accepted only from a specific sender kind,
    /// and unknown or unauthorized actions fall through without a reply.
    /// </summary>
    internal async Task HandleMessage(
        AppWindow sender,
        JsonElement message,
        IReadOnlyList<object>? additionalObjects = null)
    {
        // Messages are ignored during shutdown, while an update is being applied, and when the
        // payload is not a JSON object.
        if (quitting || applyingUpdate || message.ValueKind != JsonValueKind.Object) return;
        var action = String(message, "action");
        switch (action)
        {
            case "startup":
                // Only the tray may change autostart, and only with a real JSON boolean.
                if (sender.Kind != WindowKind.Tray || !message.TryGetProperty("enabled", out var startup)
                    || startup.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    break;
                SetStartup(startup.GetBoolean());
                Broadcast();
                break;
            case "widget" when sender.Kind is WindowKind.Dock or WindowKind.Tray: await SetWidget(String(message, "kind")); break;
            case "closePopup": ClosePopup(sender); break;
            case "saveText" when sender is WidgetWindow { Kind: "notes" }: await SaveText(sender, message); break;
            case "quit" when sender.Kind == WindowKind.Tray: await Quit(); break;
            case "getState":
                Send(sender, State(sender));
                // A getState request also receives the anonymous client's current state and
                // direction, and the launcher widget its entries.
                Send(sender, anonymous.CurrentState);
                Send(sender, anonymous.CurrentDirection);
                if (sender is WidgetWindow { Kind: "launcher" })
                    Send(sender, launchers.State());
                break;
            case "sceneReady" when sender.Kind == WindowKind.Wallpaper:
                scenes.Ready(sender, message);
                break;
            // Automatic updates can be toggled only where the updater supports them; the
            // preference is saved before the updater is told.
            case "setAutomaticUpdates" when sender.Kind == WindowKind.Tray && updater.Supported
                && message.TryGetProperty("enabled", out var updates)
                && updates.ValueKind is JsonValueKind.True or JsonValueKind.False:
                preferences.AutomaticUpdates = updates.GetBoolean();
                SavePreferences();
                updater.SetEnabled(preferences.AutomaticUpdates);
                Broadcast();
                break;
            case "setDesktopIcons" when sender.Kind == WindowKind.Tray &&
                message.TryGetProperty("visible", out var icons) &&
                icons.ValueKind is JsonValueKind.True or JsonValueKind.False:
                try
                {
                    // The change is applied before the preference is stored, so a failed switch
                    // leaves the saved preference unchanged.
                    desktopIcons.Apply(icons.GetBoolean());
                    preferences.HideDesktopIcons = !icons.GetBoolean();
                    desktopIconsError = null;
                    SavePreferences();
                }
                catch (Exception ex)
                {
                    desktopIconsError = "Die Desktopsymbole konnten nicht sicher umgeschaltet werden.";
                    Program.Log(ex);
                }
                Broadcast();
                break;
            // Launcher actions are accepted only from the launcher widget; getLauncherState
            // matches no inner case and just receives the current state.
            case "getLauncherState" or "launcherPick" or "launcherDrop" or "launcherOpen" or "launcherRemove" or "launcherRename"
                when sender is WidgetWindow { Kind: "launcher" }:
                HandleLauncher(sender, action, message, additionalObjects);
                break;
            // Only trusted pointer events for three phases are recorded, and only when a
            // pointer-audit output is configured.
            case "pointerAudit"
                when Program.PointerAuditOutput is not null
                    && message.TryGetProperty("trusted", out var trusted)
                    && trusted.ValueKind == JsonValueKind.True:
                var phase = String(message, "event");
                if (phase is not ("pointerdown" or "click" or "contextmenu")) break;
                desktopAudit?.Pointer(sender is WidgetWindow widget ? widget.Kind : sender.Kind.ToString(), phase, String(message, "target"));
                break;
            case "dockMenu" when sender.Kind == WindowKind.Dock:
                ShowDockMenu(String(message, "kind"));
                break;
            case "anonymousState":
                Send(sender, anonymous.CurrentState);
                break;
            // The wink signal goes to the network client only outside test modes; in test modes
            // the next case answers with an offline status.
            case "anonymousSignal"
                when sender.Kind is WindowKind.Dock or WindowKind.Tray
                    && String(message, "kind") == "wink"
                    && !Program.DockQa && !Program.TestMode:
                await anonymous.HandleSignal(String(message, "kind"));
                break;
            case "anonymousSignal" when sender.Kind is WindowKind.Dock or WindowKind.Tray
                && String(message, "kind") == "wink" && (Program.DockQa || Program.TestMode):
                Send(sender, new { type = "signal-status", kind = String(message, "kind"), status = "offline" });
                break;
        }
    }

    /// <summary>
    /// Runs one launcher action and always replies with the launcher state, carrying either a
    /// notice or an error text; errors never reach the caller.
    /// </summary>
    private void HandleLauncher(
        AppWindow sender, string action, JsonElement message, IReadOnlyList<object>? additionalObjects)
    {
        try
        {
            string? notice = null;
            switch (action)
            {
                case "launcherPick":
                    using (var dialog = new OpenFileDialog
                    {
                        Title = "Programm zur Ablage hinzufügen",
                        // Shortcuts and executables only.
                        Filter = "Programme und Verknüpfungen|*.exe;*.lnk",
                        Multiselect = true,
                        CheckFileExists = true,
                        // Preserve .lnk identity.  DereferenceLinks resolves to
                        // the target before this process receives a filename.
                        DereferenceLinks = false
                    })
                    {
                        // ModalOpen holds off popup closing, the visibility logic in Tick, wheel
                        // forwarding and updates while the dialog is open.
                        ModalOpen = true;
                        try
                        {
                            if (dialog.ShowDialog(sender) == DialogResult.OK)
                                launchers.Add(dialog.FileNames);
                        }
                        finally { ModalOpen = false; }
                    }
                    break;
                case "launcherDrop":
                    // Every extra object must be a CoreWebView2File with a path, and there must be
                    // 1 to 20 of them. Example: three objects of which two are files give 3 != 2,
                    // so the drop is rejected.
                    var paths = additionalObjects?.OfType<CoreWebView2File>().Select(file => file.Path).ToArray()
                        ?? [];
                    if (paths.Length is < 1 or > 20 || additionalObjects?.Count != paths.Length)
                        throw new InvalidDataException(
                            "Bitte höchstens 20 echte lokale Programmdateien hineinziehen.");
                    launchers.Add(paths);
                    break;
                case "launcherOpen":
                    // The second argument is true in test modes, and the return value picks the
                    // notice text.
                    notice = launchers.Open(String(message, "id"), Program.TestMode || Program.DockQa)
                        ? "Programm gestartet."
                        : "Eintrag geprüft. Im Testmodus wird kein Programm gestartet.";
                    break;
                case "launcherRemove":
                    launchers.Remove(String(message, "id"));
                    break;
                case "launcherRename":
                    launchers.Rename(String(message, "id"), String(message, "name"));
                    break;
            }
            Send(sender, launchers.State(null, notice));
        }
        catch (Exception ex)
        {
            // A missing file and a validation error get specific texts; every other failure gets a
            // generic one.
            var error = ex is FileNotFoundException
                ? "Die Programmdatei ist nicht mehr vorhanden."
                : ex is InvalidDataException
                    ? ex.Message
                    : "Dieser Eintrag konnte nicht verarbeitet werden. Bitte eine lokale .exe- oder .lnk-Datei auswählen.";
            Send(sender, launchers.State(error));
            Program.Log(ex);
        }
    }

    /// <summary>
    /// Returns the string property, or an empty string when it is missing, not a string, or null.
    /// </summary>
    private static string String(JsonElement element, string key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";

    /// <summary>
    /// Saves a notes widget's text through a native save dialog and answers with a save-text-result
    /// carrying the same requestId. Requests with an invalid id, or sent while a dialog is open,
    /// get no reply.
    /// </summary>
    private async Task SaveText(AppWindow sender, JsonElement message)
    {
        var id = String(message, "requestId");
        if (id.Length is < 1 or > 120 || ModalOpen) return;
        var text = String(message, "text");
        // Reject oversized notes before any native UI is shown.
        if (System.Text.Encoding.UTF8.GetByteCount(text) > 1_048_576)
        {
            Send(sender, new { type = "save-text-result", requestId = id, ok = false, error = "Die Datei ist zu groß (maximal 1 MiB)." });
            return;
        }
        // GetFileName drops any directory part; an empty, overlong or invalid name becomes
        // Notiz.txt, and another extension is replaced, so "a.pdf" becomes "a.txt" and "x" becomes
        // "x.txt".
        var fileName = Path.GetFileName(String(message, "fileName"));
        if (fileName.Length is < 1 or > 120 || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) fileName = "Notiz.txt";
        if (!new[] { ".txt", ".md" }.Contains(Path.GetExtension(fileName).ToLowerInvariant()))
            fileName = Path.GetFileNameWithoutExtension(fileName) + ".txt";
        ModalOpen = true;
        try
        {
            using var dialog = new SaveFileDialog
            {
                FileName = fileName,
                Filter = "Textdatei (*.txt)|*.txt|Markdown (*.md)|*.md",
                FilterIndex = Path.GetExtension(fileName).Equals(".md", StringComparison.OrdinalIgnoreCase) ? 2 : 1,
                AddExtension = true,
                OverwritePrompt = true,
                RestoreDirectory = true
            };
            if (dialog.ShowDialog(sender) != DialogResult.OK)
            {
                Send(sender, new { type = "save-text-result", requestId = id, ok = false, canceled = true });
                return;
            }
            // The extension is checked again because the name chosen in the dialog need not match
            // the filter.
            if (!new[] { ".txt", ".md" }.Contains(Path.GetExtension(dialog.FileName).ToLowerInvariant()))
            {
                Send(sender, new { type = "save-text-result", requestId = id, ok = false, error = "Bitte als Textdatei (.txt) oder Markdown (.md) speichern." });
                return;
            }
            // The text is written as UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(dialog.FileName, text, new System.Text.UTF8Encoding(false));
            Send(sender, new { type = "save-text-result", requestId = id, ok = true, fileName = Path.GetFileName(dialog.FileName) });
        }
        catch (Exception ex)
        {
            Program.Log(ex);
            Send(sender, new { type = "save-text-result", requestId = id, ok = false, error = "Die Datei konnte nicht gespeichert werden." });
        }
        finally
        {
            ModalOpen = false;
            // Focus returns to the widget after the dialog unless the app is quitting or the
            // widget is gone.
            if (!quitting && !sender.IsDisposed) sender.Activate();
        }
    }

    /// <summary>
    /// Writes to a temporary file and then moves it over the real one, so the existing file is
    /// replaced only after the new content is fully written; failures are logged and the in-memory
    /// preferences stay in effect.
    /// </summary>
    private void SavePreferences()
    {
        try
        {
            File.WriteAllText(preferencesPath + ".tmp", JsonSerializer.Serialize(preferences));
            File.Move(preferencesPath + ".tmp", preferencesPath, true);
        }
        catch (Exception ex) { Program.Log(ex); }
    }

    /// <summary>
    /// Any non-empty Run value under the name counts as enabled; test modes always report false
    /// without reading the registry.
    /// </summary>
    private bool StartupEnabled()
    {
        if (Program.TestMode || Program.DockQa) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            var value = key?.GetValue(RunName) as string;
            return !string.IsNullOrEmpty(value);
        }
        catch { return false; }
    }

    /// <summary>
    /// The Run value holds the quoted executable path plus --wallpaper; disabling deletes it and
    /// does not throw when it is absent.
    /// </summary>
    private void SetStartup(bool enabled)
    {
        if (Program.TestMode || Program.DockQa) return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                key.SetValue(RunName, $"\"{Environment.ProcessPath}\" --wallpaper");
            else key.DeleteValue(RunName, false);
        }
        catch (Exception ex) { Program.Log(ex); }
    }

    /// <summary>
    /// Rewrites the autostart entry to the current executable path, but only when it already has
    /// the quoted path plus --wallpaper format written by SetStartup; other values are left as they
    /// are.
    /// </summary>
    private void RefreshStartupPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key?.GetValue(RunName) is string value && value.StartsWith('\"') && value.EndsWith("\" --wallpaper", StringComparison.OrdinalIgnoreCase))
                key.SetValue(RunName, $"\"{Environment.ProcessPath}\" --wallpaper");
        }
        catch (Exception ex) { Program.Log(ex); }
    }

    /// <summary>
    /// SystemEvents may raise this off the UI thread, so reconciliation is posted to the Flyout's
    /// loop.
    /// </summary>
    private void DisplayChanged(object? sender, EventArgs e)
    {
        if (quitting || Flyout.IsDisposed) return;
        Flyout.BeginInvoke(async () =>
        {
            if (quitting) return;
            await ReconcileDisplays();
        });
    }

    /// <summary>
    /// Lets other code request a reconciliation; requests during startup or an ongoing
    /// reconciliation are dropped, not queued.
    /// </summary>
    internal void RelayoutDisplays()
    {
        if (quitting || initializing || reconciling || Flyout.IsDisposed) return;
        Flyout.BeginInvoke(async () =>
        {
            if (!quitting) await ReconcileDisplays();
        });
    }

    /// <summary>
    /// Tracks lock and unlock on the UI thread and runs a Tick at once, so pausing and widget
    /// hiding follow without waiting for the timer.
    /// </summary>
    private void SessionChanged(object? sender, SessionSwitchEventArgs e)
    {
        if (quitting || Flyout.IsDisposed) return;
        Flyout.BeginInvoke(() =>
        {
            if (quitting) return;
            if (e.Reason == SessionSwitchReason.SessionLock) locked = true;
            if (e.Reason == SessionSwitchReason.SessionUnlock) locked = false;
            Tick();
        });
    }

    /// <summary>
    /// Sends each ready wallpaper the pointer position normalised to -1..1 within its screen.
    /// Example: bounds 1920x1080 at (0,0) and pointer (1440,270) give x = 0.5 and y = -0.5. A
    /// paused wallpaper, or one whose screen does not hold the pointer, gets its centre, which is
    /// (0,0).
    /// </summary>
    private void BroadcastPointer()
    {
        if (quitting || initializing) return;
        var pointer = Cursor.Position;
        foreach (var screen in Screen.AllScreens)
        {
            if (!wallpapers.TryGetValue(screen.DeviceName, out var window) || !window.BrowserReady) continue;
            var bounds = screen.Bounds;
            var target = window.LastRenderPaused == true || !bounds.Contains(pointer)
                ? new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2)
                : pointer;
            // Unchanged targets are skipped, so a resting pointer produces no messages.
            if (lastPointers.TryGetValue(screen.DeviceName, out var previous) && previous == target) continue;
            lastPointers[screen.DeviceName] = target;
            Send(window, new
            {
                type = "pointer-state",
                x = Math.Clamp((target.X - bounds.Left) * 2.0 / bounds.Width - 1, -1, 1),
                y = Math.Clamp((target.Y - bounds.Top) * 2.0 / bounds.Height - 1, -1, 1)
            });
        }
    }

    /// <summary>
    /// Returns why wheel forwarding is blocked right now, or null: app state first, then a
    /// foreground window that is neither the desktop nor this app's, then one of this app's
    /// non-wallpaper windows in the foreground.
    /// </summary>
    private string? WheelUiBlockReason()
    {
        if (quitting || initializing || locked || ModalOpen || applyingUpdate
            || dockMenu?.Visible == true || Program.TestMode || Program.DockQa)
            return "blocked-ui";
        if (!NativeMethods.DesktopOrOwnForeground()) return "foreign-foreground";
        if (windows.Any(window => window.Kind != WindowKind.Wallpaper && !window.IsDisposed &&
            NativeMethods.IsForegroundRoot(window.Handle)))
            return "own-foreground";
        return null;
    }

    /// <summary>
    /// Collects the screen rectangles of this app's visible non-wallpaper windows and lets
    /// DesktopWheelPolicy decide whether the point is usable; a window whose rectangle cannot be
    /// read contributes Rectangle.Empty.
    /// </summary>
    private bool WheelPointAllowed(Point point)
    {
        var ownSurfaces = windows.Where(w => w.Kind != WindowKind.Wallpaper && w.Visible && !w.IsDisposed)
            .Select(w => NativeMethods.GetWindowRect(w.Handle, out var r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty);
        return DesktopWheelPolicy.PointAllowed(point, Screen.AllScreens.Select(screen => screen.WorkingArea), ownSurfaces);
    }

    /// <summary>
    /// Classifies the window under the cursor: the desktop icon list, the icon host, its shell view
    /// or a wallpaper's desktop host are accepted; otherwise the parent chain is walked to find one
    /// of this app's windows, and only a wallpaper counts.
    /// </summary>
    private bool DesktopWheelTarget(nint hit, out bool iconList, out string category)
    {
        iconList = false;
        category = "other";
        if (hit == 0) return false;
        var icons = NativeMethods.FindDesktopIcons();
        if (hit == icons && icons != 0) { iconList = true; category = "icon-list"; return true; }
        var host = NativeMethods.FindIconHost();
        var shellView = host == 0 ? 0 : NativeMethods.FindWindowEx(host, 0, "SHELLDLL_DefView", null);
        if (hit == host || hit == shellView || wallpapers.Values.Any(w => w.DesktopHost != 0 && hit == w.DesktopHost))
        {
            category = "desktop-shell"; return true;
        }

        // Walk only ancestors of the exact cursor HWND.
        var current = hit;
        // The walk stops after 16 ancestors or at a window with no parent.
        for (var depth = 0; current != 0 && depth < 16; depth++)
        {
            var owned = windows.FirstOrDefault(w => !w.IsDisposed && w.Handle == current);
            if (owned is not null)
            {
                category = owned.Kind == WindowKind.Wallpaper ? "wallpaper" : "own-ui";
                // Reaching one of this app's non-wallpaper windows rejects the event, though it is
                // still categorised as own-ui.
                return owned.Kind == WindowKind.Wallpaper;
            }
            current = NativeMethods.GetParent(current);
        }
        return false;
    }

    /// <summary>
    /// Forwards a desktop wheel event to all wallpapers as notches once every check passes; each
    /// rejection is reported to the audit with a reason and category. The checks run before and
    /// again after the asynchronous icon-list test because the foreground, pointer, Control key or
    /// target window may change during the await, and a change can only suppress the event.
    /// </summary>
    private async Task HandleDesktopWheel(DesktopWheel input)
    {
        var category = "unclassified";
        void Reason(string reason)
            => desktopAudit?.Wheel(input, false, reason, category);
        if (wheelClassifying) { Reason("classification-pending"); return; }
        if (WheelUiBlockReason() is { } blocked) { Reason(blocked); return; }
        if (wheelObserver is null) { Reason("observer-unavailable"); return; }

        // Reject events that were already old before scheduling or reordering.
        if (!DesktopWheelPolicy.Fresh(input.At, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
        { Reason("stale-event"); return; }

        // Control held, in the event or now, or a delta too small for a notch yields zero.
        var notches = DesktopWheelPolicy.Notches(input.Delta, input.Control || DesktopWheelObserver.ControlDown());
        if (notches == 0) { Reason("control-or-zero"); return; }

        // Re-validate the exact screen point and target window; a change can only suppress.
        if (!WheelPointAllowed(input.Position)) { Reason("excluded-area"); return; }
        if (DesktopWheelObserver.HitWindow(input.Position) != input.HitWindow)
        { Reason("target-changed"); return; }
        if (!DesktopWheelTarget(input.HitWindow, out var iconList, out category))
        { Reason("not-desktop"); return; }
        // Set only after the synchronous checks, so an event rejected early never blocks the next
        // one.
        wheelClassifying = true;
        try
        {
            // Over the icon list, the scroll is accepted only when the observer finds no icon
            // under the point.
            if (iconList && !await wheelObserver.IsEmptyIconList(input.Position))
            { Reason("icon-or-inaccessible"); return; }
            if (WheelUiBlockReason() is { } late) { Reason(late); return; }
            if (DesktopWheelObserver.ControlDown()) { Reason("control-or-zero"); return; }
            if (!WheelPointAllowed(input.Position)) { Reason("excluded-area"); return; }
            if (!DesktopWheelPolicy.Fresh(input.At, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            { Reason("stale-event"); return; }
            if (DesktopWheelObserver.HitWindow(input.Position) != input.HitWindow)
            { Reason("target-changed"); return; }
            desktopAudit?.Wheel(input, true, "accepted", category);
            desktopAudit?.BeforeAcceptedWheel(input);

            // The original timestamp goes with the delta so pages can order or discard late
            // events.
            var state = new { type = "wheel-state", delta = notches, at = input.At };
            foreach (var window in wallpapers.Values) Send(window, state);
        }
        catch (Exception ex)
        {
            Reason("classification-error");
            Program.Log(ex);
        }
        finally { wheelClassifying = false; }
    }

    /// <summary>
    /// Test-only path that sends a synthetic one-notch wheel state to every wallpaper, bypassing
    /// all classification; outside test mode it throws.
    /// </summary>
    internal void ProbeWheelBridge(long at)
    {
        if (!Program.TestMode) throw new InvalidOperationException("Die Bridge-Prüfung ist ausschließlich im isolierten Testmodus erlaubt.");
        desktopAudit?.SyntheticBridgeProbe(at);
        foreach (var window in wallpapers.Values)
            Send(window, new { type = "wheel-state", delta = 1, at });
    }

    /// <summary>
    /// Updates may apply only while automatic updates are on and no dialog, flyout, dock menu, open
    /// widget or running update is present.
    /// </summary>
    internal bool UpdateIdle() => !quitting && !ModalOpen && !Flyout.Visible
        && dockMenu?.Visible != true && !applyingUpdate && preferences.AutomaticUpdates
        && enabledWidgets.Count == 0;

    /// <summary>
    /// Applies a prepared update only while the app stays idle: widgets must agree to prepare, the
    /// handoff is prepared, then idleness and widget readiness are checked again before icons are
    /// restored, the handoff committed and the app quit. Returning false leaves the app running,
    /// and the handoff is disposed on every path.
    /// </summary>
    private async Task<bool> ApplyUpdate(PreparedUpdate update)
    {
        // Cheap outer gate only; revalidated before the apply phase.
        if (!UpdateIdle()) return false;
        // Widgets are asked before the handoff is prepared so a busy widget stops the update
        // early.
        foreach (var widget in widgets.Values.ToArray())
            if (!await widget.PrepareUpdate()) return false;
        var handoff = await UpdateHandoff.Prepare(update);
        try
        {
            if (!UpdateIdle()) return false;
            foreach (var widget in widgets.Values.ToArray())
                if (!await widget.PrepareUpdate()) return false;
            if (!UpdateIdle()) return false;
            // This flag makes HandleMessage and the wheel path ignore input during the commit.
            applyingUpdate = true;
            try
            {
                // The desktop must not be left with its icons hidden across a process exit.
                if (!desktopIcons.RestoreBeforeUpdate()) return false;
                updater.SetStatus("installing");
                handoff.Commit();
                updater.MarkCommitted();
                // A prepared update skips the widget flush wait in Quit.
                await Quit(preparedUpdate: true);
                return true;
            }
            finally { applyingUpdate = false; }
        }
        finally { handoff?.Dispose(); }
    }

    /// <summary>
    /// Shuts down once: timers, services, observers, the icon lease and system event subscriptions
    /// are released, widgets get a bounded chance to flush, then every window is closed and
    /// disposed and the message loop ends.
    /// </summary>
    internal async Task Quit(bool preparedUpdate = false)
    {
        // Quit can be reached from the tray, from failed startup and from an update, so later
        // calls return immediately.
        if (quitting) return;
        quitting = true;
        timer.Stop();
        scenes.Dispose();
        wheelObserver?.Dispose();
        desktopAudit?.Dispose();
        pointerTimer.Stop();
        updater.Dispose();
        // Icon lease disposal is guarded so a failure there does not stop the rest of shutdown.
        try { desktopIcons.Dispose(); }
        catch (Exception ex) { Program.Log(ex); }
        dockMenu?.Dispose();
        SystemEvents.DisplaySettingsChanged -= DisplayChanged;
        SystemEvents.SessionSwitch -= SessionChanged;
        anonymous.Dispose();
        // On a normal exit all widgets flush pending edits together, waiting at most 2 seconds; a
        // timeout is logged and shutdown continues.
        if (!preparedUpdate)
        {
            try
            {
                // A short, bounded barrier for normal exits.
                await Task.WhenAll(widgets.Values
                    .Where(w => !w.IsDisposed)
                    .Select(w => w.FlushPendingEdits()))
                    .WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception ex) { Program.Log(ex); }
        }
        // A snapshot is used because closing windows can change the list.
        foreach (var window in windows.ToArray())
        {
            window.Close();
            window.Dispose();
        }
        tray.Visible = false;
        tray.Dispose();
        timer.Dispose();
        pointerTimer.Dispose();
        // ExitThread ends the message loop that Application.Run started with this context.
        ExitThread();
    }
}
