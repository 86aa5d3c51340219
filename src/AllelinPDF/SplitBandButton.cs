using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// One of the band's Split View toggles (sync pan and zoom, sync sheets): a small glyph button,
/// checked while its sync is on. The glyph is drawn in the bar's foreground when on and muted when
/// off, read from <see cref="Chrome"/> at each paint.
/// </summary>
internal sealed class SplitBandButton : ToolStripButton
{
    /// <summary>The marks the button can draw: a chain's links, or two panes side by side.</summary>
    public enum Glyph { Link, TwoPanes }

    // The glyph's side, in 96-dpi pixels.
    private const float GlyphSide = 14f;

    private readonly Glyph _glyph;

    public SplitBandButton(Glyph glyph, string title, string tip)
    {
        _glyph = glyph;
        DisplayStyle = ToolStripItemDisplayStyle.None;
        AutoSize = false;
        AutoToolTip = false;
        ToolTipText = tip;
        AccessibleName = title;
        AccessibleDescription = tip;
        AccessibleRole = AccessibleRole.CheckButton;
        Margin = new(2, 0, 0, 0);
    }

    /// <summary>Whether the sync is on; the view sets it, the click only asks.</summary>
    public bool On
    {
        get => Checked;
        set => Checked = value;
    }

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
        var ink = Checked ? Chrome.BarForeground : Chrome.BarMuted;
        var side = GlyphSide * u;
        // Laid out by the band's bounds, which the band may stretch past the button's own size.
        var bounds = Bounds;
        var box = new RectangleF((bounds.Width - side) / 2f, (bounds.Height - side) / 2f, side, side);
        if (_glyph == Glyph.Link)
        {
            ToolIconDraw.Draw(g, "link", box, ink);
            return;
        }
        // Two panes side by side, the same sheet's line across both.
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(ink, 1.2f * u) { LineJoin = LineJoin.Round };
        var pane = (box.Width - 2 * u) / 2;
        var top = box.Y + 2 * u;
        var height = box.Height - 4 * u;
        foreach (var x in new[] { box.X, box.X + pane + 2 * u })
        {
            using (var path = Chrome.RoundedRect(new RectangleF(x, top, pane, height), 1.5f * u))
                g.DrawPath(pen, path);
            g.DrawLine(pen, x + 2 * u, top + height / 2, x + pane - 2 * u, top + height / 2);
        }
        g.SmoothingMode = smoothing;
    }
}
