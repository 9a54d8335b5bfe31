/*
 * Runs a background loop that, 30 seconds after Start and then 30 seconds after each pass, either
 * hands an already downloaded update to the apply callback or, when a check is due, fetches the
 * manifest, downloads a newer package and keeps it as pending. The next check time is saved to a
 * schedule file, so a restart does not check again at once. Each status change is pushed through
 * the changed callback. Disabling cancels the running transfer and makes the loop delete a pending
 * update. Dispose stops the loop and deletes pending files unless MarkCommitted was called.
 */
using System.IO;
using System.Text.Json;

namespace evveZo.Desktop;

internal sealed class AutoUpdater : IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly HttpClient client = UpdateTransfer.CreateClient();
    private readonly string scheduleFile = Path.Combine(UpdateFiles.DataDirectory, "update-schedule.json");
    private readonly Action changed;
    private readonly Func<PreparedUpdate, Task<bool>> apply;
    /// <summary>
    /// Token source of the check or download now running, or null between passes; SetEnabled(false)
    /// cancels it to abort only that transfer while the loop goes on.
    /// </summary>
    private CancellationTokenSource? operation;
    private DateTimeOffset nextCheck;
    private PreparedUpdate? pending;
    /// <summary>
    /// Volatile because SetEnabled writes it from the caller's thread while the background loop
    /// reads it.
    /// </summary>
    private volatile bool enabled;
    private bool disposed;
    private bool committed;
    internal bool Supported { get; }
    internal string Status { get; private set; }
    internal AutoUpdater(bool supported, bool enabled, Action changed, Func<PreparedUpdate, Task<bool>> apply)
    {
        Supported = supported;
        this.enabled = enabled; this.changed = changed; this.apply = apply; Status = supported ? "idle" : "unsupported";
        if (supported)
        {
            try
            {
                var stored = JsonSerializer.Deserialize<DateTimeOffset>(File.ReadAllText(scheduleFile));
                // Caps a stored time at six hours from now, so a stored time two days ahead
                // becomes now plus six hours. If the file is missing or unreadable, nextCheck
                // keeps its default minimum value and the first pass checks at once.
                nextCheck = stored > DateTimeOffset.UtcNow.AddHours(6) ? DateTimeOffset.UtcNow.AddHours(6) : stored;
            }
            catch { }
        }
    }
    /// <summary>
    /// The task is discarded, so Run has to catch its own exceptions.
    /// </summary>
    internal void Start() { if (Supported) _ = Run(); }
    internal void SetEnabled(bool value)
    {
        enabled = value;
        // Run's first cancellation handler then reports idle, and its next pass deletes any
        // pending update.
        if (!value) operation?.Cancel();
        SetStatus(Supported ? "idle" : "unsupported");
    }
    internal void SetStatus(string status) { Status = status; changed(); }
    internal void MarkCommitted() => committed = true;
    private async Task Run()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token);
            try
            {
                UpdateFiles.CleanupStale();
            }
            catch (Exception error) { Program.Log(error); }
            while (!lifetime.IsCancellationRequested)
            {
                try
                {
                    if (!enabled && pending != null) { UpdateFiles.Cleanup(pending, UpdateFiles.CacheRoot); pending = null; }
                    // True ends the loop for good; false keeps pending, so applying is tried again
                    // on the next pass.
                    if (enabled && pending != null) { if (await apply(pending)) return; }
                    else if (enabled && DateTimeOffset.UtcNow >= nextCheck)
                    {
                        nextCheck = DateTimeOffset.UtcNow.AddHours(6);
                        // The new time is written through a temporary file and an overwriting move
                        // before any network work, so a check that fails or is cancelled still
                        // waits six hours.
                        File.WriteAllText(scheduleFile + ".tmp", JsonSerializer.Serialize(nextCheck)); File.Move(scheduleFile + ".tmp", scheduleFile, true);
                        // Linked to lifetime, so both Dispose and SetEnabled(false) cancel this
                        // pass's transfer.
                        using var current = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                        operation = current; SetStatus("checking");
                        var version = typeof(Program).Assembly.GetName().Version!;
                        var package = await UpdateTransfer.Check(client, version, current.Token);
                        if (package == null) { SetStatus("idle"); }
                        else
                        {
                            SetStatus("downloading");
                            pending = await UpdateTransfer.Download(client, package, UpdateFiles.CacheRoot, current.Token);
                            // A cancellation that arrives just as Download returns still throws
                            // here, so pending stays set and is deleted on a later pass while
                            // disabled.
                            current.Token.ThrowIfCancellationRequested(); SetStatus("ready");
                        }
                    }
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested) { SetStatus("idle"); }
                catch (OperationCanceledException) { }
                catch (Exception error) { Program.Log(error); SetStatus("error"); if (pending != null) { UpdateFiles.Cleanup(pending, UpdateFiles.CacheRoot); pending = null; } }
                finally { operation = null; }
                await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token);
            }
        }
        catch (OperationCanceledException) { }
    }
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        lifetime.Cancel();
        operation?.Cancel(); client.Dispose();
        // The downloaded files are deleted unless MarkCommitted was called.
        if (!committed && pending != null) UpdateFiles.Cleanup(pending, UpdateFiles.CacheRoot);
    }
}
