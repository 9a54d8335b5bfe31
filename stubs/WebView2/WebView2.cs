// Stand-in for Microsoft Edge WebView2 (a browser engine, which is not rebuilt here). It carries
// only the namespaces and members the program calls. In place of a page the control shows the
// address and a transcript of the messages going both ways; no script runs. Messages from a page
// come from the file named by WEBVIEW2_STANDIN_INBOX (lines "PAGE-PATH<TAB>JSON[<TAB>FILE...]")
// or from the text box at the bottom of the control; WEBVIEW2_STANDIN_LOG gets the transcript.
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted = 9, OperationCanceled = 14 }
    public enum CoreWebView2WebResourceContext { All }

    public class WebView2RuntimeNotFoundException(string message) : Exception(message);

    public sealed class CoreWebView2Environment
    {
        public string UserDataFolder { get; }
        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        {
            if (userDataFolder is not null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(userDataFolder ?? ""));
        }

        /// <summary>
        /// A fixed string here; WebView2 reports the version of the installed runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "0.0.0.0 (WebView2 stand-in)";

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
    {
        public Stream Content { get; } = content;
        public int StatusCode { get; } = statusCode;
        public string ReasonPhrase { get; } = reasonPhrase;
        public string Headers { get; } = headers;
    }

    public sealed class CoreWebView2WebResourceRequest(string uri, string method)
    {
        public string Uri { get; } = uri;
        public string Method { get; } = method;
    }

    public sealed class CoreWebView2Deferral : IDisposable
    {
        /// <summary>
        /// Complete does nothing here; in WebView2 it lets the deferred event finish.
        /// </summary>
        public void Complete() { }
        public void Dispose() { }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        /// <summary>
        /// True here; WebView2 starts with password autosave off. No setting in this stub has any
        /// effect.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2File(string path)
    {
        public string Path { get; } = path;
    }

    public sealed class CoreWebView2ContextMenuTarget
    {
        public bool IsEditable { get; set; }
    }

    public sealed class CoreWebView2ContextMenuItem
    {
        public string Name { get; set; } = "";
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public CoreWebView2ContextMenuTarget ContextMenuTarget { get; } = new();
        public IList<CoreWebView2ContextMenuItem> MenuItems { get; } = [];
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string source, string json, IReadOnlyList<object> additionalObjects) : EventArgs
    {
        public string Source { get; } = source;
        public string WebMessageAsJson { get; } = json;
        public IReadOnlyList<object> AdditionalObjects { get; } = additionalObjects;
    }

    public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = request;
        public CoreWebView2WebResourceResponse? Response { get; set; }
        public CoreWebView2Deferral GetDeferral() => new();
    }

    public sealed class CoreWebView2
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 control;
        private readonly Dictionary<string, string> folders = new(StringComparer.OrdinalIgnoreCase);
        private readonly System.Windows.Forms.Timer inbox = new() { Interval = 100 };
        private long inboxOffset;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 control, CoreWebView2Environment environment)
        {
            this.control = control;
            Environment = environment;
            inbox.Tick += (_, _) => ReadInbox();
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        /// <summary>
        /// accessKind is ignored here; WebView2 uses it to govern access from other origins.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => folders[hostName] = folderPath;

        // No network is reached, so no request is ever raised.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

        /// <summary>
        /// The script is never run here; only a fresh id comes back.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString("N"));

        // No script engine: every script answers JSON null.
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

        public void Navigate(string uri)
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            context.Post(_ =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                // Only an address mapped to an existing file succeeds here; WebView2 also loads
                // pages from the network.
                var success = !starting.Cancel && MappedFile(uri) is { } file && File.Exists(file);
                if (!starting.Cancel) Source = uri;
                control.ShowAddress(Source);
                control.Record("navigated", uri + (success ? "" : " (failed)"));
                if (success && System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_INBOX") is { Length: > 0 }) inbox.Start();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(
                    success, starting.Cancel ? CoreWebView2WebErrorStatus.OperationCanceled : success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.ConnectionAborted));
            }, null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson) => control.Record("to-page", webMessageAsJson);

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var bitmap = new Bitmap(Math.Max(1, control.Width), Math.Max(1, control.Height));
            control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
            using var buffer = new MemoryStream();
            bitmap.Save(buffer, imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? ImageFormat.Png : ImageFormat.Jpeg);
            buffer.Position = 0;
            await buffer.CopyToAsync(imageStream);
        }

        internal void Stop() => inbox.Stop();

        // The page path with its query, as the inbox names it.
        internal string PagePath => Uri.TryCreate(Source, UriKind.Absolute, out var uri) ? uri.PathAndQuery : Source;

        private string? MappedFile(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed) || !folders.TryGetValue(parsed.Host, out var folder)) return null;
            return Path.Combine(folder, Uri.UnescapeDataString(parsed.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        internal void RaiseMessage(string json, IReadOnlyList<object> additionalObjects)
        {
            control.Record("from-page", json);
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json, additionalObjects));
        }

        private void ReadInbox()
        {
            var path = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_INBOX");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            string text;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length <= inboxOffset) return;
                stream.Position = inboxOffset;
                var bytes = new byte[stream.Length - inboxOffset];
                var read = stream.Read(bytes, 0, bytes.Length);
                // Only whole lines are taken; a line still being written waits for the next tick.
                var end = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
                if (end < 0) return;
                inboxOffset += end + 1;
                text = System.Text.Encoding.UTF8.GetString(bytes, 0, end);
            }
            catch (IOException) { return; }
            foreach (var line in text.Split('\n'))
            {
                var parts = line.TrimEnd('\r').Split('\t');
                if (parts.Length < 2 || parts[0] != PagePath) continue;
                RaiseMessage(parts[1], parts.Skip(2).Select(file => (object)new CoreWebView2File(file)).ToArray());
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly Label address = new() { Dock = DockStyle.Top, Height = 20, Text = "about:blank" };
        private readonly TextBox transcript = new()
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = SystemColors.Window, ForeColor = SystemColors.WindowText
        };
        private readonly TextBox input = new() { Dock = DockStyle.Bottom };

        public WebView2()
        {
            Controls.Add(transcript);
            Controls.Add(input);
            Controls.Add(address);
            // A person types a page message (JSON) and presses Enter.
            input.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 is null || input.Text.Length == 0) return;
                e.Handled = e.SuppressKeyPress = true;
                var json = input.Text;
                input.Clear();
                CoreWebView2.RaiseMessage(json, []);
            };
        }

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            // The core is made at once and synchronously here, and a later environment is ignored;
            // WebView2 starts its browser process in the background.
            CoreWebView2 ??= new CoreWebView2(this, environment ?? CoreWebView2Environment.CreateAsync().Result);
            return Task.CompletedTask;
        }

        internal void ShowAddress(string uri) => address.Text = uri;

        internal void Record(string direction, string text)
        {
            var line = $"{CoreWebView2?.PagePath}\t{direction}\t{text}";
            if (!IsDisposed) transcript.AppendText(line + System.Environment.NewLine);
            var log = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_LOG");
            if (string.IsNullOrEmpty(log)) return;
            try { lock (typeof(WebView2)) File.AppendAllText(log, line + "\n"); }
            catch (IOException) { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Stop();
            base.Dispose(disposing);
        }
    }
}
