using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// A text button that shows and hides a panel, or picks the sidebar's page: checked while its
/// panel shows. The window sets <see cref="ToolStripButton.Checked"/> from the panel, so a click
/// only asks for the change. Screen readers hear it as a toggle.
/// </summary>
/// <remarks>
/// A segmented toggle is one of a run of toggles that reads as one control: rather than the
/// strip's full-cell well, it draws its state as a segment inset from its cell (the toolbar look's
/// segment inset and radius), tinted from its own text colour so it sits on any bar.
/// </remarks>
internal sealed class PanelToggleButton : ToolStripButton
{
    // The tints of a segment's states, as shares of the text colour, as the band's cells have them.
    private const double CheckedTint = 0.2, HoverTint = 0.15, PressedTint = 0.25;

    private bool _segmented;

    public PanelToggleButton(string text) : base(text)
    {
        AccessibleRole = AccessibleRole.CheckButton;
    }

    /// <summary>Whether the toggle is drawn as a segment of a run of toggles.</summary>
    public bool Segmented
    {
        get => _segmented;
        set
        {
            if (_segmented == value)
            {
                return;
            }
            _segmented = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (!_segmented)
        {
            base.OnPaint(e);
            return;
        }
        var share = !Enabled ? Checked ? CheckedTint / 2 : 0
            : Pressed ? PressedTint
            : Checked ? CheckedTint
            : Selected ? HoverTint
            : 0;
        if (share > 0)
        {
            var scale = (Owner?.DeviceDpi ?? 96) / 96f;
            var r = new RectangleF(
                (float)Look.SegmentInsetX * scale, (float)Look.SegmentInsetY * scale,
                Width - 2 * (float)Look.SegmentInsetX * scale, Height - 2 * (float)Look.SegmentInsetY * scale);
            if (r.Width > 0 && r.Height > 0)
            {
                var mode = e.Graphics.SmoothingMode;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Chrome.FillRounded(e.Graphics, Chrome.Alpha(ForeColor, share), r, (float)Look.SegmentRadius * scale);
                e.Graphics.SmoothingMode = mode;
            }
        }
        // The segment carries the state, so the words keep the toggle's own colour.
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(Point.Empty, Size),
            Enabled ? ForeColor : Chrome.Alpha(ForeColor, 0.5),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
            | TextFormatFlags.NoPadding | TextFormatFlags.HidePrefix);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ToggleAccessible(this);

    // Says whether the panel shows, as a checked toggle does.
    private sealed class ToggleAccessible(PanelToggleButton button) : ToolStripItemAccessibleObject(button)
    {
        public override AccessibleRole Role => AccessibleRole.CheckButton;

        public override AccessibleStates State =>
            base.State | (button.Checked ? AccessibleStates.Checked : AccessibleStates.None);
    }
}
