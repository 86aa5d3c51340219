using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

/// <summary>
/// The activity log: one line per answered request — when, which client, which
/// markups it read or changed, how long it took, whether it failed. JSONL, so an
/// external reader can tail it.
/// </summary>
/// <remarks>
/// Append-only and cut back in <see cref="Cut"/> steps down to <see cref="Kept"/>.
/// Lines are *what* a client did, never *what it said* — text contents don't survive
/// (values survive: an enum update or a swatch colour is an outcome, not a note).
/// </remarks>
internal sealed class McpActivityLog
{
    /// <summary>Lines kept after a cut-back.</summary>
    public const int Kept = 5000;

    /// <summary>Lines at which a cut-back runs (500 appends of headroom between cuts).</summary>
    public const int Cut = 5500;

    private readonly string _file;
    private int? _lines;
    private readonly object _gate = new();
    private readonly object _io = new();
    private Task _chain = Task.CompletedTask;

    /// <summary>Raised after an entry is recorded.</summary>
    public event Action? Changed;

    public McpActivityLog(string file) => _file = file;

    public string File => _file;

    /// <summary>The entry last recorded, parsed.</summary>
    public McpActivityEntry? Last { get; private set; }

    /// <summary>The line <see cref="Record"/> writes, built without any file I/O.</summary>
    public static JsonObject Entry(System.DateTimeOffset at, string session, string client,
        string tool, JsonObject args, IEnumerable<string> touched, int ms, bool ok, string? error)
    {
        var o = new JsonObject
        {
            ["at"] = McpRpc.Iso(at),
            ["session"] = session,
            ["client"] = client,
            ["tool"] = tool,
            ["args"] = Summarize(args),
            ["touched"] = new JsonArray(touched.Select(t => (JsonNode?)t).ToArray()),
            ["ms"] = ms,
            ["ok"] = ok,
        };
        if (error is not null) o["error"] = error;
        return o;
    }

    /// <summary>A task that completes once everything appended so far is written.</summary>
    public Task FlushAsync()
    {
        lock (_gate) return _chain;
    }

    public void Flush()
    {
        try { FlushAsync().Wait(); }
        catch (AggregateException) { }
    }

    public void Record(string session, string client, string tool, JsonObject args,
        IEnumerable<string> touched, int ms, bool ok, string? error)
    {
        var entry = Entry(System.DateTimeOffset.UtcNow, session, client, tool, args,
            touched, ms, ok, error);
        Last = McpActivityEntry.FromJson(entry);
        var line = McpRpc.Text(entry) + "\n";
        lock (_gate)
        {
            _chain = _chain.ContinueWith(_ =>
            {
                lock (_io) Append(line);
            }, TaskScheduler.Default);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Free text (markup text, replacement values) is the user's *document content*,
    /// not an outcome — it never lands in the log. Other strings, numbers and booleans
    /// log up to a bound (80 characters per value; 20 items per array, 40 characters
    /// per array string): an enum value or a swatch hex is what happened, not what was said.
    /// </summary>
    public static JsonObject Summarize(JsonObject args)
    {
        var o = new JsonObject();
        foreach (var (k, v) in args)
        {
            if (k is "text" or "markups" or "values") continue;
            if (v is JsonValue jv)
            {
                if (jv.GetValueKind() == JsonValueKind.String)
                    o[k] = Clip(jv.GetValue<string>(), 80);
                else if (jv.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    o[k] = jv.DeepClone();
            }
            else if (v is JsonArray arr && arr.All(x => x is JsonValue jx &&
                (jx.GetValueKind() == JsonValueKind.Number || jx.GetValueKind() == JsonValueKind.String)))
            {
                o[k] = new JsonArray(arr.Take(20)
                    .Select(x => x!.GetValueKind() == JsonValueKind.String
                        ? (JsonNode?)JsonValue.Create(Clip(x.GetValue<string>(), 40))
                        : x.DeepClone()).ToArray());
            }
        }
        return o;
    }

    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>One line on the end, creating the folder first. A failed write drops
    /// the entry.</summary>
    private void Append(string line)
    {
        try
        {
            McpPaths.EnsureFolder(Path.GetDirectoryName(_file));
            _lines ??= System.IO.File.Exists(_file) ? System.IO.File.ReadLines(_file).Count() : 0;
            var fresh = new FileStreamOptions
            {
                Mode = FileMode.Append,
                Access = FileAccess.Write,
                Share = FileShare.ReadWrite,
            };
            if (!OperatingSystem.IsWindows())
                fresh.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var f = new FileStream(_file, fresh))
                f.Write(Encoding.UTF8.GetBytes(line));
            _lines++;
            if (_lines > Cut) CutBack();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Keep the newest <see cref="Kept"/> lines by a write-then-move.</summary>
    private void CutBack()
    {
        var lines = System.IO.File.ReadAllLines(_file).Where(l => l.Length > 0).ToList();
        var kept = lines.Skip(System.Math.Max(0, lines.Count - Kept)).ToList();
        var temp = _file + ".tmp";
        McpPaths.WritePrivate(temp, string.Concat(kept.Select(l => l + "\n")));
        System.IO.File.Move(temp, _file, overwrite: true);
        _lines = kept.Count;
    }

    /// <summary>The last entries, newest first, up to <paramref name="limit"/>; lines
    /// that don't parse are skipped and an unreadable file reads as empty.</summary>
    public IReadOnlyList<McpActivityEntry> Read(int limit = 1000)
    {
        Flush();
        string[] lines;
        lock (_io)
        {
            try { lines = System.IO.File.Exists(_file) ? ReadShared() : []; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        }
        return Parse(lines, limit);
    }

    /// <summary>Opened with FileShare.ReadWrite, so reading doesn't fail while a writer
    /// has the file open for appending.</summary>
    private string[] ReadShared()
    {
        using var f = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var r = new StreamReader(f, Encoding.UTF8);
        return r.ReadToEnd().Split('\n');
    }

    public static IReadOnlyList<McpActivityEntry> Parse(IEnumerable<string> lines, int limit)
    {
        var all = lines.Where(l => l.Length > 0).ToList();
        var result = new List<McpActivityEntry>();
        for (var i = all.Count - 1; i >= 0 && result.Count < limit; i--)
        {
            try
            {
                if (JsonNode.Parse(all[i]) is JsonObject o
                    && McpActivityEntry.FromJson(o) is { } e) result.Add(e);
            }
            catch (JsonException) { }
        }
        return result;
    }
}
