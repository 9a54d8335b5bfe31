/*
 * Runs an update in two processes: the running app and a copy of its own executable placed in the
 * update directory. Prepare calls UpdateFiles.Verify, copies the executable there as
 * UpdateHost.exe and starts it with --apply-update, this process's id, its StartedTicks and the
 * directory, then waits for a "ready" file. In the copy, TryRun checks those values, writes
 * "ready" and waits for the app to exit. Commit writes the package hash to a "commit" file, and
 * the helper runs setup only if that file matches the hash. Disposing without Commit kills the
 * helper and deletes both marker files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace evveZo.Desktop;

internal sealed class UpdateHandoff : IDisposable {
	private readonly PreparedUpdate update;
	private readonly Process helper;
	/// <summary>
	/// Set only by Commit; when it is set, Dispose leaves the helper running and keeps the marker
	/// files so the helper installs after this process exits.
	/// </summary>
	private bool committed;

	private UpdateHandoff(PreparedUpdate update, Process helper) {
		this.update = update;
		this.helper = helper;
	}

	internal static async Task<UpdateHandoff> Prepare(PreparedUpdate update) {
		await UpdateFiles.Verify(update, CancellationToken.None);
		var host = Path.Combine(update.Directory, "UpdateHost.exe");
		// The copy is overwritten, so a host left by an earlier attempt is replaced.
		File.Copy(Environment.ProcessPath!, host, true);
		var start = new ProcessStartInfo(host) {
			UseShellExecute = false,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden
		};
		start.ArgumentList.Add("--apply-update");
		start.ArgumentList.Add(Environment.ProcessId.ToString());
		// The id and start ticks together let the helper tell this process from a later one that
		// reuses the same id.
		start.ArgumentList.Add(Process.GetCurrentProcess().StartedTicks.ToString());
		start.ArgumentList.Add(update.Directory);
		var helper = Process.Start(start) ?? throw new IOException("Updatevorbereitung konnte nicht starten.");
		var handoff = new UpdateHandoff(update, helper);
		try {
			// TickCount64 is monotonic; the loop checks every 100 ms and stops on "ready", on
			// helper exit, or after 15000 ms.
			var deadline = Environment.TickCount64 + 15000;
			while(!File.Exists(Path.Combine(update.Directory, "ready")) && !helper.HasExited && Environment.TickCount64 < deadline) await Task.Delay(100);
			// This is checked again because the loop may have ended by timeout.
			if(helper.HasExited || !File.Exists(Path.Combine(update.Directory, "ready")))
				throw new IOException("Updatevorbereitung ist nicht bereit.");
			return handoff;
		}
		catch {
			// Any failure kills the helper and removes the markers before rethrowing.
			handoff.Dispose();
			throw;
		}
	}

	internal void Commit() {
		// Once the helper has exited, nothing would act on the commit file.
		if(helper.HasExited) throw new IOException("Updatevorbereitung wurde beendet.");
		File.WriteAllText(Path.Combine(update.Directory, "commit"), update.Package.Sha256);
		committed = true;
	}

	/// <summary>
	/// Kill or HasExited throws InvalidOperationException when the process is already gone; that is
	/// ignored so the markers are still deleted.
	/// </summary>
	public void Dispose() {
		if(!committed) {
			try {
				if(!helper.HasExited) {
					helper.Kill();
					helper.WaitForExit(2000);
				}
			}
			catch(InvalidOperationException) { }
			File.Delete(Path.Combine(update.Directory, "commit"));
			File.Delete(Path.Combine(update.Directory, "ready"));
		}
		// Only the handle is released here; after Commit the helper process keeps running.
		helper.Dispose();
	}

	internal static ProcessStartInfo InstallerStart(PreparedUpdate update) {
		var result = new ProcessStartInfo(update.SetupPath) {
			UseShellExecute = false,
			CreateNoWindow = true,
			WindowStyle = ProcessWindowStyle.Hidden
		};
		foreach(var argument in new[] {"/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CURRENTUSER", "/NOCLOSEAPPLICATIONS",
			"/NOFORCECLOSEAPPLICATIONS", "/AUTOUPDATE=1", "/DIR=" + UpdateFiles.InstallDirectory})
			result.ArgumentList.Add(argument);
		return result;
	}

	internal static bool ShouldInstallAfterExit(PreparedUpdate update)
		=> File.Exists(Path.Combine(update.Directory, "commit"))
			&& File.ReadAllText(Path.Combine(update.Directory, "commit")) == update.Package.Sha256;

	internal static bool TryRun(string[] args) {
		// False means the process is not in helper mode; true means the caller should stop, even
		// when the input is rejected.
		if(args.Length == 0 || args[0] != "--apply-update") return false;
		var helperStarted = false;
		try {
			if(args.Length != 4 || !int.TryParse(args[1], out var pid) || !long.TryParse(args[2], out var startedTicks))
				return true;
			var directory = Path.GetFullPath(args[3]);
			if(!UpdateFiles.IsOwnedDirectory(directory, UpdateFiles.CacheRoot)
				|| !UpdateFiles.PathEquals(Environment.ProcessPath!, Path.Combine(directory, "UpdateHost.exe")))
				return true;
			var file = Path.Combine(directory, "manifest.json");
			// A manifest larger than 4096 bytes is rejected before it is read.
			if(new FileInfo(file).Length > 4096) return true;
			var update = new PreparedUpdate(directory, UpdatePackage.Parse(File.ReadAllBytes(file)));
			if(!update.Package.IsNewerThan(typeof(Program).Assembly.GetName().Version))
				return true;
			using var process = Process.GetProcessById(pid);
			// Different start ticks mean the id now belongs to another process.
			if(process.StartedTicks != startedTicks
				|| !UpdateFiles.PathEquals(process.MainFile!, UpdateFiles.InstalledExe))
				return true;
			UpdateFiles.Verify(update, CancellationToken.None).GetAwaiter().GetResult();
			// This is written only after every check and Verify succeed, and it is the success
			// signal Prepare waits for.
			File.WriteAllText(Path.Combine(directory, "ready"), "ready");
			process.AwaitExit();
			// The flag is set only after the app has exited, so the catch block restarts the
			// installed app only when it is no longer running.
			helperStarted = true;
			if(!ShouldInstallAfterExit(update)) {
				UpdateFiles.Cleanup(update, UpdateFiles.CacheRoot);
				return true;
			}
			// The files are verified again, because they could change while the helper waited.
			UpdateFiles.Verify(update, CancellationToken.None).GetAwaiter().GetResult();
			using var setup = Process.Start(InstallerStart(update)) ?? throw new IOException("Setup konnte nicht gestartet werden.");
			setup.WaitForExit();
			// If setup fails, the installed app is started again so the user is not left without
			// it.
			if(setup.ExitCode != 0) RestartInstalled();
			UpdateFiles.Cleanup(update, UpdateFiles.CacheRoot);
		}
		catch(Exception error) {
			try {
				Directory.CreateDirectory(UpdateFiles.DataDirectory);
				File.AppendAllText(Path.Combine(UpdateFiles.DataDirectory, "desktop.log"), $"{DateTimeOffset.Now:O} Update: {error}\n");
			}
			catch { }
			if(helperStarted) try { RestartInstalled(); } catch { }
		}
		return true;
	}

	private static void RestartInstalled() {
		if(!File.Exists(UpdateFiles.InstalledExe)) return;
		Process.Start(new ProcessStartInfo(UpdateFiles.InstalledExe) {
			UseShellExecute = false,
			WorkingDirectory = UpdateFiles.InstallDirectory
		});
	}
}
