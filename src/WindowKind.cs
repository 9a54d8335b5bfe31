/*
 * Lists the desktop window kinds: wallpaper, tray, dock and widget.
 */
namespace evveZo.Desktop;

internal enum WindowKind { Wallpaper, Tray, Dock, Widget }
