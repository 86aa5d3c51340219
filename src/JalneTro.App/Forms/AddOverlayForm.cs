using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json.Nodes;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>
/// A preview of the overlay rendered onto a page. The rendered image is drawn
/// zoomed to fit, and dimmed while a new rendering is in progress.
/// </summary>
internal sealed class OverlayPreviewBox : PictureBox
{
    private bool _busy;
    private readonly FlatProgress _spinner = new()
    {
        Style = ProgressBarStyle.Marquee,
        Visible = false,
        MarqueeAnimationSpeed = 30,
    };

    public OverlayPreviewBox()
    {
        BackColor = Chrome.Sunken;
        BorderStyle = BorderStyle.FixedSingle;
        DoubleBuffered = true;
        SizeMode = PictureBoxSizeMode.Zoom;
        AccessibleName = "Preview of the overlay";
        AccessibleRole = AccessibleRole.Graphic;
        Controls.Add(_spinner);
    }

    /// <summary>
    /// Show a rendering-in-progress state: a centred marquee bar over the
    /// dimmed image.
    /// </summary>
    public bool Busy
    {
        get => _busy;
        set
        {
            if (_busy == value)
            {
                return;
            }

            _busy = value;
            _spinner.Visible = value;
            Invalidate();
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _spinner.Size = new Size(LogicalToDeviceUnits(120), LogicalToDeviceUnits(10));
        _spinner.Location = new Point((Width - _spinner.Width) / 2, (Height - _spinner.Height) / 2);
    }

    /// <summary>
    /// Draws the rendered PDF with a uniform inset. The margin and the zoom
    /// ratio are taken in device pixels, the size is rounded once, the image is
    /// centred and drawn with high-quality interpolation.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        Image? image = Image;
        if (image is null)
        {
            return;
        }

        const int inset = 8;
        int allX = LogicalToDeviceUnits(inset);
        double ratio = Math.Min(
            (Width - 2.0 * allX) / image.Width,
            (Height - 2.0 * allX) / image.Height);
        if (ratio <= 0)
        {
            return;
        }

        int w = (int)Math.Round(image.Width * ratio);
        int h = (int)Math.Round(image.Height * ratio);
        Rectangle dst = new((Width - w) / 2, (Height - h) / 2, w, h);

        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        using ImageAttributes attrs = new();
        if (_busy)
        {
            attrs.SetColorMatrix(
                new ColorMatrix { Matrix33 = 0.5f }, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        }

        e.Graphics.DrawImage(
            image, dst, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attrs);
    }
}
