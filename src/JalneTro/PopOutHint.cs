using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The pop-out panel's affordance: a rounded card with the pop-out glyph - a small rounded rectangle
/// leaking through its border toward a bottom-right corner - beside a sentence saying what clicking does.
/// Clicking the card chooses the pop-out; its close button is the "don't show this again".
/// </summary>
sealed class PopOutHint : Control
{
    /// <summary>The surface behind the card, so its rounded corners blend into whatever the hint sits on.</summary>
    public Func<Color>? Backdrop { get; set; }

    public event Action? Dismissed;
    public event Action? Chosen;

    private bool _hover;
    private bool _hoverClose;

    public PopOutHint()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Pop these panels out onto a second display";
        AccessibleDescription = "Click to pop the section out; the close button dismisses this";
        Font = new Font("Segoe UI", 8.25f);
    }

    private Rectangle CloseBounds => new(Width - S(22), S(6), S(16), S(16));

    private int S(int logical) => logical * DeviceDpi / 96;

    /// <summary>The height the text needs at this width - two lines beat clipping on a narrow panel.</summary>
    public int HeightFor(int width)
    {
        const string Sentence = "Pop these panels out onto a second display";
        var textWidth = TextRenderer.MeasureText(Sentence, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        var available = width - S(56);
        var lines = available > 0 && textWidth > available ? 2 : 1;
        return S(14) + (lines * (Font.Height + 2));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var over = CloseBounds.Contains(e.Location);
        if (over != _hoverClose || !_hover)
        {
            _hoverClose = over;
            _hover = true;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = _hoverClose = false;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        if (CloseBounds.Contains(e.Location)) Dismissed?.Invoke();
        else Chosen?.Invoke();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The backdrop's colour, not the control's own BackColor: a rounded card painted over the wrong
        // colour shows four corners cut out of it.
        g.Clear(Backdrop?.Invoke() ?? Chrome.Canvas);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        const float radiusLogical = 8f;         // the card's corner radius
        const float paddingLogical = 10f;       // the card interior's, for the glyph's inset
        var dpi = DeviceDpi;
        var dpiScale = dpi / 96f;
        var radius = radiusLogical * dpiScale;
        var card = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        Chrome.FillRounded(g, _hover ? Chrome.Sunken : Chrome.Surface, card, radius);
        using (var path = Chrome.RoundedRect(card, radius))
        using (var border = new Pen(Chrome.Border, Math.Max(1f, dpiScale)))
            g.DrawPath(border, path);

        // The pop-out glyph: a small rounded rectangle leaking through the card's border toward its
        // bottom-right corner (the frame + arrow silhouette). Drawn mid-left.
        var glyphX = paddingLogical * dpiScale + 7f * dpiScale;
        var glyphY = Height / 2f;
        using (var accent = new Pen(Chrome.Accent, 1.25f * dpiScale))
        {
            var frameSize = 7f * dpiScale;
            var frameRadius = 1.5f * dpiScale;
            using (var frame = Chrome.RoundedRect(new RectangleF(glyphX - 5f * dpiScale, glyphY - 5f * dpiScale, frameSize, frameSize), frameRadius))
                g.DrawPath(accent, frame);
            var window = new RectangleF(glyphX - 2f * dpiScale, glyphY - 2f * dpiScale, frameSize, frameSize);
            Chrome.FillRounded(g, _hover ? Chrome.Sunken : Chrome.Surface,
                RectangleF.Inflate(window, 1.2f * dpiScale, 1.2f * dpiScale), frameRadius);
            using var win = Chrome.RoundedRect(window, frameRadius);
            g.DrawPath(accent, win);
        }

        // The sentence - muted, leaving room for the glyph on the left and the close mark on the right.
        var textRect = new Rectangle(S(30), S(4), Width - S(56), Height - S(8));
        TextRenderer.DrawText(g, "Pop these panels out onto a second display", Font, textRect,
            Chrome.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak
            | TextFormatFlags.NoPadding);

        // The close mark.
        var close = CloseBounds;
        using var cross = new Pen(_hoverClose ? Chrome.Text : Chrome.TextFaint, 1.25f * dpiScale)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        var mx = close.X + close.Width / 2f;
        var my = close.Y + close.Height / 2f;
        var m = 3f * dpiScale;
        g.DrawLine(cross, mx - m, my - m, mx + m, my + m);
        g.DrawLine(cross, mx - m, my + m, mx + m, my - m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Font.Dispose();
        base.Dispose(disposing);
    }
}
