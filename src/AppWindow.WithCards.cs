/*
 * Hosts one local web page in a borderless WinForms window whose look, focus and close behaviour
 * depend on its WindowKind. InitializeBrowser runs once per window. It locks down WebView2, serves
 * the asset folder under a virtual host, injects a small bridge script and navigates. It resolves
 * when the first navigation succeeds, and from then on page messages go to Context.HandleMessage.
 * Dock windows cover a whole notch surface but are clipped by a Region drawn from an edge-relative
 * outline, which a spring timer reshapes toward target sizes. A window is either embedded as a
 * child of a desktop host (AttachToDesktop) or floated as a topmost overlay
 * (EnterOverlay/ExitOverlay), and SurfaceBounds, DesktopHost and OverlayMode record which
 * placement is active.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace evveZo.Desktop;

internal class AppWindow : WinForms.Form
{
  protected readonly DesktopContext Context;
  internal readonly WindowKind Kind;
  readonly string pagePath;
  internal bool BrowserReady { get; private set; }
  Task? initialization;
  /// <summary>
  /// The page fills the window for most kinds; the dock turns docking off and sizes the control to
  /// its header in LayoutDockHeader.
  /// </summary>
  internal Microsoft.Web.WebView2.WinForms.WebView2 Browser { get; } = new()
  { Dock = WinForms.DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(21, 28, 35) };
  internal bool? LastRenderPaused { get; set; }
  /// <summary>
  /// Handle of the parent window while embedded by AttachToDesktop; 0 while free-floating or in
  /// overlay mode.
  /// </summary>
  internal nint DesktopHost { get; private set; }
  internal string? DisplayDeviceName { get; set; }
  /// <summary>
  /// Screen rectangle the window occupies. For the dock this is the whole notch surface, of which
  /// only the region outline is visible.
  /// </summary>
  internal Rectangle SurfaceBounds { get; private set; }
  internal bool OverlayMode { get; private set; }
  /// <summary>
  /// Cleared for good by UpdateMemoryTarget once WebView2 rejects the memory target, so later calls
  /// return at once.
  /// </summary>
  bool memorySupported = true;
  CoreWebView2MemoryUsageTargetLevel? memoryTarget;
  internal AppWindow(DesktopContext context, WindowKind kind, string page, Size size)
  {
    Context = context; Kind = kind; pagePath = page; preferredSize = size;
    Text = "evveZo Worlds";
    Icon = Program.AppIcon;
    FormBorderStyle = WinForms.FormBorderStyle.None;
    // Dock QA needs native input focus. Hidden wallpaper/overlay surfaces never receive it.
    ShowInTaskbar = Program.DockQa && kind is WindowKind.Dock or WindowKind.Card;
    StartPosition = WinForms.FormStartPosition.Manual;
    BackColor = Color.FromArgb(21, 28, 35);
    AutoScaleDimensions = new SizeF(96, 96); AutoScaleMode = WinForms.AutoScaleMode.Dpi;
    ClientSize = size;
    if (kind is WindowKind.Dock or WindowKind.Card)
    {
      BackColor = Color.FromArgb(21, 28, 35);
      Browser.DefaultBackgroundColor = BackColor;
      // The dock's browser covers only the header, so it must not fill the window;
      // LayoutDockHeader places it.
      if (kind == WindowKind.Dock) Browser.Dock = WinForms.DockStyle.None;
      // Any size change must rebuild the clip region, which is computed from ClientSize, and for
      // the dock re-place the header and the notch widgets.
      SizeChanged += (_, _) => {
        UpdateDockRegion();
        if (Kind == WindowKind.Dock) { LayoutDockHeader(); Context.LayoutNotchWidgets(); }
      };
      UpdateDockRegion();
      LayoutDockHeader();
      if (Program.DockQa && kind == WindowKind.Dock) Text = "evveZo Worlds · Eingabeprüfung";
    }
    TopMost = kind is WindowKind.Tray or WindowKind.Menu;
    // These windows start fully transparent. EnterOverlay and AttachToDesktop raise opacity to 1
    // outside test mode once the window has been placed.
    if (Program.TestMode || kind == WindowKind.Wallpaper || (kind is WindowKind.Dock or WindowKind.Card && !Program.DockQa)) Opacity = 0;
    Controls.Add(Browser);
    // Losing focus hides the tray popup unless a modal is open on it; the menu reports it to the
    // context instead.
    Deactivate += (_, _) =>
      { if (Kind == WindowKind.Tray && !Context.ModalOpen) Hide(); else if (Kind == WindowKind.Menu) Context.MenuDeactivated(); };
    // User closes are cancelled and turned into a popup close, so the window object and its
    // browser stay alive for reuse. Quitting and system shutdown are let through.
    FormClosing += (_, e) =>
    {
      if (Context.IsQuitting) return;
      if (e.CloseReason == WinForms.CloseReason.WindowsShutDown) return;
      e.Cancel = true;
      if (Program.DockQa && Kind == WindowKind.Dock) _ = Context.Quit(false); else Context.ClosePopup(this);
    };
    // Pushes state to the page on every show or hide, but only after the first navigation has
    // succeeded.
    VisibleChanged += (_, _) => { if (BrowserReady) Context.Broadcast(true); };
    DpiChanged += (_, _) => Context.RelayoutDisplays();
  }
  /// <summary>
  /// Also true during ShowWithoutFocus, so any kind can be shown there without taking focus.
  /// </summary>
  protected override bool ShowWithoutActivation => suppressActivation ||
    Kind is WindowKind.Wallpaper or WindowKind.Dock or WindowKind.Card;
  bool suppressActivation;
  protected override WinForms.CreateParams CreateParams
  {
    // ORs extra extended-style bits into the creation parameters for every kind except dock and
    // card in DockQa mode; browser windows get one more bit.
    get { var p = base.CreateParams; if (!(Program.DockQa && Kind is WindowKind.Dock or WindowKind.Card)) { p.ExStyle |= 0x80; } if (Kind == WindowKind.Browser) p.ExStyle |= 0x08000000; return p; }
  }
  internal Rectangle DockVisualBounds { get; private set; }
  internal Size DockVisualSize => DockVisualBounds.Size;
  internal bool DockMorphing => dockMotion?.Enabled == true;
  /// <summary>
  /// Places a box of the given size against the dock edge and centres it along that edge. Example:
  /// top edge, surface (0,0,1920,200), size 600x120 gives left=(1920-600)/2=660, top=0.
  /// </summary>
  Rectangle VisualFrame(int width,int height)
  {
    NotchEdge edge=Context.DockEdge;
    int left=edge==NotchEdge.Right?SurfaceBounds.Right-width:edge==NotchEdge.Left?SurfaceBounds.Left:
      SurfaceBounds.Left+(SurfaceBounds.Width-width)/2;
    int top=edge==NotchEdge.Bottom?SurfaceBounds.Bottom-height:edge==NotchEdge.Top?SurfaceBounds.Top:
      SurfaceBounds.Top+(SurfaceBounds.Height-height)/2;
    return new(left,top,width,height);
  }
  void UpdateDockRegion()
  {
    // Cards get a rounded rectangle. The radius is doubled because AddArc takes the arc's bounding
    // width. Example: 300x100 card gives min(15,50)*2=30. A minimized NowPlayingWindow gives
    // min(50,50)*2=100, which makes fully round ends.
    if (Kind == WindowKind.Card)
    {
      // A region from a path with sub-2-pixel sides would be degenerate, so the old region is
      // kept.
      if (ClientSize.Width < 2 || ClientSize.Height < 2) return;
      float cardRadius=MathF.Min(this is NowPlayingWindow { Minimized:true } ? ClientSize.Height/2f :
        Kind == WindowKind.Card ? ClientSize.Height*.15f : 14*DeviceDpi/96f,
        Math.Min(ClientSize.Width,ClientSize.Height)/2f)*2;
      using var cardPath = new GraphicsPath();
      cardPath.AddArc(0,0,cardRadius,cardRadius,180,90);
      cardPath.AddArc(ClientSize.Width-cardRadius,0,cardRadius,cardRadius,270,90);
      cardPath.AddArc(ClientSize.Width-cardRadius,ClientSize.Height-cardRadius,cardRadius,cardRadius,0,90);
      cardPath.AddArc(0,ClientSize.Height-cardRadius,cardRadius,cardRadius,90,90);
      cardPath.CloseFigure();
      (Region as IDisposable)?.Dispose();
      Region=new Region(cardPath);
      return;
    }
    // Calculate visual rect for edge
    if (Kind != WindowKind.Dock || ClientSize.Width < 2 || ClientSize.Height < 2) return;
    float scale=DeviceDpi/96f;
    NotchEdge edge=Context.DockEdge;
    // While the spring has a size (dockWidth>0), the outline follows the animated size; before the
    // first target it uses the whole client area.
    Size visual=dockWidth>0 ? new Size(Math.Max(1,(int)Math.Round(dockWidth)),Math.Max(1,(int)Math.Round(dockHeight))) : ClientSize;
    DockVisualBounds=VisualFrame(visual.Width,visual.Height);
    bool horizontal=edge is NotchEdge.Top or NotchEdge.Bottom;
    float length=horizontal ? visual.Width : visual.Height;
    float breadth=horizontal ? visual.Height : visual.Width;
    // Compose the mirrored side shape once in edge space: wide header roll,
    // narrow body neck, then gently widened feet. One transform per edge
    // maps it into place so every edge shares the same geometry.
    float tab=MathF.Min(384*scale,length), inset=(length-tab)/2, right=inset+tab;
    float lip=MathF.Min(16*scale,length/12);
    float radius=MathF.Min(20*scale,breadth*.28f);
    float neckY=MathF.Min(68*scale,breadth*.52f);
    float foot=MathF.Min(30*scale,breadth*.28f);
    float bottom=breadth-MathF.Min(6*scale,breadth*.05f), shoulderY=neckY+(bottom-neckY-foot)*.42f;
    using var path=new GraphicsPath();
    path.AddLine(inset,0,right,0);
    path.AddBezier(right,0,right-8*scale,0,right-10*scale,radius*.4f,right-10*scale,radius);
    path.AddBezier(right-10*scale,radius,right-10*scale,neckY,length-lip,neckY*.6f,length-lip,neckY);
    path.AddBezier(length-lip,neckY,length-lip,shoulderY,length-2*scale,shoulderY,length-3*scale,shoulderY+5*scale);
    path.AddBezier(length-3*scale,shoulderY+5*scale,length-4*scale,shoulderY+10*scale,length-lip,shoulderY+9*scale,length-lip,bottom-foot);
    path.AddBezier(length-lip,bottom-foot,length-lip,bottom,length-lip-foot,bottom,length-lip-foot,bottom);
    path.AddBezier(length-lip-foot,bottom,length*.66f,bottom,length*.66f,breadth,length*.61f,breadth);
    path.AddBezier(length*.61f,breadth,length*.55f,breadth,length*.56f,bottom,length*.5f,bottom);
    path.AddBezier(length*.5f,bottom,length*.44f,bottom,length*.45f,breadth,length*.39f,breadth);
    path.AddBezier(length*.39f,breadth,length*.34f,breadth,length*.34f,bottom,lip+foot,bottom);
    path.AddBezier(lip+foot,bottom,lip,bottom,lip,bottom-foot,lip,bottom-foot);
    path.AddBezier(lip,bottom-foot,lip,shoulderY+9*scale,4*scale,shoulderY+10*scale,3*scale,shoulderY+5*scale);
    path.AddBezier(3*scale,shoulderY+5*scale,2*scale,shoulderY,lip,shoulderY,lip,neckY);
    path.AddBezier(lip,neckY,lip,neckY*.6f,inset+10*scale,neckY,inset+10*scale,radius);
    path.AddBezier(inset+10*scale,radius,inset+10*scale,radius*.4f,inset+8*scale,0,inset,0);
    path.CloseFigure();
    // Maps the top-edge outline onto the real edge. Bottom flips y about the visual height. Left
    // swaps x and y so the length runs downward. Right swaps them and flips x about the visual
    // width.
    using var mirror=edge==NotchEdge.Bottom?new Matrix(1,0,0,-1,0,visual.Height):
      edge==NotchEdge.Left?new Matrix(0,1,1,0,0,0):
      edge==NotchEdge.Right?new Matrix(0,1,-1,0,visual.Width,0):new Matrix();
    path.Transform(mirror);
    using var placement=new Matrix();
    // The region is in window client coordinates, and the window spans SurfaceBounds, so the
    // outline is shifted by the visual box's offset inside the surface.
    placement.Translate(DockVisualBounds.Left-SurfaceBounds.Left,DockVisualBounds.Top-SurfaceBounds.Top);
    path.Transform(placement);
    (Region as IDisposable)?.Dispose();
    Region=new Region(path);
  }
  void LayoutDockHeader()
  {
    if (Kind != WindowKind.Dock) return;
    // Falls back to the client area before any surface has been applied, for example during
    // construction. The bounds are assigned only when they differ, which avoids a needless layout
    // pass.
    Rectangle surface=SurfaceBounds.Width>0?SurfaceBounds:new(Point.Empty,ClientSize);
    Rectangle header=NotchLayout.HeaderBounds(surface,surface,Context.DockEdge,DeviceDpi/96d);
    if (Browser.Bounds!=header) Browser.Bounds=header;
  }
  /// <summary>
  /// Sets a new target size for the visible dock outline. The surface is recalculated from the
  /// current edge and DPI and applied first, so the spring and the clamp in AdvanceDockMotion work
  /// inside the new surface.
  /// </summary>
  internal void AnimateDockBounds(Rectangle target,bool reducedMotion)
  {
    if(Kind!=WindowKind.Dock||IsDisposed||target.Width<1||target.Height<1) return;
    bool edgeChanged=dockRegionEdge!=Context.DockEdge;dockRegionEdge=Context.DockEdge;
    Rectangle surface=NotchLayout.Bounds(Context.DockScreenBounds,Context.DockWorkingArea,Context.DockEdge,
      NotchLayout.DesiredSize(Context.DockEdge,true,false,DeviceDpi/96d));
    bool sameTarget=target==dockTarget;dockTarget=target;
    if(SurfaceBounds!=surface) ApplyDockSurface(surface);
    // Jumps straight to the target when motion is reduced, the window is hidden, there is no
    // current size yet, or the edge flipped, because interpolating between two edges' geometry
    // would be meaningless.
    if(reducedMotion||!Visible||dockWidth<=0||edgeChanged)
    {
      // DockMotionSettledAt keeps its old timestamp when nothing changed, so repeated identical
      // requests do not look like a fresh settle to readers of that value.
      bool alreadySettled=sameTarget&&dockMotion?.Enabled!=true&&DockVisualSize==target.Size&&!edgeChanged;
      dockMotion?.Stop();dockVelocityX=dockVelocityY=0;
      dockWidth=target.Width;dockHeight=target.Height;UpdateDockRegion();
      if(!alreadySettled||DockMotionSettledAt==0) DockMotionSettledAt=Environment.TickCount64;
      return;
    }
    // A request for the target already being animated toward, or already shown, must not restart
    // the clock or the timer.
    if(sameTarget&&(dockMotion?.Enabled==true||DockVisualSize==target.Size)) return;
    DockMotionSettledAt=0;
    dockMotionAt=dockMotionStarted=Environment.TickCount64;
    if(dockMotion==null)
    {
      // The roughly 60 Hz timer is created once and reused. Later calls only restart it.
      dockMotion=new WinForms.Timer { Interval=16 };
      dockMotion.Tick+=(_,_)=>AdvanceDockMotion();
    }
    dockMotion.Start();
  }
  /// <summary>
  /// Tick stamp of the latest animation start; DockMotionSettledAt is 0 while moving and the settle
  /// time otherwise.
  /// </summary>
  internal long DockMotionStartedAt => dockMotionStarted;
  internal long DockMotionSettledAt { get; private set; }

  // Keep visuals and pointer input in lockstep. Motion frames are simply previews;
  // the window topology is already the finished one, so a click cannot miss its tab.
  internal Size PreferredPixelSize { get { return new((int)Math.Round(preferredSize.Width*DeviceDpi/96d),
    (int)Math.Round(preferredSize.Height*DeviceDpi/96d)); } }
  readonly Size preferredSize;
  WinForms.Timer? dockMotion;Rectangle dockTarget;double dockWidth,dockHeight,dockVelocityX,dockVelocityY;
  long dockMotionAt,dockMotionStarted;NotchEdge dockRegionEdge;
  /// <summary>
  /// One step of a damped spring with stiffness 240 and damping 25. Example: width 100, target 200,
  /// velocity 0, step 0.016 s: velocity becomes 24000*0.016=384 and width 100+384*0.016≈106.1.
  /// </summary>
  void AdvanceDockMotion()
  {
    long now=Environment.TickCount64;
    // The step is clamped between 1 and 33 ms, so a stalled timer cannot make the spring jump or
    // overshoot wildly.
    double seconds=Math.Clamp((now-dockMotionAt)/1000.0,0.001,0.033);dockMotionAt=now;
    dockVelocityX+=((dockTarget.Width-dockWidth)*240-dockVelocityX*25)*seconds;
    dockVelocityY+=((dockTarget.Height-dockHeight)*240-dockVelocityY*25)*seconds;
    dockWidth+=dockVelocityX*seconds;dockHeight+=dockVelocityY*seconds;
    dockWidth=Math.Clamp(dockWidth,1,SurfaceBounds.Width);
    dockHeight=Math.Clamp(dockHeight,1,SurfaceBounds.Height);
    // Since && binds tighter than ||, the motion stops either when it is within half a pixel with
    // combined speed under 5, or after 1300 ms regardless. Either way it snaps exactly onto the
    // target.
    if(Math.Abs(dockWidth-dockTarget.Width)<0.5&&Math.Abs(dockHeight-dockTarget.Height)<0.5&&
      Math.Abs(dockVelocityX)+Math.Abs(dockVelocityY)<5||now-dockMotionStarted>1300)
    {
      dockMotion?.Stop();dockVelocityX=dockVelocityY=0;dockWidth=dockTarget.Width;dockHeight=dockTarget.Height;
    }
    UpdateDockRegion();if(dockMotion?.Enabled!=true) DockMotionSettledAt=Environment.TickCount64;
  }
  /// <summary>
  /// Re-places the dock surface at once. A running animation is halted at its current frame rather
  /// than completed.
  /// </summary>
  internal void MoveDockSurface(Rectangle bounds)
  {
    DockMotionSettledAt=0;
    dockMotion?.Stop();ApplyDockSurface(bounds);
    UpdateDockRegion();DockMotionSettledAt=Environment.TickCount64;
  }
  void ApplyDockSurface(Rectangle bounds)
  {
    SurfaceBounds=bounds;
    // A child window is positioned in its parent's client coordinates, so screen bounds are
    // converted. If the host handle is no longer a window, the form is placed in screen
    // coordinates instead.
    if(DesktopHost!=0&&NativeMethods.IsWindow(DesktopHost))
    {
      NativeMethods.Point at=new() { X=bounds.Left,Y=bounds.Top };
      NativeMethods.ScreenToClient(DesktopHost,ref at);
      NativeMethods.SetWindowPos(Handle,0,at.X,at.Y,bounds.Width,bounds.Height,NativeMethods.NoActivate|NativeMethods.NoZOrder);
    }
    else Bounds=bounds;
    LayoutDockHeader();
    Context.LayoutNotchWidgets();
  }
  protected override void Dispose(bool disposing)
  {
    // The timer is stopped before disposal, so no tick reshapes a disposed form.
    if(disposing) { dockMotion?.Stop();dockMotion?.Dispose();dockMotion=null; }
    base.Dispose(disposing);
  }
  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    // Tags the tray handle with the activation property; OnHandleDestroyed removes it before the
    // handle goes away.
    if (Kind == WindowKind.Tray) NativeMethods.SetProp(Handle, Program.ActivationKey, 1);
  }
  protected override void OnHandleDestroyed(EventArgs e)
  {
    if (IsHandleCreated && Kind == WindowKind.Tray) NativeMethods.RemoveProp(Handle, Program.ActivationKey);
    base.OnHandleDestroyed(e);
  }
  protected override void WndProc(ref WinForms.Message message)
  {
    // A click on an overlay card is accepted without activating it, so focus stays where it was.
    if (message.Msg == NativeMethods.MouseActivate && Kind == WindowKind.Card && OverlayMode)
    { message.Result = NativeMethods.MouseActivateNoActivate; return; }
    // Allows the session to end (result 1) after notifying the context. On EndSession, a nonzero
    // WParam tells the context whether the session really ends.
    if (message.Msg == NativeMethods.QueryEndSession)
    { Context.SystemSession.Query(); message.Result = (IntPtr)1; return; }
    if (message.Msg == NativeMethods.EndSession)
    { Context.SystemSession.End(message.WParam != 0); message.Result = IntPtr.Zero; return; }
    // The zero check keeps an unset activation message id from matching message 0.
    if (Program.ActivationMessage != 0 && message.Msg == Program.ActivationMessage &&
      Kind == WindowKind.Tray)
    { Context.ShowTray(); message.Result = (IntPtr)1; return; }
    base.WndProc(ref message);
  }
  internal void ShowWithoutFocus()
  {
    // ShowWithoutActivation reads this flag during Show; finally resets it even if Show throws.
    suppressActivation = true;
    try { Show(); } finally { suppressActivation = false; }
  }
  internal bool IsLocalDocument(string value)
  {
    // Accepts only an https URL on the virtual asset host with the default port and no user info,
    // whose path equals pagePath without its query. Example: pagePath "/page.html?mode=a" is
    // compared as "/page.html".
    return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme=="https" &&
      uri.Host=="desktop.evvezo.local" && uri.IsDefaultPort && uri.UserInfo.Length==0 &&
      uri.AbsolutePath==pagePath.Split('?')[0];
  }
  /// <summary>
  /// The first call starts initialization and every later call gets the same task, including a
  /// faulted one.
  /// </summary>
  internal Task InitializeBrowser() => initialization ??= InitializeCore();
  async Task InitializeCore()
  {
    using BrowserInitializationTrace? trace = Program.TestMode ? new(this, pagePath) : null;
    // Reading Handle forces the native window to exist before WebView2 attaches to it.
    _=Handle;
    var browser=Browser;
    var environment = await Context.GetEnvironment();
    await browser.EnsureCoreWebView2Async(environment);
    // The window may have been closed while the awaits ran; a disposed control must not be
    // configured.
    if(IsDisposed||Disposing) return;
    var core = Browser.CoreWebView2;
    trace?.Attach(core);
    // Maps the asset folder to the virtual host that IsLocalDocument and the frame filter check,
    // with cross-origin access to it denied.
    core.SetVirtualHostNameToFolderMapping("desktop.evvezo.local", Program.AssetDirectory,
      CoreWebView2HostResourceAccessKind.Deny);
    core.Settings.AreDefaultContextMenusEnabled = Kind == WindowKind.Widget;
    if (Kind == WindowKind.Widget)
    {
      // Keep writing affordances while removing browser, developer, reload and
      // page maintenance commands from every desktop-owned document.
      core.ContextMenuRequested += (_, e) =>
      {
        // Non-editable targets get no menu at all. On editable ones, items are removed back to
        // front, so each RemoveAt leaves the indices still to be checked unchanged.
        if (!e.ContextMenuTarget.IsEditable) { e.Handled = true; return; }
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
          { "undo", "redo", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll" };
        for (int i = e.MenuItems.Count - 1; i >= 0; i--)
          if (!allowed.Contains(e.MenuItems[i].Name)) e.MenuItems.RemoveAt(i);
      };
    }
    core.Settings.AreDevToolsEnabled = false;
    core.Settings.IsStatusBarEnabled = false;
    core.Settings.IsZoomControlEnabled = false;
    core.Settings.AreBrowserAcceleratorKeysEnabled = false;
    core.Settings.AreHostObjectsAllowed = false;
    // An always-visible desktop surface must never expose browser profile UI.
    core.Settings.IsGeneralAutofillEnabled = false;
    core.Settings.IsPasswordAutosaveEnabled = false;
      // Every permission prompt, download and popup window is refused without asking the user.
      core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
    core.DownloadStarting += (_, e) => e.Cancel = true;
    core.NewWindowRequested += (_, e) => e.Handled = true;
    // Only browser-kind windows get the gateway bridges.
    if(Kind==WindowKind.Browser)
    {
      TempuruGateway.Attach(core);
      WorldsGateway.Attach(core);
    }
    // Subframes are cancelled in every other kind. A browser window may load only the one vendor
    // page on the virtual host.
    core.FrameNavigationStarting += (_, e) => e.Cancel =
      Kind!=WindowKind.Browser || !Uri.TryCreate(e.Uri,UriKind.Absolute,out var frame) ||
      frame.Scheme!="https" || frame.Host!="desktop.evvezo.local" || !frame.IsDefaultPort ||
      frame.UserInfo.Length!=0 || frame.AbsolutePath!="/vendor/tempuru/index.html";
    core.NavigationStarting += (_, e) =>
    {
      if (!IsLocalDocument(e.Uri)) e.Cancel = true;
      trace?.Record("navigation-starting",
        new { id=e.NavigationId,cancelled=e.Cancel,path=BrowserInitializationTrace.LocalPath(e.Uri) });
    };
    core.WebMessageReceived += async (_, e) =>
    {
      // Messages from foreign documents and payloads over the size cap are dropped before parsing.
      if (!IsLocalDocument(e.Source) || e.WebMessageAsJson.Length > 2_097_152) return;
      try
      {
        using var json = JsonDocument.Parse(e.WebMessageAsJson);
        await Context.HandleMessage(this, json.RootElement, e.AdditionalObjects);
      }
      catch (Exception ex) { Program.Log(ex); }
    };
    Browser.KeyDown += (_, e) =>
    { if (e.KeyCode == WinForms.Keys.Escape && Kind == WindowKind.Tray)
      { e.Handled = true; Context.ClosePopup(this); } };
    // Installed at document creation for every WebView2 window/frame. The
    // bridge announces availability only; it is not a general browser API.
    const string trustedOrigin = "https://desktop.evvezo.local";
    // Runs in every new document but acts only in the top frame on the trusted origin. It exposes
    // the send bridge, sets deferTravel in test mode unless the 3D world test runs, and keeps up
    // to 20 page errors of at most 200 characters each.
    await core.AddScriptToExecuteOnDocumentCreatedAsync(
      "if(window===window.top&&location.origin==="+JsonSerializer.Serialize(trustedOrigin)+"){window.evvezoNative={available:true,deferTravel:"+((Program.TestMode && !Program.World3DTest)?"true":"false")+",send:(action,data={})=>window.chrome.webview.postMessage({type:'native',action,...data})};window.__evvezoErrors=[];addEventListener('error',e=>{if(window.__evvezoErrors.length<20)window.__evvezoErrors.push(String(e.message||'Resource failed').slice(0,200));});addEventListener('unhandledrejection',e=>{if(window.__evvezoErrors.length<20)window.__evvezoErrors.push(String(e.reason?.message||e.reason).slice(0,200));});}");
    // Only when a pointer audit is requested. Capture-phase listeners report trusted pointer
    // events, naming the target by data-widget, data-signal, id or tag name in that order.
    if (Program.PointerAuditOutput != null)
      await core.AddScriptToExecuteOnDocumentCreatedAsync(
        "if(window===window.top&&location.origin==="+JsonSerializer.Serialize(trustedOrigin)+"){for(const name of ['pointerdown','click','contextmenu'])document.addEventListener(name,e=>{if(!e.isTrusted)return;const t=e.target.closest?.('button,input,textarea,[id]')||e.target;chrome.webview.postMessage({type:'native',action:'pointerAudit',event:name,trusted:e.isTrusted,target:t.dataset?.widget||t.dataset?.signal||t.id||t.tagName});},true);}");
    // Asynchronous continuations keep the awaiting code from running inside the
    // NavigationCompleted handler.
    var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    // Runs for every navigation. Later successes send state again and call DocumentReady again,
    // while the TrySet calls after the first outcome do nothing.
    core.NavigationCompleted += (_, e) =>
    {
      trace?.Record("navigation-completed",new { id=e.NavigationId,success=e.IsSuccess,failure=e.WebErrorStatus.ToString() });
      try
      {
        if (e.IsSuccess)
        {
          // BrowserReady is set before the initial state is sent and before DocumentReady runs.
          BrowserReady = true;
          trace?.Record("initial-state-start",null);
          DesktopContext.Send(this, Context.State(this));
          trace?.Record("document-ready-start",null);
          Context.DocumentReady(this);
          ready.TrySetResult();
          trace?.Record("ready-resolved",null);
        }
        else ready.TrySetException(new InvalidOperationException(
            "Oberfläche nicht geladen: " + e.WebErrorStatus));
      }
      catch(Exception ex)
      {
        trace?.Record("navigation-handler-failed",new { error=ex.GetType().Name,message=ex.Message });
        // Recorded for the trace, then rethrown to the WebView2 event dispatch.
        throw;
      }
    };
    trace?.Record("navigate-requested",null);
    core.Navigate("https://desktop.evvezo.local" + pagePath);
    // Throws TimeoutException if no navigation succeeds within 35 seconds; the trace writes its
    // failure report before the rethrow.
    try { await ready.Task.WaitAsync(TimeSpan.FromSeconds(35)); }
    catch(Exception ex) { if(trace!=null) await trace.FailureAsync(ex); throw; }
  }
  internal Task FlushPendingEdits()
  {
    // Fires a synthetic beforeunload so page listeners write pending edits; returns at once before
    // the page is ready or after disposal.
    return BrowserReady && !IsDisposed ?
      Browser.CoreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('beforeunload'));") :
      Task.CompletedTask;
  }
  internal async Task<bool> PrepareUpdate()
  {
    if (!BrowserReady || IsDisposed) return false;
    // Three widget kinds are judged by one synchronous expression: ready when no dialog is open.
    // Others ask the widgets module and may answer asynchronously.
    bool immediate=this is WidgetWindow w &&
      (w.Kind=="launcher"||w.Kind=="clipboard"||w.Kind=="notices");
    string script=immediate ?
      "({ok:!document.querySelector('dialog[open]'),playing:false})" :
      "import('./widgets.js').then(m=>m.prepareForUpdate())";
    if(!immediate)
    {
      // The promise result is parked in a global because ExecuteScriptAsync does not await it. It
      // is polled up to 20 times at 50 ms intervals, and no answer counts as not ready.
      await Browser.CoreWebView2.ExecuteScriptAsync(
        "window.__updateAck=null;"+script+".then(v=>window.__updateAck=v).catch(()=>window.__updateAck={ok:false});");
      for(int attempt=0;attempt<20;attempt++)
      {
        string ack=await Browser.CoreWebView2.ExecuteScriptAsync("window.__updateAck");
        // ExecuteScriptAsync returns JSON, so an unset global comes back as the text "null".
        if(ack!="null") return PositiveAck(ack);
        await Task.Delay(50);
      }
      return false;
    }
    return PositiveAck(await Browser.CoreWebView2.ExecuteScriptAsync(script));
  }
  /// <summary>
  /// Ready only for an object with ok exactly true and playing missing or false. Example:
  /// {"ok":true} passes, {"ok":true,"playing":null} fails.
  /// </summary>
  static bool PositiveAck(string json)
  {
    using var doc=JsonDocument.Parse(json);
    return doc.RootElement.ValueKind==JsonValueKind.Object &&
      doc.RootElement.TryGetProperty("ok",out var ok)&&ok.ValueKind==JsonValueKind.True&&
      !(doc.RootElement.TryGetProperty("playing",out var playing)&&playing.ValueKind!=JsonValueKind.False);
  }
  internal void UpdateMemoryTarget(bool inactive)
  {
    if (!memorySupported || !BrowserReady || IsDisposed) return;
    var target = inactive ? CoreWebView2MemoryUsageTargetLevel.Low
      : CoreWebView2MemoryUsageTargetLevel.Normal;
    // The last applied level is cached, so repeated calls with the same activity cost nothing.
    if (memoryTarget == target) return;
    try
    {
      Browser.CoreWebView2.MemoryUsageTargetLevel = target;
      memoryTarget = target;
    }
    catch (Exception ex) when (ex is NotImplementedException or NotSupportedException or
      InvalidOperationException or COMException) { memorySupported = false; }
  }
  internal void EnterOverlay(Rectangle bounds, bool clickThrough)
  {
    // On first entry the window is detached from any desktop host and turned from a child into a
    // popup, so it can float above other windows.
    if (!OverlayMode)
    {
      if (!Program.TestMode) Opacity = 1;
      long desktopStyle = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GwlStyle);
      if (DesktopHost != 0 || (desktopStyle & NativeMethods.WsChild) != 0)
        NativeMethods.SetParent(Handle, 0);
      NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GwlStyle,
        (IntPtr)((desktopStyle & ~NativeMethods.WsChild) | NativeMethods.WsPopup));
      DesktopHost = 0;
      OverlayMode = true;
    }
    SetClickThrough(clickThrough);
    // Full alpha normally. In test mode the overlay stays fully transparent.
    NativeMethods.SetLayeredWindowAttributes(Handle, 0, (byte)(Program.TestMode ? 0 : 255),
      NativeMethods.LwaAlpha);
    SurfaceBounds = bounds;
    if (!Visible) ShowWithoutFocus();
    NativeMethods.SetWindowPos(Handle, NativeMethods.Topmost, bounds.Left, bounds.Top,
      bounds.Width, bounds.Height, NativeMethods.NoActivate | NativeMethods.ShowWindow | 0x20);
  }
  internal void SetClickThrough(bool clickThrough)
  {
    if (!OverlayMode) return;
    long exStyle = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GwlExStyle);
    // The window is rewritten only when the computed extended style differs.
    long desired = OverlayStyles.Overlay(exStyle, clickThrough);
    if (desired != exStyle) NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GwlExStyle, (IntPtr)desired);
  }
  /// <summary>
  /// Lifts the overlay back to the top of the z-order without moving, resizing or activating it.
  /// </summary>
  internal void ReassertTopmost()
  {
    if (OverlayMode && Visible)
      NativeMethods.SetWindowPos(Handle, NativeMethods.Topmost, 0, 0, 0, 0,
        NativeMethods.NoActivate | NativeMethods.NoMove | NativeMethods.NoSize);
  }
  internal void ExitOverlay()
  {
    if (!OverlayMode) return;
    NativeMethods.SetWindowPos(Handle, NativeMethods.NoTopMost, 0, 0, 0, 0,
      NativeMethods.NoActivate | NativeMethods.NoMove | NativeMethods.NoSize);
    // Restores the desktop extended style; test mode also makes the window transparent again. The
    // parent and popup style are left as they are.
    long ex = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GwlExStyle);
    NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GwlExStyle, (IntPtr)OverlayStyles.Desktop(ex, Program.TestMode));
    if (Program.TestMode) NativeMethods.SetLayeredWindowAttributes(Handle, 0, 0, NativeMethods.LwaAlpha);
    OverlayMode = false;
  }
  /// <summary>
  /// Overlay windows take screen coordinates and stay topmost, embedded ones need host client
  /// coordinates, and free windows use plain Bounds.
  /// </summary>
  internal void MoveSurface(Rectangle bounds)
  {
    SurfaceBounds = bounds;
    if (OverlayMode)
    {
      NativeMethods.SetWindowPos(Handle, NativeMethods.Topmost, bounds.Left, bounds.Top,
        bounds.Width, bounds.Height, NativeMethods.NoActivate);
      return;
    }
    if (DesktopHost != 0)
    {
      NativeMethods.Point point = new() { X = bounds.Left, Y = bounds.Top };
      NativeMethods.ScreenToClient(DesktopHost, ref point);
      NativeMethods.SetWindowPos(Handle, 0, point.X, point.Y, bounds.Width, bounds.Height,
        NativeMethods.NoActivate | NativeMethods.NoZOrder);
    }
    else Bounds = bounds;
  }
  internal bool AttachToDesktop(nint host, Rectangle bounds)
  {
    // The dock is snapped to the requested size with no motion pending. The window itself then
    // spans the full notch surface, and the requested size becomes the outline.
    if(Kind==WindowKind.Dock)
    {
      dockMotion?.Stop();dockTarget=bounds;
      dockWidth=bounds.Width;dockHeight=bounds.Height;dockVelocityX=dockVelocityY=0;
      dockRegionEdge=Context.DockEdge;
      bounds=NotchLayout.Bounds(Context.DockScreenBounds,Context.DockWorkingArea,Context.DockEdge,
        NotchLayout.DesiredSize(Context.DockEdge,true,false,DeviceDpi/96d));
    }
    SurfaceBounds = bounds;
    long ex = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GwlExStyle);
    long style = NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GwlStyle);
    // Becomes a child tool window. Only browser windows keep the no-activate bit; every other kind
    // has it cleared.
    NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GwlStyle,
      (IntPtr)((style | NativeMethods.WsChild) & ~NativeMethods.WsPopup));
    long exStyle = ex | NativeMethods.WsExToolWindow;
    exStyle = Kind == WindowKind.Browser ? exStyle | NativeMethods.WsExNoActivate :
      exStyle & ~NativeMethods.WsExNoActivate;
    NativeMethods.SetWindowLongPtr(Handle, NativeMethods.GwlExStyle, (IntPtr)exStyle);
    NativeMethods.SetParent(Handle, host);
    // If reparenting did not take effect, false is returned and DesktopHost keeps its previous
    // value.
    if (NativeMethods.GetParent(Handle) != host) return false;
    DesktopHost = host;
    NativeMethods.Point point = new() { X = bounds.Left, Y = bounds.Top };
    NativeMethods.ScreenToClient(host, ref point);
    NativeMethods.SetWindowPos(Handle, 0, point.X, point.Y, bounds.Width, bounds.Height,
      NativeMethods.NoActivate | NativeMethods.ShowWindow | 0x20);
    UpdateDockRegion();
    LayoutDockHeader();
    if (!Visible) ShowWithoutFocus();
    NativeMethods.ShowWindow(Handle, NativeMethods.ShowNoActivate);
    if (!Program.TestMode) Opacity = 1;
    // Outside test mode, a dock or card whose extended style still carries a bit of this mask
    // makes attaching fail with an exception.
    if (!Program.TestMode && Kind is (WindowKind.Dock or WindowKind.Card) &&
      (NativeMethods.GetWindowLongPtr(Handle, NativeMethods.GwlExStyle) & 0x08080000L) != 0)
      throw new InvalidOperationException("Die Desktop-Leiste hat keine direkte Mauseingabefläche erhalten.");
    return true;
  }
}
