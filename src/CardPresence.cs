/*
 * Decides when the now-playing card shows. A hide mode either turns the card off or records the
 * current track. HiddenTrackAfter clears that record once a different non-empty track arrives.
 */
using System.Drawing;

namespace evveZo.Desktop;

internal static class CardPresence
{
    internal static readonly string[] HideChoices = ["ask", "track", "permanent"];

    internal static string NormalizeChoice(string? value)
        => value is "track" or "permanent" ? value : "ask";

    /// Setzt das einmalige Ausblenden zurück, sobald ein anderer Titel anliegt.
    internal static string? HiddenTrackAfter(string? hiddenTrack, string? currentTrack)
        => hiddenTrack is not null
           && !string.IsNullOrEmpty(currentTrack)
           && currentTrack != hiddenTrack
            ? null
            : hiddenTrack;

    /// <summary>
    /// Preview overrides a hidden track and idleness, but a disabled card never shows.
    /// </summary>
    internal static bool Visible(
        bool enabled,
        string? hiddenTrack,
        bool idle,
        bool preview)
        => enabled && (preview || (hiddenTrack is null && !idle));

    internal static (bool Enabled, string HiddenTrack) Hide(string mode, string currentTrack)
        => mode == "permanent" ? (false, null!) : (true, currentTrack ?? "");

    /// <summary>
    /// Any unrecognised size, null included, falls back to 88 by 44.
    /// </summary>
    internal static Size ChipSize(string size)
        => size switch
        {
            "small" => new Size(80, 40),
            "large" => new Size(100, 50),
            _ => new Size(88, 44)
        };
}
