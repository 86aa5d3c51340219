using System.IO.Compression;

namespace Allelin;

/// <summary>Writes top-down 8-bit pixels with alpha as a PNG file (colour type 6, no interlace).</summary>
internal static class PngWriter
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>The PNG of <paramref name="width"/> × <paramref name="height"/> pixels, four bytes each, in
    /// blue-green-red-alpha order when <paramref name="bgra"/> is set and red-green-blue-alpha otherwise.</summary>
    public static byte[] Encode(byte[] pixels, int width, int height, bool bgra)
    {
        if (pixels.Length < width * height * 4) throw new ArgumentException("There are fewer pixels than the size says.", nameof(pixels));
        // Each row is filter byte 0 (none) and the row in RGBA order.
        var raw = new byte[height * (width * 4 + 1)];
        for (int y = 0, at = 0; y < height; y++)
        {
            raw[at++] = 0;
            for (var x = 0; x < width; x++, at += 4)
            {
                var p = (y * width + x) * 4;
                raw[at] = pixels[p + (bgra ? 2 : 0)];
                raw[at + 1] = pixels[p + 1];
                raw[at + 2] = pixels[p + (bgra ? 0 : 2)];
                raw[at + 3] = pixels[p + 3];
            }
        }

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], 0, 8);
        var header = new byte[13];
        BigEndian(header, 0, (uint)width);
        BigEndian(header, 4, (uint)height);
        header[8] = 8; // bits per channel
        header[9] = 6; // colour with alpha
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", Zlib(raw));
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    // A zlib stream: the two header bytes, the deflated data and the Adler-32 of the data.
    private static byte[] Zlib(byte[] data)
    {
        using var output = new MemoryStream();
        output.WriteByte(0x78);
        output.WriteByte(0x9C);
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (var d in data)
        {
            a = (a + d) % 65521;
            b = (b + a) % 65521;
        }
        var adler = new byte[4];
        BigEndian(adler, 0, b << 16 | a);
        output.Write(adler, 0, 4);
        return output.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, (uint)data.Length);
        for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        png.Write(head, 0, 8);
        png.Write(data, 0, data.Length);
        var crc = 0xFFFFFFFFu;
        for (var i = 4; i < 8; i++) crc = CrcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
        foreach (var d in data) crc = CrcTable[(crc ^ d) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        BigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
        png.Write(tail, 0, 4);
    }

    private static void BigEndian(byte[] target, int at, uint value)
    {
        target[at] = (byte)(value >> 24);
        target[at + 1] = (byte)(value >> 16);
        target[at + 2] = (byte)(value >> 8);
        target[at + 3] = (byte)value;
    }
}
