using System.Buffers.Binary;
using System.Text;

namespace Allelin;

/// <summary>The wire format of a forwarded launch: a magic, the file count, and each file's
/// UTF-8 bytes after their length.</summary>
internal static class InstanceMessage
{
    private static readonly byte[] Magic = "RDS1"u8.ToArray();

    /// <summary>The byte the serving instance writes once the files have been handed on: the
    /// sender's signal that the hand-off succeeded.</summary>
    public const byte Ack = 6;

    /// <summary>The most files one launch may forward; a message claiming more is refused.</summary>
    public const int MaxFiles = 1000;

    /// <summary>An upper bound for one forwarded path, in bytes.</summary>
    public const int MaxPathBytes = 32768;

    public static byte[] Encode(IReadOnlyList<string> files)
    {
        using var buffer = new MemoryStream();
        using var writer = new BinaryWriter(buffer, Encoding.UTF8);
        writer.Write(Magic);
        writer.Write(files.Count);
        foreach (var file in files)
        {
            var bytes = Encoding.UTF8.GetBytes(file);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        writer.Flush();
        return buffer.ToArray();
    }

    public static async Task<List<string>?> ReadAsync(Stream stream, CancellationToken cancel)
    {
        var header = await ReadExactlyAsync(stream, Magic.Length + 4, cancel);
        if (header == null || !header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            return null;
        var count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(Magic.Length));
        if (count < 0 || count > MaxFiles)
            return null;
        var files = new List<string>(count);
        for (var i = 0; i < count; i++)
        {
            var length = await ReadExactlyAsync(stream, 4, cancel);
            if (length == null)
                return null;
            var size = BinaryPrimitives.ReadInt32LittleEndian(length);
            if (size < 0 || size > MaxPathBytes)
                return null;
            var bytes = await ReadExactlyAsync(stream, size, cancel);
            if (bytes == null)
                return null;
            files.Add(Encoding.UTF8.GetString(bytes));
        }
        return files;
    }

    /// <summary>Reads exactly <paramref name="count"/> bytes, or null on end of stream. A
    /// single ReadAsync may return a fragment, so a short read must not be mistaken for the
    /// whole message.</summary>
    private static async Task<byte[]?> ReadExactlyAsync(Stream stream, int count, CancellationToken cancel)
    {
        var buffer = new byte[count];
        var read = 0;
        while (read < count)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), cancel);
            if (n == 0)
                return null;
            read += n;
        }
        return buffer;
    }
}
