namespace Allelin;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The <c>--mcp</c> bridge: a stdio MCP server for the client to
/// launch, which connects to the running instance over
/// <see cref="McpTransport"/> and relays frames both ways. Holding no
/// PDF means a bridge that dies with its process loses nothing.
/// </summary>
internal static class McpBridge
{
    /// <summary>One argument turns this executable into the bridge —
    /// what a client config's <c>command</c> runs. The flag is all a
    /// config needs; nothing else about the install has to be known.</summary>
    public const string Flag = "--mcp";

    /// <summary>The bridge's flag for a run started in the
    /// background.</summary>
    public const string BackgroundFlag = "--mcp-background";

    /// <summary>Whether this run is a bridge rather than the app.</summary>
    public static bool Requested(IEnumerable<string> args) =>
        args.Contains(Flag, StringComparer.Ordinal);

    /// <summary>
    /// A client can send its input the moment it spawns us, and a cold
    /// start of the app takes seconds. Wait that out: ending the session
    /// at once would make a race at first launch look like every call
    /// failing.
    /// </summary>
    public static readonly TimeSpan LaunchWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Past stdin's end, how long to keep our side open so a reply that
    /// is still on its way can land.
    /// </summary>
    public static readonly TimeSpan Drain = TimeSpan.FromSeconds(3);

    /// <summary>Run the bridge to completion and return its exit code.
    /// Every failure still ends as a JSON-RPC error to the client —
    /// stdout carries nothing else.</summary>
    public static int Run(McpPaths paths, Action launchApp)
    {
        // Some clients signal a spawned server at shutdown, others close
        // its stdin (EOF) — take both, so the session ends the same way
        // whichever client is configured. Where registration throws, the
        // bridge falls back to EOF alone.
        using var stop = new CancellationTokenSource();
        var signals = new List<PosixSignalRegistration>();
        foreach (var sig in new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT, PosixSignal.SIGHUP })
        {
            try
            {
                signals.Add(PosixSignalRegistration.Create(sig, c =>
                {
                    c.Cancel = true;
                    stop.Cancel();
                }));
            }
            catch (Exception e) when (e is PlatformNotSupportedException or ArgumentException)
            {
                // Some signals are unavailable — stdin EOF still ends the relay.
            }
        }
        try
        {
            using var stdin = Console.OpenStandardInput();
            using var stdout = Console.OpenStandardOutput();
            return RunAsync(paths, launchApp, stdin, stdout, Console.Error,
                LaunchWait, Drain, stop.Token).GetAwaiter().GetResult();
        }
        finally
        {
            foreach (var s in signals) s.Dispose();
        }
    }

    /// <summary>Log line, never fatal — stderr is the client's trace
    /// log, and a closed one mustn't end the session.</summary>
    private static void Say(TextWriter log, string s)
    {
        try { log.WriteLine("[allelin --mcp] " + s); log.Flush(); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    /// <summary>
    /// The testable body: connect (starting the app and retrying until
    /// <paramref name="launchWait"/> if nothing is listening), hand over
    /// the requester's identity, then ferry bytes until either side ends.
    /// </summary>
    public static async Task<int> RunAsync(
        McpPaths paths, Action launchApp,
        Stream stdin, Stream stdout, TextWriter log,
        TimeSpan launchWait, TimeSpan drain, CancellationToken cancel)
    {
        string app = "JalneTro";
        McpPaths active = paths;

        async Task<Stream> TryConnectAsync()
        {
            var c = await McpTransport.ConnectAsync(paths, TimeSpan.FromMilliseconds(500));
            if (c is not null) { active = paths; return c; }
            var other = paths.Alternate;
            if (other is not null && (c = await McpTransport.ConnectAsync(other,
                    TimeSpan.FromMilliseconds(500))) is not null)
            { active = other; return c; }
            return null;
        }

        var conn = await TryConnectAsync();
        if (conn is null)
        {
            // Don't start the app when its endpoint exists but won't
            // answer — that is an instance stuck on a modal, which a
            // second copy only stacks dialogs on.
            if (!OperatingSystem.IsWindows() || !McpTransport.EndpointExists(paths))
            {
                try { launchApp(); }
                catch (Exception e) when (e is IOException or InvalidOperationException
                    or global::System.ComponentModel.Win32Exception)
                { Say(log, "couldn't start the app: " + e.Message); }
            }
            var deadline = DateTime.UtcNow + launchWait;
            while (conn is null && DateTime.UtcNow < deadline && !cancel.IsCancellationRequested)
            {
                try { await Task.Delay(250, cancel); } catch (OperationCanceledException) { break; }
                conn = await TryConnectAsync();
            }
        }
        if (conn is null)
            return await AnswerFirstRequestAsync(stdin, stdout, log,
                app + " didn't start in time. Open " + app + " and try again.", cancel);

        var (reply, rest) = await HandshakeAsync(conn, active, cancel);

        // "token" means the instance saw a token that isn't the file's,
        // which a write in flight can cause. Redo the whole thing once,
        // a beat later.
        if (!((reply?["ok"] as JsonValue)?.TryGetValue<bool>(out var retryOk) is true && retryOk)
            && ((reply?["reason"] as JsonValue)?.TryGetValue<string>(out var rr)
                is true ? rr : "") == "token")
        {
            conn.Dispose();
            try { await Task.Delay(500, cancel); }
            catch (OperationCanceledException) { }
            conn = await TryConnectAsync();
            if (conn is not null)
                (reply, rest) = await HandshakeAsync(conn, active, cancel);
        }

        if (conn is null
            || (reply?["ok"] as JsonValue)?.TryGetValue<bool>(out var ok) is not true || !ok)
        {
            conn?.Dispose();
            var why = (reply?["reason"] as JsonValue)?.TryGetValue<string>(out var r) is true ? r : "";
            int pool = 4;
            string msg = why switch
            {
                "off" => "AI assistants are off in " + app + " ▸ " + McpRpc.SettingsName,
                "busy" => $"{app} already has {pool} assistants connected. Close one and try again.",
                "refused" or "token" =>
                    $"{app} refused the connection. Quit {app}, open it again and retry. If {app} runs as administrator, start it normally (not elevated).",
                _ => app + " closed the connection.",
            };
            return await AnswerFirstRequestAsync(stdin, stdout, log, msg, cancel);
        }

        using var c = conn;
        // Anything already in the pipe must reach the client before a
        // relayed app reply — so the two streams don't interleave.
        if (rest.Length > 0)
        {
            await stdout.WriteAsync(rest, cancel);
            await stdout.FlushAsync(cancel);
        }
        await RelayAsync(stdin, stdout, c, drain, cancel);
        return 0;
    }

    /// <summary>
    /// Send the hello and read the app's answer. Returns the parsed
    /// reply (null on disconnect or bad JSON) and any bytes that arrived
    /// after its line.
    /// </summary>
    public static async Task<(JsonObject reply, byte[] rest)> HandshakeAsync(
        Stream conn, McpPaths paths, CancellationToken cancel)
    {
        string token = "";
        try { token = (await File.ReadAllTextAsync(paths.TokenFile, cancel)).Trim(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No token: the proof below fails at the app and we say so.
        }

        // Vetted before our hello: a different user could own the
        // advertised endpoint.
        if (!McpPeer.ServerIsCurrentUser(conn))
            return (new JsonObject { ["ok"] = false, ["reason"] = "refused" }, Array.Empty<byte>());

        int pid = ParentProcess.Id();
        var hello = McpHello.Line(token, Environment.ProcessId, pid, ParentProcess.Name(pid)) + "\n";
        try
        {
            await conn.WriteAsync(Encoding.UTF8.GetBytes(hello), cancel);
            await conn.FlushAsync(cancel);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        { return (null, Array.Empty<byte>()); }

        var reader = new McpLineReader(conn);
        var (kind, line) = await reader.ReadAsync(4096, cancel);
        if (kind != McpReadKind.Line) return (null, Array.Empty<byte>());

        JsonObject reply;
        try { reply = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { reply = null; }
        return (reply, reader.TakePending());
    }

    /// <summary>
    /// Our parent — the process that launched us: what the hello asks
    /// the app to show over its requests. Unreadable or gone is 0.
    /// </summary>
    private static class ParentProcess
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct BasicInformation
        {
            public nint ExitStatus, PebBaseAddress, AffinityMask,
                BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            nint process, int infoClass, ref BasicInformation info, int length, out int returned);

        public static int Id()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var info = new BasicInformation();
                    return NtQueryInformationProcess(
                        Process.GetCurrentProcess().Handle, /*ProcessBasicInformation*/ 0, ref info,
                        Marshal.SizeOf<BasicInformation>(), out _) == 0
                        ? (int)info.InheritedFromUniqueProcessId : 0;
                }
                // Elsewhere: /proc/self/stat's ppid, right after the ")"
                // that ends the comm field (which may itself hold spaces or
                // parens, hence not a plain split).
                string stat = File.ReadAllText("/proc/self/stat");
                int close = stat.LastIndexOf(')') + 2;
                // state ppid ... — the ppid is the second field.
                string[] rest = stat[close..].Split(' ');
                return int.Parse(rest[1], global::System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException
                or DllNotFoundException or EntryPointNotFoundException) { return 0; }
        }

        public static string Name(int pid)
        {
            if (pid <= 0) return "";
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var process = Process.GetProcessById(pid);
                    return process.ProcessName;
                }
                return File.ReadAllText($"/proc/{pid}/comm").Trim();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or ArgumentException or InvalidOperationException) { return ""; }
        }
    }

    /// <summary>
    /// Ferry frames both ways until either side closes.
    /// </summary>
    public static async Task RelayAsync(Stream stdin, Stream stdout, Stream conn,
        TimeSpan drain, CancellationToken cancel)
    {
        async Task Pump(Stream from, Stream to, bool delayAtEnd)
        {
            byte[] buffer = new byte[65536];
            try
            {
                while (true)
                {
                    int n = await from.ReadAsync(buffer, cancel);
                    if (n == 0) break;
                    await to.WriteAsync(buffer.AsMemory(0, n), cancel);
                    await to.FlushAsync(cancel);
                }
            }
            catch (Exception e)
                when (e is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
            { return; }
            // Stdin has ended: give the app this long to answer before
            // the process exits and takes its end of the pipe down with
            // it — see Drain.
            if (delayAtEnd)
            {
                try { await Task.Delay(drain, cancel); }
                catch (OperationCanceledException) { }
            }
        }

        var up = Pump(stdin, conn, delayAtEnd: true);
        var down = Pump(conn, stdout, delayAtEnd: false);
        await Task.WhenAny(up, down);
    }

    /// <summary>
    /// Answer the first request with a JSON-RPC error that carries the
    /// message, for a bridge whose relay never opened. Notifications
    /// have no id and get no answer; lines that aren't requests are
    /// skipped.
    /// </summary>
    public static async Task<int> AnswerFirstRequestAsync(
        Stream stdin, Stream stdout, TextWriter log, string message,
        CancellationToken cancel)
    {
        Say(log, message);
        var reader = new McpLineReader(stdin);
        while (true)
        {
            var (kind, line) = await reader.ReadAsync(1048576, cancel);
            if (kind == McpReadKind.Eof) return 1;
            if (kind == McpReadKind.TooLong) continue;
            JsonObject msg;
            try { msg = JsonNode.Parse(line) as JsonObject; } catch (JsonException) { continue; }
            if (msg?["method"] is null) continue; // a stray response, not a request
            if (msg["id"] is not { } id) continue; // a notification — nothing to answer
            await stdout.WriteAsync(McpRpc.Line(McpRpc.Error(id, -32000, message)), cancel);
            await stdout.FlushAsync(cancel);
            return 1;
        }
    }

}
