namespace evveZo.Desktop;

internal static class SceneRotation
{
    /// <summary>
    /// Keeps the current variant until currentUntil, then advances through the catalog.
    /// A newly due remote scene other than the preferred one takes precedence.
    /// </summary>
    internal static string Choose(string current, long currentUntil, string? preferredRemote, string? latestDueRemote, IReadOnlyList<string> catalog, long now)
    {
        if (latestDueRemote is not null && latestDueRemote != preferredRemote) return latestDueRemote;
        if (now < currentUntil) return current;
        var index = -1;
        for (var i = 0; i < catalog.Count; i++) if (catalog[i] == current) { index = i; break; }
        // A current not in the catalog gives index -1 and picks entry 0; an empty catalog keeps
        // current.
        return catalog.Count == 0 ? current : catalog[(index + 1) % catalog.Count];
    }
}
