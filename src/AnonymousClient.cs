/*
 * Polls a relay's HTTP API for short-lived anonymous signal events and a periodic world direction,
 * and forwards each result to a broadcast callback as an anonymous object. A single-slot semaphore
 * serializes every network use. The background Loop, SceneToken and HandleSignal each acquire it,
 * then call Session to reuse or obtain a token before issuing Request. A newly issued token also
 * resets the shared event cursor and the set of self-sent event ids. Responses are size-capped,
 * depth-limited JSON that strict validators turn into null or false on any unexpected shape, and
 * Dispose cancels the shared lifetime token to end the loop and pending requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace evveZo.Desktop;

internal sealed class AnonymousClient : IDisposable
{
  private const string BaseUrl = "https://relay.example/app/api/wallpaper-public";
  /// <summary>
  /// 2^53 - 1, the largest integer a JSON double holds exactly; it bounds cursors and event ids.
  /// </summary>
  private const long MaxCursor = 9007199254740991;

  private readonly HttpClient client;
  private readonly CancellationTokenSource lifetime;
  private readonly SemaphoreSlim network;
  private readonly Action<object> broadcast;
  /// <summary>
  /// Together with ownOrder this forms a bounded set of ids this client posted itself; the queue
  /// keeps insertion order so the oldest ids are evicted once more than 128 are held.
  /// </summary>
  private readonly HashSet<long> ownEvents = new();
  private readonly Queue<long> ownOrder = new();
  private string token = "";
  private string state = "connecting";
  /// <summary>
  /// Measured on Environment.TickCount64 rather than wall time, so changes to the system clock do
  /// not move token expiry.
  /// </summary>
  private long tokenUntil;
  private long cursor;
  /// <summary>
  /// Starts at -10000 so the first signal passes the 2000 ms cooldown even when the tick count is
  /// still small.
  /// </summary>
  private long lastClick = -10_000;
  private long directionAt;
  private object? direction;
  private object? visuals;
  /// <summary>
  /// Int flags so they can be claimed atomically with Interlocked.
  /// </summary>
  private int started;
  private int signalBusy;
  private int disposed;

  internal AnonymousClient(Action<object> broadcast)
  {
    // The infinite client timeout is intentional, because every request carries its own deadline
    // token instead.
    client = new HttpClient(new HttpClientHandler
    {
      AllowAutoRedirect = false,
      UseCookies = false,
      AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    }) { Timeout = Timeout.InfiniteTimeSpan };
    lifetime = new();
    network = new(1, 1);
    this.broadcast = broadcast;
    // Uses three version components, or "0.0.0" when the assembly has no version.
    client.DefaultRequestHeaders.UserAgent.ParseAdd("evveZoWorlds/" + (typeof(AnonymousClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
  }

  /// <summary>
  /// Server time minus the local midpoint of the last poll, clamped to plus or minus one day.
  /// </summary>
  internal long ClockOffset { get; private set; }
  internal object CurrentState => new { type = "anonymous-state", value = state };
  internal object CurrentDirection => new { type = "world-direction", direction, visuals };

  private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  private static bool ValidKind(string kind) => kind is "wink" or "firefly" or "ember";

  private void Emit(object value)
  {
    // After Dispose, messages are dropped instead of reaching the callback.
    if (Volatile.Read(ref disposed) == 0)
    {
      broadcast(value);
    }
  }

  private void State(string value)
  {
    // Only real changes are broadcast, so repeated online or offline results stay silent.
    if (state == value) return;
    state = value;
    Emit(CurrentState);
  }

  internal void Start()
  {
    // Exchange guarantees Loop is launched at most once; its task is not awaited because Loop
    // catches its own failures.
    if (Interlocked.Exchange(ref started, 1) != 0 || Volatile.Read(ref disposed) != 0) return;
    _ = Loop();
  }

  internal async Task<string> SceneToken(CancellationToken cancellation)
  {
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token);
    // The 8-second limit and caller cancellation bound only the wait for the network slot; the
    // session request inside has its own 5-second deadline.
    deadline.CancelAfter(TimeSpan.FromSeconds(8));
    await network.WaitAsync(deadline.Token);
    try
    {
      await Session();
      // A still-valid cached token is returned without any request; session failures propagate to
      // the caller.
      return token;
    }
    finally
    {
      network.Release();
    }
  }

  internal async Task HandleSignal(string kind)
  {
    if (!ValidKind(kind) || Volatile.Read(ref disposed) != 0) return;
    long now = Environment.TickCount64;
    // The time check comes first, so a click inside the window never claims signalBusy. For
    // example, a click at tick 6500 after one at 5000 gives 1500 < 2000 and reports cooldown.
    if (now - Interlocked.Read(ref lastClick) < 2000 || Interlocked.CompareExchange(ref signalBusy, 1, 0) != 0)
    {
      Emit(new { type = "signal-status", kind, status = "cooldown", cooldown = 2 });
      return;
    }
    Interlocked.Exchange(ref lastClick, now);
    // Emitted optimistically with id 0 before any network work, so the signal shows at once; 8000
    // ms matches the longest accepted event lifetime.
    Emit(new { type = "anonymous-event", kind, id = 0L, sent = true, expiresAt = Now + 8000 });
    bool entered = false;
    try
    {
      // entered records whether the slot was taken, so finally releases only what was acquired; a
      // 6-second timeout becomes a failure handled as offline.
      entered = await network.WaitAsync(TimeSpan.FromSeconds(6), lifetime.Token);
      if (!entered) throw new HttpRequestException("Busy");
      await Session();
      using var response = await Request(HttpMethod.Post, "/signals", JsonSerializer.Serialize(new { kind }), true);
      var root = response.RootElement;
      // The posted event is validated against the response's own serverTime, exactly as polled
      // events are.
      if (!root.TryGetProperty("event", out var item) || !ValidEvent(item, Number(root, "serverTime"), out long id, out _, out long expiry)) throw new HttpRequestException("Invalid signal response");
      // Remembering the id lets the poll loop skip this event when the relay echoes it back.
      ownEvents.Add(id);
      ownOrder.Enqueue(id);
      while (ownOrder.Count > 128) ownEvents.Remove(ownOrder.Dequeue());
      State("online");
      Emit(new { type = "signal-status", kind, status = "sent" });
    }
    catch (RelayException error) when (error.Status == 429)
    {
      Emit(new { type = "signal-status", kind, status = "cooldown", cooldown = 3 });
    }
    catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
    {
    }
    catch
    {
      State("offline");
      Emit(new { type = "signal-status", kind, status = "offline" });
    }
    finally
    {
      if (entered) network.Release();
      Interlocked.Exchange(ref signalBusy, 0);
    }
  }

  // Network access is globally bounded and is entered before the direction
  // scheduler arms the next request, so rate-limit failures cannot loop hot.
  private async Task Loop()
  {
    while (!lifetime.IsCancellationRequested)
    {
      try
      {
        await network.WaitAsync(lifetime.Token);
        try
        {
          await Session();
          long requested = Now;
          // The cursor asks only for events after the last accepted batch.
          using var batch = await Request(HttpMethod.Get, "/events?after=" + cursor.ToString(CultureInfo.InvariantCulture), null, true);
          var root = batch.RootElement;
          long serverTime = Number(root, "serverTime"), nextCursor = Number(root, "cursor");
          // Throwing here leaves cursor untouched, so the next poll repeats the same after value.
          if (nextCursor < 0 || nextCursor > MaxCursor || serverTime <= 0 || !root.TryGetProperty("events", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > 48)
            throw new HttpRequestException("Invalid events");
          foreach (var item in items.EnumerateArray())
            if (ValidEvent(item, serverTime, out long id, out string kind, out long expiry) && id > cursor && !ownEvents.Contains(id))
              Emit(new { type = "anonymous-event", kind, id, expiresAt = expiry });
          // The midpoint of send and receive estimates when the server stamped serverTime. For
          // example, requested 1000 and received 1200 give midpoint 1100, so serverTime 1600
          // yields an offset of 500.
          ClockOffset = Math.Clamp(serverTime - ((requested + Now) / 2), -86_400_000, 86_400_000);
          Emit(new { type = "world-clock", serverTime, localTime = (requested + Now) / 2 });
          // The cursor advances only after the whole batch was validated and emitted.
          cursor = nextCursor;
          State("online");
          if (Environment.TickCount64 >= directionAt)
          {
            // Scheduled before the request, so a failed fetch also waits 300000 ms; directionAt
            // starts at 0, so the first successful poll fetches at once.
            directionAt = Environment.TickCount64 + 300_000;
            try
            {
              using var world = await Request(HttpMethod.Get, "/direction", null, true);
              direction = ReadDirection(world.RootElement);
              visuals = ReadVisuals(world.RootElement);
            }
            catch { direction = null; visuals = null; }
            Emit(CurrentDirection);
          }
        }
        finally
        {
          network.Release();
        }
      }
      catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
      {
        break;
      }
      catch
      {
        // Covers relay errors too; a 401 has already cleared the token, so the next pass's Session
        // requests a new one.
        State("offline");
      }
      try
      {
        // The delay runs outside the semaphore, leaving the slot free for signals between polls.
        await Task.Delay(state == "online" ? 2_500 : 15_000, lifetime.Token);
      }
      catch (OperationCanceledException)
      {
        break;
      }
    }
  }

  private async Task Session()
  {
    // The cached token is reused until 1 second before its expiry.
    if (token.Length > 0 && tokenUntil > Environment.TickCount64) return;
    using var response = await Request(HttpMethod.Post, "/session", "{}", false);
    var root = response.RootElement;
    string value = root.TryGetProperty("token", out var item) && item.ValueKind == JsonValueKind.String ? item.GetString() ?? "" : "";
    // Lifetime is server-relative, so no clock sync is needed. For example, expiresAt 1300000 and
    // serverTime 1000000 give 300000 ms, and tokenUntil becomes now + 299000.
    long expires = Number(root, "expiresAt") - Number(root, "serverTime"), position = Number(root, "cursor");
    // Missing fields read as -1 and fail here; the token must be 48 lowercase hex characters and
    // live at most 600000 ms.
    if (value.Length != 48 || !value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') || expires <= 0 || expires > 600_000 || position < 0 || position > MaxCursor)
      throw new HttpRequestException("Invalid anonymous session");
    token = value;
    tokenUntil = Environment.TickCount64 + expires - 1000;
    // Always resume from the newly issued cursor so old events are not
    // replayed after a refresh/restart.
    cursor = position;
    // Own ids are cleared because the cursor restarted from the new session's position.
    ownEvents.Clear();
    ownOrder.Clear();
  }

  private async Task<JsonDocument> Request(HttpMethod method, string path, string? json, bool authenticated)
  {
    // One 5-second deadline, linked to shutdown, covers headers and the whole body read.
    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
    deadline.CancelAfter(TimeSpan.FromSeconds(5));
    using var request = new HttpRequestMessage(method, BaseUrl + path);
    if (authenticated) request.Headers.Add("X-Wallpaper-Token", token);
    if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
    // Reading headers first lets the body be streamed and capped below instead of buffered whole.
    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
    if (!response.IsSuccessStatusCode)
    {
      if (response.StatusCode == HttpStatusCode.Unauthorized)
      {
        // Forgetting the token forces the next Session call to request a fresh one.
        token = "";
        tokenUntil = 0;
      }
      throw new RelayException((int)response.StatusCode);
    }
    // A declared length above 32 KiB is rejected early; a missing length falls through to the
    // counted cap in the loop.
    if (response.Content.Headers.ContentType?.MediaType != "application/json" || response.Content.Headers.ContentLength > 32 * 1024)
      throw new HttpRequestException("Invalid response");
    using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
    using var buffer = new MemoryStream();
    byte[] bytes = new byte[4096];
    int read;
    while ((read = await stream.ReadAsync(bytes, deadline.Token)) > 0)
    {
      // Counts the bytes actually read, covering absent or wrong Content-Length.
      if (buffer.Length + read > 32 * 1024) throw new HttpRequestException("Response too large");
      buffer.Write(bytes, 0, read);
    }
    // The caller owns and disposes the returned document.
    return JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
  }

  /// <summary>
  /// Returns -1 for a missing key, a non-number, a fraction or a value outside long, so callers'
  /// lower-bound checks reject it.
  /// </summary>
  private static long Number(JsonElement item, string key) =>
    item.ValueKind == JsonValueKind.Object && item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result) ? result : -1;

  /// <summary>
  /// Requires exactly the given keys: the count comparison rejects extra members, and the presence
  /// check rejects missing ones.
  /// </summary>
  private static bool Exact(JsonElement item, params string[] keys) =>
    item.ValueKind == JsonValueKind.Object && item.EnumerateObject().Count() == keys.Length && keys.All(key => item.TryGetProperty(key, out _));

  private static object? ReadDirection(JsonElement response)
  {
    // The plan must be version 1, use a 16-hex-character id, span exactly 1800000 ms, have a
    // uint32 seed, start at most 30 s ahead of serverTime, not be over yet, and hold six chapters.
    if (!response.TryGetProperty("plan", out var item) || !Exact(item, "version", "id", "startsAt", "endsAt", "seed", "chapters") || Number(item, "version") != 1) return null;
    string id = item.GetProperty("id").ValueKind == JsonValueKind.String ? item.GetProperty("id").GetString() ?? "" : "";
    long starts = Number(item, "startsAt"), ends = Number(item, "endsAt"), seed = Number(item, "seed");
    long serverTime = Number(response, "serverTime");
    if (id.Length != 16 || !id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') || starts <= 0 || ends - starts != 1800000 || seed < 0 || seed > 0xffffffff ||
      serverTime <= 0 || starts > serverTime + 30000 || ends <= serverTime || ends > serverTime + 1800000) return null;
    var chapters = item.GetProperty("chapters");
    if (chapters.ValueKind != JsonValueKind.Array || chapters.GetArrayLength() != 6) return null;
    var result = new List<object>();
    foreach (var chapter in chapters.EnumerateArray())
    {
      // A single malformed chapter rejects the whole plan.
      if (!Exact(chapter, "view", "life", "energy")) return null;
      var viewItem = chapter.GetProperty("view");
      var lifeItem = chapter.GetProperty("life");
      var energyItem = chapter.GetProperty("energy");
      if (viewItem.ValueKind != JsonValueKind.String || lifeItem.ValueKind != JsonValueKind.String ||
        energyItem.ValueKind != JsonValueKind.Number || !energyItem.TryGetDouble(out double energy) ||
        !double.IsFinite(energy) || energy < 0 || energy > 1)
        return null;
      string view = viewItem.GetString()!, life = lifeItem.GetString()!;
      if (view is not ("valley" or "canopy" or "river" or "hearth") ||
        life is not ("quiet" or "birds" or "fireflies" or "lanterns" or "mist"))
        return null;
      result.Add(new { view, life, energy });
    }
    // Shifts server timestamps onto the local clock. For example, server 1000000 against local
    // 1000400 moves startsAt and endsAt by +400; visuals below keep server times.
    long offset = Now - serverTime;
    return new { version = 1, id, startsAt = starts + offset, endsAt = ends + offset, seed, chapters = result };
  }

  private static object? ReadVisuals(JsonElement response)
  {
    // The optional v2 layer is deliberately all-or-nothing. Malformed extra
    // state must not withdraw an otherwise valid scene direction.
    if (!response.TryGetProperty("visuals", out var item) || !Exact(item, "version", "startsAt", "endsAt", "seed", "effects") || Number(item, "version") != 2) return null;
    long starts = Number(item, "startsAt"), ends = Number(item, "endsAt"), seed = Number(item, "seed");
    long serverTime = Number(response, "serverTime");
    // Visuals may start up to 60 s ahead, compared with 30 s for the plan.
    if (starts <= 0 || ends - starts != 1800000 || starts > serverTime + 60000 || ends <= serverTime || seed is < 0 or > 0xffffffff) return null;
    var effectsItem = item.GetProperty("effects");
    if (effectsItem.ValueKind != JsonValueKind.Array || effectsItem.GetArrayLength() > 6) return null;
    var effects = new List<object>();
    foreach (var effect in effectsItem.EnumerateArray())
    {
      if (!Exact(effect, "kind", "zone", "at", "duration", "strength", "source")) return null;
      var kindItem = effect.GetProperty("kind");
      var sourceItem = effect.GetProperty("source");
      if (kindItem.ValueKind != JsonValueKind.String || sourceItem.ValueKind != JsonValueKind.String ||
        kindItem.GetString() is not ("lanterns" or "courier" or "breeze" or "river" or "aurora" or "quiet")) return null;
      string source = sourceItem.GetString()!;
      if (source.Length != 16 || !source.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) return null;
      long zone = Number(effect, "zone"), at = Number(effect, "at"), duration = Number(effect, "duration");
      // The largest at plus the largest duration is 1620 + 180 = 1800, which is the 1800000 ms
      // window in seconds.
      if (zone is < 0 or > 11 || at is < 0 or > 1620 || duration is < 30 or > 180 || effect.GetProperty("strength").ValueKind != JsonValueKind.Number || !effect.GetProperty("strength").TryGetDouble(out double strength) || !double.IsFinite(strength) || strength is < 0.05 or > 0.35) return null;
      effects.Add(new { kind = kindItem.GetString()!, zone, at, duration, strength, source });
    }
    return new { version = 2, startsAt = starts, endsAt = ends, seed, effects };
  }

  /// <summary>
  /// The out values are set even when the event is rejected; the return value decides.
  /// </summary>
  private static bool ValidEvent(JsonElement item, long serverTime, out long id, out string kind, out long expiry)
  {
    id = Number(item, "id");
    kind = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("kind", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    long lifetime = Number(item, "expiresAt") - serverTime;
    // Lifetime comes from the server's own clock, so skew cancels. For example, expiresAt 5000
    // with serverTime 1000 gives expiry Now + 4000.
    expiry = Now + Math.Clamp(lifetime, 0, 8000);
    return id > 0 && id <= 9007199254740991 && ValidKind(kind) && serverTime > 0 && lifetime > 0 && lifetime <= 8000;
  }

  public void Dispose()
  {
    // Repeated calls do nothing; cancelling lifetime ends the loop and any in-flight request.
    if (Interlocked.Exchange(ref disposed, 1) != 0) return;
    token = "";
    lifetime.Cancel();
    client.Dispose();
  }

  /// <summary>
  /// Carries the HTTP status so callers can tell 429 from other failures.
  /// </summary>
  private sealed class RelayException : Exception
  {
    public RelayException(int status) => Status = status;
    internal int Status { get; }
  }
}
