namespace Allelin;

/// <summary>
/// A number box with up and down arrows whose value wraps round, as an angle does: past the top of its
/// <see cref="NumberSpin"/> it comes back in at the bottom. It is built round a text box it is given, which keeps
/// holding the text and is laid inside one field face with the stacked arrows at its right. An arrow, the Up and
/// Down keys and the wheel step the value; Enter or leaving the box settles what was typed, Esc puts back what was
/// there. Every step, and every settled change, raises <see cref="ValueChanged"/>.
/// </summary>
internal sealed class WrappingUpDown : Control
{
    // At 96 dpi: the arrows' width and the text's inset from the face's left edge.
    private const int ArrowWidth = 16;
    private const int TextInset = 4;

    // A held arrow steps once, waits, then repeats.
    private const int RepeatDelay = 400, RepeatInterval = 60;

    private readonly NumberSpin _spin;
    private readonly System.Windows.Forms.Timer _repeat = new();
    private string _shown;
    private int _hot;
    private int _held;

    public WrappingUpDown(TextBox box, NumberSpin spin)
    {
        _spin = spin;
        InnerTextBox = box;
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        SetStyle(ControlStyles.Selectable, false);
        AccessibleRole = AccessibleRole.SpinButton;

        // The face is drawn here round the box and the arrows, so the box itself goes without a border.
        var height = box.Height;
        box.BorderStyle = BorderStyle.None;
        Size = new Size(box.Width + LogicalToDeviceUnits(ArrowWidth), height);
        Controls.Add(box);
        _shown = box.Text;

        box.Enter += (_, _) => _shown = box.Text;
        box.Leave += (_, _) => Settle();
        box.KeyDown += BoxKeyDown;
        box.MouseWheel += (_, e) =>
        {
            if (box.Focused && e.Delta != 0) Step(Math.Sign(e.Delta));
        };
        box.EnabledChanged += (_, _) => Invalidate();
        box.GotFocus += (_, _) => Invalidate();
        box.LostFocus += (_, _) => Invalidate();
        _repeat.Tick += (_, _) =>
        {
            _repeat.Interval = RepeatInterval;
            if (_held != 0) Step(_held);
        };
    }

    /// <summary>The box that holds the value's text: the one the control was built round.</summary>
    public TextBox InnerTextBox { get; }

    /// <summary>Raised after an arrow, a key or the wheel has stepped the value, and when a typed change is
    /// settled.</summary>
    public event EventHandler? ValueChanged;

    private int Arrows => LogicalToDeviceUnits(ArrowWidth);

    private Rectangle ArrowBounds => new(Width - Arrows, 0, Arrows, Height);

    /// <summary>The number a box's text holds: digits with a point or a comma, and a degree sign or none.
    /// Null for anything else.</summary>
    internal static double? Read(string text)
    {
        var cleaned = (text ?? "").Trim().TrimEnd('°').Trim().Replace(',', '.');
        return double.TryParse(cleaned, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : null;
    }

    /// <summary>Steps the value up (positive) or down, wrapping round. Text that is no number is left alone, with
    /// a beep.</summary>
    private void Step(int arrows)
    {
        if (!InnerTextBox.Enabled || InnerTextBox.ReadOnly) return;
        if (Read(InnerTextBox.Text) is not { } value)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        Show(_spin.Stepped(value, arrows));
        Changed();
    }

    /// <summary>A typed change, once Enter is pressed or the box is left: brought into range when it is a number,
    /// and handed on either way, for the owner to take or refuse.</summary>
    private void Settle()
    {
        if (InnerTextBox.Text == _shown) return;
        if (Read(InnerTextBox.Text) is { } value) Show(_spin.Wrap(value));
        Changed();
    }

    private void Show(double value)
    {
        InnerTextBox.Text = PositionFields.Format(value);
        InnerTextBox.SelectAll();
    }

    private void Changed()
    {
        _shown = InnerTextBox.Text;
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void BoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Modifiers != Keys.None) return;
        switch (e.KeyCode)
        {
            case Keys.Up: Step(1); break;
            case Keys.Down: Step(-1); break;
            case Keys.Enter: Settle(); break;
            case Keys.Escape:
                InnerTextBox.Text = _shown;
                InnerTextBox.SelectAll();
                break;
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        var inset = LogicalToDeviceUnits(TextInset);
        var box = InnerTextBox;
        box.SetBounds(inset, Math.Max(0, (Height - box.Height) / 2), Math.Max(0, Width - Arrows - inset), box.Height);
    }

    public override Size GetPreferredSize(Size proposedSize) => Size;

    // The arrow under the pointer: 1 for up (the top half), -1 for down, 0 off the arrows.
    private int ArrowAt(Point p) =>
        !ArrowBounds.Contains(p) ? 0 : p.Y < Height / 2 ? 1 : -1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hot = ArrowAt(e.Location);
        if (hot == _hot) return;
        _hot = hot;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = 0;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || ArrowAt(e.Location) is not (1 or -1) || !InnerTextBox.Enabled) return;
        _held = ArrowAt(e.Location);
        InnerTextBox.Focus();
        Step(_held);
        _repeat.Interval = RepeatDelay;
        _repeat.Start();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _held = 0;
        _repeat.Stop();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _repeat.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var box = InnerTextBox;
        FieldSkin.DrawFace(g, box, ClientRectangle, box.BackColor);
        var arrows = ArrowBounds;
        if (_hot != 0 && box.Enabled)
        {
            var half = arrows.Height / 2;
            var pen = Math.Max(1, (int)Math.Round(DeviceDpi / 96f));
            var part = _hot > 0
                ? Rectangle.FromLTRB(arrows.X, arrows.Y + pen, arrows.Right - pen, arrows.Y + half)
                : Rectangle.FromLTRB(arrows.X, arrows.Y + half, arrows.Right - pen, arrows.Bottom - pen);
            using var tint = new SolidBrush(Chrome.AccentTint);
            g.FillRectangle(tint, part);
        }
        FieldSkin.DrawChevrons(g, box, arrows.X + arrows.Width / 2f, arrows.Y + arrows.Height / 2f);
    }
}
