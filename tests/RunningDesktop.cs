using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evveZo.Desktop.Tests;

/// <summary>
/// Starts the program as Program.Main does after its argument checks: the data folder, the pages
/// unpacked, and a DesktopContext run on its own UI thread. The pages' transcript goes to a log
/// in the data folder.
/// </summary>
internal sealed class RunningDesktop : IDisposable
{
    private readonly Thread thread;
    private readonly TestFolder folder = new();
    internal DesktopContext Context { get; private set; } = null!;
    internal string DataDirectory => folder.Path;
    internal string Transcript => folder.File("transcript.log");

    internal RunningDesktop(object? preferences = null)
    {
        if (preferences is not null) File.WriteAllText(folder.File("native-settings.json"), JsonSerializer.Serialize(preferences));
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_LOG", Transcript);
        Program.DataDirectory = folder.Path;
        typeof(Program).GetMethod("ExtractAssets", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        var created = new TaskCompletionSource<DesktopContext>();
        thread = new Thread(() =>
        {
            try
            {
                var context = new DesktopContext();
                created.SetResult(context);
                Application.Run(context);
            }
            catch (Exception error) { created.TrySetException(error); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Context = created.Task.Result;
        Until(() => Context.Dock.BrowserReady && Context.Flyout.BrowserReady && Context.Wallpapers.Values.All(window => window.BrowserReady));
    }

    internal bool Ended => !thread.IsAlive;

    /// <summary>Runs on the UI thread and waits for the result.</summary>
    internal T Ui<T>(Func<T> action) => (T)Context.Flyout.Invoke(action);

    internal void Ui(Func<Task> action) => Ui(() => { action(); return true; });

    /// <summary>Hands a page's message to the program as the window's page would send it.</summary>
    internal void Page(AppWindow window, object message, IReadOnlyList<object>? files = null)
    {
        var json = JsonSerializer.SerializeToElement(message);
        Ui(() => Context.HandleMessage(window, json, files));
    }

    /// <summary>The messages the program sent to pages, as page path and JSON.</summary>
    internal IEnumerable<(string Page, JsonElement Message)> Sent() =>
        File.Exists(Transcript)
            ? File.ReadAllLines(Transcript).Select(line => line.Split('\t')).Where(parts => parts.Length == 3 && parts[1] == "to-page")
                .Select(parts => (parts[0], JsonDocument.Parse(parts[2]).RootElement))
            : [];

    internal JsonElement LastSent(string page, string type) =>
        Sent().Last(item => item.Page == page && item.Message.GetProperty("type").GetString() == type).Message;

    internal static void Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Bedingung nicht erreicht.");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!Ended) Ui(() => Context.Quit());
        thread.Join(TimeSpan.FromSeconds(10));
        folder.Dispose();
    }
}
