/*
 * Handles a two-step session end. Query saves pending work once. A confirmed End starts quit
 * exactly once, while an unconfirmed End re-arms Query unless quitting has already begun.
 */
namespace evveZo.Desktop;

internal sealed class SessionEndPolicy(Action savePending, Func<Task> quit, Action<Exception> log)
{
    internal const int QueryMessage = 0x0011;
    internal const int EndMessage = 0x0016;
    private bool queried;
    private bool ending;
    internal Task Completion { get; private set; } = Task.CompletedTask;

    internal void Query()
    {
        if (queried || ending) return;
        queried = true;
        try { savePending(); } catch (Exception ex) { log(ex); }
    }

    internal void End(bool confirmed)
    {
        if (!confirmed) { if (!ending) queried = false; return; }
        if (ending) return;
        ending = true;
        // Completion exposes the running quit so callers can await it; failures go to log rather
        // than to the caller.
        Completion = Finish();
    }

    private async Task Finish()
    {
        // The native handler returns immediately; quitting continues afterwards.
        await Task.Yield();
        try { await quit(); }
        catch (Exception ex) { log(ex); }
    }
}
