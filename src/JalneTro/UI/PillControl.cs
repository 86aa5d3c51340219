/*
 * Wraps any control in a DPI-scaled panel and draws a rounded, pill-shaped edge and fill behind
 * it. The field is centred inside with a horizontal inset. The edge colour reflects whether the
 * field is disabled or focused. The field's Enter, Leave, EnabledChanged and VisibleChanged events
 * trigger repaints so the edge stays current.
 */
namespace Allelin;

// Hosts a borderless field on a rounded pill drawn behind it.
internal sealed class PillHost : System.Windows.Forms.Panel
{
    public System.Windows.Forms.Control Field { get; }

    public PillHost(System.Windows.Forms.Control field, int logicalWidth)
    {
        Field = field;

        SetStyle(
            System.Windows.Forms.ControlStyles.UserPaint |
            System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
            System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
            System.Windows.Forms.ControlStyles.ResizeRedraw,
            true);

        LogicalWidth = logicalWidth;

        Margin = System.Windows.Forms.Padding.Empty;
        // A provisional unscaled size; OnLayout replaces it with the DPI-scaled preferred size.
        Size = new System.Drawing.Size(logicalWidth, 22);

        if (field is System.Windows.Forms.TextBox box)
        {
            // The border is removed so the pill's edge is the only outline drawn.
            box.BorderStyle = System.Windows.Forms.BorderStyle.None;
        }

        // No anchoring, so the parent's layout never stretches the field; OnLayout positions it
        // instead.
        field.Anchor = System.Windows.Forms.AnchorStyles.None;
        field.Margin = System.Windows.Forms.Padding.Empty;
        Controls.Add(field);

        // The pill's edge color follows the field's focus and enabled state,
        // so it repaints when those change.
        field.Enter += (_, _) => Invalidate();
        field.Leave += (_, _) => Invalidate();
        field.EnabledChanged += (_, _) => Invalidate();
        field.VisibleChanged += (_, _) =>
        {
            // Repaints only when the field becomes hidden while the host's visibility differs from
            // it.
            if (Visible != field.Visible && !field.Visible)
            {
                // Repaint the pill as the field disappears too.
                Invalidate();
            }
        };
    }

    public int LogicalWidth { get; }
    /// <summary>
    /// When set, OnLayout keeps the current width and only the height follows DPI.
    /// </summary>
    public bool Stretch { get; init; }

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        float scale = DeviceDpi / 96f;

        // For example, LogicalWidth 120 at 144 DPI gives 180 pixels wide.
        return new System.Drawing.Size(
            (int)System.Math.Round(LogicalWidth * scale),
            (int)System.Math.Round(FormGridStyle.Pane.FieldHeight * scale));
    }

    protected void OnDpiChangedAfterParent(System.EventArgs e)
    {
        PerformLayout();
    }

    protected override void OnLayout(System.Windows.Forms.LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        float scale = DeviceDpi / 96f;
        var target = GetPreferredSize(System.Drawing.Size.Empty);

        if (Stretch)
        {
            target = new System.Drawing.Size(
                System.Math.Max(Width, 1),
                target.Height);
        }

        // Setting Size only when it differs avoids an extra resize and layout pass.
        if (Size != target)
        {
            Size = target;
        }

        int inset = (int)System.Math.Round(8 * scale);

        // The field is never taller than the host minus one scaled pixel at top and bottom, so it
        // stays inside the drawn edge.
        int h = System.Math.Min(
            Field.PreferredSize.Height,
            Height - 2 * (int)System.Math.Ceiling(scale));

        // The +1 puts an odd leftover pixel above: with Height 33 and h 20 the top is 7 and the
        // bottom gap is 6.
        Field.SetBounds(
            inset,
            (Height - h + 1) / 2,
            System.Math.Max(1, Width - inset * 2),
            h);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        var g = e.Graphics;

        using (var backdrop = new System.Drawing.SolidBrush(BackColor))
        {
            g.FillRectangle(backdrop, ClientRectangle);
        }

        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // The half-pixel offset centres a 1-pixel stroke on pixel rows; a radius of half the
        // height gives fully round ends.
        var r = new System.Drawing.RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        using var path = Chrome.RoundedRect(r, r.Height / 2f);

        // Filling with the field's own BackColor makes the borderless field blend into the pill.
        using (var fill = new System.Drawing.SolidBrush(Field.BackColor))
        {
            g.FillPath(fill, path);
        }

        // Disabled takes priority over focus; otherwise focus inside the field gives the accent
        // edge.
        var edge = !Field.Enabled
            ? Chrome.Border
            : Field.ContainsFocus
                ? Chrome.Accent
                : Chrome.BorderStrong;

        float scale = DeviceDpi / 96f;
        // The stroke scales with DPI but is never thinner than 1 pixel.
        using var pen = new System.Drawing.Pen(
            edge,
            System.Math.Max(1, 1 * scale));

        g.DrawPath(pen, path);
    }
}
