namespace evveZo.Desktop;

internal sealed class WidgetWindow : AppWindow {
    internal string Kind { get; }
    /// <summary>
    /// The fixed, lowercase widget kind names.
    /// </summary>
    internal static readonly string[] Kinds = ["audio", "notes", "launcher"];
}
