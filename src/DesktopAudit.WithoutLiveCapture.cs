/*
 * Writes an opt-in diagnostic log for the desktop wallpaper as one JSON object per line, and can
 * also save JPEG previews of the wallpaper windows into a per-run folder next to the log. The
 * constructor creates the log and writes a startup record. Start begins a 250 ms polling timer and
 * schedules one startup sample. Accepted wheel input starts a timed series of samples, and polling
 * triggers a two-shot capture when a meteor first appears. Every write stops once Active turns
 * false; Dispose writes a closing summary and cancels pending delays.
 */
using System.Drawing;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace evveZo.Desktop;

// Consent-only QA. It records no typed text, the wallpaper origin/path, server
// URLs, identifiers, network traffic, or pointer coordinates. Image files are
// stored separately only after explicit activation and may contain the current
// desktop contents.
sealed class DesktopAudit : IDisposable
{
    /// <summary>
    /// Returns null until the audit modules are imported into the page. The director entry appears
    /// only when the plan id matches the pattern and the seed is a safe integer. For example,
    /// 700000 ms after startsAt gives index 2, and the reported seed is (seed+1994)&gt;&gt;&gt;0;
    /// the index is clamped to 0 through 5.
    /// </summary>
    const string SnapshotScript = """
    (()=>{
      const e=window.__evvezoAuditEngine;if(!e)return null;
      const c=document.getElementById('world'),m=e.metrics||{},s=m.sky||{},at=Date.now();
      const p=window.__evvezoAuditSky?.skySnapshot({time:e.time,display:e.display,width:c.width,height:c.height,settings:e.settings})?.meteor;
      // Read the current plan without invoking current(), which may renew an
      // expired plan. Diagnostics never change the director's state.
      const plan=e.director?.plan,index=plan?Math.min(5,Math.floor(Math.max(0,at-plan.startsAt)/300000)):null;
      const director=plan&&/^[A-Za-z0-9._:-]{1,100}$/.test(plan.id)&&Number.isSafeInteger(plan.seed)?{planId:plan.id,index,seed:(plan.seed+index*997)>>>0}:null;
      return {at,epoch:e.ambientEpoch,phase:e.time,frames:e.frames,paused:e.paused,gpu:m.gpu===true,viewScale:e.viewScale,width:c.width,height:c.height,role:m.role,display:e.display,director,
        reducedMotion:e.settings?.reducedMotion===true,parallax:e.settings?.parallax!==false,
        sky:{stars:s.stars??0,segments:s.segments??0,fragments:s.fragments??0,id:s.meteorId??null,age:s.meteorAge??null},
        meteor:p?{id:p.id,startsAt:p.startsAt,age:p.age,head:p.head,tail:p.tail}:null,errorCount:window.__evvezoErrors?.length||0};
    })()
    """;
    readonly DesktopContext context;
    readonly StreamWriter output;
    readonly System.Windows.Forms.Timer timer = new(){Interval=250};
    readonly CancellationTokenSource stop=new();
    /// <summary>
    /// Windows whose engine and sky modules are confirmed as imported; InitializeEngine fills this
    /// set.
    /// </summary>
    readonly HashSet<AppWindow> initialized=[];
    /// <summary>
    /// The random suffix keeps each run's images apart. CaptureSample creates the folder only when
    /// the first sample is taken.
    /// </summary>
    readonly string captureDirectory;
    /// <summary>
    /// Tick origin passed to DesktopAuditLimits together with the record count to decide whether
    /// the audit is still active.
    /// </summary>
    readonly long started=Environment.TickCount64;
    int records, sequenceCount, accepted, rejected;
    /// <summary>
    /// pollPending and sequencePending prevent overlapping meteor polls and wheel sequences, and
    /// sequencePending also holds back the startup sample.
    /// </summary>
    bool disposed, pollPending, sequencePending, meteorCaptured;
    /// <summary>
    /// The log's folder must already exist, and FileMode.CreateNew throws if the log file exists.
    /// AutoFlush puts each record on disk as soon as it is written.
    /// </summary>
    internal DesktopAudit(DesktopContext context,string path)
    {
        this.context=context;
        var parent=Path.GetDirectoryName(path);
        if(!Directory.Exists(parent))throw new DirectoryNotFoundException("Der Diagnoseordner muss bereits vorhanden sein.");
        output=new(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read),new System.Text.UTF8Encoding(false)){AutoFlush=true};
        captureDirectory=Path.Combine(parent,Path.GetFileNameWithoutExtension(path)+"-captures-"+Guid.NewGuid().ToString("N"));
        // Ticks can fire while an earlier Poll is still awaiting; the pollPending flag makes those
        // later ticks return at once.
        timer.Tick+=async (_,_)=>await Poll();
        Write(new {type="startupHookStatus",time=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),wheelObserver=context.WheelObserverActive,version=typeof(Program).Assembly.GetName().Version?.ToString(3),build=typeof(Program).Assembly.ManifestModule.ModuleVersionId.ToString("N"),retentionMilliseconds=90000,captureDirectory=Path.GetFileName(captureDirectory),duplicateWheelKeyEvidence=false,singleCoalescedKeyEvidence=false});
    }
    internal void Start() { if(!disposed){timer.Start();CaptureStartup();} }
    /// <summary>
    /// Waits 10 s, then waits out any running wheel sequence in 100 ms steps so the startup sample
    /// never runs at the same time as one. Cancellation from Dispose ends it quietly.
    /// </summary>
    async Task CaptureStartup()
    {
        try {
            await Task.Delay(10000,stop.Token);
            while(Active&&sequencePending)await Task.Delay(100,stop.Token);
            if(Active)await CaptureSample("startup");
        }
        catch(OperationCanceledException) {}
    }
    bool Active=>!disposed && DesktopAuditLimits.Active(started,Environment.TickCount64,records);
    /// <summary>
    /// Any serialization or file error disposes the whole audit, so no further records are written
    /// after a failed write.
    /// </summary>
    void Write(object value)
    {
        if(!Active)return;
        try { output.WriteLine(JsonSerializer.Serialize(value)); records++; }
        catch { Dispose(); }
    }
    /// <summary>
    /// Only these three event names are logged, and targets are cut to 100 characters.
    /// </summary>
    internal void Pointer(string window,string name,string target)
    {
        if(name!="pointerdown"&&name!="click"&&name!="contextmenu")return;
        Write(new {type="pointer",time=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),window,name,target=target.Length>100?target[..100]:target,contentWindowTarget=true});
    }
    internal void Wheel(DesktopWheel input,bool wasAccepted,string reason,string category)
    {
        if(!Active)return;
        if(wasAccepted)accepted++;else rejected++;
        Write(new {type="wheel",eventTime=input.At,generationTime=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),accepted=wasAccepted,reason,category,overlayNotches=DesktopWheelPolicy.Notches(input.Delta,false),control=input.Control,injected=input.Injected});
    }

    /// <summary>
    /// The flag is set before the fire-and-forget task starts, so the next wheel and CaptureStartup
    /// see it at once. The task handles its own errors.
    /// </summary>
    internal void BeforeAcceptedWheel(DesktopWheel input)
    {
        if(!Active||!DesktopAuditLimits.CanStartSequence(sequenceCount,sequencePending))return;
        sequencePending=true;
        var number=++sequenceCount;
        var origin=Environment.TickCount64;
        _=WheelSequence(number,origin,input.At);
    }
    internal void SyntheticBridgeProbe(long at)
    {
        if(!Program.TestMode)return;
        Write(new {type="synthetic-bridge-probe",time=at,nativeBridge=false,trusted=false});
        // Feeds a synthetic wheel input through the same sequence path; this runs only in test
        // mode.
        BeforeAcceptedWheel(new(Point.Empty,120,false,at,0,true));
    }
    /// <summary>
    /// Each delay is measured from origin, not from the previous sample. If the first sample takes
    /// 300 ms, the next wait is 150 ms. Only the delay-0 sample skips the image. The finally block
    /// always clears sequencePending, even on cancellation.
    /// </summary>
    async Task WheelSequence(int number,long origin,long eventAt)
    {
        try {
            foreach(var delay in new[]{0,450,1200,3600}) {
                var pending=origin+delay-Environment.TickCount64;
                if(pending>0)await Task.Delay((int)pending,stop.Token);
                if(!Active)return;
                await CaptureSample("wheel-"+number+"-"+delay,eventAt,delay!=0);
            }
        }
        catch(OperationCanceledException) {}
        catch { Write(new {type="diagnostic-error",where="wheel-capture",time=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}); }
        finally { sequencePending=false; }
    }

    async Task InitializeEngine(AppWindow window)
    {
        // The engine and sky modules are imported once per window. A window is marked only once
        // both modules are set, so an import that failed, timed out or is still loading is started
        // again on the next read.
        if(initialized.Contains(window))return;
        // When the modules are missing, the script starts both imports and returns false without
        // waiting, so the window is marked only on a later read that returns true.
        var ready=await window.Browser.CoreWebView2.ExecuteScriptAsync(
            "window.__evvezoAuditEngine&&window.__evvezoAuditSky?true:(Promise.all([import('./app.js'),import('./sky.js')]).then(([app,sky])=>{window.__evvezoAuditEngine=app.engine;window.__evvezoAuditSky=sky;}),false)"
        ).WaitAsync(TimeSpan.FromSeconds(3),stop.Token);
        if(ready=="true")initialized.Add(window);
    }
    /// <summary>
    /// Returns null for an inactive audit, an unusable window or a non-object script result. The
    /// element is cloned because the JsonDocument is disposed when the method returns.
    /// </summary>
    async Task<JsonElement?> ReadMetrics(AppWindow window)
    {
        if(!Active||!window.BrowserReady||window.IsDisposed)return null;
        await InitializeEngine(window);
        var json=await window.Browser.CoreWebView2.ExecuteScriptAsync(SnapshotScript).WaitAsync(TimeSpan.FromSeconds(3),stop.Token);
        using var document=JsonDocument.Parse(json);
        return document.RootElement.ValueKind==JsonValueKind.Object ? document.RootElement.Clone() : null;
    }
    async Task CaptureSample(string label,long eventAt=0,bool captureImage=true)
    {
        if(!Active)return;
        var sampleAt=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try {
            Directory.CreateDirectory(captureDirectory);
            // Samples at most eight ready windows in parallel. The monitor index is the window's
            // position in this filtered list.
            var probes=await Task.WhenAll(context.Wallpapers.Values
                .Where(w=>w.BrowserReady&&!w.IsDisposed).Take(8).ToArray()
                .Select((window,index)=>CaptureMonitor(window,index,label,captureImage)));
            Write(new {type="wallpaper-sample",label,time=sampleAt,eventTime=eventAt,captureRequested=captureImage,completedTime=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),monitors=probes});
        } catch { Write(new {type="diagnostic-error",where="sample",time=sampleAt}); }
    }
    async Task<object> CaptureMonitor(AppWindow window,int index,string label,bool captureImage)
    {
        var requested=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var fileName=label+"-monitor-"+index+".jpg";
        try {
            // Metrics reading starts before the image capture so both run concurrently. Any
            // exception or a capture that times out after 3 s gives an unavailable entry instead
            // of failing the sample.
            var metricsTask=ReadMetrics(window);
            if(!captureImage)return new {monitor=index,requested,generated=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),metrics=await metricsTask};
            var capture=CaptureImage(window,Path.Combine(captureDirectory,fileName));
            var metrics=await metricsTask;
            var captured=await capture.WaitAsync(TimeSpan.FromSeconds(3),stop.Token);
            return captured ? new {monitor=index,requested,generated=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),image=fileName,metrics} : new {monitor=index,requested,unavailable="capture-unavailable"};
        }
        catch { return new {monitor=index,requested,unavailable="capture-unavailable"}; }
    }
    static async Task<bool> CaptureImage(AppWindow window,string path)
    {
        try {
            // CreateNew refuses to overwrite an existing file; any failure reports false.
            await using var image=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read);
            await window.Browser.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Jpeg,image);
            return true;
        } catch { return false; }
    }
    async Task Poll()
    {
        // Polling is where the time and record limits close the audit when nothing else calls
        // Dispose.
        if(!Active){Dispose();return;}
        if(pollPending || meteorCaptured)return;
        pollPending=true;
        try {
            var snapshots=await Task.WhenAll(context.Wallpapers.Values.Where(w=>w.BrowserReady&&!w.IsDisposed).Take(8).Select(ReadMetrics));
            // The public epoch counts meteors exactly. Meteor.id is only the
            // renderer's local per-scene serial and restarts at one per scene.
            if(snapshots.Any(snapshot=>snapshot.HasValue&&snapshot.Value.TryGetProperty("sky",out var sky)&&
                (sky.GetProperty("segments").GetInt32()>0||sky.GetProperty("fragments").GetInt32()>0))) {
                // Setting this flag stops all later polls, so only the first meteor is captured.
                meteorCaptured=true;
                var meteorOrigin=Environment.TickCount64;
                await CaptureSample("first-meteor");
                // The 600 ms is counted from before the first sample, so a slow first capture
                // shortens the wait.
                var pending=meteorOrigin+600-Environment.TickCount64;
                if(pending>0)await Task.Delay((int)pending,stop.Token);
                if(Active)await CaptureSample("first-meteor-600");
            }
        }
        catch(OperationCanceledException) {}
        catch { Write(new {type="diagnostic-error",where="meteor-poll",time=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}); }
        finally { pollPending=false; }
    }
    public void Dispose()
    {
        if(disposed)return;
        // Written directly rather than through Write, so the summary is still recorded when the
        // limits have already made the audit inactive.
        try { output.WriteLine(JsonSerializer.Serialize(new{type="audit-complete",time=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),accepted,rejected,sequences=sequenceCount,meteorCaptured,records})); }catch{}
        // Cancelling stop ends pending delays in the startup, wheel and meteor tasks.
        disposed=true;timer.Stop();timer.Dispose();stop.Cancel();output.Dispose();
    }
}
