/*
 * Keeps the desktop app updated in the background and collects a few helpers for the song card
 * windows. AutoUpdater runs a delayed polling loop and manual check and install calls behind one
 * semaphore. The loop moves a downloaded package through discard, install attempt or a new check,
 * and publishes each step through Status and the changed callback. BrowserInitializationTrace
 * writes browser start-up phases to a JSON-lines file, but only in test mode. CardScale,
 * OverlayStyles and CardMenuModel are pure functions for card sizing, extended window style bits
 * and the card's context menu.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace evveZo.Desktop;

/// <summary>
/// The gate semaphore lets the background loop, CheckNow and InstallNow take turns, so pending and
/// the status change under one holder at a time.
/// </summary>
internal sealed class AutoUpdater:IDisposable
{
  private readonly Action changed;
  private readonly Func<PreparedUpdate,bool,Task<string?>> apply;
  /// <summary>
  /// Cancelled by Dispose or by an accepted install. It stops the loop and any wait on the gate.
  /// </summary>
  private readonly CancellationTokenSource lifetime=new();
  private readonly SemaphoreSlim gate=new(1,1);
  /// <summary>
  /// Linked source of the running check or download, so SetEnabled(false) and Dispose can abort
  /// that one operation while the loop keeps going.
  /// </summary>
  private CancellationTokenSource? operation;
  private readonly HttpClient client;
  private readonly string cacheRoot;
  private readonly string scheduleFile;
  private readonly Version current;
  private readonly TimeSpan startDelay;
  private readonly TimeSpan loopDelay;
  /// <summary>
  /// Left at its default when no schedule file can be read, which makes the first loop pass check
  /// right away.
  /// </summary>
  private DateTimeOffset nextCheck;
  private PreparedUpdate? pending;
  private volatile bool enabled;
  private bool disposed;
  /// <summary>
  /// Set through MarkCommitted so that Dispose keeps the package files once they have been handed
  /// over.
  /// </summary>
  private bool committed;
  /// <summary>
  /// Marks a package that came from a manual check, so disabling automatic updates does not discard
  /// it.
  /// </summary>
  private bool manualPending;
  private bool installRequested;

  internal bool Supported{get;}
  internal string Status{get;private set;}="idle";
  internal string? StatusVersion{get;private set;}
  internal string? WaitReason{get;private set;}
  internal string CurrentVersion=>current.ToString(3);
  internal bool InstallRequested=>installRequested;
  internal PreparedUpdate? Pending=>pending;

  internal AutoUpdater(bool supported,bool enabled,Action changed,Func<PreparedUpdate,bool,Task<string?>> apply,HttpClient? client=null,string? cacheRoot=null,Version? current=null,string? scheduleFile=null,TimeSpan? startDelay=null,TimeSpan? loopDelay=null)
  {
    Supported=supported;
    this.enabled=enabled;
    this.changed=changed;
    this.apply=apply;
    this.client=client??UpdateTransfer.CreateClient();
    this.cacheRoot=cacheRoot??UpdateFiles.CacheRoot;
    this.scheduleFile=scheduleFile??Path.Combine(UpdateFiles.DataDirectory,"update-schedule.json");
    this.current=current??typeof(Program).Assembly.GetName().Version!;
    this.startDelay=startDelay??TimeSpan.FromSeconds(30);
    this.loopDelay=loopDelay??TimeSpan.FromSeconds(30);
    Status=supported?"idle":"unsupported";
    // A stored time is capped at six hours from now: a file saying two days ahead yields now plus
    // 6 h. A missing or unreadable file is ignored.
    if(supported)try{var time=JsonSerializer.Deserialize<DateTimeOffset>(File.ReadAllText(this.scheduleFile));nextCheck=time>DateTimeOffset.UtcNow.AddHours(6)?DateTimeOffset.UtcNow.AddHours(6):time;}catch{}
  }

  internal void Start(){if(Supported)_=Run();}

  internal void SetEnabled(bool value)
  {
    enabled=value;
    // Disabling aborts a running check or download, unless the user has already asked to install.
    if(!value&&!installRequested)operation?.Cancel();
    // Resting states are reset to idle (or unsupported). During checking, downloading, ready or
    // waiting the status stays as it is and listeners are only notified.
    if(Status is "idle" or "current" or "error" or "unsupported")SetStatus(Supported?"idle":"unsupported");
    else changed();
  }

  internal void SetStatus(string status,string? version=null,string? reason=null)
  {
    Status=status;
    StatusVersion=version;
    WaitReason=reason;
    changed();
  }

  internal void MarkCommitted()=>committed=true;

  internal Task CheckNow()
  {
    if(!Supported||disposed)return Task.CompletedTask;
    return Guarded(()=>CheckCore(true));
  }

  internal Task InstallNow()
  {
    if(!Supported||disposed||pending is null)return Task.CompletedTask;
    installRequested=true;
    // An accepted package ends the background loop for good, as a hand-over from the loop does.
    return Guarded(async()=>{if(await TryInstall(true))lifetime.Cancel();});
  }

  private async Task Guarded(Func<Task> action)
  {
    // Returns without running the action once the updater is shutting down.
    try{await gate.WaitAsync(lifetime.Token);}catch(OperationCanceledException){return;}
    try{await action();}
    catch(OperationCanceledException) when(!lifetime.IsCancellationRequested){SetStatus(pending is null?"idle":"ready",pending?.Package.Version);}
    catch(OperationCanceledException){}
    catch(Exception error){Program.Log(error);Fail();}
    finally{gate.Release();}
  }

  private void Fail()
  {
    // A failure deletes the package files and clears both request flags, so the next loop pass
    // starts clean.
    if(pending is not null){UpdateFiles.Cleanup(pending,cacheRoot);pending=null;}
    manualPending=installRequested=false;
    SetStatus("error");
  }

  private async Task CheckCore(bool manual)
  {
    // With a package already downloaded nothing new is fetched; the existing one is only announced
    // again.
    if(pending is not null)
    {
      if(!installRequested)SetStatus("ready",pending.Package.Version);
      else changed();
      return;
    }
    // The next check is scheduled and saved before the network call, so a failing check also waits
    // six hours. The temp file plus move keeps a half-written file from replacing the old
    // schedule.
    nextCheck=DateTimeOffset.UtcNow.AddHours(6);
    try{File.WriteAllText(scheduleFile+".tmp",JsonSerializer.Serialize(nextCheck));File.Move(scheduleFile+".tmp",scheduleFile,true);}catch(Exception error) when(error is IOException or UnauthorizedAccessException)
    {
      Program.Log(error);
    }
    // Cancelled by either lifetime or operation, which is exposed while the check runs.
    using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    try
    {
      operation=cancellation;
      SetStatus("checking");
      var package=await UpdateTransfer.Check(client,current,cancellation.Token);
      if(package is null){SetStatus(manual?"current":"idle",manual?CurrentVersion:null);return;}
      SetStatus("downloading",package.Version);
      pending=await UpdateTransfer.Download(client,package,cacheRoot,cancellation.Token);
      // A cancel that arrives as the download finishes still throws, leaving the status to the
      // caller's catch. pending already holds the package at that point.
      cancellation.Token.ThrowIfCancellationRequested();
      manualPending=manual;
      SetStatus("ready",package.Version);
    }
    finally{operation=null;}
  }

  /// <summary>
  /// apply returns null when it accepted the package, otherwise a reason. Only a manual attempt
  /// shows that reason as waiting; background attempts retry quietly on the next pass.
  /// </summary>
  private async Task<bool> TryInstall(bool manual)
  {
    if(pending is null)return false;
    var reason=await apply(pending,manual);
    if(reason is null)return true;
    if(manual)SetStatus("waiting",pending.Package.Version,reason);
    return false;
  }

  private async Task Run()
  {
    try
    {
      // The start delay postpones both the first check and the cleanup of stale downloads.
      await Task.Delay(startDelay,lifetime.Token);
      try{UpdateFiles.CleanupStale();}catch(Exception error){Program.Log(error);}
      while(!lifetime.IsCancellationRequested)
      {
        var handedOver=false;
        await gate.WaitAsync(lifetime.Token);
        try
        {
          // At most one branch runs per pass. A package is discarded when updates are off and
          // nobody asked for it; otherwise it is offered to apply. With no package, a check runs
          // once nextCheck is due.
          if(pending is not null&&!enabled&&!manualPending&&!installRequested)
          {
            UpdateFiles.Cleanup(pending,cacheRoot);
            pending=null;
            SetStatus("idle");
          }
          else if(pending is not null&&(installRequested||enabled))handedOver=await TryInstall(installRequested);
          else if(pending is null&&enabled&&DateTimeOffset.UtcNow>=nextCheck)await CheckCore(false);
        }
        catch(OperationCanceledException) when(!lifetime.IsCancellationRequested){SetStatus("idle");}
        catch(OperationCanceledException){}
        catch(Exception error){Program.Log(error);Fail();}
        finally{gate.Release();}
        // A hand-over ends the loop without cancelling lifetime.
        if(handedOver)return;
        // While an install is requested, the loop polls at least every 10 s: a 30 s loopDelay
        // becomes 10 s, while 5 s stays 5 s.
        await Task.Delay(installRequested&&loopDelay>TimeSpan.FromSeconds(10)?TimeSpan.FromSeconds(10):loopDelay,lifetime.Token);
      }
    }
    catch(OperationCanceledException){}
  }

  public void Dispose()
  {
    if(disposed)return;
    disposed=true;
    lifetime.Cancel();
    operation?.Cancel();
    client.Dispose();
    // Package files survive disposal once they have been committed.
    if(!committed&&pending is not null)UpdateFiles.Cleanup(pending,cacheRoot);
  }
}

/// <summary>
/// Each trace tags its entries with one id and the milliseconds since it was created.
/// </summary>
internal sealed class BrowserInitializationTrace:IDisposable
{
  private readonly AppWindow window;
  private readonly string page;
  private readonly string id=Guid.NewGuid().ToString("N");
  private readonly Stopwatch elapsed=Stopwatch.StartNew();
  private CoreWebView2? core;
  private int count;
  private bool stopped;

  internal BrowserInitializationTrace(AppWindow window,string page)
  {
    this.window=window;
    // The query string is dropped from the page name.
    this.page=page.Split('?')[0];
    Record("initialize-start");
  }

  internal void Attach(CoreWebView2 value)
  {
    core=value;
    core.ContentLoading+=ContentLoading;
    core.DOMContentLoaded+=DomContentLoaded;
    core.ProcessFailed+=ProcessFailed;
    Record("core-ready");
  }

  private void ContentLoading(object? sender,CoreWebView2ContentLoadingEventArgs e)=>Record("content-loading",new{e.NavigationId,e.IsErrorPage});
  private void DomContentLoaded(object? sender,CoreWebView2DOMContentLoadedEventArgs e)=>Record("dom-content-loaded",new{e.NavigationId});
  private void ProcessFailed(object? sender,CoreWebView2ProcessFailedEventArgs e)=>Record("process-failed",new{Kind=e.ProcessFailedKind.ToString()});

  /// <summary>
  /// Returns only the path of an https URL on the app's own host, on the default port and without
  /// user info. Every other value becomes a placeholder, so outside URLs are never written.
  /// </summary>
  internal static string LocalPath(string? value)
    =>Uri.TryCreate(value,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.Host=="desktop.evvezo.local"&&uri.IsDefaultPort&&uri.UserInfo.Length==0
      ?uri.AbsolutePath:"<non-local-or-unavailable>";

  /// <summary>
  /// Wraps reads that can throw, such as properties of a disposed control, and records the
  /// exception type name instead.
  /// </summary>
  private static object? Read(Func<object?> read)
  {
    try{return read();}
    catch(Exception error){return "unavailable:"+error.GetType().Name;}
  }

  internal void Record(string phase,object? detail=null)
  {
    // Writes at most 64 entries per trace. The counter advances only in test mode and before
    // stopping.
    if(!Program.TestMode||stopped||count++>=64)return;
    try
    {
      var value=new
      {
        id,
        phase,
        ms=elapsed.ElapsedMilliseconds,
        time=DateTimeOffset.UtcNow,
        kind=window.Kind.ToString(),
        cardKind=(window as WidgetWindow)?.Kind,
        page,
        source=Read(()=>LocalPath(core?.Source)),
        runtime=Read(()=>core?.Environment.BrowserVersionString),
        windowVisible=Read(()=>window.Visible),
        parentVisible=Read(()=>window.Parent?.Visible),
        windowHandle=Read(()=>window.IsHandleCreated),
        browserVisible=Read(()=>window.Browser.Visible),
        browserHandle=Read(()=>window.Browser.IsHandleCreated),
        windowDisposed=window.IsDisposed,
        windowDisposing=window.Disposing,
        ready=window.BrowserReady,
        detail
      };
      // Write failures are swallowed so tracing cannot disturb start-up.
      File.AppendAllText(Path.Combine(Program.DataDirectory,"browser-initialization.jsonl"),JsonSerializer.Serialize(value)+"\n");
    }catch{}
  }

  internal async Task FailureAsync(Exception error)
  {
    if(!Program.TestMode)return;
    Record("initialize-failed",new{type=error.GetType().Name,message=error.Message});
    // The DOM snapshot is skipped when the core never attached or the window is closing.
    if(core is null||window.IsDisposed||window.Disposing)return;
    try
    {
      // The script gets two seconds and returns at most 8 page errors, each cut to 200 characters.
      using var snapshot=JsonDocument.Parse(await core.ExecuteScriptAsync("({readyState:document.readyState,visibilityState:document.visibilityState,path:location.origin==='https://desktop.evvezo.local'?location.pathname:'<non-local>',errors:(window.__evvezoErrors||[]).slice(0,8).map(x=>String(x).slice(0,200))})").WaitAsync(TimeSpan.FromSeconds(2)));
      // Cloned because the parsed document is disposed at the end of this block.
      Record("failed-dom-snapshot",snapshot.RootElement.Clone());
    }
    catch(Exception snapshotFailure){Record("failed-dom-snapshot-unavailable",new{type=snapshotFailure.GetType().Name});}
  }

  public void Dispose()
  {
    // Recorded before stopped is set, so this final entry is still written.
    Record("trace-disposed");
    stopped=true;
    if(core is null)return;
    try
    {
      core.ContentLoading-=ContentLoading;
      core.DOMContentLoaded-=DomContentLoaded;
      core.ProcessFailed-=ProcessFailed;
    }
    catch{}
  }
}

internal static class CardScale
{
  internal static readonly Size Base=new(360,108);
  /// <summary>
  /// Scale factors relative to the 360 by 108 base card. Min and Max give widths of 300 and 880
  /// pixels.
  /// </summary>
  internal const double Min=300.0/360,Max=880.0/360;
  /// <summary>
  /// small maps to Min and large to about 1.222; medium and any unknown name give 1.
  /// </summary>
  internal static double Preset(string size)=>size switch{"small"=>Min,"large"=>440.0/360,_=>1};
  /// <summary>
  /// NaN or infinity falls back to 1 instead of being clamped.
  /// </summary>
  internal static double Clamp(double scale)=>double.IsFinite(scale)?Math.Clamp(scale,Min,Max):1;
  internal static Size CardSize(double scale)=>new((int)Math.Round(Base.Width*Clamp(scale)),(int)Math.Round(Base.Height*Clamp(scale)));
  /// <summary>
  /// A custom size without a stored scale for the device falls through to Preset("custom"), which
  /// is 1.
  /// </summary>
  internal static double Effective(string size,IReadOnlyDictionary<string,double>? scales,string? device)
    =>size=="custom"&&device is not null&&scales is not null&&scales.TryGetValue(device,out var scale)?Clamp(scale):Preset(size);
  /// <summary>
  /// Dragging a right or bottom anchor the other way grows the card. For a bottom-right anchor at
  /// 360x108, scale 1, dx = -36 and dy = 0: ratio = (396/360 + 108/108)/2 = 1.05, so the new scale
  /// is 1.05.
  /// </summary>
  internal static double FromDrag(double startScale,Size startPixels,string anchor,int dx,int dy)
  {
    // With no usable starting size, the clamped start scale is returned.
    if(startPixels.Width<1||startPixels.Height<1)return Clamp(startScale);
    var signedX=anchor.EndsWith("right",StringComparison.Ordinal)?-dx:dx;
    var signedY=anchor.StartsWith("bottom",StringComparison.Ordinal)?-dy:dy;
    var ratio=((double)(startPixels.Width+signedX)/startPixels.Width+(double)(startPixels.Height+signedY)/startPixels.Height)/2;
    return Clamp(startScale*ratio);
  }
  /// <summary>
  /// Keeps keys of 1 to 64 characters without control characters and with finite values. It takes
  /// the first 16 in enumeration order, clamps each value and rounds it to four decimals.
  /// </summary>
  internal static Dictionary<string,double> Normalize(Dictionary<string,double>? scales)
    =>(scales??[])
      .Where(p=>p.Key is {Length:>0 and <=64} key&&!key.Any(char.IsControl)&&double.IsFinite(p.Value))
      .Take(16)
      .ToDictionary(p=>p.Key,p=>Math.Round(Clamp(p.Value),4));
}

internal static class OverlayStyles
{
  internal const long ToolWindow=0x80,NoActivate=0x08000000,Topmost=0x8,Layered=0x00080000,Transparent=0x20,AppWindow=0x00040000;
  internal static long Overlay(long exStyle,bool clickThrough)
  {
    // Overlay mode adds the tool-window, no-activate, topmost and layered bits and removes the
    // app-window bit. Click-through then toggles only the transparent bit.
    var value=(exStyle|ToolWindow|NoActivate|Topmost|Layered)&~AppWindow;
    return clickThrough?value|Transparent:value&~Transparent;
  }
  /// <summary>
  /// Desktop mode keeps the tool-window bit and strips the overlay bits. Layered is removed only
  /// when keepLayered is false.
  /// </summary>
  internal static long Desktop(long exStyle,bool keepLayered)
    =>(exStyle|ToolWindow)&~(NoActivate|AppWindow|Topmost|Transparent|(keepLayered?0:Layered));
  /// <summary>
  /// Interactive while dragging, or while Ctrl is held with the pointer inside; &amp;&amp; binds
  /// tighter than ||.
  /// </summary>
  internal static bool Interactive(bool controlDown,bool inside,bool dragging)=>dragging||controlDown&&inside;
}

internal sealed record MenuEntry(string Id,string Label,bool Checked=false,bool Enabled=true,
  IReadOnlyList<MenuEntry>? Children=null,bool Separator=false,string? Icon=null);

internal static class CardMenuModel
{
  /// <summary>
  /// Separators use the id "-". The custom position and size entries are disabled but appear
  /// checked when active, so they show the state without being selectable. Each child label is
  /// found by the option's index in the parallel arrays.
  /// </summary>
  internal static IReadOnlyList<MenuEntry> Build(bool enabled,bool overlay,bool minimized,string position,string size)
    =>new[]
    {
      new MenuEntry("show","Karte anzeigen",enabled,true,null,false,"eye"),
      new MenuEntry("overlay","Über Spielen anzeigen",overlay,true,null,false,"gamepad"),
      new MenuEntry("-","",false,true,null,true),
      new MenuEntry(minimized?"expand":"minimize",minimized?"Aufklappen":"Minimieren",false,true,null,false,minimized?"expand":"minimize"),
      new MenuEntry("hide","Ausblenden",false,true,new[]
      {
        new MenuEntry("hide-track","Bis zum nächsten Lied",false,true,null,false,"track"),
        new MenuEntry("hide-permanent","Dauerhaft (im Tray wieder einschalten)",false,true,null,false,"eye-off")
      },false,"eye-off"),
      new MenuEntry("-","",false,true,null,true),
      new MenuEntry("position","Position",false,true,new[]{"bottom-right","bottom-left","top-right","top-left"}
        .Select(p=>new MenuEntry("pos:"+p,new[]{"Unten rechts","Unten links","Oben rechts","Oben links"}[Array.IndexOf(new[]{"bottom-right","bottom-left","top-right","top-left"},p)],position==p))
        .Append(new MenuEntry("pos:custom","Eigene Position",position=="custom",false)).ToArray(),false,"corner"),
      new MenuEntry("size","Größe",false,true,new[]{"small","medium","large"}
        .Select(p=>new MenuEntry("size:"+p,new[]{"Klein","Mittel","Groß"}[Array.IndexOf(new[]{"small","medium","large"},p)],size==p))
        .Append(new MenuEntry("size:custom","Eigene Größe",size=="custom",false)).ToArray(),false,"size"),
      new MenuEntry("-","",false,true,null,true),
      new MenuEntry("settings","Einstellungen …",false,true,null,false,"gear")
    };
}
