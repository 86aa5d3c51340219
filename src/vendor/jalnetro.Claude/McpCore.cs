/*
 * Runs a local JSON-RPC server for assistant clients on a listener from McpTransport. Start makes
 * a folder and a fresh token and writes the token to a private file, then starts an accept loop;
 * if listening fails, it retries every five seconds. Each connection reads lines on a pool thread
 * and posts every line to the synchronization context, which is where sessions, pending calls and
 * the write step are changed. A session must send a hello carrying the token before its JSON-RPC
 * messages are parsed. Requests go to HandleCoreAsync, which answers protocol methods itself and
 * passes tool calls to the router. A call that needs approval becomes the single WriteCall: it is
 * planned in parts, shown on a sheet, applied one part at a time and answered once through
 * FinishWrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace Allelin
{
    /// <summary>
    /// Allelin's local MCP server: accepts assistant connections, answers their
    /// requests and routes changes through the user's approval.
    /// </summary>
    internal sealed class McpHost : IDisposable
    {
        /// <summary>
        /// Admit counts every session that is not closed, and Hello counts only identified ones, so
        /// with four in place a fifth connection gets a "busy" refusal.
        /// </summary>
        public const int MaxSessions = 4;
        /// <summary>
        /// The read cap once the hello is done; a longer line gets a -32600 error with a null id
        /// and the session is dropped.
        /// </summary>
        public const int MaxLine = 1024 * 1024;
        /// <summary>
        /// The read cap before the hello; a longer first line drops the session with no reply,
        /// because HelloDone is still false.
        /// </summary>
        public const int MaxHelloBytes = 4096;
        /// <summary>
        /// Compared with the session's entries in _pending, which hold plain tool calls only; the
        /// ninth concurrent call from one session is answered "busy".
        /// </summary>
        public const int MaxQueuedPerSession = 8;
        /// <summary>
        /// Admit starts this timer; a session that has not finished its hello when it fires is
        /// dropped.
        /// </summary>
        public static readonly TimeSpan HelloDeadline = TimeSpan.FromSeconds(5);

        /// <summary>How long after a request a sender counts as a connected assistant.</summary>
        public static readonly TimeSpan RecentRequest = TimeSpan.FromMinutes(5);
        readonly IMcpSettings _settings;
        readonly IMcpShell _shell;
        readonly McpPaths _paths;
        /// <summary>
        /// When null, Post runs the action inline on the calling thread instead of posting it.
        /// </summary>
        readonly SynchronizationContext _ui;
        /// <summary>
        /// Non-null while listening; Start returns true at once when it is set.
        /// </summary>
        IMcpListener _listener;
        /// <summary>
        /// A 30-second timer that re-reads the settings signature and refreshes the band text.
        /// </summary>
        Timer _tick;
        /// <summary>
        /// The only approval-needing call in progress. While it is set, a second one is answered
        /// "busy"; FinishWrite clears it.
        /// </summary>
        WriteCall _write;
        /// <summary>
        /// Sessions in the order they were admitted; Drop removes them, and Stop clears the list.
        /// </summary>
        readonly List<McpSession> _sessions = new List<McpSession>();
        /// <summary>
        /// Plain tool calls in flight, keyed by the id from NextRequestId that is also handed to
        /// the router. An entry goes when its result arrives, on timeout, on a cancel notification,
        /// when its session is dropped or in EndAll.
        /// </summary>
        readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();
        /// <summary>
        /// LastProgress starts at -1 so a first progress of 0 is forwarded; PageMessage then sends
        /// only values that are higher than the last one.
        /// </summary>
        sealed class Pending
        {
            public required McpSession Session;
            public required JsonNode RpcId;
            public JsonNode ProgressToken;
            public double LastProgress = -1;
        }
        /// <summary>
        /// Made fresh by each Start and written to the token file; Hello compares every client's
        /// token with it.
        /// </summary>
        string _token = "";
        /// <summary>
        /// The settings signature last acted on; SettingsMayHaveChanged does nothing while it still
        /// matches.
        /// </summary>
        string _signature = "";
        /// <summary>
        /// Cancelled by Stop to end the accept loop; BeginListening makes a new one for each
        /// listener.
        /// </summary>
        CancellationTokenSource _stop;

        /// <summary>Tool side jobs are abandoned after this long, so a hung call cannot hold Allelin busy.</summary>
        public TimeSpan CallTimeout { get; set; } = TimeSpan.FromSeconds(120);

        /// <summary>How long a proposed change waits on the sheet before it is cancelled.</summary>
        public TimeSpan ApprovalTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// One planned piece of a write step: the router's plan token, where the plan was placed,
        /// and the plan reply read for counts, summary and flags.
        /// </summary>
        internal sealed record Part(string Token, McpPlanned Placed, JsonObject Plan);

        /// <summary>
        /// The state of an approval-needing call, from planning to its single answer. FinishWrite
        /// sets Done once, and every later continuation checks Done and stops.
        /// </summary>
        internal sealed class WriteCall
        {
            public required McpSession Session { get; init; }
            public required JsonNode RpcId { get; init; }
            public required string Name { get; init; }
            public required JsonObject Args { get; init; }
            /// <summary>
            /// Sends the tool reply and records the call in the activity log; FinishWrite calls it
            /// at most once.
            /// </summary>
            public required Action<JsonObject> Answer { get; init; }
            /// <summary>
            /// Non-null only while the sheet is open and unanswered; the approval timeout fires
            /// only while it is still set.
            /// </summary>
            public IMcpApproval Sheet { get; set; }
            /// <summary>
            /// Expiry cancels the wait for an answer on the sheet; Watchdog bounds planning and
            /// applying separately.
            /// </summary>
            public CancellationTokenSource Expiry { get; set; }
            public CancellationTokenSource Watchdog { get; set; }
            public bool Done { get; set; }
            /// <summary>
            /// True once every part is being applied. A step that times out
            /// after that point reports a failure and leaves the rest
            /// running, so the sheet is answered exactly once.
            /// </summary>
            public bool Applying { get; set; }
            /// <summary>
            /// Each part is removed right after it is applied, so a step that ends early leaves
            /// only its unapplied parts here for FinishWrite to discard.
            /// </summary>
            internal List<Part> Parts { get; } = new List<Part>();
            /// <summary>The window the sheet went to, so an approval for a draft can name it later.</summary>
            public string Shown { get; set; } = "";
        }
        /// <summary>
        /// A replaceable clock; it drives activity durations and the recent-request window for the
        /// band.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        /// <summary>How long a write may take, which is also how long the user may take to answer.</summary>
        public TimeSpan WriteStepTimeout { get; set; } = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Keys of the form "sessionId|document" for calls the user approved to a draft. A later
        /// call with the same key, whose plan reports draftActive, is applied to the draft without
        /// a sheet.
        /// </summary>
        readonly HashSet<string> _draftKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Read only through NextRequestId; it is never reset, so ids stay unique for the life of
        /// the host.
        /// </summary>
        int _requestCounter;

        /// <summary>
        /// Takes the settings signature now, so the first tick does not count as a settings change.
        /// </summary>
        public McpHost(IMcpSettings settings, IMcpShell shell, McpPaths paths, SynchronizationContext ui)
        {
            _settings = settings;
            _shell = shell;
            _paths = paths;
            _ui = ui;
            Router = new McpRouter(shell, settings);
            Activity = new McpActivityLog(paths.ActivityFile);
            _signature = McpSettingsRules.Signature(settings);
        }

        public McpRouter Router { get; }
        public McpActivityLog Activity { get; }

        /// <summary>The connected sessions, in the order they were identified.</summary>
        public IReadOnlyList<McpSession> Sessions => _sessions;

        /// <summary>Fires when the band text should change. Always on the caller's thread.</summary>
        public event Action BandChanged;
        /// <summary>True when the one notice was shown. Only called when the notice has not been shown before.</summary>
        public Func<string, bool> ShowNotice { get; set; }
        /// <summary>
        /// Fired once per session by CountConnected, carrying only the client's telemetry name.
        /// </summary>
        public Action<string, IReadOnlyDictionary<string, object>> UsageEvent { get; set; }
        /// <summary>Usage stats: one call per tool that was called — name only, never the arguments.</summary>
        public Action<string, string> UsageCount { get; set; }
        /// <summary>
        /// ConnectedCounted guards the event, so initialize and every later stateless request from
        /// the same session count as one connection.
        /// </summary>
        void CountConnected(McpSession s)
        {
            if (s.ConnectedCounted)
                return;
            s.ConnectedCounted = true;
            UsageEvent?.Invoke("ai_assistant_connected",
                new Dictionary<string, object> { ["client"] = s.TelemetryClient });
        }
        /// <summary>
        /// Timer callbacks and pool-thread readers go through Post, so the state they change is
        /// touched on the UI context whenever one is given.
        /// </summary>
        void Post(Action a)
        {
            if (_ui == null)
                a();
            else
                _ui.Post(_ => a(), null);
        }

        /// <summary>
        /// Pre-increment, so the first id is "r1". The "r" prefix keeps these ids apart from the
        /// client's own RPC ids.
        /// </summary>
        string NextRequestId() => "r" + ++_requestCounter;
        /// <summary>
        /// Already listening returns true. A folder or token failure returns false with no retry. A
        /// listen failure starts the retry timer and returns false. A token-file failure disposes
        /// the new listener and returns false.
        /// </summary>
        public bool Start(out string problem)
        {
            problem = null;
            if (_listener != null)
                return true;
            try
            {
                McpPaths.EnsureFolder(_paths.Folder);
                _token = McpToken.Create();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                problem = "can't make the folder: " + ex.Message;
                return false;
            }
            var listener = McpTransport.Listen(_paths, out problem);
            if (listener == null)
            {
                // At most one retry timer; calling Start again while it runs does not add another.
                if (_retry == null)
                    _retry = new Timer(_ => Post(RetryListen), null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
                return false;
            }
            if (!WriteToken(listener, out problem))
                return false;
            BeginListening(listener);
            return true;
        }
        Timer _retry;
        /// <summary>True until a listener and a token are in place. Used only to notice that a retry worked.</summary>
        public bool Retrying => _retry != null;
        /// <summary>
        /// Runs on each posted retry tick. It stops the timer once a listener exists, and it exits
        /// when Stop has cleared _retry while a tick was still queued.
        /// </summary>
        void RetryListen()
        {
            if (_listener != null)
            {
                _retry?.Dispose();
                _retry = null;
                return;
            }
            if (_retry == null)
                return; // stopped
            var listener = McpTransport.Listen(_paths, out var listenProblem);
            if (listener == null)
                return; // still unavailable; keep retrying
            // The timer is disposed before the token is written; the token written is the one
            // Start made.
            _retry.Dispose();
            _retry = null;
            if (!WriteToken(listener, out var tokenProblem))
                return;
            BeginListening(listener);
        }
        /// <summary>
        /// Disposes the listener on failure, so the caller only has to return.
        /// </summary>
        bool WriteToken(IMcpListener listener, out string problem)
        {
            problem = null;
            try
            {
                McpPaths.WritePrivate(_paths.TokenFile, _token);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                problem = "can't write the token: " + ex.Message;
                listener.Dispose();
                return false;
            }
        }
        /// <summary>
        /// Each listener gets its own cancellation source and accept loop on a pool thread; the
        /// first tick comes 30 seconds later.
        /// </summary>
        void BeginListening(IMcpListener listener)
        {
            _listener = listener;
            _stop = new CancellationTokenSource();
            _ = Task.Run(() => AcceptLoopAsync(listener, _stop.Token));
            _tick = new Timer(_ => Post(() => { SettingsMayHaveChanged(); RefreshBand(); }),
                null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        /// <summary>The tray refreshes when this changes.</summary>
        public void RefreshBand()
        {
            // BandChanged fires only when the text differs from the last one announced. Both start
            // as null, so nothing fires until some assistant becomes recent.
            var text = BandText;
            if (text == _shownBand)
                return;
            _shownBand = text;
            BandChanged?.Invoke();
        }
        public void Stop()
        {
            // Timers go first so no tick is posted while shutting down. The write step is then
            // cancelled with no answer, before its session is closed.
            _tick?.Dispose();
            _tick = null;
            _retry?.Dispose();
            _retry = null;
            CancelWrite();
            _stop?.Cancel();
            // Sessions are closed directly rather than through Drop, and the list is then cleared
            // in one go.
            foreach (var s in _sessions.ToList())
                s.Close();
            _sessions.Clear();
            _listener?.Dispose();
            _listener = null;
            Router.Shutdown();
        }
        public void Dispose() => Stop();
        /// <summary>
        /// Any of the three exception kinds, or a null connection, ends the loop; each accepted
        /// connection is served on its own task.
        /// </summary>
        async Task AcceptLoopAsync(IMcpListener listener, CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                IMcpConnection connection;
                try { connection = await listener.AcceptAsync(stop); }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    break;
                }
                if (connection == null)
                    return;
                _ = Task.Run(() => ServeAsync(connection));
            }
        }
        async Task ServeAsync(IMcpConnection conn)
        {
            var stream = conn.Stream;
            // The session's sender writes and flushes each message on the connection stream;
            // closing the session disposes the connection.
            var session = new McpSession(
                async b => { await stream.WriteAsync(b, default); await stream.FlushAsync(); },
                conn.Dispose);
            // RunContinuationsAsynchronously keeps this read loop from resuming inline on the UI
            // context when Admit's result is set there.
            var admitted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() => admitted.SetResult(Admit(session)));
            if (!await admitted.Task)
                return;
            var reader = new McpLineReader(stream);
            while (true)
            {
                // The limit stays at MaxHelloBytes until the hello is accepted and then rises to
                // MaxLine.
                var (kind, line) = await reader.ReadAsync(session.HelloDone ? MaxLine : MaxHelloBytes, default);
                if (kind == McpReadKind.Eof)
                {
                    Post(() => Drop(session));
                    return;
                }
                if (kind == McpReadKind.TooLong)
                {
                    Post(() =>
                    {
                        // Before the hello there is no JSON-RPC exchange yet, so an over-long line
                        // drops the session silently.
                        if (session.HelloDone)
                            session.Send(McpRpc.Error(null, -32600, "Invalid request: the line is over 1 MB"));
                        Drop(session);
                    });
                    return;
                }
                // Blank lines are skipped without posting anything.
                if (line.Length == 0)
                    continue;
                // Every line is posted on its own in read order; any exception from handling it,
                // other than running out of memory, drops the session.
                Post(() =>
                {
                    try { Received(session, line); }
                    catch (Exception ex) when (!(ex is OutOfMemoryException))
                    {
                        Drop(session);
                    }
                });
            }
        }
        /// <summary>
        /// Refuses when four sessions that are not closed are already listed, counting ones still
        /// waiting on their hello. Otherwise it adds the session and arms the hello deadline.
        /// </summary>
        internal bool Admit(McpSession s)
        {
            if (_sessions.Count(x => !x.Closed) >= MaxSessions)
            {
                s.Send(McpHello.Refused("busy"));
                s.Close();
                return false;
            }
            _sessions.Add(s);
            _ = Task.Delay(HelloDeadline).ContinueWith(_ => Post(() =>
            {
                if (!s.HelloDone && !s.Closed)
                    Drop(s);
            }), TaskScheduler.Default);
            return true;
        }
        /// <summary>
        /// Returns early when the session was already removed, so a second call only closes it
        /// again. Otherwise it cancels the session's router jobs and its write step, with no answer
        /// for either, and forgets its draft keys.
        /// </summary>
        internal void Drop(McpSession s)
        {
            s.Close();
            if (!_sessions.Remove(s))
                return; // already dropped
            foreach (var (key, p) in _pending.ToList())
            {
                if (ReferenceEquals(p.Session, s))
                {
                    Router.Cancel(key);
                    _pending.Remove(key);
                }
            }
            CancelWrite(s);
            // The "|" keeps prefixes apart: dropping session "s1" removes "s1|a" but not "s10|a".
            _draftKeys.RemoveWhere(k => k.StartsWith(s.Id + "|", StringComparison.Ordinal));
            RefreshBand();
        }

        /// <summary>Reads one line from a session: the hello first, then JSON-RPC messages.</summary>
        internal void Received(McpSession s, string line)
        {
            if (s.Closed)
                return;
            // The first line after connecting is always treated as the hello.
            if (!s.HelloDone)
            {
                Hello(s, line);
                return;
            }
            // Parsing can give an error reply, a message or both; the reply is sent before the
            // message is handled.
            var msg = McpParse.Line(line, out var reply);
            if (reply != null)
                s.Send(reply);
            if (msg != null)
                _ = HandleAsync(msg, s);
        }

        /// <summary>
        /// Checks in order: hello version and token, then the off mode, then the identified-session
        /// count. Each refusal sends a reason and drops the session.
        /// </summary>
        void Hello(McpSession s, string line)
        {
            void Refuse(string reason)
            {
                s.Send(McpHello.Refused(reason));
                Drop(s);
            }
            var (version, token, name) = McpHello.Parse(line);
            // Only version 1 is accepted, and the token must match the one Start made.
            if (version != 1 || !McpToken.Equal(token, _token))
            {
                Refuse("token");
                return;
            }
            if (_settings.Mode == "off")
            {
                Refuse("off");
                return;
            }
            // Already checked at accept, but the count can have changed while
            // the hello was in flight.
            if (_sessions.Count(x => x.HelloDone && !x.Closed) >= MaxSessions)
            {
                Refuse("busy");
                return;
            }
            // The session is identified only after every check passes; McpHello.Ok carries its id
            // back to the client.
            s.Exe = name;
            s.HelloDone = true;
            s.Send(McpHello.Ok(s.Id));
        }

        /// <summary>Tests only.</summary>
        internal void UseToken(string token) => _token = token;

        /// <summary>
        /// An assistant's own name for itself arrives from outside: control
        /// characters go, internal whitespace collapses, and there is a length cap.
        /// </summary>
        internal static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "";
            var sb = new StringBuilder();
            foreach (var c in raw)
            {
                var cat = char.GetUnicodeCategory(c);
                if (cat is UnicodeCategory.Control or UnicodeCategory.Format)
                    sb.Append(' ');
                else
                    sb.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
            var s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
            // The 60-character cut is trimmed again, so a cut that lands on a space leaves no
            // trailing space.
            return s.Length <= 60 ? s : s[..60].TrimEnd();
        }
        /// <summary>
        /// Prefers "title" over "name" and ignores values that are not strings. The name is kept
        /// from the first message that gives a usable one, while the version is replaced each time
        /// and cut to 40 characters.
        /// </summary>
        static void NoteClient(McpSession s, JsonObject ci)
        {
            string Text(string key) => ci[key] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
            var title = Text("title");
            var raw = !string.IsNullOrEmpty(title) ? title : Text("name");
            if (s.ClientName == null)
            {
                var name = CleanName(raw);
                if (!string.IsNullOrEmpty(name))
                    s.ClientName = name;
            }
            var version = Text("version");
            if (version != null)
                s.ClientVersion = version.Length > 40 ? version[..40] : version;
        }

        /// <summary>
        /// Answers one message. A thrown exception costs that request, never the server.
        /// </summary>
        internal async Task HandleAsync(McpMessage msg, McpSession s)
        {
            // A request that throws gets a -32603 error, unless its session has closed; a
            // notification that throws gets nothing.
            try
            {
                await HandleCoreAsync(msg, s);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                if (msg.IsRequest && !s.Closed)
                    s.Send(McpRpc.Error(msg.Id, -32603, "JalneTro could not answer that request."));
            }
        }

        /// <summary>
        /// Notifications return early. For requests, Reply adds resultType "complete" when the
        /// request is stateless, and Log records the time since started.
        /// </summary>
        async Task HandleCoreAsync(McpMessage msg, McpSession s)
        {
            var method = msg.Method;
            var prm = msg.Params;
            var meta = msg.Meta;
            if (!msg.IsRequest)
            {
                Notification(method, prm, s);
                return;
            }
            var id = msg.Id;
            var stateless = false;
            DateTime started;
            void Reply(JsonObject r)
            {
                if (stateless)
                    r["resultType"] = "complete";
                s.Send(McpRpc.Result(id, r));
            }
            void Fail(int code, string message) => s.Send(McpRpc.Error(id, code, message));
            void Log(string tool, JsonObject args, IEnumerable<string> touched, bool ok, string error) =>
                Activity.Record(s.Id, s.Name, tool, args, touched, (int)(Now() - started).TotalMilliseconds, ok, error);

            // A request carrying a protocol version in its _meta is handled as stateless:
            // unsupported versions get an error listing the supported ones, and supported ones
            // note client info and count the connection. A request without one is handled as
            // session-based.
            if (meta["io.modelcontextprotocol/protocolVersion"] is JsonValue metaVersion
                && metaVersion.TryGetValue<string>(out var requestedVersion))
            {
                if (!McpRpc.SupportedVersions.Contains(requestedVersion))
                {
                    s.Send(McpRpc.Error(id, -32022, "Unsupported protocol version", new JsonObject
                    {
                        ["supported"] = new JsonArray(McpRpc.SupportedVersions.Select(x => (JsonNode)x).ToArray()),
                        ["requested"] = requestedVersion,
                    }));
                    return;
                }
                stateless = true;
                if ((meta["io.modelcontextprotocol/clientInfo"] ?? meta["clientInfo"]) is JsonObject metaClient)
                    NoteClient(s, metaClient);
                CountConnected(s);
            }
            // Timing starts after the version check, so a rejected version is not logged.
            started = Now();
            // Pings leave LastRequest alone, so keep-alive pings do not hold an assistant in the
            // band.
            if (method != "ping")
            {
                s.LastRequest = Now();
                RefreshBand();
            }
            // These three methods are answered even when the mode is "off".
            switch (method)
            {
                case "ping":
                    Reply(new JsonObject());
                    return;
                case "initialize":
                {
                    if (prm["clientInfo"] is JsonObject clientInfo)
                        NoteClient(s, clientInfo);
                    // A requested version is echoed back only when it is in the legacy list;
                    // otherwise the server's own version is offered.
                    var asked = prm["protocolVersion"] is JsonValue av && av.TryGetValue<string>(out var askedVersion) ? askedVersion : "";
                    Reply(new JsonObject
                    {
                        ["protocolVersion"] = McpRpc.LegacyVersions.Contains(asked) ? asked : "2025-11-25",
                        ["capabilities"] = McpRpc.Capabilities(),
                        ["serverInfo"] = McpRpc.ServerInfo(),
                        ["instructions"] = McpRpc.Instructions,
                    });
                    CountConnected(s);
                    Log(method, new JsonObject(), Array.Empty<string>(), true, null);
                    return;
                }
                case "server/discover":
                    Reply(new JsonObject
                    {
                        ["supportedVersions"] = new JsonArray(McpRpc.SupportedVersions.Select(x => (JsonNode)x).ToArray()),
                        ["capabilities"] = McpRpc.Capabilities(),
                        ["serverInfo"] = McpRpc.ServerInfo(),
                        ["instructions"] = McpRpc.Instructions,
                        ["ttlMs"] = 60000,
                        ["cacheScope"] = "private",
                    });
                    Log(method, new JsonObject(), Array.Empty<string>(), true, null);
                    return;
            }
            // With the mode "off", tools/call gets a tool result marked as an error, and other
            // methods get a -32000 error carrying code "off". The log names the tool when one was
            // given.
            if (_settings.Mode == "off")
            {
                if (method == "tools/call")
                    Reply(McpRpc.ToolError("off"));
                else
                    s.Send(McpRpc.Error(id, -32000, McpRpc.Message("off"), new JsonObject { ["code"] = "off" }));
                Log(prm["name"] is JsonValue nv && nv.TryGetValue<string>(out var called) ? called : method,
                    new JsonObject(), Array.Empty<string>(), false, "off");
                return;
            }
            // Reached by every remaining method, unknown ones included, so any such request can
            // trigger the first-run notice.
            MaybeShowNotice(s);
            switch (method)
            {
                case "tools/list":
                {
                    // Without a licence the tool list is empty rather than an error; the cache
                    // fields match server/discover.
                    if (!_settings.Licensed)
                    {
                        Reply(new JsonObject { ["tools"] = new JsonArray(), ["ttlMs"] = 60000, ["cacheScope"] = "private" });
                        Log(method, new JsonObject(), Array.Empty<string>(), true, null);
                        return;
                    }
                    var tools = await Router.ToolDefinitionsAsync();
                    if (tools == null)
                    {
                        Fail(-32603, "JalneTro could not list its tools.");
                        Log(method, new JsonObject(), Array.Empty<string>(), false, "internal");
                        return;
                    }
                    Reply(new JsonObject { ["tools"] = McpTools.Wire(tools, _settings), ["ttlMs"] = 60000, ["cacheScope"] = "private" });
                    Log(method, new JsonObject(), Array.Empty<string>(), true, null);
                    return;
                }
                case "tools/call":
                    await CallToolAsync(id, prm, meta, s, Reply, Fail, Log);
                    return;
                case "prompts/list":
                {
                    if (!_settings.Licensed)
                    {
                        Reply(new JsonObject { ["prompts"] = new JsonArray() });
                        Log(method, new JsonObject(), Array.Empty<string>(), true, null);
                        return;
                    }
                    var prompts = await Router.PromptsAsync();
                    if (prompts == null)
                    {
                        Fail(-32603, "JalneTro could not list its prompts.");
                        Log(method, new JsonObject(), Array.Empty<string>(), false, "internal");
                        return;
                    }
                    // Cloned because a JsonNode can have only one parent, and the router's node
                    // would otherwise be attached to this reply.
                    Reply(new JsonObject { ["prompts"] = prompts.DeepClone() });
                    Log(method, new JsonObject(), Array.Empty<string>(), true, null);
                    return;
                }
                case "prompts/get":
                {
                    var name = prm["name"] is JsonValue pn && pn.TryGetValue<string>(out var promptName) ? promptName : "";
                    // The logged name is cut to 80 characters and the error text to 64, so an
                    // outsized name stays out of both.
                    var logged = new JsonObject { ["name"] = name.Length > 80 ? name[..80] : name };
                    if (!_settings.Licensed)
                    {
                        Fail(-32000, McpRpc.Message("licence"));
                        Log(method, logged, Array.Empty<string>(), false, "licence");
                        return;
                    }
                    var prompt = await Router.PromptAsync(name, prm["arguments"] as JsonObject ?? new JsonObject());
                    if (prompt == null)
                    {
                        Fail(-32602, "Unknown prompt or arguments: " + (name.Length > 64 ? name[..64] : name));
                        Log(method, logged, Array.Empty<string>(), false, "bad_args");
                        return;
                    }
                    Reply(prompt);
                    Log(method, logged, Array.Empty<string>(), true, null);
                    return;
                }
                default:
                    // Unknown methods are answered with -32601 and are not logged.
                    Fail(-32601, "Method not found: " + (method.Length > 64 ? method[..64] : method));
                    return;
            }
        }

        /// <summary>
        /// notifications/initialized marks the session. notifications/cancelled cancels the
        /// matching plain calls and the matching write step, unless it is being applied, and
        /// answers neither. Other notifications are ignored.
        /// </summary>
        void Notification(string method, JsonObject prm, McpSession s)
        {
            if (method == "notifications/initialized")
            {
                s.Initialized = true;
                return;
            }
            if (method != "notifications/cancelled")
                return;
            var requestId = prm["requestId"];
            if (requestId == null)
                return;
            // Both ids go through McpRpc.Text before comparing, and only this session's entries
            // can match.
            var rpcKey = McpRpc.Text(requestId);
            foreach (var (key, p) in _pending.ToList())
            {
                if (ReferenceEquals(p.Session, s) && McpRpc.Text(p.RpcId) == rpcKey)
                {
                    Router.Cancel(key);
                    _pending.Remove(key);
                }
            }
            CancelWrite(s, rpcKey);
        }

        /// <summary>
        /// Checks in order: licence, the per-session queue, loading tool definitions, unknown tool,
        /// settings refusal, approval. Only then is a plain call made. Answer logs each tool reply,
        /// with " (to draft)" for draft results, and counts errors only for tools that were found.
        /// </summary>
        async Task CallToolAsync(JsonNode id, JsonObject prm, JsonObject meta, McpSession s,
            Action<JsonObject> reply, Action<int, string> fail,
            Action<string, JsonObject, IEnumerable<string>, bool, string> log)
        {
            var name = prm["name"] is JsonValue nv && nv.TryGetValue<string>(out var n) ? n : "";
            var args = prm["arguments"] as JsonObject ?? new JsonObject();
            var touched = McpRouter.Touched(args);
            var known = false;
            void Answer(JsonObject r)
            {
                reply(r);
                // The logged error code comes from structuredContent.error.code; a reply is ok
                // unless isError is literally true.
                var error = r["structuredContent"]?["error"]?["code"] is JsonValue cv && cv.TryGetValue<string>(out var code) ? code : null;
                var ok = !(r["isError"] is JsonValue ev && ev.TryGetValue<bool>(out var isError) && isError);
                var drafted = ok && r["structuredContent"]?["draft"] is JsonValue dv && dv.TryGetValue<bool>(out var toDraft) && toDraft;
                log(drafted ? name + " (to draft)" : name, args, touched, ok, error);
                if (known && !ok)
                    UsageCount?.Invoke("mcp_tool_error", name);
            }
            if (!_settings.Licensed)
            {
                Answer(McpRpc.ToolError("licence"));
                return;
            }
            // Write steps are never in _pending, so they do not count toward this limit;
            // CallWriteAsync has its own one-at-a-time rule.
            if (_pending.Values.Count(p => ReferenceEquals(p.Session, s)) >= MaxQueuedPerSession)
            {
                Answer(McpRpc.ToolError("busy"));
                return;
            }
            var definitions = await Router.ToolDefinitionsAsync();
            if (definitions == null)
            {
                // Before the tool is known, failures are JSON-RPC errors sent through fail and
                // logged directly; after that, refusals are tool results sent through Answer.
                fail(-32603, "JalneTro could not list its tools.");
                log(name, args, touched, false, "internal");
                return;
            }
            var definition = definitions.OfType<JsonObject>()
                .FirstOrDefault(d => d["name"] is JsonValue dn && dn.TryGetValue<string>(out var defName) && defName == name);
            if (definition == null)
            {
                fail(-32602, "Unknown tool: " + (name.Length > 64 ? name[..64] : name));
                log(name, args, touched, false, "not_found");
                return;
            }
            known = true;
            UsageCount?.Invoke("mcp_tool", name);
            var refusal = McpTools.Allowed(definition, _settings);
            if (refusal != null)
            {
                Answer(McpRpc.ToolError(refusal));
                return;
            }
            if (McpTools.NeedsApproval(definition, args))
            {
                await CallWriteAsync(id, name, args, s, Answer);
                return;
            }
            var rid = NextRequestId();
            // Ids and progress tokens are cloned because the entry outlives the message they came
            // from.
            _pending[rid] = new Pending { Session = s, RpcId = id?.DeepClone(), ProgressToken = meta["progressToken"]?.DeepClone() };
            // Whichever runs first, the timeout or the result, removes rid and answers; the other
            // finds the entry gone and does nothing.
            _ = Task.Delay(CallTimeout).ContinueWith(_ => Post(() =>
            {
                if (!_pending.Remove(rid))
                    return;
                Router.TimedOut(rid);
                if (!s.Closed)
                    Answer(McpRpc.ToolError("internal", "The call timed out after 120 seconds."));
            }), TaskScheduler.Default);
            JsonObject result;
            // list_documents has its own router entry point and takes no arguments or progress.
            if (name == "list_documents")
                result = await Router.ListDocumentsAsync();
            else
                result = await Router.CallAsync(name, args, rid, s, meta["progressToken"] != null);
            if (!_pending.Remove(rid) || s.Closed)
                return;
            Answer(result);
        }

        /// <summary>Progress messages from a page, passed on to the client that asked.</summary>
        /// <returns>False for a message that does not belong to MCP, so the caller keeps its own handling.</returns>
        public bool PageMessage(string type, JsonElement body)
        {
            // mcpLog is swallowed. mcpProgress is forwarded only when its requestId names a
            // pending call that supplied a progress token.
            switch (type)
            {
                case "mcpProgress": break;
                case "mcpLog": return true;
                default: return false;
            }
            if (!body.TryGetProperty("requestId", out var r) || r.ValueKind != JsonValueKind.String)
                return true;
            if (!_pending.TryGetValue(r.GetString(), out var p) || p.ProgressToken == null)
                return true;
            var progress = body.TryGetProperty("progress", out var pr) && pr.ValueKind == JsonValueKind.Number ? pr.GetDouble() : 0;
            // Example: with LastProgress at -1, a progress of 0 is sent, a second 0 is dropped and
            // 0.5 is sent. A missing progress counts as 0.
            if (progress <= p.LastProgress)
                return true;
            p.LastProgress = progress;
            var pp = new JsonObject { ["progressToken"] = p.ProgressToken.DeepClone(), ["progress"] = progress };
            if (body.TryGetProperty("total", out var t) && t.ValueKind == JsonValueKind.Number)
                pp["total"] = t.GetDouble();
            if (body.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
            {
                var mm = m.GetString();
                // The message is cut to 200 characters; total is passed through only when it is a
                // number.
                pp["message"] = mm.Length > 200 ? mm[..200] : mm;
            }
            p.Session.Send(McpRpc.Notification("notifications/progress", pp));
            return true;
        }

        /// <summary>Re-reads both settings and updates what the server offers. Idempotent.</summary>
        public void SettingsMayHaveChanged()
        {
            // With the signature unchanged it returns at once. Switching to "off" ends everything;
            // any other change tells each identified session that its tool list changed.
            var sig = McpSettingsRules.Signature(_settings);
            if (sig == _signature)
                return;
            _signature = sig;
            if (_settings.Mode == "off")
            {
                EndAll();
                return;
            }
            foreach (var s in _sessions.ToList())
            {
                if (s.HelloDone && !s.Closed)
                    s.Send(McpRpc.Notification("notifications/tools/list_changed", new JsonObject()));
            }
            RefreshBand();
        }

        void EndAll()
        {
            // Cancelling answers the write step "off" only when it is not already being applied.
            CancelWrite(answer: McpRpc.ToolError("off"));
            foreach (var (key, p) in _pending.ToList())
            {
                Router.Cancel(key);
                // Every pending call is cancelled in the router, answered as an "off" tool result
                // and logged with a duration of 0 before the sessions are dropped.
                if (p.RpcId != null)
                    p.Session.Send(McpRpc.Result(p.RpcId, McpRpc.ToolError("off")));
                Activity.Record(p.Session.Id, p.Session.Name, "tools/call", new JsonObject(), Array.Empty<string>(), 0, false, "off");
            }
            // Cleared here, so the Drop calls below find no pending calls left to cancel.
            _pending.Clear();
            foreach (var s in _sessions.ToList())
                Drop(s);
            RefreshBand();
        }

        /// <summary>Joins the status line with two spaces of separation, dropping empty parts.</summary>
        public static string Join(params string[] parts) =>
            string.Join("  ·  ", parts.Where(p => !string.IsNullOrEmpty(p)));

        /// <summary>The status-bar text: the assistants that asked something recently.</summary>
        public string BandText
        {
            get
            {
                // Null means nothing to show: the mode is "off" or no identified session has made
                // a request within the window.
                if (_settings.Mode == "off")
                    return null;
                var recent = new List<string>();
                foreach (var s in _sessions)
                {
                    if (s.Closed || !s.HelloDone)
                        continue;
                    // Example: with a five-minute window, a request 4:59 ago counts and one
                    // exactly 5:00 ago does not. Names are listed once each, giving "A, B
                    // connected".
                    if (!s.LastRequest.HasValue || Now() - s.LastRequest.Value >= RecentRequest)
                        continue;
                    if (!recent.Contains(s.Name))
                        recent.Add(s.Name);
                }
                return recent.Count == 0 ? null : string.Join(", ", recent) + " connected";
            }
        }
        /// <summary>The status-bar tooltip: the last call, and the clients connected right now.</summary>
        public string BandTooltip
        {
            get
            {
                var line = BandText;
                if (line == null)
                    return null;
                // Lists only recent sessions whose Label differs from their Name, after the
                // description of the last activity.
                var clients = _sessions
                    .Where(x => !x.Closed && x.HelloDone && x.Label != x.Name
                                && x.LastRequest.HasValue && Now() - x.LastRequest.Value < RecentRequest)
                    .Select(x => x.Label)
                    .ToList();
                var parts = new[]
                {
                    Activity.Last?.Description(),
                    clients.Count == 0 ? null : string.Join(", ", clients),
                };
                return string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
            }
        }

        string _shownBand;

        /// <summary>
        /// Stops asking once the settings say the notice was shown. When ShowNotice returns false
        /// or is unset, nothing is recorded, and the next request from this session tries again.
        /// </summary>
        void MaybeShowNotice(McpSession s)
        {
            if (s.NoticeChecked)
                return;
            if (_settings.NoticeShown)
            {
                s.NoticeChecked = true; // shown before, on another client or another run
                return;
            }
            var shown = ShowNotice?.Invoke(s.Label) == true;
            if (!shown)
                return; // keep trying on the next call
            s.NoticeChecked = true;
            _settings.NoticeShown = true;
        }

        /// <summary>Title for the one notice. The text under it does not name a client.</summary>
        public static string NoticeTitle(string client) => client + " is connected to JalneTro";

        /// <summary>The notice body, naming the settings and where the history lives.</summary>
        public static string NoticeBody() =>
            $"It can read your open documents, the sets open in your windows and the folders listed in {McpRpc.SettingsName}. It can't change anything.\n\nThe status bar shows when an assistant is connected. Window ▸ AI Assistant Activity lists every request.";

        internal IReadOnlyCollection<string> DraftKeys => _draftKeys;
        /// <summary>
        /// True only for a JSON true; a missing key or a non-boolean counts as false.
        /// </summary>
        static bool Flag(JsonObject plan, string key) =>
            plan[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        /// <summary>
        /// A key exists only for one visible part whose plan is both draftable and undoable, with a
        /// string "document" argument. For example, session "s2" and document "d" give "s2|d".
        /// </summary>
        internal static string DraftKey(string sessionId, JsonObject args, IReadOnlyList<(JsonObject Plan, bool Hidden)> parts)
        {
            if (parts.Count != 1 || parts[0].Hidden || !Flag(parts[0].Plan, "draftable") || !Flag(parts[0].Plan, "undo"))
                return null;
            if (!(args["document"] is JsonValue v) || !v.TryGetValue<string>(out var doc))
                return null;
            return sessionId + "|" + doc;
        }

        /// <summary>The step currently in hand, for the tests.</summary>
        internal WriteCall WriteInHand => _write;

        /// <summary>
        /// Refused while a step is already in hand. Claude does not send two
        /// unanswered calls, so this is a few lines of safety for a client
        /// that does.
        /// </summary>
        async Task CallWriteAsync(JsonNode id, string name, JsonObject args, McpSession s, Action<JsonObject> answer)
        {
            // The check and the assignment below run on the same context without an await between
            // them, so a second call is refused for as long as this one is in hand.
            if (_write != null)
            {
                answer(McpRpc.ToolError("busy", "JalneTro is waiting for the user to approve another change; try again when it is answered."));
                return;
            }
            // The RPC id is cloned so a cancel notification can still be matched after the message
            // is gone.
            var w = _write = new WriteCall { Session = s, RpcId = id?.DeepClone(), Name = name, Args = args, Answer = answer };
            // The watchdog bounds locating the change too, not only the wait
            // for an answer on the sheet.
            StartWatchdog(w);
            try
            {
                McpScope scope;
                try { scope = await McpScope.LoadAsync(_shell, _settings); }
                catch (Exception ex) when (!(ex is OutOfMemoryException))
                {
                    FinishWrite(w, McpRpc.ToolError("internal")); return;
                }
                // Cancelled while waiting for the open windows: nothing has been
                // shown and the request was already answered.
                if (w.Done)
                    return;
                // Every job is planned in order with its own router request id, and the parts are
                // kept in that order.
                var jobs = Jobs(name, args, scope);
                foreach (var (jobArgs, options) in jobs)
                {
                    var (reply, placed) = await Router.PlanAsync(name, jobArgs, NextRequestId(), s, scope, options);
                    // The step was cancelled while this part was planning; only
                    // its plan is dropped.
                    if (w.Done)
                    {
                        if (placed != null)
                        {
                            // A plan that has a token is discarded by token; a placement without
                            // one is only released.
                            if (reply["token"] is JsonValue tok0 && tok0.TryGetValue<string>(out var t0))
                                Router.Discard(t0, placed);
                            else
                                Router.Release(placed);
                        }
                        return;
                    }
                    // A reply without a token or placement ends the step: an empty reply becomes
                    // an internal error, and any other reply is passed on as the answer.
                    if (!(reply["token"] is JsonValue tok) || !tok.TryGetValue<string>(out var token) || placed == null)
                    {
                        if (placed != null)
                            Router.Release(placed);
                        FinishWrite(w, reply.Count == 0 ? McpRpc.ToolError("internal") : reply);
                        return;
                    }
                    w.Parts.Add(new Part(token, placed, reply));
                }
                // Ask runs only after every job has planned successfully.
                Ask(w);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Any failure other than running out of memory ends the step as an internal error;
                // FinishWrite then discards the parts planned so far.
                FinishWrite(w, McpRpc.ToolError("internal"));
            }
        }

        /// <summary>
        /// Splits a call into the parts to plan. A status change for a whole
        /// set plans every document open in a window on its own, and one more
        /// part for the saved files that are not open.
        /// </summary>
        List<(JsonObject Args, McpPlanOptions Options)> Jobs(string name, JsonObject args, McpScope scope)
        {
            var jobs = new List<(JsonObject Args, McpPlanOptions Options)>();
            string export = null;
            string exportFile = null;
            // The export place is worked out before the split, but it is used only when the call
            // stays a single job.
            if (McpExports.Place(name, args, scope, Router, null) is { } place)
                (export, exportFile) = place;
            // Only a set_status naming a set found in scope is split; every other call, or a set
            // that is not found, is planned as a single job.
            if (name == "set_status" && args["set"] is JsonValue sv && sv.TryGetValue<string>(out var set))
            {
                var path = Router.PathForSet(set);
                var entry = path == null ? null : scope.Set(path);
                if (entry != null)
                {
                    var open = new List<(string Path, IMcpWindow Window)>();
                    for (int i = 0; i < entry.FilePaths.Count; i++)
                    {
                        var window = scope.OpenWindow(entry.FilePaths[i]);
                        if (window != null)
                            open.Add((entry.FilePaths[i], window));
                    }
                    // Example: a set of three files with two open gives one set job excluding the
                    // two open paths, plus two per-document jobs. All three open gives only the
                    // three per-document jobs, and an empty set gives one set job.
                    if (open.Count < entry.FilePaths.Count || open.Count == 0)
                        jobs.Add((args, new McpPlanOptions
                        {
                            Exclude = new HashSet<string>(open.Select(o => o.Path), SetPaths.Comparer),
                        }));
                    foreach (var (file, _) in open)
                    {
                        // Each per-document job gets its own copy of the arguments, with "set"
                        // replaced by the router's id for that file.
                        var one = (JsonObject)args.DeepClone();
                        one.Remove("set");
                        one["document"] = Router.DocId(file);
                        jobs.Add((one, new McpPlanOptions { Part = true }));
                    }
                    return jobs;
                }
            }
            jobs.Add((args, new McpPlanOptions { Export = export, ExportFile = exportFile ?? "" }));
            return jobs;
        }

        /// <summary>
        /// Replaces any earlier watchdog. When it fires, it finishes the step with a timeout error,
        /// unless it was cancelled or the step is already done.
        /// </summary>
        void StartWatchdog(WriteCall w)
        {
            w.Watchdog?.Cancel();
            var cts = w.Watchdog = new CancellationTokenSource();
            _ = Task.Delay(WriteStepTimeout, cts.Token)
                .ContinueWith(t =>
                {
                    if (t.IsCanceled)
                        return; // FinishWrite cancels this when the step ends
                    Post(() =>
                    {
                        if (w.Done)
                            return;
                        w.Applying = false;
                        FinishWrite(w, McpRpc.ToolError("internal",
                            $"The change timed out after {(int)Math.Ceiling(WriteStepTimeout.TotalSeconds)} seconds."));
                    });
                }, TaskScheduler.Default);
        }
        /// <summary>
        /// Reads "count" as an int, or else as a double cut toward zero, so 2.5 counts as 2; a
        /// missing or non-numeric count is 0.
        /// </summary>
        static int CountOf(JsonObject plan)
        {
            if (!(plan["count"] is JsonValue v) || !v.TryGetValue<int>(out var n))
                return plan["count"] is JsonValue d && d.TryGetValue<double>(out var x) ? (int)x : 0;
            return n;
        }
        void Ask(WriteCall w)
        {
            // Planning is over, so the watchdog stops here; the wait on the sheet is bounded by
            // ApprovalTimeout instead.
            w.Watchdog?.Cancel();
            int total = w.Parts.Sum(p => CountOf(p.Plan));
            if (total == 0)
            {
                // No part found anything to change.
                var nowt = w.Parts.FirstOrDefault()?.Plan["summary"] is JsonValue s && s.TryGetValue<string>(out var ss) ? ss : "";
                var nothing = "Nothing to change: " + nowt;
                // When nothing matched, the step finishes without a sheet using the first plan's
                // summary, cut to 300 characters. The plans are discarded because applied stays
                // false.
                FinishWrite(w, McpRpc.ToolResult(new JsonObject { ["summary"] = nothing.Length > 300 ? nothing[..300] : nothing, ["changed"] = 0 }));
                return;
            }
            // A key only for the one shape that is safe to repeat: a single
            // part that can be drafted on its own.
            var key = DraftKey(w.Session.Id, w.Args, w.Parts.Select(p => (p.Plan, p.Placed.Hidden)).ToList());
            // A known key whose plan reports an active draft skips the sheet and applies to the
            // draft. A known key without an active draft is forgotten, and the sheet is shown.
            if (key != null && _draftKeys.Contains(key))
            {
                if (Flag(w.Parts[0].Plan, "draftActive"))
                {
                    w.Shown = w.Session.Name;
                    ApplyWriteAsync(w, draft: true);
                    return;
                }
                _draftKeys.Remove(key);
            }

            // Changes from every part are put into one list; the count shown is the larger of the
            // summed plan counts and the number of listed changes.
            var changes = w.Parts.SelectMany(p => McpApprovalView.ChangesOf(p.Plan["changes"] as JsonArray ?? new JsonArray())).ToList();
            var req = new McpApprovalRequest
            {
                // Whoever started this call, recorded now so an approval arriving
                // later still names the right client.
                Client = w.Shown = w.Session.Name,
                Name = TargetName(w),
                Summary = MergedSummary(w, total),
                Changes = changes,
                Count = Math.Max(total, changes.Count),
                Undo = w.Parts.All(p => p.Plan["undo"] is JsonValue v && v.TryGetValue<bool>(out var b) && b),
                // Only when the sheet is the one window that will be changed.
                Window = w.Parts.Count == 1 ? w.Parts[0].Placed.Window : null,
                // null means 'do not offer draft this time'.
                Draft = key != null ? (bool?)_settings.ChangesToDraft : null,
            };
            // answered stops a second callback from acting. It also covers ShowApproval calling
            // back before it returns, in which case the sheet is not kept and no expiry is armed.
            bool answered = false;
            var approval = _shell.ShowApproval(req, (ok, draft) =>
            {
                if (answered || w.Done) return;
                answered = true;
                w.Sheet = null;
                // Draft is honoured only when a key exists. The key is remembered, so the next
                // matching call can skip the sheet.
                if (ok && draft && key != null) { _draftKeys.Add(key); ApplyWriteAsync(w, draft: true); }
                else if (ok) ApplyWriteAsync(w);
                else FinishWrite(w, McpRpc.ToolError("denied"));
            });
            if (answered || w.Done)
                return; // answered synchronously
            w.Sheet = approval;
            // The expiry acts only while Sheet is still set, so a sheet that was answered is never
            // timed out.
            var cts = w.Expiry = new CancellationTokenSource();
            _ = Task.Delay(ApprovalTimeout, cts.Token).ContinueWith(t =>
            {
                if (t.IsCanceled)
                    return;
                Post(() =>
                {
                    if (!w.Done && w.Sheet != null)
                        FinishWrite(w, McpRpc.ToolError("cancelled", "The change was not approved within 10 minutes."));
                });
            }, TaskScheduler.Default);
        }
        /// <summary>
        /// One part gives its plan's summary. Example with several parts: open parts counting 3 and
        /// 2, a saved-file part counting 4 and status "Done" give "Set 9 markups to Done in
        /// &lt;target&gt;: 5 in documents open in windows, one undo step each; 4 in files that are
        /// saved, with no undo".
        /// </summary>
        string MergedSummary(WriteCall w, int count)
        {
            if (w.Parts.Count <= 1)
                return w.Parts.FirstOrDefault()?.Plan["summary"] is JsonValue sm && sm.TryGetValue<string>(out var one) ? one : "";
            var onSheet = w.Parts.Where(p => !p.Placed.Hidden).Sum(p => CountOf(p.Plan));
            var closed = w.Parts.Where(p => p.Placed.Hidden).Sum(p => CountOf(p.Plan));
            var status = w.Args["status"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "None";
            var clausPart = new List<string>();
            if (onSheet > 0) clausPart.Add($"{onSheet} in documents open in windows, one undo step each");
            if (closed > 0) clausPart.Add($"{closed} in files that are saved, with no undo");
            var head = $"Set {count} markup{(count == 1 ? "" : "s")} to {status} in {TargetName(w)}";
            if (clausPart.Count > 0)
                head += ": " + string.Join("; ", clausPart);
            return head.Length <= 300 ? head : head[..300];
        }
        /// <summary>
        /// The name of what is being changed, for the title: the set's name,
        /// or the document's file name.
        /// </summary>
        string TargetName(WriteCall w)
        {
            // Trailing separators are trimmed first, so a folder path ending in "\" still yields
            // the folder's own name.
            string Name(string path) => Path.GetFileName(path.TrimEnd('\\', '/'));
            if (w.Args["set"] is JsonValue sv && sv.TryGetValue<string>(out var set))
            {
                var p = Router.PathForSet(set);
                if (p != null)
                    return Name(p);
            }
            if (w.Args["document"] is JsonValue dv && dv.TryGetValue<string>(out var doc))
            {
                var p = Router.PathForDoc(doc);
                if (p != null)
                    return Name(p);
            }
            return "your documents";
        }
        async Task ApplyWriteAsync(WriteCall w, bool draft = false)
        {
            // Mode and licence are checked again here, as settings may have changed while the
            // sheet was open; a refusal ends the step without applying.
            if (_settings.Mode != "write" || !_settings.Licensed)
            {
                FinishWrite(w, McpRpc.ToolError(_settings.Licensed ? "read_only" : "licence"));
                return;
            }
            // Applying stops CancelWrite from ending the step, and a fresh watchdog bounds the
            // apply.
            w.Expiry?.Cancel();
            w.Applying = true;
            StartWatchdog(w);
            try
            {
                // Uses the client name recorded when the sheet was shown.
                var by = Router.By(w.Session, w.Shown);
                // The scope is loaded again so the loop sees which windows are open now, not at
                // planning time.
                var scope = await McpScope.LoadAsync(_shell, _settings);
                if (w.Done) return;
                // The paths open now are passed with the saved-file part of a set-wide change.
                var openPaths = scope.Open.Select(o => o.Item2).ToList();
                var setWide = w.Name == "set_status" && w.Args["set"] != null;
                var results = new List<JsonObject>();
                // One part at a time, never two at once.
                foreach (var part in w.Parts.ToList())
                {
                    if (w.Done) return;
                    JsonObject one;
                    // A window the plan used may have closed since; its part is
                    // then applied to the saved file instead.
                    if (setWide && !part.Placed.Hidden && !scope.Open.Any(o => ReferenceEquals(o.Item1, part.Placed.Window)))
                        one = await ApplyClosedAsync(w, part, by, scope);
                    else
                    {
                        one = await Router.ApplyAsync(part.Token, by, part.Placed,
                            setWide && part.Placed.Hidden ? openPaths : null,
                            draft);
                        // Each placement is released right after its own apply.
                        Router.Release(part.Placed);
                    }
                    w.Parts.Remove(part);
                    results.Add(one);
                }
                if (w.Done) return;
                // applied: true keeps FinishWrite from discarding plans that were already applied.
                FinishWrite(w, Merge(w, results), applied: true);
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Applying is cleared before an exception ends the step as an internal error.
                w.Applying = false;
                FinishWrite(w, McpRpc.ToolError("internal"));
            }
        }
        /// <summary>
        /// A part planned on a window that has since closed is planned again
        /// on the saved file, limited to the ids the first plan found.
        /// </summary>
        async Task<JsonObject> ApplyClosedAsync(WriteCall w, Part part, string by, McpScope scope)
        {
            // The old plan is dropped first. The document comes from the first listed change, and
            // a call whose first change names no document ends as not_found.
            Router.Discard(part.Token, part.Placed);
            var changed = part.Plan["changes"] as JsonArray ?? new JsonArray();
            if (!(changed.OfType<JsonObject>().FirstOrDefault()?["document"] is JsonValue dv)
                || !dv.TryGetValue<string>(out var doc))
                return McpRpc.ToolError("not_found");
            var args = (JsonObject)w.Args.DeepClone();
            args.Remove("set");
            args["document"] = doc;
            var ids = new JsonArray();
            foreach (var o in changed.OfType<JsonObject>())
                if (o["id"] is JsonValue v && v.TryGetValue<string>(out var id))
                    ids.Add(id);
            args["ids"] = ids;
            // The original filters are removed, so the new plan selects by the collected ids
            // alone.
            foreach (var k in new[] { "status_is", "author", "subject", "sheet", "layer", "space", "type", "text", "changed_since", "has_replies" })
                args.Remove(k);
            var (reply, placed) = await Router.PlanAsync(w.Name, args, NextRequestId(), w.Session, scope, new McpPlanOptions());
            if (!(reply["token"] is JsonValue tok) || !tok.TryGetValue<string>(out var token) || placed == null)
            {
                if (placed != null) Router.Release(placed);
                return reply.Count == 0 ? McpRpc.ToolError("internal") : reply;
            }
            // The re-planned part is applied once, with no open paths and never to a draft.
            var done = await Router.ApplyAsync(token, by, placed, null, false);
            Router.Release(placed);
            return done;
        }
        JsonObject Merge(WriteCall w, List<JsonObject> results)
        {
            // No results gives an internal error, and a single result is passed through unchanged.
            // When every result failed, the first failure is returned.
            if (results.Count == 0)
                return McpRpc.ToolError("internal");
            if (results.Count == 1)
                return results[0];
            var ok = results.Where(r => !(r["isError"] is JsonValue e && e.TryGetValue<bool>(out var f) && f)).ToList();
            if (ok.Count == 0)
                return results[0];
            // Example: three results, one failed and two changing 4 and 2 markups to "Done", give
            // "Set 6 markups to Done in <target>; 1 document could not be changed".
            int changed = ok.Sum(r => r["structuredContent"]?["changed"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0);
            int failed = results.Count - ok.Count;
            var status = w.Args["status"] is JsonValue sv && sv.TryGetValue<string>(out var st) ? st : "None";
            // Files left alone because they were opened after the sheet went up.
            var lefOut = new JsonArray();
            foreach (var r in ok)
            {
                // Skipped entries from the successful results are gathered and returned under
                // "skipped".
                if (r["structuredContent"]?["skipped"] is JsonArray sk)
                    foreach (var x in sk)
                        if (x != null) lefOut.Add(x.DeepClone());
            }
            var summary = $"Set {changed} markup{(changed == 1 ? "" : "s")} to {status} in {TargetName(w)}"
                + (failed <= 0 ? "" : $"; {failed} document{(failed == 1 ? "" : "s")} could not be changed")
                + (lefOut.Count <= 0 ? "" : $"; {lefOut.Count} file{(lefOut.Count == 1 ? "" : "s")} left alone, opened in a window since the sheet");
            var merged = new JsonObject { ["summary"] = summary.Length > 300 ? summary[..300] : summary, ["changed"] = changed };
            if (lefOut.Count > 0)
                merged["skipped"] = lefOut;
            return McpRpc.ToolResult(merged);
        }
        /// <summary>
        /// Only the first call does anything. It cancels both timers, closes the sheet, discards
        /// unapplied plans, releases _write if it still holds this step, and answers unless the
        /// result is null or the session has closed.
        /// </summary>
        void FinishWrite(WriteCall w, JsonObject result, bool applied = false)
        {
            if (w.Done)
                return;
            w.Done = true;
            w.Expiry?.Cancel();
            w.Watchdog?.Cancel();
            // Sheet is cleared before Dismiss, and Done is already set, so a callback raised while
            // dismissing does nothing.
            var sheet = w.Sheet;
            w.Sheet = null;
            sheet?.Dismiss();
            // A change that never reached the engine changed nothing; its plans
            // are dropped.
            if (!applied)
                foreach (var p in w.Parts)
                    Router.Discard(p.Token, p.Placed);
            w.Parts.Clear();
            if (ReferenceEquals(_write, w))
                _write = null;
            if (result != null && !w.Session.Closed)
                w.Answer(result);
        }

        /// <summary>
        /// Stops the one step in hand, unless it is already being applied.
        /// <paramref name="answer"/> is what gets answered to its tool call;
        /// null answers nothing.
        /// </summary>
        internal void CancelWrite(McpSession session = null, string rpcKey = null, JsonObject answer = null)
        {
            // Does nothing when no step is in hand, when it is being applied, or when the given
            // session or RPC id does not match it; otherwise it ends the step without applying.
            var w = _write;
            if (w == null || w.Applying)
                return;
            if (session != null && !ReferenceEquals(w.Session, session))
                return;
            if (rpcKey != null && McpRpc.Text(w.RpcId) != rpcKey)
                return;
            FinishWrite(w, answer, applied: false);
        }
    }
}
