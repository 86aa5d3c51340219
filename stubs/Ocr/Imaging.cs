// Stands in for Windows.Graphics.Imaging (WinRT), which does not exist off Windows: images are decoded
// and held by System.Drawing.
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

/// <summary>How the pixels of a bitmap are laid out.</summary>
public enum BitmapPixelFormat
{
    /// <summary>Four bytes a pixel: blue, green, red, alpha.</summary>
    Bgra8 = 87,
}

/// <summary>How a bitmap's alpha is kept.</summary>
public enum BitmapAlphaMode
{
    /// <summary>The colours are multiplied by the alpha.</summary>
    Premultiplied = 0,
}

/// <summary>Reads an image (PNG, JPEG, BMP, GIF, TIFF: what System.Drawing reads) from a stream.</summary>
public sealed class BitmapDecoder
{
    readonly Bitmap _frame;

    BitmapDecoder(Bitmap frame) => _frame = frame;

    /// <summary>Decodes the first frame of the image the stream holds, from its start.
    /// Bytes that are no image end the operation with an ArgumentException.</summary>
    public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        if (stream is not StreamAdapter adapter) throw new ArgumentException("Only a stream from AsRandomAccessStream can be decoded.", nameof(stream));
        return new AsyncOperation<BitmapDecoder>(cancel =>
        {
            var copy = new MemoryStream();
            adapter.Stream.Position = 0;
            adapter.Stream.CopyTo(copy);
            cancel.ThrowIfCancellationRequested();
            copy.Position = 0;
            // GDI+ reads from the stream for as long as the image lives, so the frame is copied out while it is open.
            using (copy)
            using (var image = Image.FromStream(copy, useEmbeddedColorManagement: false, validateImageData: true))
                return new BitmapDecoder(new Bitmap(image));
        });
    }

    /// <summary>The frame as Bgra8 pixels with premultiplied alpha.</summary>
    public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
    {
        if (pixelFormat != BitmapPixelFormat.Bgra8 || alphaMode != BitmapAlphaMode.Premultiplied)
            throw new ArgumentException("Only Bgra8 pixels with premultiplied alpha are offered.");
        return new AsyncOperation<SoftwareBitmap>(_ =>
        {
            var bitmap = new Bitmap(_frame.Width, _frame.Height, PixelFormat.Format32bppPArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                graphics.DrawImage(_frame, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            return new SoftwareBitmap(bitmap);
        });
    }
}

/// <summary>A bitmap in memory.</summary>
public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(Bitmap bitmap) => Bitmap = bitmap;

    /// <summary>The pixels, as 32 bpp premultiplied ARGB (bytes blue, green, red, alpha).</summary>
    internal Bitmap Bitmap { get; }

    public int PixelWidth => Bitmap.Width;
    public int PixelHeight => Bitmap.Height;

    public void Dispose() => Bitmap.Dispose();
}
