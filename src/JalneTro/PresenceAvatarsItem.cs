using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Everyone else's presence, in the status bar's right corner: an overlapping ring of round avatars, then
/// a "+N" pill when the library holds more than fit.
///
/// A member of the footer's own layout rather than a sibling strip, so it cannot ride over the message,
/// the sheet block or the call box on a narrow window; the bar reflows as people arrive and leave.
/// </summary>
sealed class PresenceAvatarsItem : ToolStripStatusLabel
{
    private IReadOnlyList<Collaborator> _people = [];

    /// <summary>Clicked - a person - to jump to the sheet they're on.</summary>
    public event Action<Collaborator>? PersonSelected;

    /// <summary>True when someone else has this library open.</summary>
    public bool HasPeople => _people.Count > 0;

    public PresenceAvatarsItem()
    {
        AutoSize = true;
        AutoToolTip = false;
        Visible = false;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleDefaultActionDescription = "Go to their sheet";
        Margin = new Padding(10, 0, 0, 0);
    }

    /// <summary>The roster: a change of who (or of their state) re-lays the bar out and repaints; an
    /// identical roster only updates the tooltip and the accessible name.</summary>
    public void SetPeople(IReadOnlyList<Collaborator> people, string summary)
    {
        var unchanged = people.Count == _people.Count
            && people.Zip(_people).All(p => p.First.Client == p.Second.Client && p.First.Name == p.Second.Name
                && p.First.Colour == p.Second.Colour && p.First.Idle == p.Second.Idle);
        _people = people;
        ToolTipText = summary;
        AccessibleName = summary.Length > 0 ? "Collaborators: " + summary.Replace('\n', ',') : "Collaborators";
        if (unchanged && Visible == people.Count > 0) return;

        Visible = people.Count > 0;
        Owner?.PerformLayout();
        Invalidate();
    }

    private float Scale => (Owner?.DeviceDpi ?? 96) / 96f;
    private Font? _initialsFont, _pillFont;
    private float _fontScale;

    private void EnsureFonts(float s)
    {
        if (_initialsFont != null && MathF.Abs(_fontScale - s) < 0.001f) return;
        _initialsFont?.Dispose();
        _pillFont?.Dispose();
        _initialsFont = new Font("Segoe UI", 8f * s, FontStyle.Bold, GraphicsUnit.Pixel);
        _pillFont = new Font("Segoe UI", 9.5f * s, FontStyle.Bold, GraphicsUnit.Pixel);
        _fontScale = s;
    }

    private double PillTextWidth(float s)
    {
        EnsureFonts(s);
        // Measured, not estimated; NoPadding, as the pill's text is drawn typographically without padding.
        return TextRenderer.MeasureText(Presence.ExtraText(Presence.Extra(_people)), _pillFont!, Size.Empty,
            TextFormatFlags.NoPadding).Width / s;
    }

    /// <summary>Width by the shown width - the pill's measured text width counts when it shows, because the
    /// pill is painted at that width.</summary>
    public override Size GetPreferredSize(Size constrainingSize)
    {
        if (_people.Count == 0) return Size.Empty;
        var s = Scale;
        return new Size(
            (int)Math.Ceiling(Presence.Width(_people, Presence.Extra(_people) > 0 ? PillTextWidth(s) : 0) * s),
            (int)Math.Ceiling(19.5 * s));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_people.Count == 0) return;
        var g = e.Graphics;
        var s = Scale;
        EnsureFonts(s);
        var people = Presence.Shown(_people);

        var smoothing = g.SmoothingMode;
        var hint = g.TextRenderingHint;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        var d = 18f * s;
        var top = (Height - d) / 2f;
        using var textFormat = new StringFormat(StringFormat.GenericTypographic)
        {
            // NoWrap: the initials draw on one line, never wrapped off the circle.
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
        };

        // Backmost first, so the first stacks forward, always readable. A ring of the bar's own colour under
        // each avatar keeps overlapping faces apart.
        for (var i = people.Count - 1; i >= 0; i--)
        {
            var p = people[i];
            var rect = new RectangleF(Presence.CircleLeft(i) * s, top, d, d);
            using (var under = new Pen(Chrome.Bar, 3f * s))
                g.DrawEllipse(under, rect);
            using (var fill = new SolidBrush(Chrome.Alpha(Chrome.Hex(p.Colour), p.Alpha)))
                g.FillEllipse(fill, rect);
            using var ink = new SolidBrush(Chrome.Alpha(p.InkText ? Chrome.Hex("#16181D") : Color.White, p.TextAlpha));
            g.DrawString(p.Initials, _initialsFont!, ink, new RectangleF(rect.X, rect.Y + 0.5f * s, rect.Width, rect.Height), textFormat);
        }

        var extra = Presence.Extra(_people);
        if (extra > 0)
        {
            var text = Presence.ExtraText(extra);
            var width = (float)(PillTextWidth(s) + 10) * s;
            const float Height = 16;
            var rect = new RectangleF(Presence.PillLeft(_people) * s, top + s, width, Height * s);
            // The bar's own foreground, faint for the pill's fill and edge, full for its text.
            var inverse = Chrome.BarForeground;
            Chrome.FillRounded(g, Chrome.Alpha(inverse, 0.16), rect, Height * s / 2);
            using (var edge = Chrome.RoundedRect(rect, Height * s / 2))
            using (var line = new Pen(Chrome.Alpha(inverse, 0.35), s))
                g.DrawPath(line, edge);
            using var word = new SolidBrush(inverse);
            g.DrawString(text, _pillFont!, word, rect, textFormat);
        }

        g.SmoothingMode = smoothing;
        g.TextRenderingHint = hint;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _people.Count == 0) return;
        var s = Scale;
        var hit = Presence.HitIndex(_people, e.X / s, e.Y / s, Height / s);
        if (hit >= 0 && hit < _people.Count) PersonSelected?.Invoke(_people[hit]);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        if (Owner != null) Owner.Cursor = Cursors.Hand;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (Owner != null) Owner.Cursor = Cursors.Default;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _initialsFont?.Dispose(); _pillFont?.Dispose(); }
        base.Dispose(disposing);
    }
}
