/*
 * Wraps a linked Spotify account for playback control, using tokens loaded from a
 * SpotifyTokenStore at construction. Every Web API call goes through Api, which gets a bearer
 * token from AccessToken, sends the request and maps the HTTP status to a SpotifyResult. Playback
 * and Devices parse the JSON replies into snapshots, while Command and Transfer only report the
 * outcome. Artwork downloads cover bytes outside Api, without a bearer token, and only for URLs
 * that pass SafeArtworkUrl. The tokens field is the shared state: Disconnect and EnsureClient
 * clear it, and a refresh is serialized by refreshLock.
 */
using System.Net.Http;
using System.Text.Json;

namespace evveZo.Desktop;

/// <summary>
/// Verbundenes Spotify-Konto (Kopplung „<c>me</c>"): aktives Ger&auml;t, Steuerung, Verschieben und Cover
/// &uuml;ber die Spotify-Web-API, Token per PKCE (kein Geheimnis). HTTP-Fehler werden klassifiziert,
/// ein 401 wird einmal nach erzwungenem Refresh wiederholt.
/// </summary>
internal sealed partial class SpotifyAccount : IDisposable
{
    internal const string TokenEndpoint = "https://accounts.spotify.com/api/token";
    internal const string ApiBase = "https://api.spotify.com/v1/";

    /// <summary>
    /// One client is reused for API, token and cover requests, and Dispose releases it.
    /// </summary>
    private readonly HttpClient http;
    private readonly SpotifyTokenStore store;
    private readonly Func<DateTimeOffset> clock;
    /// <summary>
    /// Allows a single refresh at a time, so parallel callers with an expiring token do not each
    /// spend the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim refreshLock = new(1, 1);
    private SpotifyTokens? tokens;

    /// <summary>
    /// Tests can pass a handler and a clock. Without a handler, redirects are turned off and pooled
    /// connections are recycled every five minutes. Any request taking longer than 15 seconds times
    /// out.
    /// </summary>
    internal SpotifyAccount(SpotifyTokenStore store, HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? clock = null)
    {
        this.store = store;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        var messageHandler = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        http = new HttpClient(messageHandler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("evveZoWorlds/2.4");
        tokens = store.Load();
    }

    internal bool Linked => tokens != null;
    internal string? LinkedClientId => tokens?.ClientId;

    internal void EnsureClient(string clientId)
    {
        if (tokens != null && tokens.ClientId != clientId) Disconnect(); // andere App = anderes Konto-Client
    }

    /// <summary>
    /// Clears both the in-memory tokens and the stored copy, so Linked is false afterwards and a
    /// restart does not reload the old link.
    /// </summary>
    internal void Disconnect()
    {
        tokens = null;
        store.Delete();
    }

    internal async Task<SpotifyResult> ExchangeCode(string clientId, string code, string redirectUri,
        string verifier, CancellationToken cancellation = default)
        => await TokenRequest(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code,
            ["redirect_uri"] = redirectUri, ["client_id"] = clientId, ["code_verifier"] = verifier
        }, clientId, null, cancellation);

    /// <summary>
    /// Returns the cached token while it is valid for at least another 60 seconds. For example,
    /// with ExpiresAtMs 1,000,000 and a clock of 950,000, 940,000 is not greater than 950,000, so a
    /// refresh runs. A null result means either not linked or a refresh that did not succeed.
    /// </summary>
    internal async Task<string?> AccessToken(CancellationToken cancellation = default, bool forceRefresh = false)
    {
        var current = tokens;
        if (current == null) return null;
        if (!forceRefresh && current.ExpiresAtMs - 60000 > clock().ToUnixTimeMilliseconds())
            return current.AccessToken;
        await refreshLock.WaitAsync(cancellation);
        try
        {
            // The check runs again after the lock is taken, because another caller may have
            // refreshed or disconnected while this one was waiting.
            current = tokens;
            if (current == null) return null;
            if (!forceRefresh && current.ExpiresAtMs - 60000 > clock().ToUnixTimeMilliseconds())
                return current.AccessToken; // parallel erneuert
            var result = await TokenRequest(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = current.RefreshToken,
                ["client_id"] = current.ClientId
            }, current.ClientId, current.RefreshToken, cancellation);
            // Only a successful token request hands back a token, and it is read from the tokens
            // field at that moment.
            return result.Outcome == SpotifyOutcome.Success ? tokens?.AccessToken : null;
        }
        finally
        {
            refreshLock.Release();
        }
    }

    /// <summary>
    /// Makes at most two attempts. A 401 on the first attempt retries with forced refresh, while a
    /// second 401 is reported as Unavailable. If there is no token at all, the result is NotLinked
    /// when unlinked and Unavailable when the refresh failed.
    /// </summary>
    private async Task<(SpotifyResult Result, string? Body)> Api(HttpMethod method, string path,
        string? json, CancellationToken cancellation)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            string? token = await AccessToken(cancellation, attempt > 0); // zweiter Durchlauf: Refresh erzwingen
            if (token == null)
                return (new SpotifyResult(tokens == null ? SpotifyOutcome.NotLinked : SpotifyOutcome.Unavailable), null);
            using HttpRequestMessage request = new(method, ApiBase + path);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // A PUT or POST without JSON still gets an empty body, so the request carries a
            // zero-length content.
            if (json != null) request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            else if (method != HttpMethod.Get) request.Content = new ByteArrayContent(Array.Empty<byte>());
            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, cancellation);
            }
            catch (Exception exception) when ((exception is HttpRequestException
                                               || exception is TaskCanceledException)
                                              && !cancellation.IsCancellationRequested)
            {
                return (new SpotifyResult(SpotifyOutcome.Unavailable), null);
            }
            using (response)
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
                    continue;
                string body = response.Content == null ? "" : await response.Content.ReadAsStringAsync(cancellation);
                // Any reply body longer than 524,288 characters is rejected as Unavailable, even
                // with a success status.
                if (body.Length > 512 * 1024)
                    return (new SpotifyResult(SpotifyOutcome.Unavailable), null);
                switch ((int)response.StatusCode)
                {
                    case 200 or 201 or 202 or 204:
                        return (SpotifyResult.Ok, body);
                    case 401:
                        return (new SpotifyResult(SpotifyOutcome.Unavailable), null);
                    // On a write call, any 403 counts as PremiumRequired. On a GET, only a body
                    // containing PREMIUM_REQUIRED does, and other 403s become Failed.
                    case 403:
                        return (new SpotifyResult(body.Contains("PREMIUM_REQUIRED", StringComparison.Ordinal)
                            || method != HttpMethod.Get ? SpotifyOutcome.PremiumRequired : SpotifyOutcome.Failed), null);
                    // A 404 from a write call, or a body naming NO_ACTIVE_DEVICE, becomes
                    // NoPlayback. Otherwise it becomes Unavailable.
                    case 404:
                        return (new SpotifyResult(body.Contains("NO_ACTIVE_DEVICE", StringComparison.Ordinal)
                            || method != HttpMethod.Get ? SpotifyOutcome.NoPlayback : SpotifyOutcome.Unavailable), null);
                    case 429:
                        // The Retry-After delta is clamped to between 1 second and 10 minutes, and
                        // defaults to 30 seconds when absent. For example, 0.5 s becomes 1 s and
                        // 20 min becomes 10 min.
                        TimeSpan wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(30);
                        return (new SpotifyResult(SpotifyOutcome.RateLimited,
                            wait < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1)
                            : wait > TimeSpan.FromMinutes(10) ? TimeSpan.FromMinutes(10) : wait), null);
                    default:
                        return (new SpotifyResult(SpotifyOutcome.Unavailable), null); // 500: verstreichen lassen
                }
            }
        }
        return (new SpotifyResult(SpotifyOutcome.Unavailable), null);
    }

    /// <summary>Aktuelle Wiedergabe als Now-Playing-Snapshot (<c>null</c>-Items = nichts spielt).</summary>
    internal async Task<(SpotifyResult Result, SpotifyPlayback? Playback)> Playback(CancellationToken cancellation = default)
    {
        // Episodes are requested along with tracks, so podcasts fill item as well.
        var (result, body) = await Api(HttpMethod.Get, "me/player?additional_types=track,episode", null, cancellation);
        if (result.Outcome != SpotifyOutcome.Success) return (result, null);
        if (string.IsNullOrWhiteSpace(body)) return (result, new SpotifyPlayback(null, null, null)); // 204: nichts spielt
        try
        {
            // Parse errors from unexpected JSON shapes are caught below and turn an otherwise
            // successful call into Failed.
            return (result, ParsePlayback(body, clock()));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
                                          or KeyNotFoundException)
        {
            return (new SpotifyResult(SpotifyOutcome.Failed), null);
        }
    }

    /// <summary>
    /// Builds the snapshot from the player JSON. A track is recognised by its artists array and
    /// takes its album and images from album. Anything else is read as an episode, using the show's
    /// publisher and name, with the item's images preferred over the show's.
    /// </summary>
    internal static SpotifyPlayback ParsePlayback(string body, DateTimeOffset now)
    {
        using JsonDocument document = JsonDocument.Parse(body);
        var root = document.RootElement;
        if (!root.TryGetProperty("item", out var item) || item.ValueKind != JsonValueKind.Object)
            return new SpotifyPlayback(null, null, DeviceId(root)); // Werbung o. &auml;.: nichts spielt
        var title = ReadString(item, "name");
        string artist, album = "";
        JsonElement images = default;
        if (item.TryGetProperty("artists", out var artists) && artists.ValueKind == JsonValueKind.Array)
        {
            // At most four non-empty artist names are joined with commas, and nameless entries are
            // dropped before the limit applies.
            artist = string.Join(", ", artists.EnumerateArray().Select(a => ReadString(a, "name")).Where(n => n.Length > 0).Take(4));
            if (item.TryGetProperty("album", out var albumObj) && albumObj.ValueKind == JsonValueKind.Object)
            {
                album = ReadString(albumObj, "name");
                albumObj.TryGetProperty("images", out images);
            }
        }
        else // Podcast-Episode
        {
            var show = item.TryGetProperty("show", out var showObj) && showObj.ValueKind == JsonValueKind.Object
                ? showObj : default;
            artist = show.ValueKind == JsonValueKind.Object ? ReadString(show, "publisher") : "";
            album = show.ValueKind == JsonValueKind.Object ? ReadString(show, "name") : "";
            if (!item.TryGetProperty("images", out images) && show.ValueKind == JsonValueKind.Object)
                show.TryGetProperty("images", out images);
        }
        bool isPlaying = root.TryGetProperty("is_playing", out var playing) && playing.ValueKind == JsonValueKind.True;
        // A missing or non-numeric progress_ms counts as position 0.
        double position = root.TryGetProperty("progress_ms", out var progress) && progress.ValueKind == JsonValueKind.Number && progress.TryGetDouble(out var p) ? p : 0;
        double duration = item.TryGetProperty("duration_ms", out var length) && length.TryGetDouble(out var d) ? d : 0;
        string? device = null;
        bool restricted = false;
        if (root.TryGetProperty("device", out var deviceElement) && deviceElement.ValueKind == JsonValueKind.Object)
        {
            // Device name and restriction are only read when device is an object. A restricted
            // device disables all three playback controls below.
            device = NowPlayingRules.Clean(ReadString(deviceElement, "name"));
            restricted = deviceElement.TryGetProperty("is_restricted", out var restrictedValue)
                         && restrictedValue.ValueKind == JsonValueKind.True;
        }
        string? artworkKey = null;
        if (images.ValueKind == JsonValueKind.Array)
        {
            // mittlere Kante (~300 px) bevorzugen: genug f&uuml;r Karte und Overlay-Vollbild, kleine Datei
            artworkKey = images.EnumerateArray()
                .Select(i => (Url: ReadString(i, "url"), Width: i.TryGetProperty("width", out var w) && w.ValueKind == JsonValueKind.Number && w.TryGetInt32(out var v) ? v : 0))
                .Where(i => SafeArtworkUrl(i.Url))
                .OrderBy(i => i.Width >= 200 ? i.Width : 10000 + (1000 - i.Width)) // ~300 px bevorzugen
                .ToList()
                .FirstOrDefault().Url; // null, wo nichts taugt
        }
        var media = new MediaSnapshot
        {
            Source = MediaSource.SpotifyAccount, AppId = "spotify-account", AppName = "Spotify",
            Title = NowPlayingRules.Clean(title).Length == 0 ? "Unbekannter Titel" : NowPlayingRules.Clean(title),
            Artist = NowPlayingRules.Clean(artist), Album = NowPlayingRules.Clean(album),
            Status = isPlaying ? MediaStatus.Playing : MediaStatus.Paused,
            PositionMs = Math.Max(0, duration > 0 ? Math.Min(position, duration) : position),
            DurationMs = Math.Max(0, duration), SampledAtMs = now.ToUnixTimeMilliseconds(),
            CanPlayPause = !restricted, CanNext = !restricted, CanPrevious = !restricted,
            Device = string.IsNullOrEmpty(device) ? null : device, ArtworkKey = artworkKey
        };
        return new SpotifyPlayback(media, artworkKey, DeviceId(root));
    }

    private static string? DeviceId(JsonElement root)
        => root.TryGetProperty("device", out var d) && d.ValueKind == JsonValueKind.Object
           && d.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                ? i.GetString() : null;

    /// <summary>Nur vertrauenswürdige Cover-Hosts laden; alles andere verwerfen (UI bleibt blank).</summary>
    internal static bool SafeArtworkUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0
           && (uri.Host == "i.scdn.co" || uri.Host.EndsWith(".scdn.co", StringComparison.OrdinalIgnoreCase)
               || uri.Host.EndsWith(".spotifycdn.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>Geräte des/der verbundenen Acounts (max. 20).</summary>
    internal async Task<(SpotifyResult Result, IReadOnlyList<SpotifyDevice> Devices)> Devices(
        CancellationToken cancellation = default)
    {
        // An empty successful body gives an empty list with the Success result.
        var (result, body) = await Api(HttpMethod.Get, "me/player/devices", null, cancellation);
        if (result.Outcome != SpotifyOutcome.Success || string.IsNullOrWhiteSpace(body))
            return (result, Array.Empty<SpotifyDevice>());
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            List<SpotifyDevice> list = new();
            // Only the first 20 entries are read. Entries whose id is missing, not a string, empty
            // or longer than 128 characters are skipped.
            foreach (var device in document.RootElement.GetProperty("devices").EnumerateArray().Take(20))
            {
                var id = device.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.String
                         ? i.GetString() : null;
                if (string.IsNullOrEmpty(id) || id.Length > 128) continue;
                // A missing name, or a name or type that is not a string, throws. That makes the
                // whole call Failed instead of skipping the entry.
                list.Add(new SpotifyDevice(id, NowPlayingRules.Clean(device.GetProperty("name").GetString()),
                    NowPlayingRules.Clean(device.TryGetProperty("type", out var type) ? type.GetString() : ""),
                    device.TryGetProperty("is_active", out var active) && active.ValueKind == JsonValueKind.True,
                    device.TryGetProperty("is_restricted", out var restricted) && restricted.ValueKind == JsonValueKind.True));
            }
            return (result, list);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
                                          or KeyNotFoundException)
        {
            return (new SpotifyResult(SpotifyOutcome.Failed), Array.Empty<SpotifyDevice>());
        }
    }

    /// <summary>
    /// Only play, pause, next and previous are accepted. Any other text throws ArgumentException
    /// rather than returning a result.
    /// </summary>
    internal async Task<SpotifyResult> Command(string command, CancellationToken cancellation = default)
    {
        var (method, path) = command switch
        {
            "play" => (HttpMethod.Put, "me/player/play"),
            "pause" => (HttpMethod.Put, "me/player/pause"),
            "next" => (HttpMethod.Post, "me/player/next"),
            "previous" => (HttpMethod.Post, "me/player/previous"),
            _ => throw new ArgumentException("Unbekannter Befehl.", nameof(command))
        };
        return (await Api(method, path, null, cancellation)).Result;
    }

    internal async Task<SpotifyResult> Transfer(string deviceId, bool play, CancellationToken cancellation = default)
    {
        // Uses the same id limits as Devices, so an id outside them fails without a request.
        if (string.IsNullOrEmpty(deviceId) || deviceId.Length > 128)
            return new SpotifyResult(SpotifyOutcome.Failed);
        // Produces a JSON body with device_ids holding the single id and a play flag.
        string json = JsonSerializer.Serialize(new { device_ids = new[] { deviceId }, play });
        return (await Api(HttpMethod.Put, "me/player", json, cancellation)).Result;
    }

    /// <summary>Cover-Bytes zu einer <see cref="SafeArtworkUrl"/>-Adresse; <c>null</c> = blank (2 MiB Deckel).</summary>
    internal async Task<byte[]?> Artwork(string url, CancellationToken cancellation = default)
    {
        if (!SafeArtworkUrl(url)) return null;
        try
        {
            // Only the headers are awaited first, so a too-large Content-Length can be refused
            // before any body is read.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 2 * 1024 * 1024)
                return null;
            await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
            using var memory = new MemoryStream();
            byte[] buffer = new byte[16 * 1024];
            int count;
            // The body is copied in 16 KiB chunks and abandoned once it passes 2,097,152 bytes.
            // This covers replies that have no Content-Length or send more than they declared.
            while ((count = await stream.ReadAsync(buffer, cancellation)) > 0)
            {
                memory.Write(buffer, 0, count);
                if (memory.Length > 2 * 1024 * 1024) return null;
            }
            return memory.ToArray();
        }
        catch (Exception exception) when ((exception is HttpRequestException || exception is TaskCanceledException
                                           || exception is IOException) && !cancellation.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose()
    {
        http.Dispose();
        refreshLock.Dispose();
    }

    /// <summary>
    /// Gives an empty string when the property is missing or not a JSON string, so callers can use
    /// Length checks without null tests.
    /// </summary>
    internal static string ReadString(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
}
