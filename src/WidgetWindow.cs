/*
 * Opens a widget page at 360 by 480, selecting the widget by passing its kind as a query
 * parameter.
 */
namespace evveZo.Desktop;

internal sealed class WidgetWindow : AppWindow {
    internal string Kind { get; }
    internal static readonly string[] Kinds = ["audio", "notes", "launcher"];

    internal WidgetWindow(DesktopContext context, string kind)
        : base(context, WindowKind.Widget, "/widgets.html?kind=" + kind, new Size(360, 480)) => Kind = kind;
}
