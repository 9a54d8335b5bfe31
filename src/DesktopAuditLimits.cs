namespace evveZo.Desktop;

/// <summary>
/// The pointer audit records for 90 000 ms and at most 2048 records, with one wheel sequence at a
/// time and at most eight in all.
/// </summary>
internal static class DesktopAuditLimits
{
    internal const long DurationMs = 90_000;
    internal const int MaximumRecords = 2048;
    internal const int MaximumSequences = 8;

    /// <summary>A clock reading before the start counts as inactive.</summary>
    internal static bool Active(long started, long now, int records) =>
        now >= started && now - started < DurationMs && records < MaximumRecords;

    internal static bool CanStartSequence(int count, bool pending) => !pending && count < MaximumSequences;
}
