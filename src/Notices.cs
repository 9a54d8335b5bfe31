/*
 * Polls a notice service in the background, downloading a size-capped JSON body with a validated
 * session token, parsing it and merging the result into a NoticeStore before invoking the change
 * callback. User actions reach Handle, which checks permission and id format before updating read,
 * dismissed or opened state in the store. Start begins polling once; in test mode no polling
 * happens and Probe injects notices instead. Dispose cancels the shared lifetime source, which
 * ends the loop.
 */
using System.Diagnostics;
using System.Net;

namespace evveZo.Desktop;
internal sealed class NoticeClient : IDisposable {
    internal static readonly Uri Endpoint = new("https://notices.service.example/app/api/wallpaper-public/notices");
    private readonly NoticeStore store;
    private readonly Func<CancellationToken, Task<string>> token;
    private readonly Action changed;
    private readonly bool testMode;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Redirects, cookies and decompression are off, and the client timeout is infinite because
    /// each poll sets its own 15-second cancellation.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler {
        AllowAutoRedirect = false, UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None
    }) { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Both are 0/1 flags set with Interlocked.Exchange, so Start and Dispose take effect only on
    /// their first call.
    /// </summary>
    private int started, disposed;
    internal NoticeClient(string directory, Func<CancellationToken, Task<string>> token,
                          Action changed, bool testMode) {
        store = new NoticeStore(directory); this.token = token; this.changed = changed;
        this.testMode = testMode;
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "evveZoWorlds/" + (typeof(NoticeClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0"));
    }
    internal object State => store.State(); internal object Badge => store.Badge();
    /// <summary>
    /// The task from Loop is not awaited; Loop catches its own per-cycle failures.
    /// </summary>
    internal void Start() { if (!testMode && Interlocked.Exchange(ref started, 1) == 0) Loop(); }
    internal static HttpRequestMessage Request(string token) {
        // Only exactly 48 lowercase hex characters pass; an uppercase digit such as 'A' is
        // rejected.
        if (token.Length != 48 || !token.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException("Ungültige anonyme Sitzung.");
        return new(HttpMethod.Get, Endpoint) { Headers = { { "X-Wallpaper-Token", token } } };
    }
    internal static async Task<byte[]> Download(HttpClient client, string token, CancellationToken cancellation) {
        using HttpRequestMessage request = Request(token);
        using HttpResponseMessage response = await client.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // When ContentLength is absent the size pattern does not match, and the streaming check in
        // the read loop enforces the cap instead.
        if (response.Content.Headers.ContentType?.MediaType != "application/json"
            || response.Content.Headers.ContentLength is > NoticeProtocol.MaximumBytes)
            throw new InvalidDataException("Ungültige Nachrichtenantwort.");
        using Stream source = await response.Content.ReadAsStreamAsync(cancellation);
        using var output = new MemoryStream();
        var buffer = new byte[4096]; int count;
        while ((count = await source.ReadAsync(buffer, cancellation)) != 0) {
            // The check runs before writing, so a chunk that would push the total past
            // MaximumBytes throws and nothing over the limit is buffered.
            if (output.Length + count > NoticeProtocol.MaximumBytes) throw new InvalidDataException("Nachrichtenantwort zu groß.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
    private async Task Loop() {
        while (!lifetime.IsCancellationRequested) {
            try {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // Linking means either Dispose or the 15-second limit cancels the token fetch and
                // the download together.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                string value = await token(timeout.Token);
                PublicNotice[] fetched = NoticeProtocol.Parse(
                    await Download(http, value, timeout.Token), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // Checked again so notices fetched while Dispose ran are not merged.
                if (lifetime.IsCancellationRequested) break;
                store.Merge(fetched);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { break; }
            catch { store.Failed(); }
            // Runs after both success and failure; a timeout that is not a dispose is caught by
            // the general handler and recorded as a failure.
            if (Volatile.Read(ref disposed) == 0) changed();
            try { await Task.Delay(TimeSpan.FromMinutes(5), lifetime.Token); }
            catch (OperationCanceledException) { break; }
        }
    }
    internal void Handle(bool noticePopup, string action, string id) {
        if (!NoticeStore.Allowed(noticePopup, action) || Volatile.Read(ref disposed) != 0) return;
        try {
            // The three id-bearing actions drop silently on a malformed id, without calling
            // changed; clearNotices needs no id.
            if (action is "readNotice" or "dismissNotice" or "openNotice" && !NoticeProtocol.Id(id)) return;
            switch (action) {
                case "readNotice": store.Read(id); break;
                case "dismissNotice": store.Dismiss(id); break;
                case "clearNotices": store.Dismiss(null); break;
                case "openNotice":
                    var uri = store.Source(id);
                    if (uri is not null) {
                        if (testMode) store.Error("Quellen werden im Prüfmodus nicht geöffnet.");
                        else { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); store.Read(id); }
                    }
                    break;
            }
        } catch { store.Error("Die Nachrichtenaktion konnte nicht abgeschlossen werden."); }
        // Reached after every allowed action, including one that recorded an error.
        changed();
    }
    internal void Probe(PublicNotice[] items) {
        if (!testMode) throw new InvalidOperationException("Nachrichtenfixture nur im Prüfmodus.");
        store.Merge(items); changed();
    }
    public void Dispose() {
        // Only the first call cancels and disposes the client; later calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel(); http.Dispose();
    }
}
internal sealed record PublicNotice(string Id, string Kind, string Game, string Title, string Summary,
    string Source, string Url, long PublishedAt, long ExpiresAt);
internal sealed record SavedNotice(PublicNotice Notice, bool Read, long ReceivedAt);
internal sealed record NoticeTombstone(string Id, long ExpiresAt);
internal sealed record NoticeArchive(int Version, SavedNotice[] Items, NoticeTombstone[] Dismissed,
    NoticeTombstone[]? Read = null);
