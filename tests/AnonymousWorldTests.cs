/*
 * Drives an AnonymousClient against the servers StandInServers starts, and checks the messages the
 * client hands to its page callback. Each of those messages is recorded in Pages as a JSON
 * element. The tests poll that record with RunningDesktop.Until, because the client sends on its
 * own schedule rather than in answer to the test's calls. One test follows a session from going
 * online through its own signals and another session's signal. The other stops and restarts the
 * servers to watch the state fall to offline and come back.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>AnonymousClient against the relay stand-in.</summary>
public class AnonymousWorldTests
{
    /// <summary>
    /// Keeps, in arrival order, every message the client passes to its callback; the concurrent
    /// queue lets the client add while the test enumerates.
    /// </summary>
    private sealed class Pages
    {
        internal readonly ConcurrentQueue<JsonElement> Sent = new();
        /// <summary>
        /// Each message is serialized when it arrives, so the recorded element shows the message as
        /// it was sent.
        /// </summary>
        internal void Add(object value) => Sent.Enqueue(JsonSerializer.SerializeToElement(value));
        /// <summary>
        /// GetProperty throws on a message without a type property, so every message the client
        /// sends is expected to carry one.
        /// </summary>
        internal JsonElement[] Of(string type) => Sent.Where(item => item.GetProperty("type").GetString() == type).ToArray();
        /// <summary>
        /// The value of the latest anonymous-state message, or null before the first one:
        /// LastOrDefault then gives an undefined element, which fails the object pattern.
        /// </summary>
        internal string? State => Of("anonymous-state").LastOrDefault() is { ValueKind: JsonValueKind.Object } state ? state.GetProperty("value").GetString() : null;
    }

    /// <summary>
    /// Opens a second session and returns its token, so the test can post a signal as a client
    /// other than the one under test.
    /// </summary>
    private static async Task<string> OtherSession(HttpClient http)
    {
        using var session = await http.PostAsync(RelayUrl + "/session", new StringContent("{}"));
        return JsonDocument.Parse(await session.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString()!;
    }

    /// <summary>
    /// Base address of the relay; the tests append /session and /signals to it.
    /// </summary>
    private const string RelayUrl = "https://relay.example/app/api/wallpaper-public";

    [Fact]
    public async Task WorldGoesOnlineWithItsClockAndDirectionAndCarriesSignalsBothWays()
    {
        using var servers = new StandInServers();
        var pages = new Pages();
        using var client = new AnonymousClient(pages.Add);
        client.Start();
        // Waits for the online state and a first direction together; the clock message is then
        // read by index without waiting, so it must have arrived by then.
        RunningDesktop.Until(() => pages.State == "online" && pages.Of("world-direction").Length > 0);
        var direction = pages.Of("world-direction")[0];
        Assert.Equal(6, direction.GetProperty("direction").GetProperty("chapters").GetArrayLength());
        Assert.Equal(2, direction.GetProperty("visuals").GetProperty("version").GetInt32());
        var clock = pages.Of("world-clock")[0];
        // The reported server and local times must lie less than 1000 apart.
        Assert.True(Math.Abs(clock.GetProperty("serverTime").GetInt64() - clock.GetProperty("localTime").GetInt64()) < 1000);

        // The own wink: the echo first, then sent; the poll does not show it again.
        await client.HandleSignal("wink");
        var events = pages.Of("anonymous-event");
        // Single: the own wink shows up once, with id 0.
        Assert.Equal(0, events.Single().GetProperty("id").GetInt64());
        Assert.Equal("sent", pages.Of("signal-status").Last().GetProperty("status").GetString());
        await client.HandleSignal("wink");
        // A second wink straight after the first is answered with cooldown.
        Assert.Equal("cooldown", pages.Of("signal-status").Last().GetProperty("status").GetString());
        await client.HandleSignal("thunder");
        // The thunder adds no status message, so the count stays at the two from the winks.
        Assert.Equal(2, pages.Of("signal-status").Length);

        // Another client's signal arrives as an event with its id.
        using var http = new HttpClient();
        var token = await OtherSession(http);
        using var signal = new HttpRequestMessage(HttpMethod.Post, RelayUrl + "/signals") { Content = new StringContent("{\"kind\":\"firefly\"}") };
        signal.Headers.Add("X-Wallpaper-Token", token);
        (await http.SendAsync(signal)).EnsureSuccessStatusCode();
        RunningDesktop.Until(() => pages.Of("anonymous-event").Any(item => item.GetProperty("kind").GetString() == "firefly"));
        // Gives the poll time to deliver anything more; afterwards only the own wink and the
        // firefly may be present.
        Thread.Sleep(3000);
        Assert.Equal(2, pages.Of("anonymous-event").Length);
        // The other session's event carries a positive id, unlike the own echo with id 0.
        Assert.True(pages.Of("anonymous-event")[1].GetProperty("id").GetInt64() > 0);
        // The scene token is 48 characters long.
        Assert.Equal(48, (await client.SceneToken(CancellationToken.None)).Length);
    }

    [Fact]
    public void WorldGoesOfflineWithoutTheRelayAndBackWithANewSession()
    {
        using var servers = new StandInServers();
        var pages = new Pages();
        using var client = new AnonymousClient(pages.Add);
        client.Start();
        RunningDesktop.Until(() => pages.State == "online");
        servers.Stop();
        // The state must turn offline within the longer limit passed to Until.
        RunningDesktop.Until(() => pages.State == "offline", 20);
        // The new relay knows no earlier token: the client answers its 401 with a new session.
        servers.Start();
        // The limit here is longer again, because getting online means first being refused and
        // then opening a new session.
        RunningDesktop.Until(() => pages.State == "online", 45);
    }
}
