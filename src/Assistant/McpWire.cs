using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Allelin;

enum McpReadKind { Line, Eof, TooLong }

/// <summary>
/// LF framing over one connection carrying one request at a time, as the spec
/// requires: leftover bytes are handed over when the stream moves to a host.
/// </summary>
sealed class McpLineReader
{
	readonly Stream _stream;
	byte[] _buffer = new byte[4096];
	int _length;
	readonly byte[] _chunk = new byte[64 * 1024];

	public McpLineReader(Stream stream) => _stream = stream;

	public int Pending => _length;

	public byte[] TakePending()
	{
		var head = _buffer.AsSpan(0, _length).ToArray();
		_length = 0;
		return head;
	}

	public async Task<(McpReadKind, string)> ReadAsync(int limit, CancellationToken cancel = default)
	{
		var scanned = 0;
		while (true)
		{
			var lf = Array.IndexOf(_buffer, (byte)'\n', scanned, _length - scanned);
			if (lf >= 0)
			{
				// A line longer than the limit is refused and the buffer dropped.
				if (lf > limit) { _length = 0; return (McpReadKind.TooLong, ""); }
				var end = lf > 0 && _buffer[lf - 1] == (byte)'\r' ? lf - 1 : lf;
				var line = Encoding.UTF8.GetString(_buffer, 0, end);
				Buffer.BlockCopy(_buffer, lf + 1, _buffer, 0, _length - lf - 1);
				_length -= lf + 1;
				return (McpReadKind.Line, line);
			}
			scanned = _length;
			if (_length > limit) { _length = 0; return (McpReadKind.TooLong, ""); }
			int n;
			try { n = await _stream.ReadAsync(_chunk, cancel); }
			catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException or InvalidOperationException) { return (McpReadKind.Eof, ""); }
			if (n == 0) return (McpReadKind.Eof, "");
			if (_length + n > _buffer.Length) Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + n));
			Buffer.BlockCopy(_chunk, 0, _buffer, _length, n);
			_length += n;
		}
	}
}
