using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// How the welcome card's drawn parts look: the atmosphere behind the left column, the edition
/// pill, the drop zone, the recents panel and the samples header, each from the points of
/// <see cref="WelcomeLayout"/> at a scale of <c>s</c> pixels to the point, in the current colours.
/// </summary>
internal sealed partial class WelcomeForm
{
    private const TextFormatFlags Letter = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    private const TextFormatFlags Line = Letter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
    private const TextFormatFlags Centred = Letter | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;

    /// <summary>
    /// Draws <paramref name="text"/> letter by letter, <paramref name="tracking"/> px (at 96 dpi)
    /// apart, centred in <paramref name="rect"/>: the small capitals of the pills and chips.
    /// </summary>
    public static void DrawTracked(Graphics g, string text, Font font, RectangleF rect, Color color, double tracking)
    {
        if (text.Length == 0) return;
        var gap = (float)(tracking * g.DpiX / 96d);
        var height = TextRenderer.MeasureText(g, text, font, Size.Empty, Letter).Height;
        var x = rect.X + (rect.Width - TrackedWidth(g, text, font, tracking)) / 2f;
        var y = (int)Math.Round(rect.Y + (rect.Height - height) / 2f);
        foreach (var c in text)
        {
            var letter = c.ToString();
            TextRenderer.DrawText(g, letter, font, new Point((int)Math.Round(x), y), color, Letter);
            x += TextRenderer.MeasureText(g, letter, font, Size.Empty, Letter).Width + gap;
        }
    }

    /// <summary>The width <see cref="DrawTracked"/> takes: each letter's own width and the gaps between them.</summary>
    private static float TrackedWidth(Graphics g, string text, Font font, double tracking)
    {
        float width = 0;
        foreach (var c in text)
            width += TextRenderer.MeasureText(g, c.ToString(), font, Size.Empty, Letter).Width;
        return width + (float)(tracking * g.DpiX / 96d) * Math.Max(0, text.Length - 1);
    }

    private static RectangleF Px(LookRect r, float s) =>
        new((float)(r.X * s), (float)(r.Y * s), (float)(r.Width * s), (float)(r.Height * s));

    /// <summary>
    /// The left column's faint drafting grid, fading out toward the bottom, and the highlight in
    /// its top-left corner.
    /// </summary>
    private static void PaintAtmosphere(Graphics g, float s, bool dark)
    {
        float width = (float)(WelcomeLayout.ColumnRight * s), height = (float)(WelcomeLayout.GridFade * s);
        float step = (float)(WelcomeLayout.GridStep * s);
        var line = Chrome.Alpha(Chrome.BorderStrong, WelcomeLayout.GridAlpha(dark));
        using (var fade = new LinearGradientBrush(new RectangleF(0, -1, width, height + 2), line, Color.FromArgb(0, line), LinearGradientMode.Vertical))
        using (var pen = new Pen(fade, Math.Max(1f, s)))
        {
            for (var x = step; x < width; x += step) g.DrawLine(pen, x, 0, x, height);
            for (var y = step; y < height; y += step) g.DrawLine(pen, 0, y, width, y);
        }

        var (cx, cy) = WelcomeLayout.GlowCenter;
        var radius = (float)(WelcomeLayout.GlowRadius * s);
        using var path = new GraphicsPath();
        path.AddEllipse((float)(cx * s) - radius, (float)(cy * s) - radius, 2 * radius, 2 * radius);
        using var glow = new PathGradientBrush(path)
        {
            CenterColor = Chrome.Alpha(Chrome.Accent, WelcomeLayout.GlowAlpha(dark)),
            SurroundColors = [Color.FromArgb(0, Chrome.Accent)],
        };
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.FillPath(glow, path);
        g.SmoothingMode = mode;
    }

    /// <summary>
    /// The edition pill under the name, its letters tracked out, and the version beside it.
    /// A copy that only views wears a quiet pill; a licence or a trial the accent's.
    /// </summary>
    private static void PaintEdition(Graphics g, float s, WelcomeFonts fonts, string pill, string version, bool quiet)
    {
        float left = (float)(WelcomeLayout.Left * s), top = (float)(WelcomeLayout.PillTop * s);
        float height = (float)(WelcomeLayout.PillHeight * s);
        var width = TrackedWidth(g, pill, fonts.Pill, WelcomeLayout.PillTracking) + (float)(2 * WelcomeLayout.PillPadding * s);
        var chip = new RectangleF(left, top, width, height);
        Chrome.FillRounded(g, quiet ? Chrome.Sunken : Chrome.AccentTint, chip, height / 2);
        DrawTracked(g, pill, fonts.Pill, chip, quiet ? Chrome.TextMuted : Chrome.Accent, WelcomeLayout.PillTracking);

        var x = (int)Math.Round(chip.Right + WelcomeLayout.VersionGap * s);
        var right = (int)Math.Round((WelcomeLayout.Left + WelcomeLayout.ColumnWidth) * s);
        TextRenderer.DrawText(g, version, fonts.Small, new Rectangle(x, (int)top, Math.Max(0, right - x), (int)Math.Ceiling(height)),
            Chrome.TextMuted, Line);
    }

    /// <summary>
    /// The dashed zone that takes a dropped PDF or folder: its glyph, title and subtitle, lit in
    /// the accent while something that can be opened is dragged over the window.
    /// </summary>
    private static void PaintDropZone(Graphics g, float s, WelcomeFonts fonts, string title, string subtitle, bool hot)
    {
        var zone = Px(WelcomeLayout.DropZone, s);
        var radius = (float)(WelcomeLayout.DropRadius * s);
        Chrome.FillRounded(g, hot ? Chrome.AccentTint : Chrome.Alpha(Chrome.Surface, WelcomeLayout.DropSurfaceAlpha), zone, radius);

        var lineWidth = (float)(WelcomeLayout.DropLineWidth * s);
        using (var pen = new Pen(hot ? Chrome.Accent : Chrome.BorderStrong, lineWidth))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(zone, -lineWidth / 2, -lineWidth / 2), radius))
        {
            // A dash pattern counts in line widths.
            pen.DashPattern = [(float)(WelcomeLayout.DropDash / WelcomeLayout.DropLineWidth), (float)(WelcomeLayout.DropGap / WelcomeLayout.DropLineWidth)];
            var mode = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawPath(pen, path);
            g.SmoothingMode = mode;
        }

        // Glyph, title and subtitle stand as one block in the middle of the zone.
        int Px1(double points) => (int)Math.Round(points * s);
        var x = (int)zone.X;
        var w = (int)zone.Width;
        var top = (int)zone.Y + (int)((zone.Height - Px1(28 + 6 + 18 + 2 + 16)) / 2);
        TextRenderer.DrawText(g, "\uE896", fonts.DropGlyph, new Rectangle(x, top, w, Px1(28)), hot ? Chrome.Accent : Chrome.TextFaint, Centred);
        top += Px1(28 + 6);
        TextRenderer.DrawText(g, title, fonts.DropTitle, new Rectangle(x, top, w, Px1(18)), Chrome.Text, Centred | TextFormatFlags.EndEllipsis);
        top += Px1(18 + 2);
        TextRenderer.DrawText(g, subtitle, fonts.Small, new Rectangle(x, top, w, Px1(16)), Chrome.TextMuted, Centred | TextFormatFlags.EndEllipsis);
    }

    /// <summary>The raised panel the recents sit on, with its shadow and hairline edge.</summary>
    private static void PaintPanel(Graphics g, float s, bool dark)
    {
        var panel = Px(WelcomeLayout.Panel, s);
        var radius = (float)(WelcomeLayout.PanelRadius * s);
        ChromeShadows.Draw(g, panel, radius, Chrome.Alpha(Color.Black, dark ? 0.35 : 0.08), 8 * s, 2 * s);
        Chrome.FillRounded(g, Chrome.Surface, panel, radius);
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Chrome.Border, Math.Max(1f, s)))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(panel, -0.5f, -0.5f), radius))
            g.DrawPath(pen, path);
        g.SmoothingMode = mode;

        // The footer's divider, inset from the panel's sides.
        var y = (float)((WelcomeLayout.Panel.Bottom - WelcomeLayout.FooterHeight) * s);
        using var rule = new Pen(Chrome.BorderSubtle, Math.Max(1f, s));
        g.DrawLine(rule, (float)((WelcomeLayout.Panel.X + WelcomeLayout.FooterInset) * s), y,
            (float)((WelcomeLayout.Panel.Right - WelcomeLayout.FooterInset) * s), y);
    }

    /// <summary>The fill of the samples header, which its links sit on.</summary>
    private static Color SampleFill => Chrome.Canvas;

    /// <summary>
    /// The samples header at the top of the panel: a card in the card, marked by an accent edge,
    /// its title and detail on the left, up to <paramref name="textRight"/> px.
    /// </summary>
    private static void PaintSampleCard(Graphics g, float s, WelcomeFonts fonts, string title, string detail, int textRight)
    {
        var card = Px(WelcomeLayout.SampleCard, s);
        var radius = (float)(WelcomeLayout.SampleCardRadius * s);
        Chrome.FillRounded(g, SampleFill, card, radius);
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Chrome.BorderSubtle, Math.Max(1f, s)))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(card, -0.5f, -0.5f), radius))
            g.DrawPath(pen, path);
        g.SmoothingMode = mode;
        var edge = new RectangleF(card.X + 5 * s, card.Y + radius, 3 * s, card.Height - 2 * radius);
        Chrome.FillRounded(g, Chrome.Alpha(Chrome.Accent, WelcomeLayout.CardEdgeAccent), edge, edge.Width / 2);

        var x = (int)(card.X + 16 * s);
        var w = Math.Max(0, textRight - x);
        var top = (int)(card.Y + WelcomeLayout.SampleHeadY * s);
        var titleHeight = (int)Math.Round(18 * s);
        TextRenderer.DrawText(g, title, fonts.Strong, new Rectangle(x, top, w, titleHeight), Chrome.Text, Line);
        top += titleHeight + (int)Math.Round(WelcomeLayout.SampleDetailGap * s);
        TextRenderer.DrawText(g, detail, fonts.Meta, new Rectangle(x, top, w, (int)Math.Round(16 * s)), Chrome.TextMuted, Line);
    }
}
