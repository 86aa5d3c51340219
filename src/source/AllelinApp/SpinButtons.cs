namespace Allelin;

/// <summary>
/// The up and down buttons of a numeric box, drawn in the theme over the native ones: the box's own fill with
/// the stacked chevrons in the middle, and the half under the pointer tinted.
/// </summary>
internal sealed class SpinButtons
{
    private readonly NumericUpDown _box;
    private readonly Control? _buttons;
    private int _hot = -1;

    public SpinButtons(NumericUpDown box)
    {
        _box = box;
        // The box holds its edit and its buttons; the buttons are the part that is not the edit.
        _buttons = box.Controls.Cast<Control>().FirstOrDefault(c => c is not TextBoxBase);
        if (_buttons is null) return;
        _buttons.Paint += (_, e) => Draw(e.Graphics);
        _buttons.MouseMove += (_, e) => Hot(e.Y < _buttons.Height / 2 ? 0 : 1);
        _buttons.MouseLeave += (_, _) => Hot(-1);
        box.EnabledChanged += (_, _) => _buttons.Invalidate();
    }

    private void Hot(int half)
    {
        if (half == _hot) return;
        _hot = half;
        _buttons!.Invalidate();
    }

    private void Draw(Graphics g)
    {
        var bounds = _buttons!.ClientRectangle;
        using (var fill = new SolidBrush(_box.BackColor)) g.FillRectangle(fill, bounds);
        if (_hot >= 0 && _box.Enabled)
        {
            var half = bounds.Height / 2;
            using var tint = new SolidBrush(Chrome.AccentTint);
            g.FillRectangle(tint, new Rectangle(bounds.X, bounds.Y + _hot * half, bounds.Width, _hot == 0 ? half : bounds.Height - half));
        }
        FieldSkin.DrawChevrons(g, _box, bounds.X + bounds.Width / 2f, bounds.Y + bounds.Height / 2f);
    }
}
