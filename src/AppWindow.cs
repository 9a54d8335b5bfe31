/*
 * Hosts a WebView2 browser in a borderless form whose behaviour depends on its window kind, and
 * keeps that browser on its own page. The constructor sets the style, the opacity and the close,
 * hide and DPI handlers. InitializeBrowser then runs one initialization that maps the virtual host
 * to the asset folder, denies permissions, downloads, popups and frames, injects a bridge script,
 * navigates and waits for the first successful load. JSON messages from the page go to the shared
 * DesktopContext, which also receives state once the page has loaded. AttachToDesktop makes the
 * window a child of a host window and puts the original styles back if reparenting fails.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace evveZo.Desktop;

internal partial class AppWindow : Form
{
    /// <summary>
    /// Win32 window-style, SetWindowPos and ShowWindow flags used by CreateParams and
    /// AttachToDesktop when they rewrite the window's style bits.
    /// </summary>
    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const long WsChild = 0x40000000L;
    private const long WsPopup = 0x80000000L;
    private const int WsExToolWindow = 0x80;
    private const int WsExLayered = 0x80000;
    private const int WsExNoActivate = 0x08000000;
    private const uint SwpNoActivate = 0x10u;
    private const uint SwpFrameChanged = 0x20u;
    private const uint SwpShowWindow = 0x40u;
    private const int SwShowNoActivate = 4;
    protected readonly DesktopContext Context;
    internal readonly WindowKind Kind;
    private readonly string pagePath;
    /// <summary>
    /// Holds the single initialization task, so every InitializeBrowser call shares one run,
    /// including a run that has already failed.
    /// </summary>
    private Task? initialization;
    internal WebView2 Browser { get; } = new()
    {
        Dock = DockStyle.Fill,
        DefaultBackgroundColor = Color.FromArgb(21, 28, 35)
    };
    /// <summary>
    /// Set only by a successful NavigationCompleted; FlushPendingEdits, PrepareUpdate,
    /// UpdateMemoryTarget and the visibility broadcast all do nothing until it is true.
    /// </summary>
    internal bool BrowserReady { get; private set; }
    internal bool? LastRenderPaused { get; set; }
    internal nint DesktopHost { get; private set; }
    internal string? DisplayDeviceName { get; set; }
    /// <summary>
    /// Last memory level applied, so repeated requests are skipped; memorySupported turns false
    /// after the first rejected set, and no set is tried after that.
    /// </summary>
    private CoreWebView2MemoryUsageTargetLevel? memoryTarget;
    private bool memorySupported = true;
    /// <summary>
    /// True only while ShowWithoutFocus is running Show, which is when ShowWithoutActivation reads
    /// it.
    /// </summary>
    private bool suppressActivation;
    private readonly Size preferredSize;
    internal Rectangle SurfaceBounds { get; private set; }
    /// <summary>
    /// Scales the 96-DPI logical size to device pixels, for example 400×300 at 144 DPI becomes
    /// 600×450.
    /// </summary>
    internal Size PreferredPixelSize => new((int)Math.Round(preferredSize.Width * DeviceDpi / 96d), (int)Math.Round(preferredSize.Height * DeviceDpi / 96d));
    internal AppWindow(DesktopContext context, WindowKind kind, string page, Size size)
    {
        Context = context;
        Kind = kind;
        pagePath = page;
        preferredSize = size;
        Text = "evveZo Worlds";
        Icon = Program.AppIcon;
        FormBorderStyle = FormBorderStyle.None;
        // The `or` pattern binds inside `is`, so the taskbar entry appears only in dock QA mode
        // and only for widget and tray windows.
        ShowInTaskbar = Program.DockQa && kind is WindowKind.Widget or WindowKind.Tray;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(21, 28, 35);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = size;
        if (kind == WindowKind.Dock)
        {
            BackColor = Color.FromArgb(21, 28, 35);
            Browser.DefaultBackgroundColor = BackColor;
            // The rounded region is rebuilt on every resize so the corners follow the new client
            // size.
            SizeChanged += (_, _) => UpdateDockRegion();
            UpdateDockRegion();
            if (Program.DockQa) Text = "evveZo Worlds · Eingabeprüfung";
        }
        TopMost = kind == WindowKind.Tray;
        // Wallpaper windows, and dock windows outside QA, start fully transparent; AttachToDesktop
        // makes them opaque once they are placed.
        if (Program.TestMode || kind == WindowKind.Wallpaper || kind == WindowKind.Dock && !Program.DockQa) Opacity = 0;
        Controls.Add(Browser);
        // Tray windows hide when they lose focus, except while the context reports a modal as
        // open.
        Deactivate += (_, _) => { if (Kind == WindowKind.Tray && !Context.ModalOpen) Hide(); };
        // Closing is cancelled unless the whole app is quitting; the context closes the popup
        // instead, and in dock QA mode closing the dock quits the app.
        FormClosing += (_, e) =>
        {
            if (Context.IsQuitting) return;
            e.Cancel = true;
            if (Program.DockQa && Kind == WindowKind.Dock) _ = Context.Quit(false);
            else Context.ClosePopup(this);
        };
        // Once the page is loaded, every show or hide makes the context broadcast again.
        VisibleChanged += (_, _) => { if (BrowserReady) Context.Broadcast(true); };
        DpiChanged += (_, _) => Context.RelayoutDisplays();
    }
    protected override bool ShowWithoutActivation => suppressActivation || Kind is WindowKind.Wallpaper or WindowKind.Dock;
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams result = base.CreateParams;
            // The tool-window style is left off only for widget and tray windows in dock QA mode,
            // which matches the ShowInTaskbar rule in the constructor.
            if (!Program.DockQa || Kind is not WindowKind.Widget and not WindowKind.Tray) result.ExStyle |= WsExToolWindow;
            if (Kind == WindowKind.Wallpaper) result.ExStyle |= WsExNoActivate;
            return result;
        }
    }
    private void UpdateDockRegion()
    {
        if (Kind != WindowKind.Dock || ClientSize.Width <= 1 || ClientSize.Height <= 1) return;
        // The corner diameter is twice the smaller of 14 logical pixels scaled to DPI and half the
        // shorter side, so at 192 DPI a 300×40 client gets min(28, 20)×2 = 40.
        float diameter = Math.Min(14 * DeviceDpi / 96F, Math.Min(ClientSize.Width, ClientSize.Height) / 2F) * 2;
        using System.Drawing.Drawing2D.GraphicsPath path = new();
        // Four quarter arcs run clockwise from the top-left corner and are closed into one rounded
        // rectangle.
        path.AddArc(0, 0, diameter, diameter, 180, 90);
        path.AddArc(ClientSize.Width - diameter, 0, diameter, diameter, 270, 90);
        path.AddArc(ClientSize.Width - diameter, ClientSize.Height - diameter, diameter, diameter, 0, 90);
        path.AddArc(0, ClientSize.Height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        // The old region is disposed only after the new one is assigned.
        Region? previous = Region;
        Region = new Region(path);
        previous?.Dispose();
    }
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Only tray windows get this property on their handle, and OnHandleDestroyed removes it
        // again.
        if (Kind == WindowKind.Tray) NativeMethods.SetProp(Handle, Program.ActivationKey, 1);
    }
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (IsHandleCreated && Kind == WindowKind.Tray) NativeMethods.RemoveProp(Handle, Program.ActivationKey);
        base.OnHandleDestroyed(e);
    }
    protected override void WndProc(ref Message message)
    {
        // A zero message id means no activation message is set, so nothing matches; for a tray
        // window a match shows the tray and returns 1 without default processing.
        if (Program.ActivationMessage != 0 && message.Msg == Program.ActivationMessage && Kind == WindowKind.Tray)
        {
            Context.ShowTray();
            message.Result = (nint)1;
            return;
        }
        base.WndProc(ref message);
    }
    internal void ShowWithoutFocus()
    {
        suppressActivation = true;
        // The finally block resets the flag even if Show throws, so later Show calls activate as
        // usual.
        try { Show(); }
        finally { suppressActivation = false; }
    }
    /// <summary>
    /// Accepts only https on the virtual host at the default port with no user info, where the path
    /// equals pagePath with its query cut off; since AbsolutePath leaves out the query, any query
    /// string on the URI is allowed.
    /// </summary>
    internal bool IsLocalDocument(string value) => Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) &&
        uri.Scheme == "https" && uri.Host == "desktop.evvezo.local" && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        uri.AbsolutePath == pagePath.Split('?')[0];
    internal Task InitializeBrowser()
    {
        return initialization ??= InitializeCore();
    }
    private async Task InitializeCore()
    {
        // Reading Handle creates the native window before the browser is attached to it.
        _ = Handle;
        CoreWebView2Environment environment = await Context.GetEnvironment();
        await Browser.EnsureCoreWebView2Async(environment);
        // The form can be closed while the awaits run; in that case setup stops without touching
        // the browser.
        if (IsDisposed || Disposing) return;
        CoreWebView2 core = Browser.CoreWebView2;
        core.SetVirtualHostNameToFolderMapping("desktop.evvezo.local", Program.AssetDirectory, CoreWebView2HostResourceAccessKind.Deny);
        core.Settings.AreDefaultContextMenusEnabled = Kind == WindowKind.Widget;
        if (Kind == WindowKind.Widget)
        {
            core.ContextMenuRequested += (_, eventArguments) =>
            {
                // A right-click on something that is not editable shows no menu; on editable
                // targets every item except the editing commands is removed, walking backwards so
                // RemoveAt does not shift items that are still to be checked.
                if (!eventArguments.ContextMenuTarget.IsEditable) { eventArguments.Handled = true; return; }
                HashSet<string> editorCommands = new(StringComparer.OrdinalIgnoreCase) { "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll" };
                for (int index = eventArguments.MenuItems.Count - 1; index >= 0; index--)
                {
                    if (!editorCommands.Contains(eventArguments.MenuItems[index].Name)) eventArguments.MenuItems.RemoveAt(index);
                }
            };
        }
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // Every permission is denied, every download cancelled, new windows swallowed and frame
        // navigation cancelled; only top-level navigation to this window's own document may
        // continue.
        core.PermissionRequested += (_, eventArguments) => eventArguments.State = CoreWebView2PermissionState.Deny;
        core.DownloadStarting += (_, eventArguments) => eventArguments.Cancel = true;
        core.NewWindowRequested += (_, eventArguments) => eventArguments.Handled = true;
        core.FrameNavigationStarting += (_, eventArguments) => eventArguments.Cancel = true;
        core.NavigationStarting += (_, eventArguments) => { if (!IsLocalDocument(eventArguments.Uri)) eventArguments.Cancel = true; };
        core.WebMessageReceived += async (_, eventArguments) =>
        {
            // Messages from other documents or over 2 MiB are dropped; errors are logged and not
            // rethrown, because this async handler has no caller to receive them.
            if (!IsLocalDocument(eventArguments.Source) || eventArguments.WebMessageAsJson.Length > 2 * 1024 * 1024) return;
            try
            {
                using JsonDocument json = JsonDocument.Parse(eventArguments.WebMessageAsJson);
                await Context.HandleMessage(this, json.RootElement, eventArguments.AdditionalObjects);
            }
            catch (Exception exception) { Program.Log(exception); }
        };
        // Escape closes only tray windows and marks the key as handled.
        Browser.KeyDown += (_, eventArguments) =>
        {
            if (eventArguments.KeyCode == Keys.Escape && Kind == WindowKind.Tray)
            {
                eventArguments.Handled = true;
                Context.ClosePopup(this);
            }
        };
        // Only in the top frame at the app origin, this adds a send function that posts
        // {type:'native', action, ...data} and keeps up to 20 script error messages of at most 200
        // characters in window.__evvezoErrors.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===window.top&&location.origin===" +
            JsonSerializer.Serialize(Program.Origin) + "){window.evvezoNative={available:true,send:(action,data={})=>window.chrome.webview.postMessage({type:'native',action,...data})};window.__evvezoErrors=[];addEventListener('error',e=>{if(window.__evvezoErrors.length<20)window.__evvezoErrors.push(String(e.message||'Resource failed').slice(0,200));});addEventListener('unhandledrejection',e=>{if(window.__evvezoErrors.length<20)window.__evvezoErrors.push(String(e.reason?.message||e.reason).slice(0,200));});}");
        // Only when audit output is set, this reports trusted pointerdown, click and contextmenu
        // events with a short label for the nearest button, input, textarea or element with an id.
        if (Program.PointerAuditOutput != null) await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===window.top&&location.origin===" +
            JsonSerializer.Serialize(Program.Origin) + "){for(const name of ['pointerdown','click','contextmenu'])document.addEventListener(name,e=>{if(!e.isTrusted)return;const t=e.target.closest?.('button,input,textarea,[id]')||e.target;chrome.webview.postMessage({type:'native',action:'pointerAudit',event:name,trusted:e.isTrusted,target:t.dataset?.widget||t.dataset?.signal||t.id||t.tagName});},true);}");
        // With asynchronous continuations, code awaiting readiness does not run inline inside the
        // NavigationCompleted handler.
        TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler stays attached, so each later successful navigation sends state again;
        // TrySet makes the repeated completions harmless.
        core.NavigationCompleted += (_, eventArguments) =>
        {
            if (eventArguments.IsSuccess)
            {
                BrowserReady = true;
                DesktopContext.Send(this, Context.State(this));
                Context.DocumentReady(this);
                ready.TrySetResult();
            }
            else ready.TrySetException(new InvalidOperationException("Oberfläche nicht geladen: " + eventArguments.WebErrorStatus));
        };
        core.Navigate(Program.Origin + pagePath);
        // After 35 seconds WaitAsync throws a TimeoutException, but the navigation itself is not
        // stopped.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(35));
    }
    internal Task FlushPendingEdits()
    {
        // A synthetic beforeunload event lets the page's own unload listeners save pending edits.
        if (BrowserReady && !IsDisposed) return Browser.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('beforeunload'));");
        return Task.CompletedTask;
    }
    internal async Task<bool> PrepareUpdate()
    {
        if (!BrowserReady || IsDisposed) return false;
        // A launcher widget only checks that no dialog is open; other windows call
        // prepareForUpdate from the widgets module, which can take time.
        string script = this is WidgetWindow { Kind: "launcher" } ? "({ok:!document.querySelector('dialog[open]'),playing:false})" : "import('./widgets.js').then(m=>m.prepareForUpdate())";
        if (this is WidgetWindow { Kind: "launcher" }) return PositiveAck(await Browser.CoreWebView2.ExecuteScriptAsync(script));
        // The acknowledgement is reset before the promise starts so that a value from an earlier
        // run is never read; a rejected promise is stored as {ok:false}.
        await Browser.CoreWebView2.ExecuteScriptAsync("window.__updateAck=null;" + script + ".then(v=>window.__updateAck=v).catch(()=>window.__updateAck={ok:false});");
        // The loop polls 20 times at 50 ms, so it gives up after about one second plus script
        // time; "null" is the JSON text returned while nothing is stored yet.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            string ack = await Browser.CoreWebView2.ExecuteScriptAsync("window.__updateAck");
            if (ack != "null") return PositiveAck(ack);
            await Task.Delay(50);
        }
        return false;
    }
    private static bool PositiveAck(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // Succeeds only for an object whose ok is true and whose playing is missing or false, so
        // {"ok":true} passes and {"ok":true,"playing":true} fails.
        return document.RootElement.ValueKind == JsonValueKind.Object &&
            document.RootElement.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.True &&
            (!document.RootElement.TryGetProperty("playing", out JsonElement playing) || playing.ValueKind == JsonValueKind.False);
    }
    internal void UpdateMemoryTarget(bool inactive)
    {
        if (!memorySupported || !BrowserReady || IsDisposed) return;
        CoreWebView2MemoryUsageTargetLevel target = inactive ?
            CoreWebView2MemoryUsageTargetLevel.Low :
            CoreWebView2MemoryUsageTargetLevel.Normal;
        if (memoryTarget == target) return;
        try
        {
            Browser.CoreWebView2.MemoryUsageTargetLevel = target;
            memoryTarget = target;
        }
        catch (Exception exception) when (exception is NotImplementedException or NotSupportedException or InvalidOperationException or COMException)
        {
            memorySupported = false;
        }
    }
    internal bool AttachToDesktop(nint host, Rectangle bounds)
    {
        SurfaceBounds = bounds;
        // The original styles are kept so they can be restored if reparenting fails.
        long originalStyle = NativeMethods.GetWindowLongPtr(Handle, GwlStyle);
        long originalExStyle = NativeMethods.GetWindowLongPtr(Handle, GwlExStyle);
        // The window becomes a child window and loses its popup style, which SetParent needs for
        // embedding.
        NativeMethods.SetWindowLongPtr(Handle, GwlStyle,
            (nint)((originalStyle | WsChild) & ~WsPopup));
        long exStyle = originalExStyle | WsExToolWindow;
        // Only wallpaper windows stay non-activating; other kinds must be able to take input once
        // docked.
        exStyle = Kind == WindowKind.Wallpaper ? exStyle | WsExNoActivate : exStyle & ~WsExNoActivate;
        NativeMethods.SetWindowLongPtr(Handle, GwlExStyle, (nint)exStyle);
        NativeMethods.SetParent(Handle, host);
        // SetParent can fail silently, so the parent is read back to check; on failure the original
        // styles come back and DesktopHost stays unset.
        if (NativeMethods.GetParent(Handle) != host)
        {
            NativeMethods.SetWindowLongPtr(Handle, GwlStyle, (nint)originalStyle);
            NativeMethods.SetWindowLongPtr(Handle, GwlExStyle, (nint)originalExStyle);
            return false;
        }
        DesktopHost = host;
        // Bounds are in screen coordinates and are converted to the host's client coordinates
        // before positioning.
        NativeMethods.Point point = new() { X = bounds.Left, Y = bounds.Top };
        NativeMethods.ScreenToClient(host, ref point);
        NativeMethods.SetWindowPos(Handle, 0, point.X, point.Y, bounds.Width, bounds.Height,
            SwpNoActivate | SwpFrameChanged | SwpShowWindow);
        NativeMethods.ShowWindow(Handle, SwShowNoActivate);
        // This reveals windows that the constructor started fully transparent.
        if (!Program.TestMode) Opacity = 1;
        // A docked dock window still carrying the layered or no-activate style cannot take direct
        // mouse input, so this throws instead of returning true.
        if (!Program.TestMode && Kind == WindowKind.Dock &&
            (NativeMethods.GetWindowLongPtr(Handle, GwlExStyle) &
            (WsExLayered | WsExNoActivate)) != 0)
        { throw new InvalidOperationException("Die Desktop-Leiste hat keine direkte Mauseingabefläche erhalten."); }
        return true;
    }
}
