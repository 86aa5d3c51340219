namespace Allelin;

/// <summary>A signature picture: top-down pixels with alpha, once the ink is cut from the paper.</summary>
internal sealed record SignaturePicture(byte[] Pixels, int Width, int Height)
{
    /// <summary>Width over height.</summary>
    public double Aspect => (double)Width / Math.Max(1, Height);

    /// <summary>The signature stored form: a PNG of the picture, alpha and all.</summary>
    public byte[] ToPng(bool bgra) => PngWriter.Encode(Pixels, Width, Height, bgra);
}

/// <summary>Pixel maths for signature pictures: near-paper goes transparent, soft where
/// paper meets pen, and the picture is trimmed to its ink.</summary>
internal static class SignaturePixels
{
    public const int DefaultThreshold = 205, MinThreshold = 150, MaxThreshold = 254;

    /// <summary>The width of the soft transition in 8-bit channel steps: full opacity
    /// by the time a pixel reads this much darker than the cut.</summary>
    public const int Soft = 40;

    /// <summary>The longest side a fitted picture keeps. A picture stores as a PNG data URL,
    /// so without a ceiling a large photograph writes a very long line.</summary>
    public const int MaxSide = 1600;

    /// <summary>The margin kept around the inked region when a signature is trimmed, as a
    /// fraction of the ink's longer side.</summary>
    public const double MarginFraction = 0.03;

    /// <summary>The inked-alpha floor the crop's bounds test against: anti-aliasing at or below
    /// it is not a mark worth keeping.</summary>
    public const int BlankAlpha = 8;

    public static int ClampThreshold(int value) => Math.Clamp(value, MinThreshold, MaxThreshold);

    /// <summary>The size after the cap, scaled uniformly so that the longer side is at most
    /// <see cref="MaxSide"/>.</summary>
    public static (int Width, int Height) Fit(int width, int height)
    {
        var scale = Math.Min(1.0, (double)MaxSide / Math.Max(1, Math.Max(width, height)));
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }

    /// <summary>A pixel's darkest channel read into alpha: lighter than the cut is paper,
    /// the softness anti-aliases the ink's own edge.</summary>
    public static int PaperAlpha(int r, int g, int b, int threshold)
    {
        var darkest = Math.Min(r, Math.Min(g, b));
        if (darkest >= threshold) return 0;
        if (darkest <= threshold - Soft) return 255;
        return (threshold - darkest) * 255 / Soft;
    }

    /// <summary>Flattens the pixels onto white, leaving every one opaque.</summary>
    public static void OverWhite(byte[] px)
    {
        for (var i = 0; i + 3 < px.Length; i += 4)
        {
            var alpha = px[i + 3];
            if (alpha == byte.MaxValue) continue;
            for (var c = 0; c < 3; c++) px[i + c] = (byte)((px[i + c] * alpha + 255 * (255 - alpha)) / 255);
            px[i + 3] = byte.MaxValue;
        }
    }

    /// <summary>The alpha read in place over a top-down BGRA buffer: where the paper
    /// read as paper, whatever colour it was.</summary>
    public static void RemovePaper(byte[] px, int threshold)
    {
        threshold = ClampThreshold(threshold);
        for (var i = 0; i + 3 < px.Length; i += 4) px[i + 3] = (byte)PaperAlpha(px[i], px[i + 1], px[i + 2], threshold);
    }

    /// <summary>The full paper-to-picture step for a scan: flatten onto white, then read the
    /// paper out as alpha, then trim to the ink.</summary>
    public static SignaturePicture? FromScan(byte[] px, int width, int height, int stride, int threshold)
    {
        OverWhite(px);
        RemovePaper(px, threshold);
        return Trim(px, width, height, stride);
    }

    /// <summary>The bounds of the inked pixels - by their alpha - or null when there is no
    /// ink at all.</summary>
    public static (int Left, int Top, int Right, int Bottom)? InkBounds(byte[] px, int width, int height, int stride)
    {
        int left = width, top = height, right = -1, bottom = -1;
        for (var y = 0; y < height; y++)
        {
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                if (px[row + x * 4 + 3] <= BlankAlpha) continue;
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }
        return right < 0 ? null : (left, top, right, bottom);
    }

    /// <summary>The ink's bounds grown by <see cref="MarginFraction"/> of the longer side plus
    /// two pixels, and held inside the picture.</summary>
    public static (int X, int Y, int Width, int Height) CropRect((int Left, int Top, int Right, int Bottom) ink, int width, int height)
    {
        var margin = (int)(Math.Max(ink.Right - ink.Left, ink.Bottom - ink.Top) * MarginFraction) + 2;
        var left = Math.Max(0, ink.Left - margin);
        var top = Math.Max(0, ink.Top - margin);
        var right = Math.Min(width - 1, ink.Right + margin);
        var bottom = Math.Min(height - 1, ink.Bottom + margin);
        return (left, top, right - left + 1, bottom - top + 1);
    }

    /// <summary>A signature cropped to its ink and the margin around it.</summary>
    /// <remarks>Takes the top-down BGRA the native form hands over, as FromScan does, and leaves
    /// the channels alone.</remarks>
    public static SignaturePicture? Trim(byte[] px, int width, int height, int stride)
    {
        if (InkBounds(px, width, height, stride) is not { } ink) return null;
        var (x, y, w, h) = CropRect(ink, width, height);
        var rows = new byte[w * h * 4];
        for (var row = 0; row < h; row++) Buffer.BlockCopy(px, (y + row) * stride + x * 4, rows, row * w * 4, w * 4);
        return new(rows, w, h);
    }

    /// <summary>A size shrunk to fit and kept whole within the given box: a wide picture
    /// reads as wide, a tall one as tall, and nothing is cropped off either way.</summary>
    public static (int Width, int Height) FitInto(int width, int height, int boxWidth, int boxHeight)
    {
        var scale = Math.Min(1.0, Math.Min(boxWidth / (double)Math.Max(1, width), boxHeight / (double)Math.Max(1, height)));
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
