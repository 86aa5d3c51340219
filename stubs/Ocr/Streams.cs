// Stands in for Windows.Storage.Streams (WinRT), which does not exist off Windows: a random access stream is a .NET stream.
namespace Windows.Storage.Streams;

/// <summary>A stream the OCR stand-in's decoder reads.</summary>
public interface IRandomAccessStream : IDisposable
{
}

/// <summary>A .NET stream seen as a random access stream; closing it closes the stream.</summary>
internal sealed class StreamAdapter(Stream stream) : IRandomAccessStream
{
    public Stream Stream { get; } = stream;

    public void Dispose() => Stream.Dispose();
}
