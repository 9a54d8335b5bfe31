using System.Reflection;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace evveZo.Desktop.Tests;

/// <summary>
/// Starts the program as Program.Main does after its argument checks: the data folder, the pages
/// unpacked, and a DesktopContext on the UI thread. Mono's WinForms keeps one UI thread per
/// process, so every test's context runs on the same one. The pages' transcript goes to a log in
/// the data folder.
/// </summary>
internal sealed class RunningDesktop : IDisposable
{
    private static readonly Control Pump = StartPump();
    private readonly TestFolder folder = new();
    internal DesktopContext Context { get; }
    internal string DataDirectory => folder.Path;
    internal string Transcript => folder.File("transcript.log");
    /// <summary>Set when the context ends its thread, which ends the program's message loop.</summary>
    internal bool Ended { get; private set; }

    private static Control StartPump()
    {
        var created = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var pump = new Control();
            _ = pump.Handle;
            created.SetResult(pump);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return created.Task.Result;
    }

    /// <summary>
    /// The icon guardian needs the program's own file, which the test host is not, so the
    /// preferences keep the desktop icons as they are unless a test says otherwise.
    /// </summary>
    internal RunningDesktop(object? preferences = null)
    {
        File.WriteAllText(folder.File("native-settings.json"), JsonSerializer.Serialize(preferences ?? new { HideDesktopIcons = false }));
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_LOG", Transcript);
        Program.DataDirectory = folder.Path;
        typeof(Program).GetMethod("ExtractAssets", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        Context = Ui(() => new DesktopContext());
        Context.ThreadExit += (_, _) => Ended = true;
        Until(() => Ui(() => Context.Dock.BrowserReady && Context.Flyout.BrowserReady && Context.Wallpapers.Values.All(window => window.BrowserReady)));
    }

    /// <summary>Runs on the UI thread and waits for the result.</summary>
    internal T Ui<T>(Func<T> action) => (T)Pump.Invoke(action);

    /// <summary>Hands a page's message to the program as the window's page would send it.</summary>
    internal void Page(AppWindow window, object message, IReadOnlyList<object>? files = null)
    {
        var json = JsonSerializer.SerializeToElement(message);
        Assert.True(Ui(() => Context.HandleMessage(window, json, files)).Wait(TimeSpan.FromSeconds(30)));
    }

    /// <summary>The messages the program sent to pages, as page path and JSON.</summary>
    internal IEnumerable<(string Page, JsonElement Message)> Sent() => Sent(Transcript);

    /// <summary>The messages sent to pages in a WebView2 stand-in transcript.</summary>
    internal static IEnumerable<(string Page, JsonElement Message)> Sent(string transcript) =>
        File.Exists(transcript)
            ? File.ReadAllLines(transcript).Select(line => line.Split('\t')).Where(parts => parts.Length == 3 && parts[1] == "to-page")
                .Select(parts => (parts[0], JsonDocument.Parse(parts[2]).RootElement))
            : [];

    internal JsonElement LastSent(string page, string type) =>
        Sent().Last(item => item.Page == page && item.Message.GetProperty("type").GetString() == type).Message;

    /// <summary>
    /// Sends a page's message whose handling opens a modal dialog, then answers the dialog as a
    /// person would: types the file name (when given) and presses the button. Answers the file
    /// name the dialog suggested.
    /// </summary>
    internal string PageWithDialog(AppWindow window, object message, string button, string? fileName = null)
    {
        var json = JsonSerializer.SerializeToElement(message);
        Pump.BeginInvoke(() => Context.HandleMessage(window, json));
        Form? dialog = null;
        Until(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "DialogForm"))) is not null);
        return Ui(() =>
        {
            var controls = dialog!.Controls.Cast<Control>().ToArray();
            var name = controls.OfType<ComboBox>().Single(box => box.GetType() == typeof(ComboBox) && box.DropDownStyle == ComboBoxStyle.DropDown);
            var suggested = name.Text;
            if (fileName is not null) name.Text = fileName;
            controls.OfType<Button>().Single(control => control.Text == button).PerformClick();
            return suggested;
        });
    }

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
        Until(() => Ended);
        folder.Dispose();
    }
}
