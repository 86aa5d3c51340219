using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Allelin;

/// <summary>Ensures only one Allelin instance exists per Windows session, and lets a second
/// launch hand its files to the instance that is already open over a named pipe that only
/// the same user account may connect to.</summary>
internal sealed class SingleInstance : IDisposable
{
    private const string MutexName = @"Local\ElvaNor.Allelin.Instance";

    private readonly Mutex _mutex;

    /// <summary>This process's hand-off name: the Windows session plus the user account, so
    /// each user in each session keeps an instance of their own.</summary>
    public static string PipeName
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            return
                $"ElvaNor.Allelin.{process.SessionId}.{Sanitize(Environment.UserDomainName)}.{Sanitize(Environment.UserName)}";
        }
    }

    private static string Sanitize(string s) =>
        new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex) => _mutex = mutex;

    /// <summary>Claims this session's Allelin instance for the calling process, or returns null
    /// when another process already holds it.</summary>
    public static SingleInstance? Claim()
    {
        var mutex = new Mutex(initiallyOwned: true, MutexName, out var owned);
        if (owned) return new SingleInstance(mutex);
        mutex.Dispose();
        return null;
    }

    /// <summary>Raised with the files of each forwarded launch.</summary>
    public event Action<IReadOnlyList<string>>? Received;

    /// <summary>Serves forwarded launches.</summary>
    public void Listen(string pipeName) => _ = ServeAsync(pipeName, _stop.Token);

    private async Task ServeAsync(string pipeName, CancellationToken stop)
    {
        var server = NewServer(pipeName);
        try
        {
            while (true)
            {
                try
                {
                    await server.WaitForConnectionAsync(stop);
                }
                // A connection that died while waiting must not take the instance down with it.
                catch (IOException)
                {
                    await server.DisposeAsync();
                    server = NewServer(pipeName);
                    continue;
                }
                var client = server;
                server = NewServer(pipeName);
                await ServeAsync(client, stop);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally { await server.DisposeAsync(); }
    }

    /// <summary>A server of which any number of instances may wait at once, open only to the
    /// account this process runs as.</summary>
    private static NamedPipeServerStream NewServer(string pipeName) =>
        new(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    /// <summary>One forwarded launch, served: its files are read within the time limit,
    /// handed on, and acknowledged.</summary>
    private async Task ServeAsync(NamedPipeServerStream client, CancellationToken stop)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
            timeout.CancelAfter(ForwardTimeout);
            var files = await InstanceMessage.ReadAsync(client, timeout.Token);
            if (files == null) return;   // a connection that isn't ours, or one that closed early
            Received?.Invoke(files);
            await client.WriteAsync(new[] { InstanceMessage.Ack }, timeout.Token);
            await client.FlushAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is IOException or OperationCanceledException or UnauthorizedAccessException) { }
        finally { await client.DisposeAsync(); }
    }

    /// <summary>Hands <paramref name="files"/> to the running instance and waits for it to
    /// acknowledge them, or reports that it could not within the time limit.</summary>
    public static bool Forward(string pipeName, IReadOnlyList<string> files)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            client.Connect((int)ForwardTimeout.TotalMilliseconds);
            using var cancel = new CancellationTokenSource(ForwardTimeout);
            client.WriteAsync(InstanceMessage.Encode(files), cancel.Token).AsTask().GetAwaiter().GetResult();
            client.Flush();
            var answered = new byte[1];
            return client.ReadAsync(answered, cancel.Token).AsTask().GetAwaiter().GetResult() == 1
                && answered[0] == InstanceMessage.Ack;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException
            or OperationCanceledException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }

    private static readonly TimeSpan ForwardTimeout = TimeSpan.FromSeconds(5);
}
