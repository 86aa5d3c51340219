namespace Allelin;

/// <summary>
/// The status band along the window's foot: a status strip of fixed height whose grouped cells
/// (undo, zoom and the panel toggles) sit in wells. It keeps the wells as groups of its items and
/// says where each well lies; its renderer (<see cref="StatusBarRenderer"/>) paints them.
/// </summary>
internal sealed class BandStrip : StatusStrip
{
    public BandStrip()
    {
        AutoSize = false;
        SizingGrip = false;
        GripStyle = ToolStripGripStyle.Hidden;
        ShowItemToolTips = true;
    }

    /// <summary>The wells, each the band's items it holds, in order.</summary>
    public List<ToolStripItem[]> Wells { get; } = [];

    /// <summary>Where the wells lie, in pixels: each around its shown items, as tall as
    /// <see cref="BandRules.WellHeight"/> and centred on them, standing proud of them at each end.
    /// A well with nothing shown has none.</summary>
    public IReadOnlyList<LookRect> WellRects()
    {
        var s = DeviceDpi / 96.0;
        List<LookRect> rects = [];
        foreach (var well in Wells)
        {
            var shown = well.Where(i => i.Available && i.Owner == this && i.Width > 0).ToList();
            if (shown.Count == 0) continue;
            var left = shown.Min(i => i.Bounds.Left);
            var right = shown.Max(i => i.Bounds.Right);
            var top = shown.Min(i => i.Bounds.Top);
            var bottom = shown.Max(i => i.Bounds.Bottom);
            var height = BandRules.WellHeight * s;
            var proud = Look.WellOverhang * s;
            rects.Add(new LookRect(left - proud, Math.Round((top + bottom - height) / 2), right - left + 2 * proud, height));
        }
        return rects;
    }
}
