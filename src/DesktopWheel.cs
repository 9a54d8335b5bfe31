using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace evveZo.Desktop;

/// <summary>
/// One wheel event seen by the low-level hook. At is Unix time in milliseconds; Injected and
/// LowerIntegrityInjected are the hook's injection flags.
/// </summary>
internal sealed record DesktopWheel(Point Position, int Delta, bool Control, long At, nint HitWindow, bool Injected, bool LowerIntegrityInjected);

internal static class DesktopWheelPolicy
{
    internal const int MaximumAgeMs = 500;
    internal const int WheelDelta = 120;
    internal const int MaximumNotches = 3;

    /// <summary>An event counts as fresh from its own time up to 500 ms later.</summary>
    internal static bool Fresh(long at, long now) => now >= at && now - at <= MaximumAgeMs;

    /// <summary>
    /// Whole notches of 120, at least one for any nonzero delta and at most three; Control held
    /// gives zero.
    /// </summary>
    internal static int Notches(int delta, bool control) =>
        control || delta == 0 ? 0 : Math.Sign(delta) * Math.Clamp(Math.Abs(delta) / WheelDelta, 1, MaximumNotches);

    /// <summary>
    /// The point must lie in a screen's working area (not on the taskbar) and outside every own
    /// surface.
    /// </summary>
    internal static bool PointAllowed(Point point, IEnumerable<Rectangle> workingAreas, IEnumerable<Rectangle> ownSurfaces) =>
        workingAreas.Any(area => area.Contains(point)) && !ownSurfaces.Any(surface => surface.Contains(point));
}

/// <summary>
/// A low-level mouse hook that reports wheel events and always passes them on unchanged.
/// </summary>
internal sealed class DesktopWheelObserver : IDisposable
{
    private const int MouseLowLevelHook = 14;
    private const int MouseWheelMessage = 0x020A;
    private const int ControlKey = 0x11;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData
    {
        public NativeMethods.Point Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private readonly Action<DesktopWheel> callback;
    // Kept in a field so the delegate outlives the hook that calls it.
    private readonly NativeMethods.LowLevelMouseProc procedure;
    private nint hook;

    internal DesktopWheelObserver(Action<DesktopWheel> callback)
    {
        this.callback = callback;
        procedure = Hook;
        hook = NativeMethods.SetWindowsHookEx(MouseLowLevelHook, procedure, Marshal.GetHINSTANCE(typeof(DesktopWheelObserver).Module), 0);
        if (hook == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    internal bool Active => hook != 0;

    internal static bool ControlDown() => NativeMethods.GetAsyncKeyState(ControlKey) < 0;

    internal static nint HitWindow(Point point) => NativeMethods.WindowFromPoint(new NativeMethods.Point { X = point.X, Y = point.Y });

    /// <summary>
    /// Asks UI Automation, off the UI thread, whether the point on the icon list hits the list
    /// itself rather than an icon; an inaccessible or slow answer counts as an icon.
    /// </summary>
    internal async Task<bool> IsEmptyIconList(Point point)
    {
        try { return await Task.Run(() => ListAt(point)).WaitAsync(TimeSpan.FromMilliseconds(300)); }
        catch (Exception) { return false; }
    }

    private static bool ListAt(Point point)
    {
        var element = AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y));
        return element.Current.ControlType == ControlType.List && element.Current.ClassName == "SysListView32";
    }

    private nint Hook(int code, nint message, nint data)
    {
        if (code >= 0 && message == MouseWheelMessage)
        {
            var wheel = Marshal.PtrToStructure<MouseHookData>(data);
            var position = new Point(wheel.Point.X, wheel.Point.Y);
            try
            {
                callback(new DesktopWheel(position, (short)(wheel.MouseData >> 16), ControlDown(),
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), HitWindow(position),
                    (wheel.Flags & 0x1) != 0, (wheel.Flags & 0x2) != 0));
            }
            catch (Exception ex) { Program.Log(ex); }
        }
        return NativeMethods.CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        if (hook == 0) return;
        NativeMethods.UnhookWindowsHookEx(hook);
        hook = 0;
    }
}
