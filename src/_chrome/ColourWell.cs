/*
 * Holds three small owner-drawn pieces of the viewer's chrome: a colour swatch button, a glyph
 * toggle button, and the row record for the FreeText preset picker. Both controls paint from
 * DPI-scaled logical sizes. They track a private hover flag from mouse enter and leave, and they
 * repaint on focus changes so their accent outline follows the keyboard. A mouse click and Enter
 * or Space end in the same event, Clicked for the well and Toggled for the toggle, so callers
 * handle a single path for pointer and keyboard.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The viewer's shared colour well (e.g. highlight swatch), a control because
/// the bar Invalidates it.</summary>
internal sealed class ColourWell : Control
{
    public event Action? Clicked;

    public ColourWell()
    {
        // These styles make the control owner-drawn, double-buffered and focusable, so it can sit
        // in the tab order and be drawn by OnPaint alone.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Setting the same string again skips the repaint. The comparison is ordinal and
    /// case-sensitive, so values that differ only in letter case still Invalidate.
    /// </summary>
    public string? Colour { get => _colour; set { if (_colour == value) return; _colour = value; Invalidate(); } }

    /// <summary>Low emphasis: the fill recedes toward the sunken tone.</summary>
    public bool Dim { get; set; }

    string? _colour; bool _hover;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // This is the scale factor from logical 96-DPI units. At 144 DPI sf is 1.5, so the 4-unit
        // rounding becomes 6 pixels.
        var sf = DeviceDpi / 96f;
        // The half-pixel inset puts the one-pixel border path on pixel centres, so it is not
        // clipped at the right and bottom edges.
        var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        var rounding = 4f * sf;

        // Any colour that Styles.Rgb cannot turn into a triple is painted white, and the slash
        // below marks it.
        var c = Styles.Rgb(_colour) is (int red, int green, int blue) ? Color.FromArgb(red, green, blue) : Color.White;
        if (Dim) c = Chrome.Mix(Chrome.Sunken, c, 0.35);   // recede
        Chrome.FillRounded(g, c, r, rounding);

        // No usable colour: a red slash across the well.
        if (Styles.Rgb(_colour) is null)
        {
            using var sl = new Pen(Color.FromArgb(0xE0, 0x00, 0x00), MathF.Max(1f, sf));
            // The slash runs from the top-right corner to the bottom-left corner, with each end
            // pulled in by 3 logical units.
            g.DrawLine(sl, r.Right - 3f * sf, r.Top + 3f * sf, r.Left + 3f * sf, r.Bottom - 3f * sf);
        }
        // The border turns accent while the well is hovered or focused. Its width follows the
        // scale but never drops below one pixel.
        using var p = new Pen(_hover || Focused ? Chrome.Accent : Chrome.BorderStrong,
                              MathF.Max(1f, sf));
        using var path = Chrome.RoundedRect(r, rounding);
        g.DrawPath(p, path);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e)   { base.OnGotFocus(e);   Invalidate(); }
    protected override void OnLostFocus(EventArgs e)  { base.OnLostFocus(e);  Invalidate(); }
    /// <summary>
    /// Clicked is raised after the base Click handling, so Click subscribers run first.
    /// </summary>
    protected override void OnClick(EventArgs e) { base.OnClick(e); Clicked?.Invoke(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Enter and Space act like a click for keyboard users, and marking Handled stops further
        // processing of the key.
        if (e.KeyCode is Keys.Enter or Keys.Space) { e.Handled = true; Clicked?.Invoke(); }
    }
}

/// <summary>A glyph-painted toggle: bold, italic, underline, strike or a text-align
/// choice, shown active by paint.</summary>
internal sealed class GlyphToggle : Control
{
    public enum Kind { Bold, Italic, Align, Underline, Strike }
    public event Action? Toggled;

    public bool Radio { get; init; }   // a click turns it on, never off

    /// <summary>
    /// _align is read only for the Align kind. "left" and "right" place the bars, and any other
    /// string centres them.
    /// </summary>
    readonly Kind _kind; readonly string _align; bool _on, _hover;

    public GlyphToggle(Kind kind, string align = "left")
    {
        _kind = kind; _align = align;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor, true);

        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
        Size = new Size(LogicalToDeviceUnits(24), LogicalToDeviceUnits(24));
        Margin = Padding.Empty;
    }

    /// <summary>
    /// Setting On from code only repaints and never raises Toggled, and it can turn a Radio off.
    /// Only Flip raises the event.
    /// </summary>
    public bool On { get => _on; set { if (_on == value) return; _on = value; Invalidate(); } }

    protected override AccessibleObject CreateAccessibilityInstance() => new ToggleAccessible(this);
    private sealed class ToggleAccessible(GlyphToggle t) : ControlAccessibleObject(t)
    {
        /// <summary>
        /// Checked is added to the base state while the toggle is on, so assistive tools report its
        /// state as well as its role.
        /// </summary>
        public override AccessibleStates State => base.State | (t._on ? AccessibleStates.Checked : 0);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var sf = DeviceDpi / 96f;
        var r = new RectangleF(1, 1, Width - 2, Height - 2);

        // The tint marks the on state. The lighter hover fill appears only when the toggle is off
        // and enabled.
        if (_on)    Chrome.FillRounded(g, Chrome.AccentTint, r, 5f * sf);
        else if (_hover && Enabled)
                    Chrome.FillRounded(g, Chrome.Alpha(Chrome.Border, 0.75), r, 5f * sf);

        // Disabled wins over on: a disabled toggle that is on draws its ink in the faint colour,
        // though the tint fill above still appears.
        var ink = !Enabled ? Chrome.TextFaint : _on ? Chrome.Accent : Chrome.TextMuted;
        if (_kind == Kind.Align)
        {
            using var p = new Pen(ink, 1.5f * sf) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            // Four bars alternate long and short, 3.5 units apart starting at y 6.5. At 96 DPI on
            // a 24-pixel control, right alignment puts a 12-unit bar at x 6 and an 8-unit bar at x
            // 10, while centring puts the 8-unit bar at x 8.
            float[] widths = [12, 8, 12, 8];
            for (var i = 0; i < 4; i++)
            {
                var w = widths[i] * sf;
                var y = (6.5f + i * 3.5f) * sf;
                var x = _align == "left" ? 6 * sf : _align == "right" ? Width - 6 * sf - w : (Width - w) / 2f;
                g.DrawLine(p, x, y, x + w, y);
            }
        }
        else
        {
            // The discard arm covers Strike. Align never reaches this switch because it took the
            // branch above.
            var (glyph, style) = _kind switch
            {
                Kind.Bold => ("B", FontStyle.Bold),
                Kind.Italic => ("I", FontStyle.Italic),
                Kind.Underline => ("U", FontStyle.Underline),
                _ => ("S", FontStyle.Strikeout),
            };
            using var f = new Font("Segoe UI", 9f, style, GraphicsUnit.Point);
            TextRenderer.DrawText(g, glyph, f, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix |
                TextFormatFlags.NoPadding);
        }
        if (Focused)
        {
            using var p = new Pen(Chrome.Accent, 2f * sf);
            // The focus ring is drawn last, over the fill and the glyph, and inset by one scaled
            // unit.
            using var path = Chrome.RoundedRect(RectangleF.Inflate(r, -sf, -sf), 4f * sf);
            g.DrawPath(p, path);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnClick(EventArgs e) { base.OnClick(e); Flip(); }

    void Flip()
    {
        if (Radio) _on = true;   // a radio cannot be turned off by its own click
        else _on = !_on;
        // On changes and the control repaints before Toggled is raised, so handlers already see
        // the new value.
        Invalidate();
        Toggled?.Invoke();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keyboard activation goes through Flip, exactly like a click.
        if (e.KeyCode is Keys.Enter or Keys.Space) { e.Handled = true; Flip(); }
    }
}

/// <summary>One row of the FreeText preset picker: a preset (<see cref="Entry"/>) or
/// another kind of row; rows of the default kind are not selectable.</summary>
internal sealed record StampRow(string Title, ToolPreset? Entry, StampRowKind Kind, string Key = "")
{
    /// <summary>
    /// Only the enum's default value is non-selectable. Every other kind can be selected, whether
    /// or not Entry is set.
    /// </summary>
    public bool Selectable => Kind != default(StampRowKind);
}
