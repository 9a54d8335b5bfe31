/*
 * Serves one JSON document to a WebView2 page through an intercepted virtual host, fetching it
 * over HTTP and caching it in memory. Attach registers the request handler. Each matching request
 * awaits Read, which runs fetches one at a time behind a single-slot semaphore. Read reuses the
 * cached bytes for 12 seconds and, after a failure, refuses new fetches for 30 seconds. Any
 * failure in the handler becomes an empty 503 response.
 */
using System.Net.Http;
using Microsoft.Web.WebView2.Core;

namespace evveZo.Desktop;

internal static class WorldsGateway {
    /// <summary>
    /// Redirects and cookies are off, and each request gives up after 8 seconds.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = System.Net.DecompressionMethods.All,
    }) { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static byte[]? cached;
    /// <summary>
    /// Both are Environment.TickCount64 deadlines in milliseconds.
    /// </summary>
    private static long expires;
    private static long retry;

    internal static void Attach(CoreWebView2 core) {
        core.AddWebResourceRequestedFilter("https://worlds-data.evvezo.local/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += async (_, e) => {
            if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var u) || u.Host != "worlds-data.evvezo.local") return;
            // The deferral keeps the request open across the await until it is disposed when the
            // handler exits.
            using var deferred = e.GetDeferral();
            var headers = "Access-Control-Allow-Origin: https://desktop.evvezo.local\r\nCache-Control: no-store\r\nContent-Type: application/json\r\nX-Content-Type-Options: nosniff\r\n";
            try {
                // Only a plain GET of the exact path, with no query, user info or explicit port,
                // is served. Anything else throws so that it reaches the 503 branch.
                if (e.Request.Method == "GET" && u.AbsolutePath == "/vista" && u.Query.Length == 0 && u.IsDefaultPort && u.UserInfo.Length == 0) {
                    var body = await Read();
                    e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(body, false), 200, "OK", headers);
                    return;
                }
                throw new IOException();
            } catch { e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 503, "Unavailable", headers); }
        };
    }

    private static async Task<byte[]> Read() {
        // A wait over 9 seconds throws before the try, so it neither releases the gate nor sets
        // the retry window.
        if(!await Gate.WaitAsync(TimeSpan.FromSeconds(9))) throw new IOException();
        try {
            var now = Environment.TickCount64;
            if (cached != null && now < expires) return cached;
            if (now < retry) throw new IOException();
            using var rsp = await Client.GetAsync("https://service.example/app/api/wallpaper-public/worlds-vista", HttpCompletionOption.ResponseHeadersRead);
            rsp.EnsureSuccessStatusCode();
            // A declared length over 512 KiB is rejected early. A missing length passes here and
            // is checked while reading.
            if (rsp.Content.Headers.ContentType?.MediaType != "application/json" || (rsp.Content.Headers.ContentLength ?? 0) > 512 * 1024) throw new IOException();
            using var s = await rsp.Content.ReadAsStreamAsync();
            using var m = new MemoryStream();
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var b = new byte[16 * 1024];
            for (int n; (n = await s.ReadAsync(b, deadline.Token)) > 0;) {
                if (m.Length + n > 512 * 1024) throw new IOException();
                m.Write(b, 0, n);
            }
            cached = m.ToArray();
            expires = Environment.TickCount64 + 12000;
            return cached;
        } catch {
            // A failure at tick 100000 sets retry to 130000. Rejections inside that window don't
            // extend it.
            if (Environment.TickCount64 >= retry) retry = Environment.TickCount64 + 30000;
            throw;
        } finally { Gate.Release(); }
    }
}
