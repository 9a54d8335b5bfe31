/*
 * Reads command-line flags into static fields, then either hands off to an update or guardian
 * mode, stops early for invalid test or QA setups, or starts the desktop app. After choosing a
 * data directory, a named mutex lets only one normal instance run; a later launch tries to
 * activate the running controller and exits. The first instance sets up WinForms, routes unhandled
 * exceptions to Log, extracts embedded UI assets into a per-build folder and runs DesktopContext.
 * Startup failures are written to the smoke output as JSON in test mode, or shown in a dialog
 * otherwise.
 */
namespace evveZo.Desktop;

using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.Json;

internal static class Program
{
    internal const string Origin = "https://desktop.evvezo.local";
    internal static string SmokeOutput;
    internal static bool TempuruTest;
    internal static bool World3DTest;
    internal static string PointerAuditOutput;
    internal static string LiveCaptureOutput;
    internal static bool SmokeWallpaper;
    internal static bool SmokeMediaSessions;
    internal static bool SmokeNowPlayingOnly;
    internal static bool SmokeSpotifyAuthorize;
    internal static bool DockQa;

    /// <summary>
    /// Any of --world3d-test, --tempuru-test or --smoke-test sets SmokeOutput, so each of them
    /// turns on test mode.
    /// </summary>
    internal static bool TestMode => SmokeOutput is not null;
    /// <summary>
    /// Test and dock QA runs add the process id, so their key never matches the normal instance's
    /// key.
    /// </summary>
    internal static string ActivationKey =>
        TestMode || DockQa
            ? $"evveZo.Desktop.Controller.Test.{Environment.ProcessId}"
            : "evveZo.Desktop.Controller";

    [STAThread]
    private static void Main(string[] args)
    {
        // When either mode reports that it handled the arguments, Main returns before any flag
        // parsing or setup.
        if (UpdateHandoff.TryRun(args))
            return;
        if (DesktopIconLease.TryRunGuardian(args))
            return;
        var worldTest = Argument(args, "--world3d-test");
        World3DTest = worldTest is not null;
        var tempuruTest = Argument(args, "--tempuru-test");
        TempuruTest = tempuruTest is not null;
        // The world test path wins, then the tempuru path, then --smoke-test; with both
        // --world3d-test a.json and --smoke-test b.json, SmokeOutput is the full path of a.json.
        SmokeOutput = worldTest ?? tempuruTest ?? Argument(args, "--smoke-test");
        SmokeWallpaper = args.Contains("--test-wallpaper");
        SmokeMediaSessions = args.Contains("--test-media-sessions");
        SmokeNowPlayingOnly = args.Contains("--smoke-now-playing");
        SmokeSpotifyAuthorize = args.Contains("--smoke-spotify-authorize");
        PointerAuditOutput = Argument(args, "--pointer-audit");
        LiveCaptureOutput = Argument(args, "--live-capture");
        DockQa = args.Contains("--dock-qa");
        var supplied = Argument(args, "--data-dir");
        // Live capture is only accepted in a plain run without test mode, dock QA or --data-dir;
        // otherwise the process ends silently.
        if (LiveCaptureOutput is not null &&
            (TestMode || DockQa || supplied is not null))
            return;
        // These tests need --data-dir to name a path that does not exist yet, so they start from
        // an empty profile.
        if ((TempuruTest || World3DTest) &&
            (supplied is null || Directory.Exists(supplied) || File.Exists(supplied)))
            return;
        // Dock QA applies the same fresh-directory rule but explains the refusal in a dialog.
        if (DockQa &&
            (supplied is null || Directory.Exists(supplied) || File.Exists(supplied)))
        {
            MessageBox.Show(
                "Die Eingabeprüfung benötigt ein neues, noch nicht vorhandenes --data-dir. Bestehende Profile werden nicht verwendet.",
                "evveZo Worlds · Eingabeprüfung",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }
        DataDirectory = supplied ??
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "evveZo",
                "Desktop");
        Directory.CreateDirectory(DataDirectory);
        // The mutex name matches the activation key scheme, so test and QA runs use their own
        // per-process name and do not block a normal instance.
        using var mutex = new Mutex(
            true,
            (TestMode || DockQa
                ? $"evveZo.Desktop.Test.{Environment.ProcessId}"
                : "evveZo.Desktop.Application"),
            out var firstInstance);
        if (!firstInstance)
        {
            // Up to 20 attempts 75 ms apart give the running instance about 1.5 seconds to answer;
            // the process exits whether or not activation succeeded.
            for (var attempt = 0; attempt < 20; attempt += 1)
            {
                if (NativeMethods.ActivateExistingController(ActivationKey))
                    return;
                Thread.Sleep(75);
            }
            return;
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AppIcon = TrayIcons.App;
        Application.ThreadException += (_, error) => Log(error.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            Log(error.ExceptionObject as Exception ?? new Exception("Unbekannter Fehler"));

        try
        {
            ExtractAssets();
            Application.Run(new DesktopContext());
        }
        catch (Exception error)
        {
            Log(error);
            // Exit code 1 together with {ok:false,error} in the smoke output lets a test harness
            // detect the failure without a dialog.
            if (TestMode)
            {
                Environment.ExitCode = 1;
                File.WriteAllText(SmokeOutput!, JsonSerializer.Serialize(new { ok = false, error = error.Message }));
            }
            else
            {
                MessageBox.Show(
                    "evveZo Worlds konnte nicht starten.\n\n" + error.Message,
                    "evveZo Worlds",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Returns the value after key as a full path, or null when key is missing or is the last
    /// argument; for ["--data-dir"], index 0 plus 1 is not below length 1, so the result is null.
    /// </summary>
    private static string Argument(string[] args, string key)
    {
        var index = Array.IndexOf(args, key);
        return index < 0 || index + 1 >= args.Length
            ? null!
            : Path.GetFullPath(args[index + 1]);
    }

    private static void ExtractAssets()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The folder is named after the module version id, so each build extracts into its own
        // directory under app.
        AssetDirectory = Path.Combine(DataDirectory, "app", assembly.ManifestModule!.ModuleVersionId.ToString("N"));
        Directory.CreateDirectory(AssetDirectory);
        foreach (var resourceName in assembly.GetManifestResourceNames().Where(
            name => name.StartsWith("AppAsset/", StringComparison.Ordinal)))
        {
            var relative = resourceName["AppAsset/".Length..].Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(AssetDirectory, relative));
            // Rejects any resource name whose resolved path leaves AssetDirectory, for example one
            // containing "..".
            if (!target.StartsWith(AssetDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ungültiger App-Pfad.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var source = assembly.GetManifestResourceStream(resourceName);
            AtomicFiles.EnsureAsset(target, source!);
        }
        // Extraction only succeeds when the UI entry page is among the resources.
        if (!File.Exists(Path.Combine(AssetDirectory, "index.html")))
            throw new FileNotFoundException("Die Oberfläche fehlt im Programm.");
    }

    /// <summary>
    /// Appends one line per error, an ISO 8601 timestamp followed by the exception text; any write
    /// failure is ignored so logging never throws.
    /// </summary>
    internal static void Log(Exception error)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(DataDirectory, "desktop.log"),
                $"{DateTimeOffset.Now:O} {error}\n");
        }
        catch
        {
        }
    }

    internal static string DataDirectory = "";
    internal static string AssetDirectory = "";
    internal static Icon AppIcon = SystemIcons.Application;
    /// <summary>
    /// Registering the same string returns the same message id in every process, so instances can
    /// signal each other.
    /// </summary>
    internal static readonly uint ActivationMessage =
        NativeMethods.RegisterWindowMessage("evveZo.Desktop.Activate.v1");
}

/// <summary>
/// User settings; a new instance starts with scene "valley", desktop icons hidden and automatic
/// updates enabled.
/// </summary>
internal sealed class NativePreferences
{
    public int Monitor { get; set; }
    public string? MonitorDeviceName { get; set; }
    public string Scene { get; set; } = "valley";
    public bool HideDesktopIcons { get; set; } = true;
    public bool AutomaticUpdates { get; set; } = true;
}
