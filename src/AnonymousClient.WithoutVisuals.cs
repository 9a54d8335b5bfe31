/*
 * Keeps an anonymous session with an HTTP relay, polls it for short-lived events, sends the user's
 * own signals, and reports everything through the broadcast callback as anonymous objects. Start
 * launches one background loop. Under a single-permit semaphore shared with signal sends and
 * scene-token requests, the loop renews the session when needed, fetches events after a cursor,
 * and fetches a direction plan at most once per five minutes. Session replaces the token, its
 * local expiry and the cursor, and clears the record of this client's own event ids. Request caps
 * every response's time and size, and validators drop any payload whose shape differs from what is
 * expected. Dispose cancels the shared lifetime token, which ends the loop and any pending calls.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
namespace evveZo.Desktop;

internal sealed class AnonymousClient : IDisposable {
    const string BaseUrl = "https://www.wallpaper-relay.example/app/api/wallpaper-public";
    readonly HttpClient client;
    readonly CancellationTokenSource lifetime;
    readonly SemaphoreSlim network;
    readonly Action<object> broadcast;
    /// <summary>
    /// Ids of events this client sent, so polling does not emit them a second time; ownOrder keeps
    /// insertion order so that only the newest 128 are kept.
    /// </summary>
    readonly HashSet<long> ownEvents;
    readonly Queue<long> ownOrder;
    string token, state;
    /// <summary>
    /// tokenUntil, lastClick and directionAt are Environment.TickCount64 milliseconds, so changes
    /// to the wall clock do not affect them; cursor is the event id boundary sent with each poll.
    /// </summary>
    long tokenUntil, cursor, lastClick, directionAt;
    object? direction;
    /// <summary>
    /// Flags that are 0 or 1 and are changed through Interlocked.
    /// </summary>
    int started, signalBusy, disposed;
    internal AnonymousClient(Action<object> broadcast) {
        client = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });
        // Time limits come from the per-call linked deadline in Request instead.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        lifetime = new CancellationTokenSource();
        // One permit serializes all network work, so token, cursor and the own-event sets are only
        // changed by one call at a time.
        network = new SemaphoreSlim(1, 1);
        ownEvents = [];
        ownOrder = new Queue<long>();
        token = "";
        state = "connecting";
        // Starting at -10000 means the first signal passes the 2000 ms check, since now minus
        // -10000 is at least 10000.
        lastClick = -10000;
        this.broadcast = broadcast;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("evveZoWorlds/2.3.0");
    }
    internal object CurrentState => new { type = "anonymous-state", state };
    internal object CurrentDirection => new { type = "world-direction", payload = direction };
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static bool ValidKind(string kind) => kind is "wink" or "firefly" or "ember";
    void Emit(object value) { if (Volatile.Read(ref disposed) == 0) broadcast(value); }
    /// <summary>
    /// Emits only on a real change, so repeated online polls stay quiet.
    /// </summary>
    void State(string value) { if (state == value) return; state = value; Emit(CurrentState); }
    internal void Start() {
        // The exchange lets the loop start at most once, and never after Dispose.
        if (Interlocked.Exchange(ref started, 1) == 0 && Volatile.Read(ref disposed) == 0) _ = Loop();
    }
    /// <summary>
    /// Waits at most 8 s for the semaphore, also ending on caller or lifetime cancellation, then
    /// makes sure a session exists and returns its token; errors from Session reach the caller.
    /// </summary>
    internal async Task<string> SceneToken(CancellationToken cancellation) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        await network.WaitAsync(deadline.Token);
        try { await Session(); return token; }
        finally { network.Release(); }
    }
    internal async Task HandleSignal(string kind) {
        if (!ValidKind(kind) || Volatile.Read(ref disposed) != 0) return;
        var now = Environment.TickCount64;
        // Refuses the signal if the last accepted one was under 2000 ms ago or a send is still
        // running; for example, ticks 5000 then 6500 give 1500, which is a cooldown.
        if (now - Interlocked.Read(ref lastClick) < 2000 || Interlocked.CompareExchange(ref signalBusy, 1, 0) != 0) {
            Emit(new { type = "signal-status", kind, status = "cooldown", seconds = 2 });
            return;
        }
        Interlocked.Exchange(ref lastClick, now);
        // The optimistic event with id 0 and an 8 s expiry is shown at once, before the network
        // result is known.
        Emit(new { type = "anonymous-event", kind, id = 0L, optimistic = true, expires = Now + 8000 });
        var entered = false;
        try {
            // If the loop holds the semaphore for more than 6 s, the throw is caught by the
            // catch-all and reported as offline.
            entered = await network.WaitAsync(TimeSpan.FromSeconds(6), lifetime.Token);
            if (!entered) throw new HttpRequestException("Busy");
            await Session();
            using var response = await Request(HttpMethod.Post, "/signals", JsonSerializer.Serialize(new { kind }), true);
            var root = response.RootElement;
            // The server's copy of the event must validate; its id is then remembered so the
            // loop's next poll skips it.
            if (!root.TryGetProperty("event", out var item) || !ValidEvent(item, Number(root, "serverTime"), out var id, out var relayedKind, out var expiry)) throw new HttpRequestException("Invalid signal response");
            ownEvents.Add(id);
            ownOrder.Enqueue(id);
            while (ownOrder.Count > 128) ownEvents.Remove(ownOrder.Dequeue());
            State("online");
            Emit(new { type = "signal-status", kind, status = "sent" });
        } catch (RelayException error) when (error.Status == 429) {
            Emit(new { type = "signal-status", kind, status = "cooldown", seconds = 3 });
        } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) {
        } catch {
            State("offline");
            Emit(new { type = "signal-status", kind, status = "offline" });
        }
        finally {
            // Releases only if the wait succeeded; an extra Release on a one-permit SemaphoreSlim
            // would throw.
            if (entered) network.Release();
            // The busy flag is cleared on every path, so a failed send does not block later ones.
            Interlocked.Exchange(ref signalBusy, 0);
        }
    }
    async Task Loop() {
        while (!lifetime.IsCancellationRequested) {
            var entered = false;
            try {
                await network.WaitAsync(lifetime.Token);
                // Set only after the wait returns, so a cancelled wait does not release a permit
                // it never took.
                entered = true;
                await Session();
                using var eventsResponse = await Request(HttpMethod.Get, "/events?after=" + cursor.ToString(CultureInfo.InvariantCulture), null, true);
                var root = eventsResponse.RootElement;
                var serverTime = Number(root, "serverTime");
                var next = Number(root, "cursor");
                // The cursor must stay within 0 to 2^53-1 and a batch may hold at most 48 events;
                // otherwise the whole poll counts as failed.
                if (next < 0 || next > 9007199254740991 || serverTime <= 0 || !root.TryGetProperty("events", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 48) throw new HttpRequestException("Invalid events");
                foreach (var item in items.EnumerateArray()) {
                    // Invalid items are skipped one at a time without failing the batch, as are
                    // ids at or below the cursor and this client's own ids.
                    if (ValidEvent(item, serverTime, out var id, out var kind, out var expiry) && id > cursor && !ownEvents.Contains(id))
                        Emit(new { type = "anonymous-event", kind, id, expires = expiry });
                }
                // The cursor only moves forward after a fully validated batch.
                cursor = next;
                State("online");
                // directionAt starts at 0, so the first successful poll fetches the plan. The next
                // attempt waits 300000 ms even if this one fails; a failure clears the plan and
                // still emits, so listeners drop the old one.
                if (Environment.TickCount64 >= directionAt) {
                    directionAt = Environment.TickCount64 + 300000;
                    try {
                        using var directionResponse = await Request(HttpMethod.Get, "/direction", null, true);
                        direction = ReadDirection(directionResponse.RootElement);
                    }
                    catch { direction = null; }
                    Emit(CurrentDirection);
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch { State("offline"); }
            finally { if (entered) network.Release(); }
            // Polls every 2.5 s while online and backs off to 15 s while offline.
            try { await Task.Delay(state == "online" ? 2500 : 15000, lifetime.Token); }
            catch (OperationCanceledException) { break; }
        }
    }
    /// <summary>
    /// Carries the HTTP status of a non-success response so callers can react to codes such as 429.
    /// </summary>
    sealed class RelayException(int status) : Exception { internal int Status { get; } = status; }
    async Task Session() {
        // Reuses the token until its local expiry.
        if (token.Length > 0 && tokenUntil > Environment.TickCount64) return;
        using var response = await Request(HttpMethod.Post, "/session", "{}", false);
        var root = response.RootElement;
        var next = root.TryGetProperty("token", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        var duration = Number(root, "expiresAt") - Number(root, "serverTime");
        var position = Number(root, "cursor");
        // The token must be 48 lowercase hex characters and last between 1 and 600000 ms; a
        // missing field reads as -1 and fails these checks.
        if (next.Length != 48 || !next.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') || duration <= 0 || duration > 600000 || position < 0 || position > 9007199254740991)
            throw new HttpRequestException("Invalid anonymous session");
        token = next;
        // Keeps a 1 s margin: a server lifetime of 60000 ms gives a local expiry 59000 ms from
        // now.
        tokenUntil = Environment.TickCount64 + duration - 1000;
        // A new session resets the cursor and forgets own ids, since they belong to the old
        // session.
        cursor = position;
        ownEvents.Clear();
        ownOrder.Clear();
    }
    async Task<JsonDocument> Request(HttpMethod method, string path, string? json, bool authenticated) {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // One 5 s deadline covers both sending and reading the body.
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        if (authenticated) request.Headers.Add("X-Wallpaper-Token", token);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // Reads headers first so the body can be streamed under the size cap below.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        if (!response.IsSuccessStatusCode) {
            // On 401 the token is cleared, so the next Session call creates a new one.
            if (response.StatusCode == HttpStatusCode.Unauthorized) {
                token = "";
                tokenUntil = 0;
            }
            throw new RelayException((int)response.StatusCode);
        }
        if (response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentLength > 32768)
            throw new HttpRequestException("Invalid response");
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var buffer = new MemoryStream();
        var bytes = new byte[4096];
        while (true) {
            var read = await stream.ReadAsync(bytes.AsMemory(), deadline.Token);
            if (read == 0) break;
            // Enforces the 32768-byte cap even when no Content-Length header was sent.
            if (buffer.Length + read > 32768) throw new HttpRequestException("Response too large");
            buffer.Write(bytes, 0, read);
        }
        // MaxDepth 8 rejects deeply nested JSON.
        return JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
    }
    /// <summary>
    /// Returns -1 for a missing, non-integer or out-of-range value, or when the element is not an
    /// object; callers treat -1 as invalid.
    /// </summary>
    static long Number(JsonElement item, string key) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : -1;
    /// <summary>
    /// True only when the element is an object whose property count equals the key count and every
    /// listed key is present.
    /// </summary>
    static bool Exact(JsonElement item, params string[] keys) =>
        item.ValueKind == JsonValueKind.Object && item.EnumerateObject().Count() == keys.Length && keys.All(key => item.TryGetProperty(key, out _));
    static object? ReadDirection(JsonElement response) {
        // Any mismatch anywhere in the plan makes the result null.
        if (!response.TryGetProperty("plan", out var plan) || !Exact(plan, "version", "id", "startsAt", "endsAt", "seed", "chapters") || Number(plan, "version") != 1) return null;
        var planId = plan.GetProperty("id").ValueKind == JsonValueKind.String ? plan.GetProperty("id").GetString() ?? "" : "";
        var start = Number(plan, "startsAt");
        var end = Number(plan, "endsAt");
        var seed = Number(plan, "seed");
        var serverTime = Number(response, "serverTime");
        // The plan must span exactly 1800000 ms, start no more than 30 s past server time, not
        // have ended, and have a seed that fits in 32 bits.
        if (planId.Length != 16 || !planId.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') || start <= 0 || end - start != 1800000 || seed < 0 || seed > 4294967295 || serverTime <= 0 || start > serverTime + 30000 || end <= serverTime || end > serverTime + 1800000)
            return null;
        // Exactly six chapters are required.
        if (!plan.TryGetProperty("chapters", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() != 6) return null;
        var chapters = new List<object>();
        foreach (var item in items.EnumerateArray()) {
            if (!Exact(item, "view", "life", "energy")) return null;
            if (item.GetProperty("view").ValueKind != JsonValueKind.String || item.GetProperty("life").ValueKind != JsonValueKind.String || item.GetProperty("energy").ValueKind != JsonValueKind.Number || !item.GetProperty("energy").TryGetDouble(out var energy) || !double.IsFinite(energy) || energy is < 0 or > 1) return null;
            var view = item.GetProperty("view").GetString();
            var life = item.GetProperty("life").GetString();
            if (view is not ("valley" or "canopy" or "river" or "hearth") || life is not ("quiet" or "birds" or "fireflies" or "lanterns" or "mist")) return null;
            chapters.Add(new { view, life, energy });
        }
        // Shifts plan times to the local clock; if local Now is 1000 ms ahead of serverTime,
        // startsAt and endsAt each gain 1000.
        var delta = Now - serverTime;
        return new { version = 1, id = planId, startsAt = start + delta, endsAt = end + delta, seed, chapters };
    }
    static bool ValidEvent(JsonElement item, long serverTime, out long id, out string kind, out long expiry) {
        id = Number(item, "id");
        kind = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("kind", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        var remaining = Number(item, "expiresAt") - serverTime;
        // Expiry is measured on the local clock and clamped to 0–8000 ms; remaining 3000 gives Now
        // + 3000.
        expiry = Now + Math.Clamp(remaining, 0, 8000);
        return id > 0 && id <= 9007199254740991 && ValidKind(kind) && serverTime > 0 && remaining > 0 && remaining <= 8000; }
    public void Dispose() {
        // Only the first call does any work.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        token = "";
        // Cancelling ends the loop and any waits or requests linked to the lifetime token.
        lifetime.Cancel();
        client.Dispose();
    }
}
