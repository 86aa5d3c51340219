using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// The band's Snap button: a magnet, lit while snapping is on and muted while it is off; a click
/// opens the snap menu above it, and its accessible value is the state in words ("on, not Text").
/// </summary>
internal sealed class SnapBandButton : ToolStripButton
{
    // The magnet's side, in 96-dpi pixels.
    private const float GlyphSide = 14f;

    private bool _on;
    private string _value = "off";

    public SnapBandButton()
    {
        DisplayStyle = ToolStripItemDisplayStyle.None;
        AutoSize = false;
        AutoToolTip = false;
        ToolTipText = AccessibleDescription = SnapModel.BandSourcesTooltip;
        AccessibleName = SnapModel.AccessibleName;
        AccessibleRole = AccessibleRole.ButtonMenu;
        Margin = new(2, 0, 0, 0);
    }

    /// <summary>Shows the state: on or off, and its summary as the accessible value.</summary>
    public void Set(bool on, string value)
    {
        if (_on == on && _value == value) return;
        _on = on;
        _value = value;
        Invalidate();
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new SnapAccessible(this);

    protected override void OnOwnerChanged(EventArgs e)
    {
        base.OnOwnerChanged(e);
        if (Owner is { } owner)
            Size = new Size(owner.LogicalToDeviceUnits(24), owner.LogicalToDeviceUnits(22));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var u = (Owner?.DeviceDpi ?? 96) / 96f;
        var ink = _on ? Chrome.BarForeground : Chrome.BarMuted;
        var side = GlyphSide * u;
        // Laid out by the band's bounds, which the band may stretch past the button's own size.
        var bounds = Bounds;
        float x = (bounds.Width - side) / 2f, y = (bounds.Height - side) / 2f;
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // A horseshoe magnet open at the top: a thick U, its poles marked off near the ends. On, it is
        // filled and the poles stand apart from it by a gap; off, it is outlined and the poles ruled.
        const float band = 3.6f, outer = 6f;
        float left = x + 1 * u, right = x + side - 1 * u, top = y + 1 * u, poles = y + 4.5f * u;
        if (_on)
        {
            using var brush = new SolidBrush(ink);
            using var body = Horseshoe(poles + 0.6f * u);
            g.FillPath(brush, body);
            g.FillRectangle(brush, left, top, band * u, poles - 0.6f * u - top);
            g.FillRectangle(brush, right - band * u, top, band * u, poles - 0.6f * u - top);
        }
        else
        {
            using var pen = new Pen(ink, 1.2f * u) { LineJoin = LineJoin.Round };
            using var outline = Horseshoe(top);
            g.DrawPath(pen, outline);
            g.DrawLine(pen, left, poles, left + band * u, poles);
            g.DrawLine(pen, right - band * u, poles, right, poles);
        }

        // The U's outline from the given height down and round.
        GraphicsPath Horseshoe(float from)
        {
            var path = new GraphicsPath();
            var middle = y + side - 1 * u - outer * u;
            var inner = outer - band;
            path.AddLine(left, from, left, middle);
            path.AddArc(left, middle - outer * u, 2 * outer * u, 2 * outer * u, 180, -180);
            path.AddLine(right, middle, right, from);
            path.AddLine(right - band * u, from, right - band * u, middle);
            path.AddArc(left + band * u, middle - inner * u, 2 * inner * u, 2 * inner * u, 0, 180);
            path.AddLine(left + band * u, middle, left + band * u, from);
            path.CloseFigure();
            return path;
        }
        g.SmoothingMode = smoothing;
    }

    private sealed class SnapAccessible(SnapBandButton button) : ToolStripItemAccessibleObject(button)
    {
        public override string Value { get => button._value; set { } }
        public override AccessibleStates State => base.State | (button._on ? AccessibleStates.Checked : 0);
    }
}
