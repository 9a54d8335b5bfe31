/*
 * Works out where a floating card sits on screen, in pixels scaled by a display factor. Pointer
 * movement is first classed as click or drag. A dropped card is then settled: it snaps onto one of
 * four named corners (placed by NowPlayingSettings.Place), or else it is stored as a CardSpot tied
 * to its nearest corner. FromSpot turns a stored spot back into bounds, and Normalize filters a
 * loaded map of spots.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace evveZo.Desktop
{
    /// <summary>
    /// Anchor is one of the Corners names. The offsets are the distances from that corner's two
    /// edges, divided by scale, so they stay independent of the display factor.
    /// </summary>
    internal sealed record CardSpot(string Anchor, double OffsetX, double OffsetY);

    internal static class CardMove
    {
        internal const int ClickThreshold = 4;
        internal const int Snap = 24;
        internal const int Margin = 18;

        /// <summary>
        /// The threshold grows with scale but never drops below one pixel. At scale 1.5 it is 6, so
        /// a move of dx=5, dy=-3 still counts as a click.
        /// </summary>
        internal static bool IsDrag(int dx, int dy, double scale) =>
            Math.Max(Math.Abs(dx), Math.Abs(dy)) >= Math.Max(1d, ClickThreshold * scale);

        internal static Rectangle Clamp(Rectangle card, Rectangle area)
        {
            // Capping the size at the area size keeps area.Right - width at or above area.Left, so
            // Math.Clamp always gets a valid range. A card 300 wide in an area 200 wide becomes
            // 200 wide, pinned to the left edge.
            var width = Math.Min(card.Width, area.Width);
            var height = Math.Min(card.Height, area.Height);
            return new Rectangle(Math.Clamp(card.Left, area.Left, area.Right - width), Math.Clamp(card.Top, area.Top, area.Bottom - height), width, height);
        }

        /// <summary>
        /// Returns either a corner name with a null spot, or a null corner with a spot, together
        /// with the final bounds.
        /// </summary>
        internal static (string Corner, CardSpot Spot, Rectangle Bounds) Settle(Rectangle card, Rectangle area, double scale)
        {
            card = Clamp(card, area);
            var margin = (int)Math.Round(Margin * scale);
            var snap = Snap * scale;
            // The first corner in Corners order whose placed position lies within snap on both
            // axes wins.
            foreach (var corner in Corners)
            {
                var placed = NowPlayingSettings.Place(area, card.Size, corner, margin);
                if (Math.Abs(card.Left - placed.Left) <= snap && Math.Abs(card.Top - placed.Top) <= snap)
                    return (corner, null, placed);
            }

            var x = card.Left;
            var y = card.Top;
            // Each axis snaps to the margin line on its own, so a card can hug one edge while
            // staying free on the other.
            if (Math.Abs(card.Left - (area.Left + margin)) <= snap)
                x = area.Left + margin;
            else if (Math.Abs(card.Right - (area.Right - margin)) <= snap)
                x = area.Right - margin - card.Width;
            if (Math.Abs(card.Top - (area.Top + margin)) <= snap)
                y = area.Top + margin;
            else if (Math.Abs(card.Bottom - (area.Bottom - margin)) <= snap)
                y = area.Bottom - margin - card.Height;

            var bounds = Clamp(new Rectangle(x, y, card.Width, card.Height), area);
            // The anchor comes from the card's centre, taken against the area's midlines.
            var right = bounds.Left + bounds.Width / 2d > area.Left + area.Width / 2d;
            var bottom = bounds.Top + bounds.Height / 2d > area.Top + area.Height / 2d;
            var anchor = (bottom ? "bottom" : "top") + "-" + (right ? "right" : "left");
            // Example: area right 1920, bounds right 1900, scale 1.25 gives an offsetX of 20 /
            // 1.25 = 16.
            var offsetX = (right ? area.Right - bounds.Right : bounds.Left - area.Left) / scale;
            var offsetY = (bottom ? area.Bottom - bounds.Bottom : bounds.Top - area.Top) / scale;
            return (null, new CardSpot(anchor, Math.Round(offsetX, 2), Math.Round(offsetY, 2)), bounds);
        }

        /// <summary>
        /// Reverses Settle's offsets at the given scale, apart from rounding, then clamps in case
        /// the area has shrunk.
        /// </summary>
        internal static Rectangle FromSpot(Rectangle area, Size size, CardSpot spot, double scale)
        {
            var offsetX = (int)Math.Round(spot.OffsetX * scale);
            var offsetY = (int)Math.Round(spot.OffsetY * scale);
            var x = spot.Anchor.EndsWith("right", StringComparison.Ordinal) ? area.Right - offsetX - size.Width : area.Left + offsetX;
            var y = spot.Anchor.StartsWith("bottom", StringComparison.Ordinal) ? area.Bottom - offsetY - size.Height : area.Top + offsetY;
            return Clamp(new Rectangle(x, y, size.Width, size.Height), area);
        }

        /// <summary>
        /// Keeps only entries whose keys are 1 to 64 characters with no control characters, whose
        /// anchor is a known corner and whose offsets are finite. At most 16 survive, and each
        /// offset is clamped to 0..20000.
        /// </summary>
        internal static Dictionary<string, CardSpot> Normalize(Dictionary<string, CardSpot> spots) =>
            (spots ?? new Dictionary<string, CardSpot>())
                .Where(p => p.Key is { Length: > 0 and <= 64 } && !p.Key.Any(char.IsControl) && p.Value != null && Corners.Contains(p.Value.Anchor) && double.IsFinite(p.Value.OffsetX) && double.IsFinite(p.Value.OffsetY))
                .Take(16)
                .ToDictionary(p => p.Key, p => p.Value with { OffsetX = Math.Clamp(p.Value.OffsetX, 0d, 20000d), OffsetY = Math.Clamp(p.Value.OffsetY, 0d, 20000d) });

        internal static readonly string[] Corners = { "bottom-right", "bottom-left", "top-right", "top-left" };
    }
}
