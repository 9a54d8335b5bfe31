/*
 * Coordinates a self-update through a copy of the running executable that is started as a helper
 * process. Prepare verifies the update, copies the executable into the update directory and starts
 * that copy with --apply-update, the parent's process id, its start time and the directory. It
 * then waits up to 15 seconds for the helper to write a "ready" file. Commit writes the package
 * hash to a "commit" file, while disposing without a commit kills the helper and deletes both
 * marker files. In the helper, TryRun checks its inputs, waits for the parent to exit, and runs
 * the silent installer only if the commit file matches the hash.
 */
using System.Diagnostics;
using System.Text.Json;

namespace evveZo.Desktop;

internal sealed class UpdateHandoff : IDisposable {
    readonly PreparedUpdate update;
    readonly Process helper;
    /// <summary>
    /// Set by Commit, this tells Dispose to leave the helper running and the marker files in place.
    /// </summary>
    bool committed;
    UpdateHandoff(PreparedUpdate update, Process helper) {
        this.update = update;
        this.helper = helper;
    }
    internal static async Task<UpdateHandoff> Prepare(PreparedUpdate update) {
        await UpdateFiles.Verify(update, CancellationToken.None);
        var host = Path.Combine(update.Directory, "UpdateHost.exe");
        // The helper runs from this copy, so TryRun can check that its own path is the update
        // directory's UpdateHost.exe.
        File.Copy(Environment.ProcessPath!, host, true);
        var start = new ProcessStartInfo(host) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        start.ArgumentList.Add("--apply-update");
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        // The start time in UTC ticks lets the helper tell the parent apart from a later process
        // that reuses the same id.
        start.ArgumentList.Add(Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString());
        start.ArgumentList.Add(update.Directory);
        var helper = Process.Start(start) ?? throw new IOException("Updatevorbereitung konnte nicht starten.");
        var handoff = new UpdateHandoff(update, helper);
        try {
            // Polls every 100 ms until the helper writes "ready", exits, or 15 seconds pass. The
            // check below rejects both an early exit and a timeout.
            var deadline = Environment.TickCount64 + 15_000;
            while (!File.Exists(Path.Combine(update.Directory, "ready"))
                   && !helper.HasExited && Environment.TickCount64 < deadline) await Task.Delay(100);
            if (helper.HasExited || !File.Exists(Path.Combine(update.Directory, "ready")))
                throw new IOException("Updatevorbereitung ist nicht bereit.");
            return handoff;
        } catch {
            handoff.Dispose();
            throw;
        }
    }
    internal void Commit() {
        if (helper.HasExited) throw new IOException("Updatevorbereitung wurde beendet.");
        // After the parent exits, the helper compares this content with the package hash in
        // ShouldInstallAfterExit.
        File.WriteAllText(Path.Combine(update.Directory, "commit"), update.Package.Sha256);
        committed = true;
    }
    public void Dispose() {
        if (!committed) {
            try {
                if (!helper.HasExited) {
                    helper.Kill();
                    helper.WaitForExit(2000);
                }
            } catch (InvalidOperationException) { }
            File.Delete(Path.Combine(update.Directory, "commit"));
            File.Delete(Path.Combine(update.Directory, "ready"));
        }
        helper.Dispose();
    }
    internal static ProcessStartInfo InstallerStart(PreparedUpdate update) {
        var psi = new ProcessStartInfo(update.SetupPath) {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        string[] args = [
            "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CURRENTUSER",
            "/NOCLOSEAPPLICATIONS", "/NOFORCECLOSEAPPLICATIONS",
            "/AUTOUPDATE=1",
            "/DIR=" + UpdateFiles.InstallDirectory];
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return psi;
    }
    internal static bool ShouldInstallAfterExit(PreparedUpdate update) {
        var commit = Path.Combine(update.Directory, "commit");
        return File.Exists(commit) && File.ReadAllText(commit) == update.Package.Sha256;
    }
    internal static bool TryRun(string[] args) {
        // Returns false only when the first argument is not --apply-update. Every other path,
        // including rejected input and errors, returns true.
        if (args.Length == 0 || args[0] != "--apply-update") return false;
        var installed = false;
        try {
            if (args.Length != 4 || !int.TryParse(args[1], out var pid)
                || !long.TryParse(args[2], out var ticks)) return true;
            var directory = Path.GetFullPath(args[3]);
            if (!UpdateFiles.IsOwnedDirectory(directory, UpdateFiles.CacheRoot)
                || !UpdateFiles.PathEquals(Environment.ProcessPath!,
                    Path.Combine(directory, "UpdateHost.exe"))) return true;
            var manifestPath = Path.Combine(directory, "manifest.json");
            // A manifest over 4096 bytes is rejected before it is read or parsed.
            if (new FileInfo(manifestPath).Length > 4096) return true;
            var prepared = new PreparedUpdate(directory,
                UpdatePackage.Parse(File.ReadAllBytes(manifestPath)));
            if (!prepared.Package.IsNewerThan(typeof(Program).Assembly.GetName().Version))
                return true;
            var parent = Process.GetProcessById(pid);
            try {
                // Both the start ticks and the main module path must match the installed
                // executable, or the helper quits without installing.
                if (parent.StartTime.ToUniversalTime().Ticks != ticks
                    || !UpdateFiles.PathEquals(parent.MainModule!.FileName,
                        UpdateFiles.InstalledExe)) return true;
                UpdateFiles.Verify(prepared, CancellationToken.None).GetAwaiter().GetResult();
                File.WriteAllText(Path.Combine(directory, "ready"), "ready");
                parent.WaitForExit();
                // From here on the parent has exited, so a later exception makes the catch block
                // restart the installed app.
                installed = true;
                if (!ShouldInstallAfterExit(prepared)) {
                    UpdateFiles.Cleanup(prepared, UpdateFiles.CacheRoot);
                    return true;
                }
                // Verifies the files a second time after the parent has exited, just before the
                // installer runs.
                UpdateFiles.Verify(prepared, CancellationToken.None).GetAwaiter().GetResult();
                using var setup = Process.Start(InstallerStart(prepared))
                    ?? throw new IOException("Setup konnte nicht gestartet werden.");
                setup.WaitForExit();
                // A nonzero setup exit code restarts the installed app, and cleanup still runs
                // afterwards.
                if (setup.ExitCode != 0) RestartInstalled();
                UpdateFiles.Cleanup(prepared, UpdateFiles.CacheRoot);
            } finally {
                parent?.Dispose();
            }
        } catch (Exception ex) {
            try {
                Directory.CreateDirectory(UpdateFiles.DataDirectory);
                File.AppendAllText(Path.Combine(UpdateFiles.DataDirectory, "desktop.log"),
                    $"{DateTimeOffset.Now:O} Update: {ex}\n");
            } catch { }
            if (installed)
                try { RestartInstalled(); } catch { }
        }
        return true;
    }
    static void RestartInstalled() {
        // Does nothing if the installed executable is missing.
        if (!File.Exists(UpdateFiles.InstalledExe)) return;
        Process.Start(new ProcessStartInfo(UpdateFiles.InstalledExe) {
            UseShellExecute = false,
            WorkingDirectory = UpdateFiles.InstallDirectory,
        });
    }
}
