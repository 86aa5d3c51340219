using System.Threading.Channels;

namespace Allelin;

/// <summary>
/// One bridge connection — one AI assistant. Every write to its stream goes through a single
/// channel drained by one task, so a notification being queued can never interleave with a
/// response being written. <see cref="Close"/> completes the channel; the drainer writes what is
/// already queued, then reports that it is done.
/// </summary>
internal sealed class McpSession
{
    /// <summary>
    /// Process names of the assistants that are recognised, mapped to their display names.
    /// </summary>
    internal static readonly Dictionary<string, string> KnownApps = new(StringComparer.Ordinal)
    {
        ["Claude"]         = "Claude Desktop",
        ["claude"]         = "Claude Code",
        ["Code"]           = "VS Code",
        ["Code Helper"]    = "VS Code",
        ["Code - Insiders"] = "VS Code",
        ["Cursor"]         = "Cursor",
        ["Windsurf"]       = "Windsurf",
        ["Zed"]            = "Zed",
    };

    /// <summary>
    /// The display name of a known assistant for the given exe name, or null. A trailing ".exe" is
    /// dropped; an exact key match wins, "claude" in any other casing names nothing, and otherwise
    /// a key is matched case-insensitively.
    /// </summary>
    internal static string? KnownApp(string exe)
    {
        string name = exe.Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            name = name[..^".exe".Length];
        if (KnownApps.TryGetValue(name, out var hit))
            return hit;
        if (string.Equals(name, "claude", StringComparison.OrdinalIgnoreCase))
            return null;
        foreach (var (key, value) in KnownApps)
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                return value;
        return null;
    }

    /// <summary>The stable snake_case client identifier reported to telemetry:
    /// `claude_desktop` | `claude_code` | `cursor` | `windsurf` | `vscode` | `other`. Derived from the
    /// known app, the client name and the exe by substring, case-insensitively — "Claude
    /// Code" must not fall in with Claude Desktop.</summary>
    public string TelemetryClient
    {
        get
        {
            foreach (var s in new[] { KnownApp(Exe), ClientName, Exe })
            {
                if (string.IsNullOrEmpty(s)) continue;
                var k = s.ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
                if (k.Contains("claude code")) return "claude_code";
                if (k.Contains("claude"))      return "claude_desktop";
                if (k.Contains("cursor"))      return "cursor";
                if (k.Contains("windsurf") || k.Contains("codeium")) return "windsurf";
                if (k.Contains("vs code") || k.Contains("vscode") || k.Contains("visual studio code")) return "vscode";
            }
            return "other";
        }
    }

    /// <summary>
    /// What the assistant is called: the known app's name when the exe is a known app, else the
    /// client name, else the exe or "An assistant".
    /// </summary>
    public string Name => KnownApp(Exe) ?? ClientName ?? (Exe.Length > 0 ? Exe : "An assistant");

    /// <summary>The name, followed by the client's own name in parentheses when that differs
    /// from it.</summary>
    public string Label =>
        ClientName != null && !string.Equals(ClientName, Name, StringComparison.OrdinalIgnoreCase)
            ? $"{Name} ({ClientName})" : Name;

    public string? ClientName { get; set; }
    public string Id { get; } = Guid.NewGuid().ToString("N")[..8];
    public string Exe { get; set; } = "";
    public string ClientVersion { get; set; } = "";

    public DateTime? LastRequest { get; set; }
    public bool Initialized;
    public bool NoticeChecked;
    public bool Closed;
    public bool ConnectedCounted;

    /// <summary>Set once the client's first message has arrived. Read from another task; hence
    /// volatile.</summary>
    public volatile bool HelloDone;

    private readonly Channel<byte[]> _out =
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    private readonly Task _writer;

    public McpSession(Func<byte[], Task> write, Action done)
    {
        // One writer task per session, frames drained strictly in order. A write error means
        // the client's end is closed: stop writing.
        _writer = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in _out.Reader.ReadAllAsync())
                {
                    try { await write(frame); }
                    catch (Exception e) when (e is System.IO.IOException
                        or ObjectDisposedException or InvalidOperationException or
                        System.Net.Sockets.SocketException)
                    { break; }
                }
            }
            finally { done(); }
        });
    }

    public void Send(System.Text.Json.Nodes.JsonNode obj)
    {
        if (Closed) return;
        var line = McpRpc.Line(obj);
        _out.Writer.TryWrite(line);
    }

    public void Close()
    {
        if (Closed) return;
        Closed = true;
        // Complete so that anything already queued is still delivered.
        _out.Writer.TryComplete();
    }

    /// <summary>The writer task's completion.</summary>
    public Task Flushed => _writer;
}
