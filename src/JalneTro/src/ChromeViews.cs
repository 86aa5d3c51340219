using System.Drawing.Drawing2D;

namespace Allelin;

/// A flat Chrome-styled push button with a small stroke glyph: the
/// planning panel's pin/close header buttons. Hover washes a neutral
/// border tint; On (pinned) washes the accent.
internal sealed class GlyphButton : Control
{
    public enum Glyph { Pin, Close, PopOut }

    private readonly Glyph _glyph;
    private bool _on;
    private bool _hover;

    /// The color the button sits on: the backstage's own surface in
    /// the console, Canvas in the planning panel (its default).
    public Func<Color>? Backdrop { get; set; }

    public GlyphButton(Glyph glyph)
    {
        _glyph = glyph;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.PushButton;
    }

    public bool On
    {
        get => _on;
        set
        {
            if (_on == value) return;
            _on = value;
            Invalidate();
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

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Backdrop?.Invoke() ?? Chrome.Canvas);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float u = Width / 22f; // glyph unit at the button's 22-DIP design size

        if (_on && _glyph == Glyph.Pin)
            Chrome.FillRounded(g, Chrome.AccentTint,
                new RectangleF(1, 1, Width - 2, Height - 2), Chrome.Radius(DeviceDpi, 6));
        if (_hover)
            Chrome.FillRounded(g, Chrome.Alpha(Chrome.Border, 0.75),
                new RectangleF(1, 1, Width - 2, Height - 2), Chrome.Radius(DeviceDpi, 6));

        Color stroke = (_glyph == Glyph.Pin || _glyph == Glyph.PopOut) && _on
            ? Chrome.Accent : Chrome.TextMuted;
        float cx = Width / 2f, cy = Height / 2f;
        using var pen = new Pen(stroke, 1.25f * u)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };

        if (_glyph == Glyph.PopOut)
        {
            // Two overlapping rounded squares: fly the panel out to its own window.
            float side = 7f * u, lift = 1.5f * u;
            var back = new RectangleF(cx - 5f * u, cy - 5f * u, side, side);
            var front = new RectangleF(cx - 2f * u, cy - 2f * u, side, side);
            using (var b = Chrome.RoundedRect(back, lift)) g.DrawPath(pen, b);
            // The front square's fill (the canvas behind the buttons) is
            // meant to cover the back square where they overlap.
            Chrome.FillRounded(g, Backdrop?.Invoke() ?? Chrome.Canvas,
                RectangleF.Inflate(front, 1.2f * u, 1.2f * u), lift);
            using (var f = Chrome.RoundedRect(front, lift)) g.DrawPath(pen, f);
        }
        else if (_glyph == Glyph.Close)
        {
            float r = 3.5f * u;
            g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
            g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
        }
        else
        {
            // A push pin, tilted: head over a small needle.
            var state = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform(35);
            using (var head = new GraphicsPath())
            {
                head.AddRectangle(new RectangleF(-2.5f * u, -6 * u, 5 * u, 4.5f * u));
                head.AddRectangle(new RectangleF(-4.5f * u, -1.5f * u, 9 * u, 1.75f * u));
                if (_on)
                    using (var brush = new SolidBrush(stroke)) g.FillPath(brush, head);
                else
                    g.DrawPath(pen, head);
            }
            g.DrawLine(pen, 0, 0.5f * u, 0, 6.5f * u);
            g.Restore(state);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Invalidate();
    }
}
