/*
 * Defines two owner-drawn controls, a button and a quieter link, that paint from a shared
 * WelcomeFonts instance and Chrome colours. Each keeps its hover, press or focus state in fields
 * and calls Invalidate on every change, so OnPaint always redraws from the current state. Neither
 * control draws anything until its Fonts property is assigned. Enter and Space are claimed as
 * input keys and turned into Click, so keyboard activation runs the same handlers as a mouse
 * click. The button reads its hover through HoverFades.Amount and hands it Invalidate, and uses
 * the returned amount to blend fills and choose the border.
 */
using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>One owner-drawn button for every action on the window.</summary>
internal sealed class WelcomeButton : Control
{
    /// <summary>
    /// NoPrefix draws an '&amp;' in a title literally instead of turning it into a mnemonic
    /// underline.
    /// </summary>
    private const TextFormatFlags GlyphFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                               | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
    private const TextFormatFlags CenterLeft = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                               | TextFormatFlags.VerticalCenter;
    /// <summary>
    /// Adds right alignment so the shortcut text sits against the right edge of its rectangle.
    /// </summary>
    private const TextFormatFlags CenterRight = CenterLeft | TextFormatFlags.Right;

    private readonly Kind _kind;
    private readonly string _glyph;
    private readonly string _title;
    private readonly string _shortcut;
    /// <summary>
    /// Set only by a left-button press and cleared on mouse up or mouse leave, so dragging off the
    /// button drops the pressed look.
    /// </summary>
    private bool _pressed;
    private bool _hover;

    public WelcomeButton(Kind kind, string glyph, string title, string shortcut)
    {
        _kind = kind;
        _glyph = glyph;
        _title = title;
        _shortcut = shortcut;
        Text = title;
        AccessibleName = title;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
        TabStop = true;
        // ResizeRedraw is needed because the shortcut's visibility and every rectangle depend on
        // Width. Selectable lets the control take focus for the focus ring and key handling.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint
                 | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor, true);
    }

    public WelcomeFonts? Fonts { get; set; }

    /// <summary>
    /// Reports hover as off while the control is disabled. The result is scaled into fills and
    /// compared against 0 and 0.5 in OnPaint.
    /// </summary>
    private double Hover => HoverFades.Amount(this, _hover && Enabled, Invalidate);

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        _pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _pressed = true;
        // Taking focus on press moves the focus ring to the clicked button.
        Focus();
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _pressed = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Claiming Enter and Space keeps them from being consumed by the form's dialog-key
        // handling, so they reach OnKeyDown.
        if (keyData == Keys.Enter || keyData == Keys.Space) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Space) return;
        e.Handled = true;
        OnClick(EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Until Fonts is set the control paints nothing at all, not even its background.
        if (Fonts == null) return;
        Graphics g = e.Graphics;
        g.Clear(BackColor);

        // The scale factor relative to 96 dpi; at 144 dpi it is 1.5, which makes the corner radius
        // 12px.
        float dpi = DeviceDpi / 96f;
        // Insets by half a scaled pixel on each side so the border pen, one scaled pixel wide,
        // lies fully inside the bounds; at 96 dpi a 200x40 control gives 0.5,0.5,199,39.
        var rect = new RectangleF(0.5f * dpi, 0.5f * dpi, Width - dpi, Height - dpi);
        float radius = 8f * dpi;
        double lift = Hover;
        Color content;
        if (_kind == Kind.Primary)
        {
            // A pressed primary button shows the accent at 85% alpha. Otherwise the accent is
            // mixed toward white in proportion to hover, reaching 10% white at a hover amount of
            // 1.
            Color fill = _pressed ? Chrome.Alpha(Chrome.Accent, 0.85) : Chrome.Mix(Chrome.Accent, Color.White, 0.10 * lift);
            Chrome.FillRounded(g, fill, rect, radius);

            using GraphicsPath path = Chrome.RoundedRect(rect, radius);
            // The gradient rectangle extends one pixel above and below the shape so its ends fall
            // outside it. The sheen is weaker in the dark theme, 6% white at the top instead of
            // 16%, and fades to transparent.
            using var sheen = new LinearGradientBrush(new RectangleF(rect.X, rect.Y - 1f, rect.Width, rect.Height + 2f), Chrome.Alpha(Color.White, Chrome.IsDark ? 0.06 : 0.16), Color.FromArgb(0, Color.White), LinearGradientMode.Vertical);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(sheen, path);
            content = Chrome.AccentForeground;
        }
        else
        {
            Chrome.FillRounded(g, Chrome.Surface, rect, radius);
            // Pressing lays the sunken colour fully opaque; hovering alone lays it at 0.8 times
            // the hover amount.
            if (lift > 0 || _pressed) Chrome.FillRounded(g, Chrome.Alpha(Chrome.Sunken, _pressed ? 1.0 : 0.8 * lift), rect, radius);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The border switches to the stronger colour once hover passes halfway.
            using var pen = new Pen(lift > 0.5 ? Chrome.BorderStrong : Chrome.Border, dpi);
            using GraphicsPath path = Chrome.RoundedRect(rect, radius);
            g.DrawPath(pen, path);
            content = Chrome.Text;
        }

        // The glyph is centred in an 18px column starting at 12px; the title starts at 38px.
        TextRenderer.DrawText(g, _glyph, Fonts.Glyph, new Rectangle((int)(12 * dpi), 0, (int)(18 * dpi), Height), content, GlyphFlags);
        TextRenderer.DrawText(g, _title, Fonts.Body, new Rectangle((int)(38 * dpi), 0, Width, Height), content, CenterLeft);

        Color shortcutColor = _kind == Kind.Primary ? Chrome.Alpha(content, 0.7) : Chrome.TextFaint;
        // The shortcut is drawn only if the title's right edge, an 8px gap and the shortcut all
        // fit before Width minus 12px. At 96 dpi with Width 300, a 150px title and a 40px
        // shortcut: 188 + 8 + 40 = 236 ≤ 288, so it is drawn. Otherwise it is left out, not
        // clipped.
        var titleWidth = (int)(38 * dpi) + TextRenderer.MeasureText(g, _title, Fonts.Body, System.Drawing.Size.Empty, CenterLeft).Width;
        var right = Width - (int)(12 * dpi);
        if (titleWidth + (int)(8 * dpi) + TextRenderer.MeasureText(g, _shortcut, Fonts.Small, System.Drawing.Size.Empty, CenterLeft).Width <= right)
            TextRenderer.DrawText(g, _shortcut, Fonts.Small, new Rectangle(0, 0, right, Height), shortcutColor, CenterRight);

        // The ring appears only for keyboard focus cues. It is inset 1.5 scaled pixels and its
        // radius is reduced by one pixel so it follows the outer curve.
        if (Focused && ShowFocusCues)
        {
            using var ring = new Pen(Chrome.Alpha(Chrome.Accent, 0.6), 2f * dpi);
            using GraphicsPath path = Chrome.RoundedRect(RectangleF.Inflate(rect, -1.5f * dpi, -1.5f * dpi), radius - dpi);
            g.DrawPath(ring, path);
        }
    }

    public enum Kind { Primary, Secondary }
}

/// <summary>A quiet, owner-drawn text action.</summary>
internal sealed class WelcomeLink : Control
{
    private const TextFormatFlags GlyphFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                               | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
    private const TextFormatFlags CenterLeft = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                               | TextFormatFlags.VerticalCenter;
    /// <summary>
    /// Used only for measuring, so widths are taken without the extra padding TextRenderer adds by
    /// default.
    /// </summary>
    private const TextFormatFlags Left = TextFormatFlags.NoPadding;

    private readonly string _title;
    private readonly string _glyph;
    private readonly bool _strong;
    /// <summary>
    /// Mutable through Badge, whose setter repaints so a changed or cleared badge shows at once.
    /// </summary>
    private string? _badge;
    private bool _hover;

    /// <param name="strong">
    /// Draws the title in the heavier title font and, when not emphasised, in the
    /// full text colour rather than the muted one.
    /// </param>
    public WelcomeLink(string title, string glyph, bool strong = false, string? badge = null)
    {
        _title = title;
        _glyph = glyph;
        _strong = strong;
        _badge = badge;
        Text = title;
        AccessibleName = title;
        AccessibleRole = AccessibleRole.Link;
        Cursor = Cursors.Hand;
        TabStop = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
    }

    public WelcomeFonts? Fonts { get; set; }

    public string? Badge
    {
        get => _badge;
        set { _badge = value; Invalidate(); }
    }

    /// <summary>
    /// Dereferences Fonts without a check, so it is only reached after callers have confirmed that
    /// Fonts is set.
    /// </summary>
    private Font TitleFont => _strong ? Fonts!.DropTitle : Fonts!.Link;

    /// <summary>
    /// Sums the measured title, 12px of padding, 22px for a glyph, and the badge text plus 18px (an
    /// 8px gap and 10px of pill padding). At 96 dpi, an 80px title with a glyph and a 20px badge
    /// gives 80 + 12 + 22 + 20 + 18 = 152. Returns 0 while Fonts is unset.
    /// </summary>
    public int PreferredWidth
    {
        get
        {
            if (Fonts == null) return 0;
            float dpi = DeviceDpi / 96f;
            var width = TextRenderer.MeasureText(_title, TitleFont, System.Drawing.Size.Empty, Left).Width + (int)(12 * dpi);
            if (_glyph != null) width += (int)(22 * dpi);
            if (_badge != null) width += TextRenderer.MeasureText(_badge, Fonts.Tag, System.Drawing.Size.Empty, Left).Width + (int)(18 * dpi);
            return width;
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        if (keyData == Keys.Enter || keyData == Keys.Space) return true;
        return base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Enter && e.KeyCode != Keys.Space) return;
        e.Handled = true;
        OnClick(EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Fonts == null) return;
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        float dpi = DeviceDpi / 96f;

        // One flag, set by hover or keyboard focus, drives both the background wash and the accent
        // text colour.
        bool emphasised = _hover || (Focused && ShowFocusCues);
        if (emphasised)
            Chrome.FillRounded(g, Chrome.Alpha(Chrome.Sunken, 0.8), new RectangleF(0, 0, Width, Height), Chrome.Radius(DeviceDpi, 6));

        var textColor = emphasised ? Chrome.Accent : (_strong ? Chrome.Text : Chrome.TextMuted);
        // The title starts at 6px, or at 28px when a glyph takes the 16px column plus its gap.
        var left = (int)(6 * dpi);
        if (_glyph != null)
        {
            TextRenderer.DrawText(g, _glyph, Fonts.LinkGlyph, new Rectangle(left, 0, (int)(16 * dpi), Height), textColor, GlyphFlags);
            left += (int)(22 * dpi);
        }
        TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(left, 0, Width - left, Height), textColor, CenterLeft);

        // Reads the badge once so the measuring and drawing below use the same string.
        string? badge = _badge;
        if (badge != null)
        {
            int titleWidth = TextRenderer.MeasureText(g, _title, TitleFont, System.Drawing.Size.Empty, Left).Width;
            int badgeWidth = TextRenderer.MeasureText(g, badge, Fonts.Tag, System.Drawing.Size.Empty, Left).Width + (int)(10 * dpi);
            // The pill starts 8px after the title's measured end. It is 15px tall and centred
            // vertically, and its radius is half its height so the ends are fully round. At 96 dpi
            // with Height 31 its top is at 8.
            var pill = new RectangleF(left + titleWidth + 8 * dpi, (Height - 15 * dpi) / 2f, badgeWidth, 15 * dpi);
            Chrome.FillRounded(g, Chrome.AccentTint, pill, pill.Height / 2f);
            WelcomeForm.DrawTracked(g, badge, Fonts.Tag, pill, Chrome.Accent, 0.8);
        }
    }
}
