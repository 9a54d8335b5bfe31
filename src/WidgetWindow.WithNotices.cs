/*
 * Declares a widget window whose kinds include clipboard and notices.
 */
namespace evveZo.Desktop;

internal sealed class WidgetWindow : AppWindow {
	internal string Kind { get; }
	internal static readonly string[] Kinds = ["notes", "audio", "launcher", "clipboard", "notices"];
}
