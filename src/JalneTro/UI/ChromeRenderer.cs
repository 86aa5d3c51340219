using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// Draws the menus, context menus and tool strips in <see cref="Chrome"/>'s colours, read at each
/// paint so a change of appearance needs no new renderer: menus float on the overlay colour, a
/// hovered item sits in a rounded sunken well, a checked button is tinted with the accent.
/// </summary>
internal sealed class ChromeRenderer : ToolStripProfessionalRenderer
{
    public ChromeRenderer() : base(new Table()) => RoundedEdges = false;

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        var back = e.ToolStrip is ToolStripDropDown ? Chrome.Overlay : e.ToolStrip.BackColor;
        using var brush = new SolidBrush(back);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is not ToolStripDropDown) return;
        using var pen = new Pen(Chrome.Border);
        var r = e.ToolStrip.ClientRectangle;
        e.Graphics.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
    }

    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(Chrome.Overlay);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        var item = e.Item;
        if (!item.Enabled || !(item.Selected || item.Pressed)) return;
        var inset = item.IsOnDropDown ? Scale(e.ToolStrip, 4) : 0;
        var r = new RectangleF(inset, 1, item.Width - 2 * inset, item.Height - 2);
        Chrome.FillRounded(e.Graphics, item.Pressed && !item.IsOnDropDown ? Chrome.Border : Chrome.Sunken, r,
            Scale(e.ToolStrip, 4));
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) => Well(e);
    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) => Well(e);

    protected override void OnRenderSplitButtonBackground(ToolStripItemRenderEventArgs e)
    {
        Well(e);
        if (e.Item is ToolStripSplitButton split)
            DrawArrow(new ToolStripArrowRenderEventArgs(e.Graphics, split, split.DropDownButtonBounds,
                ArrowColour(split), ArrowDirection.Down));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        var item = e.Item;
        e.TextColor = !item.Enabled ? Chrome.TextFaint
            : item.Tag == Chrome.AccentTag || item is ToolStripButton { Checked: true } ? Chrome.Accent
            : item.Tag == Chrome.MutedTag ? Chrome.TextMuted
            : item.IsOnDropDown || item.Owner is null ? Chrome.Text
            : item.ForeColor;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        if (e.Item is { } item) e.ArrowColor = ArrowColour(item);
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var r = e.ImageRectangle;
        if (r.Width <= 0 || r.Height <= 0) return;
        var s = Scale(e.ToolStrip, 1);
        var mode = e.Graphics.SmoothingMode;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(e.Item.Enabled ? Chrome.Accent : Chrome.TextFaint, 1.6f * s)
               { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
            e.Graphics.DrawLines(pen, new[]
            {
                new PointF(cx - 4f * s, cy), new PointF(cx - 1.5f * s, cy + 3f * s), new PointF(cx + 4f * s, cy - 3.5f * s),
            });
        }
        e.Graphics.SmoothingMode = mode;
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        using var pen = new Pen(Chrome.Border);
        var r = e.Item.ContentRectangle;
        if (e.Vertical)
        {
            var x = r.X + r.Width / 2;
            e.Graphics.DrawLine(pen, x, r.Top + Scale(e.ToolStrip, 4), x, r.Bottom - Scale(e.ToolStrip, 4));
        }
        else
        {
            var y = r.Y + r.Height / 2;
            e.Graphics.DrawLine(pen, r.Left + Scale(e.ToolStrip, 4), y, r.Right - Scale(e.ToolStrip, 4), y);
        }
    }

    // A button's well: tinted when checked, sunken under the pointer, darker while pressed.
    private static void Well(ToolStripItemRenderEventArgs e)
    {
        var item = e.Item;
        var on = item is ToolStripButton { Checked: true };
        var fill = !item.Enabled ? on ? Chrome.Sunken : Color.Empty
            : item.Pressed ? Chrome.Border
            : on ? Chrome.AccentTint
            : item.Selected ? Chrome.Sunken
            : Color.Empty;
        if (fill.IsEmpty) return;
        var r = new RectangleF(1, 1, item.Width - 2, item.Height - 2);
        Chrome.FillRounded(e.Graphics, fill, r, Scale(e.ToolStrip, 5));
    }

    private static Color ArrowColour(ToolStripItem item) => item.Enabled ? Chrome.TextMuted : Chrome.TextFaint;

    private static int Scale(ToolStrip? strip, int logical) =>
        strip?.LogicalToDeviceUnits(logical) ?? logical;

    // The colours the base renderer still reads, for the parts drawn above by it.
    private sealed class Table : ProfessionalColorTable
    {
        public Table() => UseSystemColors = false;

        public override Color ToolStripDropDownBackground => Chrome.Overlay;
        public override Color ImageMarginGradientBegin => Chrome.Overlay;
        public override Color ImageMarginGradientMiddle => Chrome.Overlay;
        public override Color ImageMarginGradientEnd => Chrome.Overlay;
        public override Color MenuBorder => Chrome.Border;
        public override Color MenuItemBorder => Chrome.Sunken;
        public override Color MenuItemSelected => Chrome.Sunken;
        public override Color MenuItemSelectedGradientBegin => Chrome.Sunken;
        public override Color MenuItemSelectedGradientEnd => Chrome.Sunken;
        public override Color MenuItemPressedGradientBegin => Chrome.Sunken;
        public override Color MenuItemPressedGradientMiddle => Chrome.Sunken;
        public override Color MenuItemPressedGradientEnd => Chrome.Sunken;
        public override Color MenuStripGradientBegin => Chrome.Canvas;
        public override Color MenuStripGradientEnd => Chrome.Canvas;
        public override Color ToolStripGradientBegin => Chrome.Canvas;
        public override Color ToolStripGradientMiddle => Chrome.Canvas;
        public override Color ToolStripGradientEnd => Chrome.Canvas;
        public override Color ToolStripBorder => Chrome.Canvas;
        public override Color StatusStripGradientBegin => Chrome.Canvas;
        public override Color StatusStripGradientEnd => Chrome.Canvas;
        public override Color SeparatorDark => Chrome.Border;
        public override Color SeparatorLight => Chrome.Border;
        public override Color CheckBackground => Chrome.AccentTint;
        public override Color CheckSelectedBackground => Chrome.AccentTint;
        public override Color CheckPressedBackground => Chrome.AccentTint;
        public override Color ButtonSelectedHighlight => Chrome.Sunken;
        public override Color ButtonSelectedBorder => Chrome.Sunken;
        public override Color ButtonCheckedHighlight => Chrome.AccentTint;
        public override Color ButtonPressedHighlight => Chrome.Border;
        public override Color GripDark => Chrome.BorderStrong;
        public override Color GripLight => Chrome.Canvas;
    }
}
