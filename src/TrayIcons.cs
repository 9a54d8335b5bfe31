namespace evveZo.Desktop;

/// <summary>
/// Window and tray icons loaded from embedded .ico resources, optionally at the system
/// small-icon size, falling back to the stock application icon.
/// </summary>
internal static class TrayIcons
{
    /// <summary>
    /// Each icon is loaded once, on first use, and kept for the rest of the process.
    /// </summary>
    private static Icon? app;
    private static Icon? normal;
    private static Icon? update;

    /// <summary>Window and small-dialog icon.</summary>
    internal static Icon App => app ??= Load("evvezo.ico", null);

    /// <summary>Idle tray icon at the system small-icon metric.</summary>
    internal static Icon Normal => normal ??= Load("evvezo.ico", SystemInformation.SmallIconSize);

    /// <summary>Tray icon indicating that an update is ready.</summary>
    internal static Icon UpdateReady => update ??= Load("tray-update.ico", SystemInformation.SmallIconSize);

    private static Icon Load(string name, Size? size)
    {
        try
        {
            using Stream? stream = typeof(TrayIcons).Assembly.GetManifestResourceStream($"Icon/{name}");
            // A missing resource gives the stock icon. Resource names must match "Icon/<name>"
            // exactly.
            return stream is null ? SystemIcons.Application : size is { } s ? new Icon(stream, s) : new Icon(stream);
        }
        catch (Exception e) when (e is ArgumentException or IOException)
        {
            return SystemIcons.Application;
        }
    }
}
