using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>One hot-colour swatch as the stroke pickers draw it: a rounded tile of the colour with
/// a faint edge, so white and yellow still read on a light face; a ring in the text colour around
/// the current stroke colour, a quieter one around the swatch under the pointer. A colour that
/// cannot be read shows as a white tile with a red slash.</summary>
internal static class HotSwatchItem
{
    // In 96-dpi pixels: the tile's inset from its cell and its corner; the ring's inset and corner,
    // where the focus ring also sits; the rings' widths.
    private const float TileInset = 3f, TileRadius = 2.5f, RingInset = 1f, RingRadius = 4f;
    private const float CurrentWidth = 1.5f, HotWidth = 1f;

    // How strongly the tile's edge reads against the face.
    private const double EdgeOpacity = 0.22;

    public static void Draw(Graphics g, Rectangle cell, string hex, bool current, bool hot)
    {
        // The strip lays its cells out at the screen's resolution.
        var s = DeviceDpi / 96f;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var tile = RectangleF.Inflate(cell, -TileInset * s, -TileInset * s);
        var colour = Chrome.Hex(hex);
        Chrome.FillRounded(g, colour.IsEmpty ? Color.White : colour, tile, TileRadius * s);
        if (colour.IsEmpty)
            using (var slash = new Pen(Color.FromArgb(0xE0, 0x00, 0x00), Math.Max(1f, s)))
                g.DrawLine(slash, tile.Right - s, tile.Top + s, tile.Left + s, tile.Bottom - s);
        using (var edge = new Pen(Chrome.Alpha(Chrome.Text, EdgeOpacity), Math.Max(1f, s)))
        using (var path = Chrome.RoundedRect(Inset(tile, 0.5f), TileRadius * s))
            g.DrawPath(edge, path);

        if (current || hot)
        {
            var width = (current ? CurrentWidth : HotWidth) * s;
            var ring = RectangleF.Inflate(cell, -RingInset * s - width / 2, -RingInset * s - width / 2);
            using var pen = new Pen(current ? Chrome.Text : Chrome.BorderStrong, width);
            using var path = Chrome.RoundedRect(ring, RingRadius * s);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = smoothing;
    }

    private static RectangleF Inset(RectangleF r, float by) => RectangleF.Inflate(r, -by, -by);
}
