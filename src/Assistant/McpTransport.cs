/*
 * Opens a local control channel that only the current user can reach: a named pipe on Windows and
 * a Unix domain socket elsewhere. Listen picks the platform listener and turns the listed setup
 * exceptions into a problem message. ConnectAsync makes one client attempt within a time limit and
 * returns a stream, or null. Each listener's AcceptAsync loops until it can hand back a connected
 * client wrapped in McpStreamConnection, which disposes the stream together with any extra objects
 * it was given. The pipe restricts access through its ACL, and the socket through its file mode
 * plus a check of the peer's user id.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Allelin;

/// <summary>One already-connected client.</summary>
sealed class McpStreamConnection(Stream stream, params IDisposable[] owned) : IMcpConnection
{
	public Stream Stream { get; } = stream;

	public void Dispose()
	{
		// Disposal errors are swallowed so that a broken stream can't stop the owned objects from
		// being released.
		try { Stream.Dispose(); }
		catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
		foreach (var o in owned)
			try { o.Dispose(); }
			catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { }
	}
}

static class McpTransport
{
	/// <summary>The listening endpoint, or null with the reason in problem when it can't be taken.</summary>
	public static IMcpListener? Listen(McpPaths paths, out string? problem)
	{
		problem = null;
		try
		{
			// Building the listener is what takes the endpoint, so a refusal such as another
			// running copy surfaces here as problem.
			IMcpListener listener = OperatingSystem.IsWindows() ? new McpPipeListener(paths.PipeName) : new McpUnixListener(paths);
			return listener;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or SocketException or PlatformNotSupportedException or InvalidOperationException)
		{
			problem = e.Message;
			return null;
		}
	}

	/// <summary>One connection attempt, capped; Null on any failure.</summary>
	public static async Task<Stream?> ConnectAsync(McpPaths paths, TimeSpan timeout)
	{
		try
		{
			if (OperatingSystem.IsWindows())
			{
				var client = new NamedPipeClientStream(".", paths.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
				// The timeout is cut to whole milliseconds; if no pipe appears in time,
				// TimeoutException falls through to the outer filter and gives null.
				try { await client.ConnectAsync((int)timeout.TotalMilliseconds); }
				catch { client.Dispose(); throw; }
				return client;
			}
			var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
			try
			{
				// When the timeout elapses the token cancels the connect, raising
				// OperationCanceledException, which the outer filter also turns into null.
				using var cts = new CancellationTokenSource(timeout);
				await socket.ConnectAsync(new UnixDomainSocketEndPoint(paths.SocketFile), cts.Token);
			}
			catch { socket.Dispose(); throw; }
			// The stream owns the socket, so disposing the returned stream closes the connection.
			return new NetworkStream(socket, ownsSocket: true);
		}
		catch (Exception e) when (e is IOException or TimeoutException or SocketException or OperationCanceledException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	public static bool EndpointExists(McpPaths paths)
		=> OperatingSystem.IsWindows() ? File.Exists(@"\\.\pipe\" + paths.PipeName) : File.Exists(paths.SocketFile);
}

/// <summary>
/// The control-plane pipe, open to the current user only; the network is
/// denied outright.
/// </summary>
[SupportedOSPlatform("windows")]
sealed class McpPipeListener : IMcpListener
{
	readonly string _name;
	readonly PipeSecurity _security;
	readonly object _gate = new();
	/// <summary>
	/// Stays true only until the first instance is made, so FirstPipeInstance is requested once and
	/// creation fails if another process already owns the name.
	/// </summary>
	bool _first = true;
	/// <summary>
	/// A spare unconnected instance kept ready so a client can connect between accepts; it is read
	/// and replaced only under _gate.
	/// </summary>
	NamedPipeServerStream? _waiting;

	public McpPipeListener(string pipeName)
	{
		_name = pipeName;
		_security = Security();
		_waiting = Make();
	}

	/// <summary>The exact ACL the pipe is created with.</summary>
	public static PipeSecurity Security()
	{
		var user = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("No user SID.");
		var s = new PipeSecurity();
		// Deny entries take precedence over allow entries, so network logons are refused even for
		// the same user.
		s.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
		s.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
		s.SetOwner(user);
		return s;
	}

	/// <summary>The SIDs holding an allow rule in a pipe descriptor.</summary>
	public static IReadOnlyList<string> AllowedSids(PipeSecurity security)
		=> security.GetAccessRules(true, false, typeof(SecurityIdentifier))
			.OfType<PipeAccessRule>()
			.Where(r => r.AccessControlType == AccessControlType.Allow)
			.Select(r => r.IdentityReference.Value)
			.ToList();

	NamedPipeServerStream Make()
	{
		var options = PipeOptions.Asynchronous | (_first ? PipeOptions.FirstPipeInstance : PipeOptions.None);
		// Allowing the maximum instance count lets a new waiting instance share the name while
		// earlier ones stay connected; buffers are 64 KiB each way.
		var pipe = NamedPipeServerStreamAcl.Create(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
			PipeTransmissionMode.Byte, options, 64 * 1024, 64 * 1024, _security);
		_first = false;
		return pipe;
	}

	public async Task<IMcpConnection?> AcceptAsync(CancellationToken cancel)
	{
		while (!cancel.IsCancellationRequested)
		{
			NamedPipeServerStream pipe;
			lock (_gate)
			{
				// Taking the spare instance under the lock means two concurrent accepts never wait
				// on the same instance.
				pipe = _waiting ?? Make();
				_waiting = null;
			}
			try
			{
				await pipe.WaitForConnectionAsync(cancel);
				// A replacement is made as soon as a client connects, so the name stays open for
				// the next client.
				lock (_gate) _waiting ??= Make();
				return new McpStreamConnection(pipe);
			}
			catch (OperationCanceledException) { pipe.Dispose(); return null; }
			catch (IOException) { pipe.Dispose(); continue; }
		}
		return null;
	}

	public void Dispose()
	{
		// Only the idle instance is disposed here; connected ones belong to their
		// McpStreamConnection.
		lock (_gate) { _waiting?.Dispose(); _waiting = null; }
	}
}

/// <summary>
/// The control-plane socket in the per-user folder; a stale file left by a
/// dead copy is removed before binding.
/// </summary>
[UnsupportedOSPlatform("windows")]
sealed class McpUnixListener : IMcpListener
{
	readonly Socket _socket;
	readonly string _file;

	public McpUnixListener(McpPaths paths)
	{
		_file = paths.SocketFile;
		McpPaths.EnsureFolder(paths.Folder);
		if (File.Exists(_file))
		{
			// Another copy holding it means refusing; a dead one, a refused connection, means cleaning.
			try
			{
				// A successful connect proves a live listener, and the thrown exception reaches
				// Listen as problem; a refused connect raises SocketException, and the leftover
				// file is deleted.
				using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
				probe.Connect(new UnixDomainSocketEndPoint(_file));
				throw new InvalidOperationException("Another copy of the app holds the socket.");
			}
			catch (SocketException) { File.Delete(_file); }
		}
		_socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
		try
		{
			_socket.Bind(new UnixDomainSocketEndPoint(_file));
			// Narrows the new socket file to owner read and write before listening starts; 8 is
			// the backlog of pending connections.
			File.SetUnixFileMode(_file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
			_socket.Listen(8);
		}
		catch { _socket.Dispose(); throw; }
	}

	public async Task<IMcpConnection?> AcceptAsync(CancellationToken cancel)
	{
		try
		{
			while (true)
			{
				// Peers from another user are closed and the loop waits for the next client rather
				// than returning.
				var client = await _socket.AcceptAsync(cancel);
				// Socket-file permissions stop other users on most systems; the
				// kernel's id check covers whatever they miss.
				if (McpPeer.UnixPeerIsCurrentUser(client)) return new McpStreamConnection(new NetworkStream(client, ownsSocket: true));
				client.Dispose();
			}
		}
		catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return null; }
	}

	public void Dispose()
	{
		_socket.Dispose();
		// Removing the file lets the next start bind without probing a stale socket.
		try { File.Delete(_file); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}
}
