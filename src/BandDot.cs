namespace Allelin;

/// <summary>The dot between two of the band's readouts (sheet · label · scale): a small round
/// mark in its foreground colour, centred between its padding; it takes no pointer and no
/// focus.</summary>
internal sealed class BandDot : ToolStripItem
{
    // The dot's width across, in 96-dpi pixels.
    private const float Across = 3f;

    public BandDot()
    {
        AccessibleRole = AccessibleRole.Separator;
        AutoToolTip = false;
    }

    public override bool CanSelect => false;

    private float Scale => (Owner?.DeviceDpi ?? 96) / 96f;

    public override Size GetPreferredSize(Size constrainingSize)
    {
        var side = (int)Math.Ceiling(Across * Scale);
        return new Size(side + Padding.Horizontal, side + Padding.Vertical);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var d = Across * Scale;
        var bounds = Bounds;
        var inner = new RectangleF(Padding.Left, Padding.Top,
            bounds.Width - Padding.Horizontal, bounds.Height - Padding.Vertical);
        var g = e.Graphics;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var brush = new SolidBrush(ForeColor))
            g.FillEllipse(brush, inner.X + (inner.Width - d) / 2, inner.Y + (inner.Height - d) / 2, d, d);
        g.SmoothingMode = smoothing;
    }
}
