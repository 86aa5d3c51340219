using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The app's coordinate contract, in code: every UI number is 96-DPI units, scaled to the
/// system DPI at apply time.</summary>
internal static class Units
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>One contract unit, in device pixels: 1:1 at 96 DPI, 1.25 at 120, 1.5 at 144.</summary>
    public static int X(int units) => (int)Math.Round(units * GetDpiForSystem() / 96.0);

    public static Size Size(int w, int h) => new(X(w), X(h));

    public static Padding Pad(int l, int t, int r, int b) => new(X(l), X(t), X(r), X(b));
}

/// <summary>The app's button skin: 6px rounded corners and a hairline border, with hover and press
/// states; the height comes from the form grid style.</summary>
internal static class ButtonSkin
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Button, State> States = new();

    private sealed class State
    {
        public bool Hover, Down;
    }

    public static bool Has(Button b) => States.TryGetValue(b, out _);

    /// <summary>Take the look and track hover/press. Idempotent: a second call only re-fits the height.</summary>
    public static void Attach(Button b, FormGridStyle style)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        // The hover/press look is this skin's; transparent keeps the flat-button colors from painting over it.
        b.FlatAppearance.MouseOverBackColor = Color.Transparent;
        b.FlatAppearance.MouseDownBackColor = Color.Transparent;
        b.UseVisualStyleBackColor = false;
        Fit(b, style);
        if (States.TryGetValue(b, out _))
            return;
        var s = new State();
        States.Add(b, s);
        b.MouseEnter += (_, _) => { s.Hover = true; b.Invalidate(); };
        b.MouseLeave += (_, _) => { s.Hover = false; b.Invalidate(); };
        b.MouseDown += (_, _) => { s.Down = true; b.Invalidate(); };
        b.MouseUp += (_, _) => { s.Down = false; b.Invalidate(); };
        b.GotFocus += (_, _) => b.Invalidate();
        b.LostFocus += (_, _) => b.Invalidate();
        b.DpiChangedAfterParent += (_, _) => Fit(b, style);
        b.Paint += (_, e) => Draw(b, s, e.Graphics);
    }

    // Paint the rounded chrome, then the text (and an image, centered together with it).
    private static void Draw(Button b, State s, Graphics g)
    {
        float u = b.DeviceDpi / 96f;
        float bw = Math.Max(1f, (float)Math.Round(u));
        bool primary = b.FindForm()?.AcceptButton == b && b.Enabled;
        using (var bg = new SolidBrush(FieldSkin.ParentBack(b)))
            g.FillRectangle(bg, b.ClientRectangle);
        var r = new RectangleF(bw / 2, bw / 2, b.Width - bw, b.Height - bw);
        Color fill = primary ? (s.Down ? ControlPaint.Dark(Chrome.Accent, 0.05f) : Chrome.Accent)
            : !b.Enabled ? Chrome.Canvas
            : s.Down ? Chrome.Border
            : s.Hover ? Chrome.Sunken
            : Chrome.Surface;
        var smooth = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var path = Chrome.RoundedRect(r, 6 * u))
        {
            using (var fb = new SolidBrush(fill))
                g.FillPath(fb, path);
            using var pen = new Pen(primary ? Chrome.Accent
                : !b.Enabled ? Chrome.Border
                : b.Focused ? Chrome.Accent
                : Chrome.BorderStrong, bw);
            g.DrawPath(pen, path);
        }
        g.SmoothingMode = smooth;
        var fore = primary ? Chrome.AccentForeground : b.Enabled ? Chrome.Text : Chrome.TextFaint;
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        var clip = Rectangle.Inflate(b.ClientRectangle, -(int)Math.Round(4 * u), 0);
        if (b.Image is { } img)
        {
            // Lay out icon + gap + text as one centered group rather than painting the image in a corner.
            const int gap = 4;
            int textW = TextRenderer.MeasureText(g, b.Text, b.Font, Size.Empty, flags).Width;
            int left = (int)Math.Round(gap * u);
            int group = img.Width + (b.Text.Length > 0 ? left + textW : 0);
            int imgX = (b.Width - group) / 2;
            g.DrawImage(img, imgX, (b.Height - img.Height) / 2, img.Width, img.Height);
            clip = Rectangle.FromLTRB(imgX + img.Width + left, 0, b.Width, b.Height);
            flags = TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine;
        }
        TextRenderer.DrawText(g, b.Text, b.Font, clip, fore, flags);
    }

    /// <summary>Sets the style's button height at the control's DPI as both minimum and maximum height and
    /// keeps a small side padding; re-run at DpiChangedAfterParent.</summary>
    private static void Fit(Button b, FormGridStyle style)
    {
        int h = b.LogicalToDeviceUnits((int)style.ButtonHeight);
        b.MinimumSize = new Size(b.MinimumSize.Width, h);
        b.MaximumSize = new Size(short.MaxValue, h);
        // Side padding at least 3 units; vertical padding stays as it is.
        int side = b.LogicalToDeviceUnits(3);
        if (b.Padding.Left < side || b.Padding.Right < side)
            b.Padding = new Padding(side, b.Padding.Top, side, b.Padding.Bottom);
        // A button that isn't docked takes the height directly.
        if (b.Dock == DockStyle.None)
            b.Height = h;
    }
}
