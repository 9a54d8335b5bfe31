/*
 * Starts the desktop app. It first lets the update-handoff and guardian modes take over, then
 * reads the command-line switches and creates the data directory. A named mutex lets only one
 * instance run; any later instance tries to bring the running controller forward. The first
 * instance sets up WinForms, logs unhandled exceptions, extracts the embedded assets and runs
 * DesktopContext. DataDirectory must be set before ExtractAssets or Log use it.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;

namespace evveZo.Desktop;

internal static class Program
{
    internal const string Origin = "https://desktop.evvezo.local";
    internal static string DataDirectory = "";
    internal static string AssetDirectory = "";
    internal static string? SmokeOutput;
    internal static string? PointerAuditOutput;
    internal static bool SmokeWallpaper;
    internal static bool DockQa;
    internal static bool TestMode => SmokeOutput != null;
    /// <summary>
    /// Test and dock-QA runs add the process id, so they never try to activate a normal instance.
    /// </summary>
    internal static string ActivationKey => TestMode || DockQa ? "evveZo.Desktop.Controller.Test." + Environment.ProcessId : "evveZo.Desktop.Controller";
    internal static Icon AppIcon = SystemIcons.Application;
    internal static readonly uint ActivationMessage = NativeMethods.RegisterWindowMessage("evveZo.Desktop.Activate.v1");

    [STAThread]
    private static void Main(string[] args)
    {
        if (UpdateHandoff.TryRun(args)) return;
        if (DesktopIconLease.TryRunGuardian(args)) return;
        SmokeOutput = Argument(args, "--smoke-test");
        SmokeWallpaper = args.Contains("--test-wallpaper");
        PointerAuditOutput = Argument(args, "--pointer-audit");
        DockQa = args.Contains("--dock-qa");
        var dataSetting = Argument(args, "--data-dir");
        // Dock QA needs a path that exists neither as a folder nor as a file, so an existing
        // profile is never reused.
        if (DockQa && (dataSetting is null || Directory.Exists(dataSetting) || File.Exists(dataSetting)))
        {
            MessageBox.Show("Die Eingabeprüfung benötigt ein neues, noch nicht vorhandenes --data-dir. Bestehende Profile werden nicht verwendet.",
                "evveZo Worlds · Eingabeprüfung", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DataDirectory = dataSetting ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "evveZo", "Desktop");
        Directory.CreateDirectory(DataDirectory);
        // Test and QA mutex names are also per process, so they run beside a normal instance.
        using var mutex = new Mutex(true,
            TestMode || DockQa ? "evveZo.Desktop.Test." + Environment.ProcessId : "evveZo.Desktop.Application", out var firstInstance);
        if (!firstInstance)
        {
            // Tries up to 20 times, 75 ms apart (about 1.5 s in all), and then exits quietly even
            // if no controller answered.
            for (var attempt = 0; attempt < 20; attempt++)
            {
                if (NativeMethods.ActivateExistingController(ActivationKey)) return;
                Thread.Sleep(75);
            }
            return;
        }
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try { AppIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application; } catch { }
        Application.ThreadException += (_, e) => Log(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject as Exception ?? new Exception("Unbekannter Fehler"));
        try
        {
            ExtractAssets();
            Application.Run(new DesktopContext());
        }
        catch (Exception error)
        {
            Log(error);
            // In test mode the failure is written as JSON to the smoke-test path instead of being
            // shown in a dialog.
            if (TestMode)
                File.WriteAllText(SmokeOutput!, JsonSerializer.Serialize(new { ok = false, error = error.Message }));
            else
                MessageBox.Show("evveZo Worlds konnte nicht starten.\n\n" + error.Message,
                    "evveZo Worlds", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Returns the value after the first occurrence of key as an absolute path. It returns null
    /// when the key is missing or is the last argument; for example, "--data-dir x" gives the full
    /// path of x under the current directory.
    /// </summary>
    private static string? Argument(string[] args, string key)
    {
        var i = Array.IndexOf(args, key);
        return i >= 0 && i + 1 < args.Length ? Path.GetFullPath(args[i + 1]) : null;
    }

    private static void ExtractAssets()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Keyed by the module version id, so assets from a different build go into a separate
        // folder.
        AssetDirectory = Path.Combine(DataDirectory, "app", assembly.ManifestModule.ModuleVersionId.ToString("N"));
        Directory.CreateDirectory(AssetDirectory);
        foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith("AppAsset/", StringComparison.Ordinal)))
        {
            var relative = resource["AppAsset/".Length..].Replace('/', Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(AssetDirectory, relative));
            // A resource name that resolves outside AssetDirectory, for example through "..",
            // stops startup with an exception.
            if (!target.StartsWith(AssetDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Ungültiger App-Pfad.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Files that already exist are left as they are, so a rerun of the same build only
            // writes the missing ones.
            if (File.Exists(target)) continue;
            using var source = assembly.GetManifestResourceStream(resource)!;
            AtomicFiles.Write(target, source.CopyTo);
        }
        if (!File.Exists(Path.Combine(AssetDirectory, "index.html")))
            throw new FileNotFoundException("Die Oberfläche fehlt im Programm.");
    }

    internal static void Log(Exception error)
    {
        // Write errors are swallowed so logging never throws. If DataDirectory is still empty, the
        // log goes to the current directory.
        try { File.AppendAllText(Path.Combine(DataDirectory, "desktop.log"), $"{DateTimeOffset.Now:O} {error}\n"); }
        catch { }
    }
}
