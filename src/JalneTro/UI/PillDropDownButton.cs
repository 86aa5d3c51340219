namespace Allelin;

// A text-only drop-down button without the drop-down arrow.
internal sealed class PillDropDownButton : System.Windows.Forms.ToolStripDropDownButton
{
    public PillDropDownButton(string text) : base(text)
    {
        ShowDropDownArrow = false;
        AutoSize = false;
        DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
    }
}

// A drop-down button drawn by hand: three dots in a row (More) or a circle with
// three lines (Filter), with a small chevron beside it.
internal sealed class FlatPullDownButton : System.Windows.Forms.ToolStripDropDownButton
{
    // The two marks the button can draw.
    public enum GlyphKind { More, Filter }

    private readonly GlyphKind _kind;
    private bool _active;

    public FlatPullDownButton(GlyphKind kind)
    {
        _kind = kind;
        AutoSize = false;
        ShowDropDownArrow = false;
        DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
        Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
        Margin = new System.Windows.Forms.Padding(0, 1, 0, 2);

        ApplyDpi(96);
    }

    // When set, the filter mark is drawn as a filled circle.
    public bool Active
    {
        get => _active;
        set
        {
            if (_active == value)
            {
                return;
            }

            _active = value;
            Invalidate();
        }
    }

    public void ApplyDpi(int dpi)
    {
        // 34 by 22 logical pixels.
        Size = new System.Drawing.Size(
            (int)System.Math.Round(34.0 * dpi / 96.0),
            (int)System.Math.Round(22.0 * dpi / 96.0));
    }

    protected override void OnOwnerChanged(System.EventArgs e)
    {
        base.OnOwnerChanged(e);

        if (Owner is not null)
        {
            ApplyDpi(Owner.DeviceDpi);
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        // The base paints the item's background first.
        base.OnPaint(e);

        var g = e.Graphics;
        float logical = (Owner?.DeviceDpi ?? 96) / 96f;
        var previous = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Normal ink, faint when disabled.
        var ink = Enabled ? Chrome.Text : Chrome.TextFaint;

        float size = 14 * logical;
        float gap = 6 * logical;
        float chevron = 3 * logical;
        float x = (Width - (size + chevron + gap)) / 2;
        float cy = Height / 2f;

        var icon = new System.Drawing.RectangleF(x, cy - size / 2, size, size);
        float stroke = System.Math.Max(1f, 1.3f * logical);

        if (_kind == GlyphKind.More)
        {
            // Three small round dots in one row.
            using var pips = new System.Drawing.SolidBrush(ink);
            float r = 1.15f * logical;
            float[] offsets = { -4.5f * logical, 0, 4.5f * logical };

            foreach (float offset in offsets)
            {
                g.FillEllipse(pips, icon.X + size / 2 + offset - r, cy - r, 2 * r, 2 * r);
            }
        }
        else
        {
            // A stroked circle on round caps.
            var rim = System.Drawing.RectangleF.Inflate(icon, -stroke / 2, -stroke / 2);
            using var shape = new System.Drawing.Pen(ink, stroke)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };

            // When active, the circle is filled and the lines are drawn in the
            // canvas color over it.
            if (_active)
            {
                using var fill = new System.Drawing.SolidBrush(ink);
                g.FillEllipse(fill, rim);
            }
            else
            {
                g.DrawEllipse(shape, rim);
            }

            using var slots = new System.Drawing.Pen(
                    _active ? Chrome.Canvas : ink,
                    stroke)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };

            // Three lines stepping down in width.
            float cx = icon.X + size / 2;

            for (int i = 0; i < 3; i++)
            {
                float half = (3.2f - i * 1.1f) * logical;
                float slot = cy + (i - 1) * 2.6f * logical;

                g.DrawLine(slots, cx - half, slot, cx + half, slot);
            }
        }

        using var arrow = new System.Drawing.Pen(Chrome.TextMuted, stroke)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };

        float cx2 = x + size + chevron + gap / 2;
        float arm = 1.8f * logical;

        g.DrawLines(
            arrow,
            new[]
            {
                new System.Drawing.PointF(cx2 - 2.6f * logical, cy - arm * 0.6f),
                new System.Drawing.PointF(cx2, cy + arm * 0.6f),
                new System.Drawing.PointF(cx2 + 2.6f * logical, cy - arm * 0.6f)
            });

        g.SmoothingMode = previous;
    }
}
