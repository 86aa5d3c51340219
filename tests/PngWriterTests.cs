namespace Allelin.Tests;

/// <summary>A signature's stored picture: the PNG must read back as the same pixels, alpha and all.</summary>
public class PngWriterTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void The_png_reads_back_as_the_pixels_it_was_given(bool bgra)
    {
        // Two pixels: opaque red, then half-transparent blue.
        byte[] rgba = [255, 0, 0, 255, 0, 0, 255, 128];
        byte[] pixels = bgra ? [0, 0, 255, 255, 255, 0, 0, 128] : rgba;

        using var image = new Bitmap(new MemoryStream(PngWriter.Encode(pixels, 2, 1, bgra)));

        Assert.Equal(Color.FromArgb(255, 255, 0, 0), image.GetPixel(0, 0));
        Assert.Equal(Color.FromArgb(128, 0, 0, 255), image.GetPixel(1, 0));
    }
}
