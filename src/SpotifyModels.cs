namespace evveZo.Desktop;

/// <summary>Plattformfreies Ergebnis eines Spotify-Web-API-Schritts.</summary>
internal sealed record SpotifyResult(SpotifyOutcome Outcome, TimeSpan? RetryAfter = null)
{
    /// <summary>
    /// Shared success result with no retry delay; record equality makes it equal to any other new
    /// Ok result.
    /// </summary>
    internal static readonly SpotifyResult Ok = new(SpotifyOutcome.Ok);
}

/// <summary>Aktives Playback gebündelt: Snapshot, Artwork-URL und Quellgerät.</summary>
internal sealed record SpotifyPlayback(MediaSnapshot Snapshot, string ArtworkUrl, string DeviceId);

/// <summary>Ein Gerät der Spotify-Geräteliste.</summary>
internal sealed record SpotifyDevice(string Id, string Name, string Type, bool Active, bool Restricted);
