using System.Diagnostics;
using System.Text.Json;

namespace evveZo.Desktop.Tests;

/// <summary>
/// The built program run under Mono as its own process, with HOME in a fresh folder (so its data
/// folder and Mono's registry are its own) and its pages driven through the WebView2 stand-in's
/// inbox. Its folder is on MONO_PATH and LD_LIBRARY_PATH, as stubs/install.sh says for an
/// installed copy, so that a helper run from a copy elsewhere finds the program's libraries.
/// </summary>
internal sealed class ProgramProcess : IDisposable
{
    internal static readonly string Built = Path.Combine(Path.GetDirectoryName(typeof(ProgramProcess).Assembly.Location)!, "evveZo Worlds.exe");
    private readonly Process process;
    internal TestFolder Home { get; }
    internal string Inbox => Home.File("inbox");
    internal string Transcript => Home.File("transcript");
    internal string DataDirectory => Path.Combine(Home.Path, ".local", "share", "evveZo", "Desktop");

    internal ProgramProcess(string executable, TestFolder home, params string[] arguments) : this(executable, home, null, arguments) { }

    internal ProgramProcess(string executable, TestFolder home, string? display, string[] arguments)
    {
        Home = home;
        File.AppendAllText(Inbox, "");
        var start = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        start.Arguments = string.Join(" ", new[] { executable }.Concat(arguments).Select(argument => "\"" + argument + "\""));
        start.EnvironmentVariables["HOME"] = home.Path;
        start.EnvironmentVariables["MONO_PATH"] = start.EnvironmentVariables["LD_LIBRARY_PATH"] = Path.GetDirectoryName(executable);
        start.EnvironmentVariables.Remove("XDG_DATA_HOME");
        if (display is not null) start.EnvironmentVariables["DISPLAY"] = display;
        start.EnvironmentVariables["WEBVIEW2_STANDIN_INBOX"] = Inbox;
        start.EnvironmentVariables["WEBVIEW2_STANDIN_LOG"] = Transcript;
        process = Process.Start(start)!;
        process.ErrorDataReceived += (_, line) => { if (line.Data is not null) lock (Home) File.AppendAllText(Home.File("errors"), line.Data + "\n"); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Lays out an installed copy in the home folder with stubs/install.sh; answers its program file.</summary>
    internal static string Install(TestFolder home)
    {
        var start = new ProcessStartInfo("bash", "\"" + Path.Combine(StandInServers.Stubs, "install.sh") + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["HOME"] = home.Path;
        using var install = Process.Start(start)!;
        var folder = install.StandardOutput.ReadToEnd().Trim();
        install.WaitForExit();
        return Path.Combine(folder, "evveZo Worlds.exe");
    }

    /// <summary>Whether any process on this machine runs the program file.</summary>
    internal static bool Running(string executable) => Directory.GetDirectories("/proc").Any(folder =>
    {
        try { return File.ReadAllText(Path.Combine(folder, "cmdline")).Split('\0').Contains(executable); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    });

    internal bool Exited(int milliseconds) => process.WaitForExit(milliseconds);

    internal int ExitCode => process.ExitCode;

    /// <summary>A message from the page at this path, as its window would raise it.</summary>
    internal void Page(string page, object message, params string[] files) =>
        File.AppendAllText(Inbox, string.Join("\t", new[] { page, JsonSerializer.Serialize(message) }.Concat(files)) + "\n");

    internal JsonElement? LastSent(string page, string type) =>
        RunningDesktop.Sent(Transcript).LastOrDefault(item => item.Page == page && item.Message.GetProperty("type").GetString() == type) is { Message.ValueKind: JsonValueKind.Object } found
            ? found.Message : null;

    internal JsonElement Await(string page, string type, Func<JsonElement, bool> condition, int seconds = 30)
    {
        JsonElement? found = null;
        RunningDesktop.Until(() => (found = LastSent(page, type)) is { } message && condition(message), seconds);
        return found!.Value;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
            process.WaitForExit(5000);
        }
        process.Dispose();
    }
}
