/*
 * Shows a bitmap on a white bordered card, sized by SignaturePixels.FitInto to the area left after
 * an inset on every side, then centred. Assigning Picture hands the bitmap to the control: the
 * previous one is disposed on replacement, and the current one when the control is disposed. With
 * no picture, only the card and border are painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// An on-screen preview of a rendered picture: a white card with a subtle border,
/// the picture fitted and centred inside it.
/// </summary>
internal sealed class PaperPreview : Control
{
    private Bitmap? _picture;

    public PaperPreview(int logicalWidth, int logicalHeight, string accessibleName)
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.UserPaint
                | ControlStyles.OptimizedDoubleBuffer,
            true);
        LogicalSize = new Size(logicalWidth, logicalHeight);
        AccessibleName = accessibleName;
        AccessibleRole = AccessibleRole.Graphic;
    }

    public Size LogicalSize { get; }

    public Bitmap? Picture
    {
        get => _picture;
        set
        {
            // The old bitmap is disposed before the new one is stored, so callers must not use a
            // bitmap after replacing it.
            _picture?.Dispose();
            _picture = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Color.White);

        using (Pen border = new(Chrome.BorderSubtle))
        {
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }

        if (_picture is null)
        {
            return;
        }

        // The inset grows with width but is at least 2 pixels; e.g. 300 wide gives 5, 90 wide
        // gives 2.
        int inset = Math.Max(2, Width / 60);
        (int width, int height) = SignaturePixels.FitInto(_picture.Width, _picture.Height, Width - 2 * inset, Height - 2 * inset);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Halving the leftover width and height centres the fitted picture on the card.
        g.DrawImage(_picture, (Width - width) / 2, (Height - height) / 2, width, height);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only on an explicit dispose is the owned bitmap released.
            _picture?.Dispose();
        }

        base.Dispose(disposing);
    }
}
