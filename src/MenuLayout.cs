/*
 * Places context menus in pixels. It decides whether the menu and a flyout column would overflow
 * the right edge and so open leftwards, then keeps the menu inside the work area. MenuForeground
 * decides when focus should go back to the previous window.
 */
using System;
using System.Drawing;

namespace evveZo.Desktop
{
    internal static class MenuLayout
    {
        internal const int MainWidth = 248;
        internal const int FlyoutWidth = 216;
        internal const int Gap = 4;
        internal const int Radius = 10;

        /// <summary>
        /// Example: at scale 1.5 with flyouts the width is (248 + 216 + 4) * 1.5 = 702; opened at x
        /// 1400 it passes a right edge of 1920, so the menu mirrors.
        /// </summary>
        internal static bool Mirrored(Point at, Rectangle area, double scale, bool hasFlyouts) =>
            at.X + (MainWidth + (hasFlyouts ? FlyoutWidth + Gap : 0)) * scale > area.Right;

        internal static Rectangle Place(Point at, Size size, Rectangle area, bool mirrored)
        {
            var x = mirrored ? at.X - size.Width : at.X;
            var y = at.Y + size.Height > area.Bottom ? at.Y - size.Height : at.Y;
            // Math.Max pins a menu larger than the area to the left or top edge, so Math.Clamp
            // never gets a minimum above its maximum.
            x = Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - size.Width));
            y = Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - size.Height));
            return new Rectangle(x, y, size.Width, size.Height);
        }
    }

    internal static class MenuForeground
    {
        /// <summary>
        /// True only when a real window other than the menu was saved and focus is now nowhere or
        /// in this process.
        /// </summary>
        internal static bool ShouldRestore(nint previous, nint nowForeground, bool nowIsOwnProcess, nint menu) =>
            previous != 0 && previous != menu && (nowForeground == 0 || nowIsOwnProcess);
    }
}
