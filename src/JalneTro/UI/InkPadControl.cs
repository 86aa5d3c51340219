/*
 * Provides a signature drawing surface whose stroke data lives entirely in an InkPad, so the
 * control only translates mouse input into pad calls and repaints from the pad. A left-button
 * press starts a stroke, moves extend it while `_drawing` is set, and a release ends it. Every
 * control coordinate is divided by PadScale before it reaches the pad, and every pad coordinate is
 * multiplied by it when painting. Painting redraws the card, baseline guide, cross mark, optional
 * placeholder and each stroke from scratch.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The drawing surface in control coordinates. It owns NO stroke state: every point
/// goes through the InkPad. The surface is a fixed-width canvas that the control scales.
/// </summary>
internal sealed class InkPadControl : Control
{
    /// <summary>
    /// True only between a left-button press and the next mouse-up; move and up events are ignored
    /// otherwise.
    /// </summary>
    private bool _drawing;
    private Color _ink = Color.Black;

    public InkPadControl(int logicalWidth, int logicalHeight)
    {
        Pad = new InkPad(logicalWidth, logicalHeight);
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.Selectable,
            true);
        TabStop = true;
        Cursor = Cursors.Cross;
        AccessibleName = "Signature pad: draw with the trackpad or mouse";
        AccessibleRole = AccessibleRole.Grouping;
        // Any Changed event from the pad repaints the control, so pad edits made elsewhere also
        // show up.
        Pad.Changed += Invalidate;
    }

    public InkPad Pad { get; }

    public string Placeholder { get; set; } = "Sign here";

    public Color Ink
    {
        get => _ink;
        set
        {
            // Changing the ink colour repaints immediately, since every stroke is drawn with it on
            // each paint.
            _ink = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Only the width sets the factor, and the same factor is used for X and Y; e.g. a 600-pixel
    /// control over a 300-unit pad gives 2, so a click at X=150 reaches the pad as 75.
    /// </summary>
    private float PadScale => Width / (float)Pad.Width;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }

        // Capture keeps move and up events coming to this control even when the pointer leaves it
        // mid-stroke.
        Focus();
        Capture = true;
        _drawing = true;
        Pad.Begin(e.X / PadScale, e.Y / PadScale);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_drawing)
        {
            return;
        }

        Pad.Extend(e.X / PadScale, e.Y / PadScale);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Any button's release ends a stroke in progress, not just the left one.
        if (!_drawing)
        {
            return;
        }

        _drawing = false;
        Capture = false;
        Pad.End();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        float scale = PadScale;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.White);

        using (Pen border = new(Chrome.BorderSubtle))
        {
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        // The baseline guide, with the × at its left end.
        float baseline = (float)Pad.BaselineY * scale;
        // The guide width follows the scale but never drops below one pixel.
        using (Pen guide = new(Color.FromArgb(0xcc, 0xcc, 0xcc), Math.Max(1f, scale)))
        {
            g.DrawLine(guide, 16f * scale, baseline, Width - 16f * scale, baseline);
        }

        // Font size in points is 14 × scale × 0.75; at scale 2 that is 21 points.
        using (Font cross = new("Segoe UI", 14f * scale * 0.75f, GraphicsUnit.Point))
        {
            TextRenderer.DrawText(
                g,
                "\u00d7",
                cross,
                new Point((int)(18 * scale), (int)(baseline - 22f * scale)),
                Color.FromArgb(0x99, 0x99, 0x99),
                TextFormatFlags.NoPadding);
        }

        // The placeholder only shows while the pad is empty.
        if (Pad.IsEmpty)
        {
            using Font hint = new("Segoe UI", 12f * scale * 0.75f, GraphicsUnit.Point);
            TextRenderer.DrawText(g, Placeholder, hint, ClientRectangle, Color.FromArgb(0x9e, 0x9e, 0x9e), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        using Pen inkPen = new(_ink, 2.4f * scale)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        using SolidBrush inkBrush = new(_ink);

        foreach (var stroke in Pad.Strokes)
        {
            if (stroke.Count == 0)
            {
                continue;
            }

            // A one-point stroke has no path to stroke, so it becomes a filled dot whose diameter
            // equals the pen width, 2.4 × scale.
            if (stroke.Count == 1)
            {
                float radius = 2.4f * scale / 2f;
                g.FillEllipse(inkBrush, (float)stroke[0].X * scale - radius, (float)stroke[0].Y * scale - radius, 2 * radius, 2 * radius);
                continue;
            }

            // The smoothed stroke as cubic Béziers, rendered in the control's scale.
            InkPath path = InkPad.Smooth(stroke.ToList());
            using GraphicsPath graphics = new();
            PointF origin = new((float)path.Start.X * scale, (float)path.Start.Y * scale);
            foreach (var segment in path.Segments)
            {
                PointF c1 = new((float)segment.C1.X * scale, (float)segment.C1.Y * scale);
                PointF c2 = new((float)segment.C2.X * scale, (float)segment.C2.Y * scale);
                PointF end = new((float)segment.End.X * scale, (float)segment.End.Y * scale);
                graphics.AddBezier(origin, c1, c2, end);
                // Each Bézier starts where the previous one ended, so the segments join into one
                // continuous path.
                origin = end;
            }

            g.DrawPath(inkPen, graphics);
        }
    }
}
