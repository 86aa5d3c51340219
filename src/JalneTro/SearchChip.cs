using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// One of the search pane's small flat buttons: a search option (Match Case, Whole Word, Regular Expression,
/// Search Markups) that a click turns on and off, or one choice of a group (the scope, the kind of search) that a
/// click picks. It shows its label, or the markups glyph, and is tinted in the accent while on. Space and Enter
/// work it from the keyboard. The pane hears of every click through <see cref="Activated"/> and sets
/// <see cref="Checked"/> back from its own state.
/// </summary>
internal sealed class SearchChip : Control
{
    private readonly bool _glyph;
    private bool _checked;
    private bool _hover;
    private bool _pressed;

    /// <param name="text">The label; empty where <paramref name="glyph"/> draws the chip's face instead.</param>
    /// <param name="glyph">Whether the face is the markups glyph rather than text.</param>
    /// <param name="role">CheckButton for an option a click turns on and off, RadioButton for one choice of a
    /// group, which a click picks.</param>
    /// <param name="name">What a screen reader calls it.</param>
    /// <param name="description">What it does, read after the name.</param>
    public SearchChip(string text, bool glyph, AccessibleRole role, string name, string description)
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable,
            true);
        Text = text;
        _glyph = glyph;
        AccessibleRole = role;
        AccessibleName = name;
        AccessibleDescription = description;
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Raised when the user works the chip, after a click has set <see cref="Checked"/>.</summary>
    public event EventHandler? Activated;

    /// <summary>Whether the option is on, or the choice is the one picked.</summary>
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
        }
    }

    private bool IsChoice => AccessibleRole == AccessibleRole.RadioButton;

    /// <summary>A click on an option turns it over; on a choice it picks it. Then the pane is told.</summary>
    private void Activate()
    {
        if (!Enabled) return;
        Checked = IsChoice || !_checked;
        Activated?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Modifiers != Keys.None || e.KeyCode is not (Keys.Space or Keys.Enter)) return;
        e.Handled = e.SuppressKeyPress = true;
        Activate();
    }

    protected override bool IsInputKey(Keys keyData) => keyData == Keys.Enter || base.IsInputKey(keyData);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _pressed = true;
        Invalidate();
    }

    // A press let go over the chip works it, however soon it follows the last one.
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var worked = _pressed && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location);
        _pressed = false;
        Invalidate();
        if (worked) Activate();
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = _pressed = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(FieldSkin.ParentBack(this))) g.FillRectangle(back, ClientRectangle);
        var s = DeviceDpi / 96f;
        var face = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        var radius = 4f * s;

        if (_checked) Chrome.FillRounded(g, Chrome.AccentTint, face, radius);
        if (Enabled && (_hover || _pressed))
            Chrome.FillRounded(g, Chrome.Alpha(Chrome.Border, _pressed ? 1 : 0.75), face, radius);
        if (!_checked)
        {
            var mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var edge = new Pen(Chrome.BorderSubtle, Math.Max(1f, s));
            using var path = Chrome.RoundedRect(face, radius);
            g.DrawPath(edge, path);
            g.SmoothingMode = mode;
        }

        var ink = !Enabled ? Chrome.TextFaint : _checked ? Chrome.Accent : Chrome.TextMuted;
        if (_glyph) DrawMarkupGlyph(g, ink, s);
        else
            TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        if (Focused && ShowFocusCues)
            Chrome.DrawFocusRing(g, RectangleF.Inflate(face, -1.5f * s, -1.5f * s), DeviceDpi);
    }

    // A markup's comment balloon: a rounded box with a tail and two lines of writing, 12 × 10 px at 96 dpi.
    private void DrawMarkupGlyph(Graphics g, Color ink, float s)
    {
        float w = 12 * s, h = 8 * s, tail = 3 * s;
        var box = new RectangleF((Width - w) / 2f, (Height - h - tail) / 2f, w, h);
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(ink, 1.25f * s) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using (var path = Chrome.RoundedRect(box, 2 * s)) g.DrawPath(pen, path);
        g.DrawLines(pen, [
            new PointF(box.X + 3 * s, box.Bottom),
            new PointF(box.X + 3 * s, box.Bottom + tail),
            new PointF(box.X + 6 * s, box.Bottom),
        ]);
        g.DrawLine(pen, box.X + 3 * s, box.Y + h / 3, box.Right - 3 * s, box.Y + h / 3);
        g.DrawLine(pen, box.X + 3 * s, box.Y + 2 * h / 3, box.Right - 5 * s, box.Y + 2 * h / 3);
        g.SmoothingMode = mode;
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ChipAccessible(this);

    // On is read as checked, for an option and for a choice alike; the default action works the chip.
    private sealed class ChipAccessible(SearchChip chip) : ControlAccessibleObject(chip)
    {
        public override AccessibleStates State => base.State | (chip.Checked ? AccessibleStates.Checked : 0);

        public override string DefaultAction => chip.IsChoice ? "Select" : chip.Checked ? "Uncheck" : "Check";

        public override void DoDefaultAction() => chip.Activate();
    }
}
