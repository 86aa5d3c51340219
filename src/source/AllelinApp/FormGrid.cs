using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Skins a combo box. Its item height is held at a logical size. If it was not
/// already owner-drawn, its rows are drawn in the theme's colours. Its face,
/// value and chevrons are painted here.
/// </summary>
internal sealed class ComboSkin : FieldWindow
{
    private const int WmPaint = 0x000F;
    private const int TextInset = 6;

    private readonly ComboBox _box;
    private readonly int _logicalHeight;
    private readonly bool _ours;

    public ComboSkin(ComboBox box, int logicalHeight) : base(box)
    {
        _box = box;
        _logicalHeight = logicalHeight;
        // Ownership is only taken when the control is not already owner-drawn.
        _ours = box.DrawMode == DrawMode.Normal;
        if (_ours)
        {
            box.DrawMode = DrawMode.OwnerDrawFixed;
            box.DrawItem += DrawRow;
        }
        Fit();
        box.SelectedIndexChanged += (_, _) => box.Invalidate();
    }

    private bool WholeFace => _ours && _box.DropDownStyle == ComboBoxStyle.DropDownList;

    protected override void Hooked() => Fit();

    protected override void Fit()
    {
        if (_box is null) return;
        _box.ItemHeight = Math.Max(
            1, _box.LogicalToDeviceUnits(_logicalHeight) - TextInset);
    }

    private void DrawRow(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        bool selected = (e.State & DrawItemState.Selected) != 0
                        && (e.State & DrawItemState.ComboBoxEdit) == 0;
        using (var fill = new SolidBrush(selected ? Chrome.AccentTint
                     : (e.State & DrawItemState.ComboBoxEdit) != 0 ? _box.BackColor
                     : Chrome.Overlay))
            e.Graphics.FillRectangle(fill, e.Bounds);
        int inset = (int)Math.Round(TextInset * _box.DeviceDpi / 96.0);
        TextRenderer.DrawText(
            e.Graphics, _box.GetItemText(_box.Items[e.Index]), _box.Font,
            Rectangle.FromLTRB(e.Bounds.Left + inset, e.Bounds.Top,
                               e.Bounds.Right, e.Bounds.Bottom),
            selected ? Chrome.Accent : Chrome.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPadding);
    }

    protected override void WndProc(ref Message m)
    {
        // A whole-face drop list is painted entirely here, inside its own
        // Begin/EndPaint pair.
        if (m.Msg == WmPaint && WholeFace && m.WParam == IntPtr.Zero)
        {
            IntPtr hdc = FieldSkin.BeginPaint(m.HWnd, out var ps);
            try
            {
                using var pg = Graphics.FromHdc(hdc);
                Draw(pg);
            }
            finally { FieldSkin.EndPaint(m.HWnd, ref ps); }
            m.Result = IntPtr.Zero;
            return;
        }

        base.WndProc(ref m);
        if (m.Msg != WmPaint) return;
        // Otherwise Windows paints first and the face is drawn over it.
        using var g = Graphics.FromHwnd(m.HWnd);
        Draw(g);
    }

    private void Draw(Graphics g)
    {
        var bounds = new Rectangle(Point.Empty, _box.ClientSize);
        float dpi = _box.DeviceDpi / 96f;
        if (!WholeFace)
        {
            // The edit box Windows paints itself is left out of the face.
            var cbi = new FieldSkin.ComboBoxInfo
                { Size = Marshal.SizeOf<FieldSkin.ComboBoxInfo>() };
            if (FieldSkin.GetComboBoxInfo(_box.Handle, ref cbi))
                g.ExcludeClip(Rectangle.FromLTRB(cbi.Item.Left, cbi.Item.Top,
                    cbi.Item.Right - (int)Math.Ceiling(2 * dpi), cbi.Item.Bottom));
        }

        FieldSkin.DrawFace(g, _box, bounds,
            WholeFace ? Chrome.Sunken : _box.BackColor);
        int arrowWidth = (int)Math.Round(18 * dpi);
        if (WholeFace)
            DrawValue(g, bounds, arrowWidth, dpi);
        FieldSkin.DrawChevrons(g, _box, bounds.Right - arrowWidth / 2f, bounds.Height / 2f);
    }

    private void DrawValue(Graphics g, Rectangle bounds, int arrowWidth, float dpi)
    {
        // A drop list owns no child edit box, so its selected text is drawn here.
        var text = Rectangle.FromLTRB((int)Math.Round(TextInset * dpi), 0,
                                       bounds.Right - arrowWidth, bounds.Bottom);
        TextRenderer.DrawText(g, _box.Text, _box.Font, text,
            _box.Enabled ? Chrome.Text : Chrome.TextFaint,
            TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
                | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Skins a numeric up-down box: its buttons come from SpinButtons, its height
/// is held at a logical size, and its edge is drawn over the native border.
/// </summary>
internal sealed class SpinSkin : FieldWindow
{
    private const int WmPaint = 0x000F;

    private readonly SpinButtons _buttons;
    private readonly int _height;

    public SpinSkin(NumericUpDown box, int logicalHeight) : base(box)
    {
        box.BorderStyle = BorderStyle.FixedSingle;
        _buttons = new SpinButtons(box);
        _height = logicalHeight;
        box.Resize += (_, _) => Pin();
        Pin();
    }

    /// <summary>
    /// The spin box is one row the labels can align to, so its height is held
    /// at the logical height scaled to the current DPI.
    /// </summary>
    private void Pin()
    {
        int target = Field.LogicalToDeviceUnits(_height);
        if (Field.IsHandleCreated && Field.Height != target)
            FieldSkin.SetWindowPos(
                Field.Handle, IntPtr.Zero, 0, 0, Field.Width, target,
                FieldSkin.SwpNoMove | FieldSkin.SwpNoZOrder | FieldSkin.SwpNoActivate);
    }

    protected override void Hooked() => Pin();

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg != WmPaint) return;
        // The edge is drawn over what Windows has just painted.
        using var g = Graphics.FromHwnd(m.HWnd);
        FieldSkin.DrawEdge(g, Field, new Rectangle(Point.Empty, Field.Size));
    }
}

/// <summary>
/// A text box holding a decimal value clamped to a range, stepped with the
/// arrow keys and the mouse wheel. Values are rounded to the places they are
/// shown in, so nothing typed or stepped holds digits that cannot be seen.
/// </summary>
internal sealed class NumberField : TextBox
{
    private decimal _value;
    private decimal _minimum;
    private decimal _maximum = 100m;
    private int _places;

    public event EventHandler? ValueChanged;

    public decimal Increment { get; set; } = 1m;

    public int DecimalPlaces
    {
        get => _places;
        set { _places = value; ShowValue(); }
    }

    public decimal Minimum
    {
        get => _minimum;
        set { _minimum = value; if (_maximum < value) _maximum = value; Value = _value; }
    }

    public decimal Maximum
    {
        get => _maximum;
        set { _maximum = value; if (_minimum > value) _minimum = value; Value = _value; }
    }

    public decimal Value
    {
        get => _value;
        set
        {
            var clamped = Math.Clamp(value, _minimum, _maximum);
            bool raise = clamped != _value;
            _value = clamped;
            ShowValue();
            if (raise) ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public NumberField() => ShowValue();

    private string Shown() =>
        _value.ToString("F" + _places.ToString(System.Globalization.CultureInfo.InvariantCulture),
                       System.Globalization.CultureInfo.CurrentCulture);

    private void ShowValue() => Text = Shown();

    private void Commit()
    {
        var typed = Text.Trim();
        if (typed == Shown()) return;
        if (decimal.TryParse(typed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out var number)
            || decimal.TryParse(typed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number))
            Value = Math.Round(number, _places);
        else
            ShowValue();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Enter:
                Commit();
                SelectAll();
                break;
            case Keys.Escape:
                ShowValue();
                SelectAll();
                break;
            case Keys.Up:
                Commit();
                Value += Increment;
                break;
            case Keys.Down:
                Commit();
                Value -= Increment;
                break;
            default:
                return;
        }
        e.SuppressKeyPress = true;
        e.Handled = true;
    }

    protected override void OnLeave(EventArgs e)
    {
        Commit();
        base.OnLeave(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Focused && e.Delta != 0)
        {
            Commit();
            Value += Math.Sign(e.Delta) * Increment;
        }
    }
}

/// <summary>
/// A button painted as a rounded colour pill: its fill shows the hex colour,
/// dimmed when disabled, and its outline turns to the accent when focused.
/// Its size is held at a fixed width and one field's height.
/// </summary>
internal sealed class ColourPill : Button
{
    public ColourPill()
    {
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw,
            true);
        AutoSize = false;
        Margin = Padding.Empty;
    }

    private string? _hex;

    public string? Hex
    {
        get => _hex;
        set { _hex = value; Invalidate(); }
    }

    private void Fit() =>
        Size = new Size(LogicalToDeviceUnits(36),
                        LogicalToDeviceUnits((int)FormGridStyle.Pane.FieldHeight));

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Fit();
    }

    protected void OnDpiChangedAfterParent(EventArgs e)
    {
        Fit();
    }

    /// <summary>
    /// Answers the fixed outer size, so the pill stays one field tall whatever
    /// it is laid into.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize) =>
        new(LogicalToDeviceUnits(36),
            LogicalToDeviceUnits((int)FormGridStyle.Pane.FieldHeight));

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var backing = new SolidBrush(FieldSkin.ParentBack(this)))
            g.FillRectangle(backing, ClientRectangle);

        g.SmoothingMode = SmoothingMode.AntiAlias;
        float px = Math.Max(1f, (float)Math.Round(DeviceDpi / 96f));
        var body = new RectangleF(px / 2, px / 2, Width - px, Height - px);
        using var path = Chrome.RoundedRect(body, body.Height / 2);
        using (var fill = new SolidBrush(Chrome.Surface))
            g.FillPath(fill, path);
        if (_hex is not null && Theme.Rgb(_hex) is { } rgb)
            using (var dot = new SolidBrush(Color.FromArgb(
                       Enabled ? 255 : 0x73, rgb.Item1, rgb.Item2, rgb.Item3)))
                g.FillPath(dot, path);
        using var outline = new Pen(
            Enabled
                ? Focused ? Chrome.Accent : Chrome.BorderStrong
                : Chrome.Border,
            px);
        g.DrawPath(outline, path);
    }
}
