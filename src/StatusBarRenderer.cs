using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// Paints the status band in the bar's colours, set by the window when the appearance changes:
/// its gradient and top hairline, the wells under its grouped cells, the zoom level's pill, a
/// button's state (under the pointer, pressed, checked) as a rounded fill, the rule between cells,
/// and text in the foreground colour, dimmed when disabled. A menu dropped from the band is
/// painted as every other menu is, by <see cref="Chrome.Renderer"/>.
/// </summary>
internal sealed class StatusBarRenderer : ToolStripRenderer
{
    /// <summary>The grouped cells: they sit in wells and take their state fill square to the cell;
    /// any other button takes a round one.</summary>
    public HashSet<ToolStripItem> Cells { get; set; } = [];

    public Color Fore { get; set; } = Chrome.BarForeground;
    public Color BarColour { get; set; } = Chrome.Bar;

    /// <summary>Text of a disabled item.</summary>
    public Color Dim { get; set; } = Chrome.BarMuted;

    public Color Hover { get; set; } = Color.FromArgb(38, Chrome.BarForeground);
    public Color Pressed { get; set; } = Color.FromArgb(64, Chrome.BarForeground);
    public Color Checked { get; set; } = Color.FromArgb(51, Chrome.BarForeground);

    /// <summary>The gradient's ends, top and bottom; the bar is flat while either is empty.</summary>
    public Color Top { get; set; }
    public Color Bottom { get; set; }

    private static ToolStripRenderer Menus => Chrome.Renderer;

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) { Menus.DrawToolStripBackground(e); return; }
        var g = e.Graphics;
        var strip = e.ToolStrip;
        var r = new Rectangle(Point.Empty, strip.Size);
        if (r.Width <= 0 || r.Height <= 0) return;
        using (var bar = new SolidBrush(BarColour))
            g.FillRectangle(bar, r);
        if (!Top.IsEmpty && !Bottom.IsEmpty)
            using (var lift = new LinearGradientBrush(new Rectangle(0, -1, r.Width, r.Height + 2), Top, Bottom,
                       LinearGradientMode.Vertical))
                g.FillRectangle(lift, r);
        using (var line = new Pen(Chrome.Alpha(Fore, Look.BandTopLineAlpha)))
            g.DrawLine(line, 0, 0, r.Width, 0);
        if (strip is not BandStrip band) return;
        var s = Scale(strip);
        foreach (var well in band.WellRects())
            Chrome.FillRounded(g, Chrome.Alpha(Fore, BandRules.Resting),
                new RectangleF((float)well.X, (float)well.Y, (float)well.Width, (float)well.Height),
                (float)(BandRules.WellRadius * s));
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) Menus.DrawToolStripBorder(e);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) Menus.DrawButtonBackground(e);
        else State(e);
    }

    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) Menus.DrawDropDownButtonBackground(e);
        else State(e);
    }

    // The band's items lie on its own background; a state shows in a button's background.
    protected override void OnRenderItemBackground(ToolStripItemRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) Menus.DrawItemBackground(e);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) => Menus.DrawMenuItemBackground(e);

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) => Menus.DrawImageMargin(e);

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e) => Menus.DrawItemCheck(e);

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        if (e.Item?.Owner is ToolStripDropDown) { Menus.DrawArrow(e); return; }
        e.ArrowColor = e.Item is { Enabled: false } ? Dim : Fore;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) { Menus.DrawItemText(e); return; }
        e.TextColor = e.Item.Enabled ? e.Item.ForeColor : Dim;
        base.OnRenderItemText(e);
    }

    // The rule between the band's cells: a short upright line, faint.
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        if (e.ToolStrip is ToolStripDropDown) { Menus.DrawSeparator(e); return; }
        var size = e.Item.Bounds.Size;
        var inset = (float)(4 * Scale(e.ToolStrip));
        using var pen = new Pen(Chrome.Alpha(Fore, BandRules.RuleAlpha));
        if (e.Vertical)
        {
            var x = size.Width / 2;
            e.Graphics.DrawLine(pen, x, inset, x, size.Height - inset);
        }
        else
        {
            var y = size.Height / 2;
            e.Graphics.DrawLine(pen, inset, y, size.Width - inset, y);
        }
    }

    // A button's state as a rounded fill: square to a cell, round on any other button. The zoom
    // level's pill lies under it.
    private void State(ToolStripItemRenderEventArgs e)
    {
        var item = e.Item;
        var size = item.Bounds.Size;
        var g = e.Graphics;
        var s = (float)Scale(e.ToolStrip);
        var cell = Cells.Contains(item);
        RectangleF shape;
        float radius;
        if (cell && item is PillDropDownButton)
        {
            var height = Math.Min(size.Height, (float)Look.BandZoomHeight * s);
            var width = Math.Min(size.Width, Math.Max((float)Look.BandZoomMinWidth * s,
                size.Width - 2 * (float)Look.BandZoomMargin * s));
            shape = new RectangleF((size.Width - width) / 2f, (size.Height - height) / 2f, width, height);
            radius = height / 2;
            Chrome.FillRounded(g, Chrome.Alpha(Fore, Look.BandZoomFillAlpha), shape, radius);
            using var edge = new Pen(Chrome.Alpha(Fore, Look.BandZoomEdgeAlpha), Math.Max(1f, s));
            using var path = Chrome.RoundedRect(RectangleF.Inflate(shape, -0.5f, -0.5f), radius);
            var smoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawPath(edge, path);
            g.SmoothingMode = smoothing;
        }
        else if (cell)
        {
            shape = new RectangleF(0, 0, size.Width, size.Height);
            radius = (float)(BandRules.WellRadius - (BandRules.WellHeight - BandRules.Cell) / 2) * s;
        }
        else
        {
            var height = Math.Min(size.Height, (float)BandRules.Cell * s);
            shape = new RectangleF(0, (size.Height - height) / 2f, size.Width, height);
            radius = height / 2;
        }
        var fill = !item.Enabled ? Color.Empty
            : item.Pressed ? Pressed
            : item is ToolStripButton { Checked: true } ? Checked
            : item.Selected ? Hover
            : Color.Empty;
        if (!fill.IsEmpty) Chrome.FillRounded(g, fill, shape, radius);
    }

    private static double Scale(ToolStrip? strip) => (strip?.DeviceDpi ?? 96) / 96.0;
}
