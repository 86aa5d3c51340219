// Replaces what the MCP transport needs of .NET Core and net48 lacks: UnixDomainSocketEndPoint,
// NamedPipeServerStreamAcl.Create and PosixSignalRegistration (signals are caught with Mono.Posix).
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.Net.Sockets
{
    /// <summary>The address of a Unix domain socket: a path in the file system.</summary>
    public sealed class UnixDomainSocketEndPoint(string path) : EndPoint
    {
        private const int PathOffset = 2;

        public string Path { get; } = path;

        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            var bytes = Encoding.UTF8.GetBytes(Path);
            var address = new SocketAddress(AddressFamily.Unix, PathOffset + bytes.Length + 1);
            for (int i = 0; i < bytes.Length; i++) address[PathOffset + i] = bytes[i];
            address[PathOffset + bytes.Length] = 0;
            return address;
        }

        public override EndPoint Create(SocketAddress address)
        {
            int end = PathOffset;
            while (end < address.Size && address[end] != 0) end++;
            var bytes = new byte[end - PathOffset];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = address[PathOffset + i];
            return new UnixDomainSocketEndPoint(Encoding.UTF8.GetString(bytes));
        }

        public override string ToString() => Path;
    }
}

namespace System.IO.Pipes
{
    public static class NamedPipeServerStreamAcl
    {
        /// <summary>A pipe server whose access is the given security, as net48's own constructor makes it.</summary>
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
            => new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
    }
}

namespace System.Runtime.InteropServices
{
    /// <summary>What a signal handler is told, and whether it takes the signal's default action away.</summary>
    public sealed class PosixSignalContext
    {
        /// <summary>Set to keep the process from ending on the signal.</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>A handler for a POSIX signal, until disposed. Handlers run on a thread of their own; a signal
    /// whose handler does not cancel it ends the process, as the signal would.</summary>
    public sealed class PosixSignalRegistration : IDisposable
    {
        private readonly UnixSignal _signal;
        private readonly Thread _watch;
        private volatile bool _disposed;

        private PosixSignalRegistration(Signum signum, Action<PosixSignalContext> handler)
        {
            _signal = new UnixSignal(signum);
            _watch = new Thread(() =>
            {
                while (!_disposed)
                {
                    if (!_signal.WaitOne(250, false) || _disposed) continue;
                    var context = new PosixSignalContext();
                    handler(context);
                    if (!context.Cancel) Environment.Exit(128 + (int)signum);
                }
            }) { IsBackground = true, Name = "Signal " + signum };
            _watch.Start();
        }

        /// <summary>Starts handling the signal (Polyfill's <c>PosixSignal</c>: SIGHUP, SIGINT, SIGQUIT, SIGTERM).</summary>
        public static PosixSignalRegistration Create<TSignal>(TSignal signal, Action<PosixSignalContext> handler) where TSignal : struct, Enum
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix) throw new PlatformNotSupportedException();
            return new(Convert.ToInt32(signal) switch
            {
                -1 => Signum.SIGHUP,
                -2 => Signum.SIGINT,
                -3 => Signum.SIGQUIT,
                -4 => Signum.SIGTERM,
                _ => throw new ArgumentException("The signal is not handled here.", nameof(signal)),
            }, handler);
        }

        public void Dispose()
        {
            _disposed = true;
            _signal.Dispose();
        }
    }
}
