using System.Drawing.Drawing2D;
using System.Windows.Forms.Automation;

namespace Allelin;

/// <summary>
/// The toolbar's invert: a crescent, which says night and so says invert. One glyph
/// carries the toggle's two states: when on, the crescent is filled; when off, the
/// stroke alone says what the same button will do.
/// </summary>
internal sealed class MoonButton : ToolStripButton
{
    private bool _on;

    public MoonButton()
    {
        DisplayStyle = ToolStripItemDisplayStyle.None;
        AutoSize = false;
        AutoToolTip = false;
        ToolTipText = "Invert Drawing (Ctrl+Alt+I): dark paper, light lines. For a dark interface, View ▸ Appearance";
        AccessibleName = AccessibleText.Button("Invert Drawing", "Ctrl+Alt+I");
        AccessibleDescription =
            "Show the sheet inverted for night work; markups keep their colours and the interface stays as it is";
        AccessibleRole = AccessibleRole.CheckButton;
        Margin = new(4, 0, 0, 0);
    }

    /// <summary>Whether inversion is on; the paint asks it, and the view sets it.</summary>
    public bool On
    {
        get => _on;
        set
        {
            if (_on == value)
                return;
            _on = value;
            Invalidate();
            if (Owner is not null)  // Sets before the button is on a toolbar are silent
                AccessibilityObject.RaiseAutomationNotification(
                    AutomationNotificationKind.Other,
                    AutomationNotificationProcessing.MostRecent,
                    InvertDrawingText.Value(value));
        }
    }

    protected override void OnOwnerChanged(EventArgs e)
    {
        base.OnOwnerChanged(e);
        if (Owner is { } owner)
            Size = new Size(owner.LogicalToDeviceUnits(22), owner.LogicalToDeviceUnits(20));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var dpi = Owner?.DeviceDpi ?? 96;
        var u = dpi / 96f;                          // Unit length: logical pixels
        g.SmoothingMode = SmoothingMode.AntiAlias;  // A small curve smooth, not stair-stepped
        using var path = Crescent(new(Width / 2f - 0.5f * u, Height / 2f), 5.5f * u);
        var color = Chrome.BarForeground;  // Off, a stroke; on, a fill
        if (_on)
        {
            using var brush = new SolidBrush(color);
            g.FillPath(brush, path);
        }
        else
        {
            using var pen = new Pen(color, 1.2f * u) { LineJoin = LineJoin.Round };
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// The crescent's outline as a path, from the two arcs of
    /// <see cref="MoonShape.Crescent"/>.
    /// </summary>
    internal static GraphicsPath Crescent(PointF c, float r)
    {
        static float Deg(double radians) => (float)(radians * 180 / Math.PI);
        var (outer, inner) = MoonShape.Crescent(c.X, c.Y, r);
        var path = new GraphicsPath();
        path.AddArc((float)(outer.Cx - outer.R), (float)(outer.Cy - outer.R),
            (float)(2 * outer.R), (float)(2 * outer.R),
            Deg(outer.Start), Deg(outer.Sweep));
        path.AddArc((float)(inner.Cx - inner.R), (float)(inner.Cy - inner.R),
            (float)(2 * inner.R), (float)(2 * inner.R),
            Deg(inner.Start), Deg(inner.Sweep));
        path.CloseFigure();
        return path;
    }
}
