namespace Allelin;

/// <summary>
/// A tooltip drawn in the current colours: the tip floats on the overlay colour inside a hairline
/// border, its text wrapped to a readable width.
/// </summary>
internal sealed class ThemedToolTip : ToolTip
{
    // A tip's text wraps at 320 px; it sits 8 px in from the sides and 5 px from top and bottom.
    private const int WrapWidth = 320, PadX = 8, PadY = 5;

    private const TextFormatFlags Flags =
        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.Left;

    public ThemedToolTip()
    {
        OwnerDraw = true;
        Popup += OnPopup;
        Draw += OnDraw;
    }

    private void OnPopup(object? sender, PopupEventArgs e)
    {
        var text = e.AssociatedControl is { } control ? GetToolTip(control) : "";
        if (string.IsNullOrEmpty(text)) return;
        var (padX, padY, wrap) = (Px(e.AssociatedControl, PadX), Px(e.AssociatedControl, PadY), Px(e.AssociatedControl, WrapWidth));
        var size = TextRenderer.MeasureText(text, UiFonts.Ui(), new Size(wrap, 0), Flags);
        e.ToolTipSize = new Size(Math.Min(size.Width, wrap) + 2 * padX + 2, size.Height + 2 * padY + 2);
    }

    private void OnDraw(object? sender, DrawToolTipEventArgs e)
    {
        var bounds = e.Bounds;
        using (var back = new SolidBrush(Chrome.Overlay)) e.Graphics.FillRectangle(back, bounds);
        using (var edge = new Pen(Chrome.BorderStrong))
            e.Graphics.DrawRectangle(edge, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
        var (padX, padY) = (Px(e.AssociatedControl, PadX), Px(e.AssociatedControl, PadY));
        var text = Rectangle.FromLTRB(bounds.Left + padX + 1, bounds.Top + padY + 1,
            bounds.Right - padX - 1, bounds.Bottom - padY - 1);
        TextRenderer.DrawText(e.Graphics, e.ToolTipText, UiFonts.Ui(), text, Chrome.Text, Flags);
    }

    private static int Px(Control? control, int logical) =>
        control?.LogicalToDeviceUnits(logical) ?? logical;
}
