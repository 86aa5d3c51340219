namespace Allelin;

/// <summary>
/// The main toolbar: a tool strip of fixed height (or width, standing on a side edge) with no
/// grip and no overflow of its own, the window fitting its tools to it, whose tool groups sit in
/// wells: raised rounded panels, one around each group's shown buttons, painted between the
/// strip's background and its items.
/// </summary>
internal sealed class WellToolStrip : ToolStrip
{
    public WellToolStrip()
    {
        AutoSize = false;
        CanOverflow = false;
        GripStyle = ToolStripGripStyle.Hidden;
    }

    /// <summary>The wells, each the toolbar's items it holds, in order.</summary>
    public List<ToolStripItem[]> Wells { get; } = [];

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        var s = DeviceDpi / 96.0;
        var groups = Wells.Select(well => well
            .Where(i => i.Available && i.Owner == this)
            .Select(i => new LookRect(i.Bounds.X / s, i.Bounds.Y / s, i.Bounds.Width / s, i.Bounds.Height / s)));
        var wells = Orientation == Orientation.Vertical ? Look.ColumnWells(groups) : Look.Wells(groups);
        if (wells.Count == 0) return;
        var g = e.Graphics;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var radius = (float)(Look.WellRadius * s);
        var edge = (float)(Look.WellEdge * s);
        using var pen = new Pen(Chrome.BorderSubtle, edge);
        foreach (var well in wells)
        {
            var r = new RectangleF((float)(well.X * s), (float)(well.Y * s), (float)(well.Width * s), (float)(well.Height * s));
            Chrome.FillRounded(g, Chrome.Surface, r, radius);
            using var path = Chrome.RoundedRect(RectangleF.Inflate(r, -edge / 2, -edge / 2), radius);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = smoothing;
    }
}
