// Stands in for System.IO.WindowsRuntimeStreamExtensions (System.Runtime.WindowsRuntime, the desktop interop with WinRT),
// which does not exist off Windows: a .NET stream becomes the OCR stand-in's random access stream.
using Windows.Storage.Streams;

namespace System.IO;

public static class WindowsRuntimeStreamExtensions
{
    /// <summary>The stream as a random access stream; it must be able to seek.</summary>
    public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));
        if (!stream.CanSeek) throw new NotSupportedException("The stream cannot seek, so it cannot be a random access stream.");
        return new StreamAdapter(stream);
    }
}
