namespace Allelin;

// A rectangle on the form; Contains is a half-open test, and Inflate grows the
// rectangle by the given distance on every side.
internal readonly record struct DropRect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;

    public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;

    public DropRect Inflate(double by) => new(X - by, Y - by, W + 2 * by, H + 2 * by);
}

// Where a floating panel dragged over the window drops, and the rectangle the
// drop highlights, in points scaled by the given factor.
internal static class PanelDocking
{
    public const double DropEdge = 48, DropOutside = 16;
    public const double BarBand = DockLayout.BarThickness, ColumnBand = 220;
    public const string DockButtonText = "Dock";
    public const string DockAllTitle = "Dock All Panels";
    public const string DockAllTip = "Put the tool palette, Properties, the Markups List and Layers back in the window";
    public const string PaletteDockTip = "Dock the tools in the toolbar";

    // A panel's column drop: inside the window's band, over the right column
    // or within the drop edge of the window's right side (or a little past it).
    public static PanelDrop SectionDrop(double x, double y, DropRect window, DropRect? column, double scale = 1)
    {
        if (y < window.Y || y >= window.Bottom || x < window.X || x > window.Right + DropOutside * scale) return PanelDrop.None;
        if (column is { W: > 0 } col && x >= col.X) return PanelDrop.RightColumn;
        return x >= window.Right - DropEdge * scale ? PanelDrop.RightColumn : PanelDrop.None;
    }

    // The palette's drop: within the drop edge of the drawing's top, left or
    // right side; the nearest edge wins a corner.
    public static PanelDrop PaletteDrop(double x, double y, DropRect drawing, double scale = 1)
    {
        double depth = DropEdge * scale, outside = DropOutside * scale;
        if (!drawing.Inflate(outside).Contains(x, y)) return PanelDrop.None;
        var nearest = new List<(double Depth, PanelDrop Drop)>();
        double above = y - drawing.Y, left = x - drawing.X, right = drawing.Right - x;
        if (above < depth) nearest.Add((Math.Abs(above), PanelDrop.ToolbarTop));
        if (left < depth) nearest.Add((Math.Abs(left), PanelDrop.ToolbarLeft));
        if (right < depth) nearest.Add((Math.Abs(right), PanelDrop.ToolbarRight));
        return nearest.Count == 0 ? PanelDrop.None : nearest.MinBy(n => n.Depth).Drop;
    }

    // The highlight rectangle a drop paints: the right column, or a band down
    // the drawing's right side when there is none, or a bar's band along its
    // edge; an empty rectangle for no drop.
    public static DropRect Highlight(PanelDrop drop, DropRect drawing, DropRect? column, double scale = 1)
    {
        double bar = BarBand * scale;
        return drop switch
        {
            PanelDrop.RightColumn => column is { W: > 0 } c ? c : new DropRect(drawing.Right - ColumnBand * scale, drawing.Y, ColumnBand * scale, drawing.H),
            PanelDrop.ToolbarTop => new DropRect(drawing.X, drawing.Y, drawing.W, bar),
            PanelDrop.ToolbarLeft => new DropRect(drawing.X, drawing.Y, bar, drawing.H),
            PanelDrop.ToolbarRight => new DropRect(drawing.Right - bar, drawing.Y, bar, drawing.H),
            _ => new DropRect(),
        };
    }

    // The toolbar position a drop names, or null.
    public static string? ToolbarPosition(PanelDrop drop) => drop switch
    {
        PanelDrop.ToolbarTop => DockLayout.Top,
        PanelDrop.ToolbarLeft => DockLayout.Left,
        PanelDrop.ToolbarRight => DockLayout.Right,
        _ => null,
    };
}
