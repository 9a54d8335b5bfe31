/*
 * Turns system media session views into MediaSnapshot records and chooses one to display. Map
 * cleans text, converts the numeric status and projects the position forward for playing sessions.
 * Select orders candidates by Rank. IsOwnSession lets callers exclude the program's own sessions,
 * and MatchingSystemSpotify pairs an account snapshot with a system Spotify session.
 */
namespace evveZo.Desktop;

internal sealed record MediaSnapshot
{
    public required MediaSource Source { get; init; }
    public required string AppId { get; init; }
    public string AppName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Album { get; init; } = "";
    public MediaStatus Status { get; init; }
    public double PositionMs { get; init; }
    public double DurationMs { get; init; }
    public long SampledAtMs { get; init; }
    public bool CanPlayPause { get; init; }
    public bool CanNext { get; init; }
    public bool CanPrevious { get; init; }
    public string? Device { get; init; }
    public string? ArtworkKey { get; init; }
    public bool IsSpotify
        => Source == MediaSource.SpotifyAccount || NowPlayingRules.IsSpotifyApp(AppId);
    /// <summary>
    /// Fields are joined with the U+001F unit separator. Clean strips control characters from
    /// mapped fields, so the separator cannot occur inside them and keys stay unambiguous.
    /// </summary>
    public string TrackKey => $"{Title}\u001f{Artist}\u001f{Album}";
}

internal sealed record MediaSessionView
{
    public required string AppUserModelId { get; init; }
    public string? Title { get; init; }
    public string? Artist { get; init; }
    public string? AlbumTitle { get; init; }
    public string? AlbumArtist { get; init; }
    public int PlaybackStatus { get; init; }
    public TimeSpan StartTime { get; init; }
    public TimeSpan EndTime { get; init; }
    public TimeSpan Position { get; init; }
    public DateTimeOffset LastUpdatedTime { get; init; }
    public bool IsPlayEnabled { get; init; }
    public bool IsPauseEnabled { get; init; }
    public bool IsPlayPauseToggleEnabled { get; init; }
    public bool IsNextEnabled { get; init; }
    public bool IsPreviousEnabled { get; init; }
    public bool IsCurrent { get; init; }
}

internal static class NowPlayingRules
{
    internal const int MaxText = 200;

    internal static bool IsSpotifyApp(string appId)
        => !string.IsNullOrEmpty(appId)
           && appId.Contains("spotify", StringComparison.OrdinalIgnoreCase);

    internal static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        // Control characters are removed first, then whitespace is trimmed, then the value is
        // truncated. A 250-character value keeps its first 200 characters once surrounding
        // whitespace is gone.
        var cleaned = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return cleaned.Length <= MaxText ? cleaned : cleaned[..MaxText];
    }

    internal static string FriendlyAppName(string appId)
    {
        if (IsSpotifyApp(appId)) return "Spotify";
        var lower = appId.ToLowerInvariant();
        if (lower.Contains("msedge")) return "Microsoft Edge";
        if (lower.Contains("chrome")) return "Chrome";
        if (lower.Contains("firefox")) return "Firefox";
        if (lower.Contains("zunemusic") || lower.Contains("media.player"))
            return "Medienwiedergabe";
        if (lower.Contains("vlc")) return "VLC";
        if (lower.Contains("itunes") || lower.Contains("applemusic")) return "Apple Music";
        if (lower.Contains("tidal")) return "TIDAL";
        if (lower.Contains("deezer")) return "Deezer";

        // Foo.Bar_abc!App becomes Foo.Bar_abc, then Foo.Bar, then Bar. C:\Apps\player.exe becomes
        // player.
        var name = appId.Split('!')[0];
        name = name.Contains('_') ? name[..name.IndexOf('_')] : name;
        name = name.Split('\\', '/').Last();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        if (name.Contains('.')) name = name.Split('.').Last();
        // An id that reduces to nothing, such as one starting with an underscore, is labelled
        // Medien.
        return Clean(name.Length == 0 ? "Medien" : name);
    }

    internal static MediaSnapshot? Map(MediaSessionView view, DateTimeOffset now)
    {
        var title = Clean(view.Title);
        var artist = Clean(string.IsNullOrWhiteSpace(view.Artist)
            ? view.AlbumArtist : view.Artist);
        // Sessions with neither title nor artist are dropped. A session with only an artist,
        // possibly taken from AlbumArtist, gets the placeholder title.
        if (title.Length == 0 && artist.Length == 0) return null;
        var status = view.PlaybackStatus switch
        {
            4 => MediaStatus.Playing,
            5 => MediaStatus.Paused,
            _ => MediaStatus.Stopped
        };
        // Spans are measured from StartTime and clamped at zero, so an end time before the start
        // gives duration 0.
        var duration = Math.Max(0, (view.EndTime - view.StartTime).TotalMilliseconds);
        var position = Math.Max(0, (view.Position - view.StartTime).TotalMilliseconds);
        var sampled = view.LastUpdatedTime;
        // A missing or future timestamp counts as sampled now, which keeps the elapsed time added
        // below non-negative.
        if (sampled == default || sampled > now) sampled = now;
        if (status == MediaStatus.Playing)
        {
            // A playing session is advanced by the time since its last update. For example, 30000
            // ms reported 5 s ago becomes 35000 ms sampled now. Paused sessions keep their
            // original sample time.
            position += (now - sampled).TotalMilliseconds;
            sampled = now;
        }
        // Clamping applies only when a duration is known; otherwise a duration of 0 would pin the
        // position at 0.
        if (duration > 0) position = Math.Min(position, duration);
        return new MediaSnapshot
        {
            Source = MediaSource.System,
            AppId = view.AppUserModelId,
            AppName = FriendlyAppName(view.AppUserModelId),
            Title = title.Length == 0 ? "Unbekannter Titel" : title,
            Artist = artist,
            Album = Clean(view.AlbumTitle),
            Status = status,
            PositionMs = Math.Round(position),
            DurationMs = Math.Round(duration),
            SampledAtMs = sampled.ToUnixTimeMilliseconds(),
            CanPlayPause = view.IsPlayPauseToggleEnabled
                           || view.IsPlayEnabled
                           || view.IsPauseEnabled,
            CanNext = view.IsNextEnabled,
            CanPrevious = view.IsPreviousEnabled
        };
    }

    /// <summary>
    /// The length check matters because EndsWith with an empty string always matches.
    /// </summary>
    internal static bool IsOwnSession(string appId, string ownExecutable)
        => appId.Contains("evvezo", StringComparison.OrdinalIgnoreCase)
           || (ownExecutable.Length > 0
               && appId.EndsWith(ownExecutable, StringComparison.OrdinalIgnoreCase))
           || appId.Contains("msedgewebview2", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Weights are spaced so that status dominates, then capability, then source. A playing Spotify
    /// account snapshot scores 3310 and a paused system one 2200. System sessions get 200 whatever
    /// currentAppId is, so currentAppId only lifts other sources.
    /// </summary>
    private static int Rank(MediaSnapshot snapshot, string? currentAppId)
    {
        var status = snapshot.Status == MediaStatus.Playing ? 3000
                     : snapshot.Status == MediaStatus.Paused ? 2000 : 1000;
        var capability = snapshot.IsSpotify ? 300
            : snapshot.Source == MediaSource.System ? 200
            : snapshot.AppId == currentAppId ? 100 : 0;
        var source = snapshot.Source == MediaSource.SpotifyAccount ? 10 : 0;
        return status + capability + source;
    }

    /// <summary>
    /// OfType drops null entries. Equal ranks keep input order, so the earliest wins, and an empty
    /// input returns null.
    /// </summary>
    internal static MediaSnapshot? Select(
        IEnumerable<MediaSnapshot> candidates,
        string? currentAppId = null)
        => candidates.OfType<MediaSnapshot>()
            .Select((snapshot, index) => (snapshot, index))
            .OrderByDescending(item => Rank(item.snapshot, currentAppId))
            .ThenBy(item => item.index)
            .Select(item => item.snapshot)
            .FirstOrDefault();

    /// <summary>
    /// Returns the first system Spotify session whose title equals the account's title, ignoring
    /// case, or null.
    /// </summary>
    internal static MediaSnapshot? MatchingSystemSpotify(
        MediaSnapshot account,
        IEnumerable<MediaSnapshot> system)
        => system.FirstOrDefault(s =>
            s.Source == MediaSource.System
            && s.IsSpotify
            && string.Equals(s.Title, account.Title, StringComparison.OrdinalIgnoreCase));
}
