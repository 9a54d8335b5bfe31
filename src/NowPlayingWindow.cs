/*
 * Card window showing the now-playing page at a given size, with a settable Minimized flag.
 */
namespace evveZo.Desktop;

using System.Drawing;

internal sealed class NowPlayingWindow : AppWindow
{
    internal NowPlayingWindow(DesktopContext context, Size size)
        : base(context, WindowKind.Card, "/now-playing.html", size)
    {
        Text = "evveZo Worlds · Läuft gerade";
    }

    internal bool Minimized { get; set; }
}
