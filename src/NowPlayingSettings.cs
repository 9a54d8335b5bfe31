/*
 * Keeps the allowed position and size names for the now-playing card, repairs stored preferences
 * to accepted values, and computes the card's screen rectangle and target display. Normalize
 * resets unknown names to defaults rather than rejecting them.
 */
namespace evveZo.Desktop;

using System.Drawing;

internal static class NowPlayingSettings
{
    internal static readonly string[] Positions = ["bottom-right", "bottom-left", "top-right", "top-left"];
    internal static readonly string[] Sizes = ["small", "medium", "large"];

    /// <summary>
    /// Unknown names, including "custom", get the medium size.
    /// </summary>
    internal static Size BaseSize(string size) => size switch
    {
        "small" => new Size(300, 92),
        "large" => new Size(440, 132),
        _ => new Size(360, 108)
    };

    /// <summary>
    /// Requires exactly 32 hex digits. IsHexDigit accepts either case, so Normalize lowercases the
    /// value first.
    /// </summary>
    internal static bool ValidClientId(string? value) =>
        value is { Length: 32 } && value.All(Uri.IsHexDigit);

    internal static void Normalize(NativePreferences preferences)
    {
        if (!Positions.Contains(preferences.NowPlayingPosition) &&
            preferences.NowPlayingPosition != "custom")
            preferences.NowPlayingPosition = "bottom-right";
        preferences.NowPlayingSpots = CardMove.Normalize(preferences.NowPlayingSpots);
        if (!Sizes.Contains(preferences.NowPlayingSize) &&
            preferences.NowPlayingSize != "custom")
            preferences.NowPlayingSize = "medium";
        preferences.NowPlayingScales = CardScale.Normalize(preferences.NowPlayingScales);
        preferences.NowPlayingHideChoice =
            CardPresence.NormalizeChoice(preferences.NowPlayingHideChoice);
        var custom = preferences.NowPlayingDisplay;
        // A null or empty value, one over 64 characters, or one with any control character resets
        // the display choice to null.
        if (custom is null or { Length: 0 or > 64 } || custom.Any(char.IsControl))
            preferences.NowPlayingDisplay = null;
        if (preferences.SpotifyClientId is not null)
        {
            var clientId = preferences.SpotifyClientId.Trim().ToLowerInvariant();
            preferences.SpotifyClientId = ValidClientId(clientId) ? clientId : null;
        }
    }
    internal static Rectangle Place(Rectangle workingArea, Size size, string position, int margin)
    {
        // Each side is clamped to the area minus both margins, and never below 1. For example,
        // area 1920x1040 at the origin, size 360x108, margin 16 and bottom-right give left 1544
        // and top 916.
        var width = Math.Min(size.Width, Math.Max(1, workingArea.Width - 2 * margin));
        var height = Math.Min(size.Height, Math.Max(1, workingArea.Height - 2 * margin));
        // Any position not ending in "left" goes right, and any not starting with "top" goes
        // bottom, so "custom" lands bottom-right.
        var left = position.EndsWith("left", StringComparison.Ordinal)
            ? workingArea.Left + margin
            : workingArea.Right - margin - width;
        var top = position.StartsWith("top", StringComparison.Ordinal)
            ? workingArea.Top + margin
            : workingArea.Bottom - margin - height;
        return new Rectangle(left, top, width, height);
    }

    internal static int DisplayIndex(
        IReadOnlyList<(string Name, bool Primary)> displays,
        string? configured)
    {
        // An exact name match wins first, then the first primary display, else 0, which is
        // returned even for an empty list.
        if (configured is not null)
            for (var index = 0; index < displays.Count; index += 1)
                if (displays[index].Name == configured) return index;
        for (var index = 0; index < displays.Count; index += 1)
            if (displays[index].Primary) return index;
        return 0;
    }
}
