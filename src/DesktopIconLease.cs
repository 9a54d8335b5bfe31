using System.Diagnostics;

namespace evveZo.Desktop;

internal sealed record IconRecovery(int ParentId,long ParentStarted,bool WasVisible);

// Never force Windows' container visible during an evveZo-hosted desktop
// association. SHELLDLL_DefView's Show Icons context-menu command remains the
// live owner. This lease saves the shell's current setting only when Desktop
// actually needs to apply a QA/fallback override, then restores it. A
// per-instance atomic record plus an independent guardian preserves its seen
// state when the process is killed. The guardian waits only for the lease's
// concrete original process instance, so a restarted same-version copy cannot
// be mistaken for the owner and restore the icons too early.
internal sealed class DesktopIconLease(string directory) : IDisposable
{
    const int ShowNoActivate=4, Hide=0;
    string? recoveryPath;
    Process? guardian;
    bool disposed;

    static Mutex Lock()
    {
        var mutex=new Mutex(false,"Local\\evveZo.Desktop.IconRecovery");
        try {if(!mutex.WaitOne(TimeSpan.FromSeconds(5))){mutex.Dispose();throw new IOException("Desktop-Wiederherstellung ist beschäftigt.");}}
        catch(AbandonedMutexException) {}
        return mutex;
    }
    internal void RecoverPrevious()
    {
        if(Program.TestMode||Program.DockQa)return;
        using var mutex=Lock();
        try {RestoreExpiredLocked();}
        finally {mutex.ReleaseMutex();}
    }
    void RestoreExpiredLocked()
    {
        foreach(var path in Directory.EnumerateFiles(directory,"desktop-icons-*.json")) {
            var record=Read(path);
            if(record is not null&&!ParentAlive(record))Restore(path,record);
        }
    }
    internal void Apply(bool visible)
    {
        if(disposed||Program.TestMode||Program.DockQa)return;
        using var mutex=Lock();
        try {
            var icons=NativeMethods.FindDesktopIcons();
            if(icons==0)return;
            if(recoveryPath is null) {
                RestoreExpiredLocked();
                // The start time is stored together with the PID, because a PID alone can be
                // reused by an unrelated later process.
                var record=new IconRecovery(Environment.ProcessId,Process.GetCurrentProcess().StartedTicks,NativeMethods.IsWindowVisible(icons));
                var path=Path.Combine(directory,"desktop-icons-"+Guid.NewGuid().ToString("N")+".json");
                var temp=path+".tmp";
                // Writing to a temp file and then moving it means readers never see a partly
                // written record.
                File.WriteAllText(temp,System.Text.Json.JsonSerializer.Serialize(record));
                File.Move(temp,path);
                try {
                    var started=Process.Start(new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,ArgumentList={"--icon-guardian",record.ParentId.ToString(),record.ParentStarted.ToString(),path}})??throw new IOException("Desktop-Wiederherstellung konnte nicht gestartet werden.");
                    guardian?.Dispose();guardian=started;
                    var readyDeadline=Environment.TickCount64+5000;
                    while(!File.Exists(path+".ready")&&!guardian.HasExited&&Environment.TickCount64<readyDeadline)Thread.Sleep(25);
                    if(!File.Exists(path+".ready")||guardian.HasExited)throw new IOException("Desktop-Wiederherstellung ist nicht bereit; die Symbole bleiben unverändert.");
                    recoveryPath=path;
                }
                catch {File.Delete(path);File.Delete(path+".ready");throw;}
            }
            NativeMethods.ShowWindow(icons,visible?ShowNoActivate:Hide);
            // If Windows did not apply the change, the error propagates, but the record and
            // guardian stay in place for restoration.
            if(!NativeMethods.IsWindow(icons)||NativeMethods.IsWindowVisible(icons)!=visible)throw new IOException("Die Sichtbarkeit der Desktopsymbole wurde von Windows nicht übernommen.");
        }
        finally {mutex.ReleaseMutex();}
    }
    // A process can be killed without a normal copy's finally blocks. Updates use
    // a final, lock-protected restore; crash recovery remains best effort.
    internal bool Active=>recoveryPath is not null;
    internal bool RestoreBeforeUpdate()
    {
        if(recoveryPath is not null) {
            using var mutex=Lock();
            try {
                var record=Read(recoveryPath);
                if(record is not null&&!Restore(recoveryPath,record))return false;
                recoveryPath=null;
            } finally {mutex.ReleaseMutex();}
        }
        // Before an update, the guardian gets 3 s to notice the parent lease is gone. A guardian
        // that is still running counts as failure.
        return guardian is null || guardian.WaitForExit(3000);
    }
    // Keep the guardian's record even if the normal delayed restore throws: a
    // hung Explorer must not make the interactive copy overwrite that reserve.
    public void Dispose()
    {
        if(disposed)return;
        disposed=true;
        try {
            if(recoveryPath is null)return;
            using var mutex=Lock();
            try { var record=Read(recoveryPath); if(record is not null)Restore(recoveryPath,record); }
            finally { mutex.ReleaseMutex(); }
        }
        finally { guardian?.Dispose(); }
    }
    internal static bool TryRunGuardian(string[] args)
    {
        if(args.Length==0||args[0]!="--icon-guardian")return false;
        // The argument is consumed (true) even when it is malformed, so a bad guardian launch
        // never falls through to normal startup.
        if(args.Length!=4||!int.TryParse(args[1],out var parentId)||!long.TryParse(args[2],out var parentStarted))return true;
        var path=Path.GetFullPath(args[3]);
        if(!Path.GetFileName(path).StartsWith("desktop-icons-",StringComparison.Ordinal)||Path.GetExtension(path)!=".json")return true;
        var record=Read(path);
        if(record is null||record.ParentId!=parentId||record.ParentStarted!=parentStarted)return true;
        // The ready marker is written only after confirming that the parent is the same process
        // instance. The lease treats a missing marker as failure and deletes the record.
        WaitForParentExit(record,()=>File.WriteAllText(path+".ready","ready"),()=>File.Exists(path));
        var deadline=Environment.TickCount64+45000;
        // The restore is retried every 500 ms for up to 45 s, for example while Explorer has no
        // icon window yet. The loop stops once the record is gone, the parent is alive again, or
        // the restore succeeds.
        do {
            using var mutex=Lock();
            try {
                record=Read(path);
                if(record is null||ParentAlive(record)||Restore(path,record))break;
            } finally {mutex.ReleaseMutex();}
            Thread.Sleep(500);
        } while(Environment.TickCount64<deadline);
        return true;
    }
    internal static void WaitForParentExit(IconRecovery record,Action ready,Func<bool>? leaseActive=null)
    {
        try {
            using var parent=Process.GetProcessById(record.ParentId);
            if(parent.StartedTicks==record.ParentStarted) {
                ready();
                // Normally the guardian exits after one restore. On an unexpected
                // startup failure, do not preserve an otherwise orphaned loop.
                while(!parent.AwaitExit(250)) {
                    // The loop ends early once the record file is deleted, for example after a
                    // normal restore, so the guardian does not wait out the whole parent lifetime.
                    if (leaseActive is not null && !leaseActive())break;
                }
            }
        } catch(ArgumentException) {
        } catch(InvalidOperationException) {
        }
    }
    internal static bool ParentAlive(IconRecovery record)
    {
        try { using var parent=Process.GetProcessById(record.ParentId); return !parent.HasExited&&parent.StartedTicks==record.ParentStarted; }
        catch(ArgumentException) { return false; }
        catch(InvalidOperationException) { return false; }
        catch(System.ComponentModel.Win32Exception) { return true; }
    }
    internal static IconRecovery? Read(string path)
    {
        try {
            var file=new FileInfo(path);
            // Records of 4096 bytes or more are rejected without being parsed. Zero or negative
            // ids count as invalid.
            return file.Length>=4096?null:System.Text.Json.JsonSerializer.Deserialize<IconRecovery>(File.ReadAllText(path)) is {ParentId:>0,ParentStarted:>0} validRecord?validRecord:null;
        }
        catch(IOException) { return null; } catch(System.Text.Json.JsonException) { return null; } catch(UnauthorizedAccessException) { return null; }
    }
    static bool Restore(string path,IconRecovery record)
    {
        var icons=NativeMethods.FindDesktopIcons();
        if(icons==0)return false;
        return RestoreRecord(path,record,visible=>{
            NativeMethods.ShowWindow(icons,visible?ShowNoActivate:Hide);
            return NativeMethods.IsWindow(icons)&&NativeMethods.IsWindowVisible(icons)==visible;
        });
    }
    internal static bool RestoreRecord(string path,IconRecovery record,Func<bool,bool> restore)
    {
        // The record is deleted only after the restore is confirmed, so a failed restore leaves it
        // for a later retry or recovery.
        if(!restore(record.WasVisible))return false;
        File.Delete(path);File.Delete(path+".ready");
        return true;
    }
}
