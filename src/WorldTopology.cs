namespace evveZo.Desktop;

/// <summary>
/// Rectangles in pixels relative to the primary screen's top-left corner. Parameter names are
/// lowercase so the serialized JSON keys come out lowercase.
/// </summary>
internal sealed record WorldRect(int x, int y, int width, int height);

/// <summary>
/// The panorama spans every screen; each wallpaper draws its own monitor rectangle out of it.
/// </summary>
internal sealed record WorldTopology(WorldRect panoramaBounds, WorldRect[] monitorRects)
{
    internal static WorldTopology Create(Rectangle primary, IEnumerable<Rectangle> screens)
    {
        WorldRect[] monitors = [.. screens.Select(screen => new WorldRect(screen.X - primary.X, screen.Y - primary.Y, screen.Width, screen.Height))];
        if (monitors.Length == 0) monitors = [new WorldRect(0, 0, primary.Width, primary.Height)];
        var left = monitors.Min(rect => rect.x);
        var top = monitors.Min(rect => rect.y);
        return new WorldTopology(
            new WorldRect(left, top, monitors.Max(rect => rect.x + rect.width) - left, monitors.Max(rect => rect.y + rect.height) - top),
            monitors);
    }
}
