using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Allelin;

/// One open document as a crash/error report sees it: the file (by name, never the path),
/// its size, what the user had on it.
public sealed record CrashDocument(string Name, long? Bytes, int Pages, int Markups, bool Unsaved);

/// Everything a crash record notes: the exception, the moment, the scene, the trail.
public sealed class CrashFacts
{
    public string Kind { get; init; } = "crash";
    public string Exception { get; init; } = "";
    public string AppName { get; init; } = "JalneTro";
    public string Version { get; init; } = "?";
    public string Edition { get; init; } = "";
    public string Platform { get; init; } = "";
    public string Os { get; init; } = "";
    public IReadOnlyList<CrashDocument> Documents { get; init; } = [];
    public IReadOnlyList<string> Memory { get; init; } = [];
    public IReadOnlyList<string> Trail { get; init; } = [];
    public IReadOnlyList<string> PageLog { get; init; } = [];
    public DateTime When { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// The records left for the next session to file. A crash does no I/O beyond this folder — no
/// network, no reading of document content. <see cref="Install"/> wires it in.
/// </summary>
public static class CrashLog
{
    /// Crash records kept in the folder.
    public const int KeptRecords = 10;
    /// The size cap of the app log, where every handled failure is appended.
    public const long ErrorLogBytes = 262144;
    /// The page log: the last PDFium messages the pdf page host forwarded, mirrored into crash records.
    public const int PageLogLines = 40;
    /// The app log's file name.
    public const string ErrorLogName = "errors.log";

    public static string? Folder { get; private set; }

    /// The scene reader — (version, edition, platform, os) — supplied once the app is up;
    /// until then crash reports carry blank environment fields.
    private static Func<(string Version, string Edition, string Platform, string Os)>? _app;

    public static readonly ActionTrail Trail = new(50);

    private static readonly object Gate = new();
    private static readonly Dictionary<object, Func<CrashDocument?>> Docs = [];
    private static readonly Queue<string> PageLines = new();

    /// <summary>
    /// Whatever the user has open, in terms an anonymous reporter may see — name, size, counts, no
    /// path. Each provider is a live probe of its own window; a null one clears the window's slot
    /// (its form just closed).
    /// </summary>
    public static void SetDocument(object key, Func<CrashDocument?>? facts)
    {
        lock (Gate)
        {
            if (facts is null) Docs.Remove(key);
            else Docs[key] = facts;
        }
    }

    /// The open documents, one per window, probed moment by moment. A probe that throws (a form
    /// being torn down as the crash unwinds) contributes nothing rather than losing the record.
    public static IReadOnlyList<CrashDocument> Documents()
    {
        List<Func<CrashDocument?>> probes;
        lock (Gate) probes = [.. Docs.Values];
        var result = new List<CrashDocument>();
        foreach (var probe in probes)
            try { if (probe() is { } d) result.Add(d); }
            catch (Exception) { }
        return result;
    }

    /// Page message types too frequent for the action trail; any other type is noted there
    /// as a "page" action.
    public static readonly IReadOnlySet<string> PageNoise = new HashSet<string>(StringComparer.Ordinal)
    {
        "view", "viewport", "thumbnail", "log", "perf", "shellAsync",
        "linkHover", "presence", "syncStatus", "undoState", "searchProgress",
        "batchProgress", "docToolsProgress", "compareProgress", "overlayProgress",
        "visualSearchProgress", "mcpProgress", "mcpLog",
    };

    public static void NotePageMessage(string? type)
    {
        if (string.IsNullOrEmpty(type) || PageNoise.Contains(type)) return;
        Trail.Record("page", type!);
    }

    /// <summary>
    /// One row for the documents block: the file's name and size at the moment of the crash, its
    /// sheet and markup counts, and whether there are changes no save has carried. Null for a
    /// window with nothing open at all. A null path is a document that was never saved yet.
    /// </summary>
    public static CrashDocument? DescribeDocument(string? path, int pages, int markups, bool dirty)
    {
        if (path is null && pages == 0) return null;
        long? bytes = null;
        try { if (path is not null && File.Exists(path)) bytes = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new CrashDocument(path is null ? "Untitled" : Path.GetFileName(path), bytes,
            pages, markups, dirty);
    }

    /// <summary>
    /// A line for the page log, time-stamped UTC (HH:mm:ss.fff). Flattened to one line, scrubbed
    /// of user paths, with quoted text replaced, capped at 300 characters, filling the same 40
    /// lines a crash record mirrors.
    /// </summary>
    public static void NotePageLog(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        string line = Quoted.Replace(BugReportDiagnostics.ScrubPaths(text!.Replace('\n', ' ')), "\"…\"");
        if (line.Length > 300) line = line[..300] + "…";
        line = DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line;
        lock (Gate)
        {
            PageLines.Enqueue(line);
            while (PageLines.Count > PageLogLines) PageLines.Dequeue();
        }
    }

    public static IReadOnlyList<string> PageLog()
    {
        lock (Gate) return [.. PageLines];
    }

    /// text in quotes from a PDFium message, straight or curly quotes
    private static readonly Regex Quoted = new("\"[^\"]*\"|“[^”]*”", RegexOptions.Compiled);

    /// <summary>The process's memory pressure at crash time, in the report's terms — working set,
    /// peak working set, private bytes, the managed heap, and the machine's own memory load. A
    /// query that fails says "unknown" rather than taking the writer with it.</summary>
    public static IReadOnlyList<string> MemoryLines()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            using var process = Process.GetCurrentProcess();
            return [
                $"Working set: {BugReportText.Size(process.WorkingSet64)} " +
                    $"(peak {BugReportText.Size(process.PeakWorkingSet64)})",
                "Private: " + BugReportText.Size(process.PrivateMemorySize64),
                "Managed heap: " + BugReportText.Size(GC.GetTotalMemory(false)),
                "Memory load: " + BugReportText.Size(info.MemoryLoadBytes) + " of " +
                    BugReportText.Size(info.TotalAvailableMemoryBytes),
            ];
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            PlatformNotSupportedException or System.ComponentModel.Win32Exception)
        {
            return ["unknown"];
        }
    }

    /// <summary>
    /// Everything a record and a share write: kind, exception text, the scene reader's
    /// version/edition/platform/OS, what documents are open and where memory stood, the
    /// action trail, and the page log's last lines.
    /// </summary>
    public static CrashFacts Facts(string kind, object? exception)
    {
        var app = _app?.Invoke() ?? ("?", "", "", "");
        return new CrashFacts
        {
            Kind = kind,
            Exception = exception?.ToString() ?? "(no exception object)",
            Version = app.Version,
            Edition = app.Edition,
            Platform = app.Platform,
            Os = app.Os,
            Documents = Documents(),
            Memory = MemoryLines(),
            Trail = Trail.Lines(),
            PageLog = PageLog(),
            When = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// The record's text, pure from <see cref="CrashFacts"/> so a bundle shares exactly what a
    /// record on disk or in the clipboard carries — one builder, no drift.
    /// </summary>
    public static string Build(CrashFacts f)
    {
        var sb = new StringBuilder();
        sb.Append("JalneTro").Append(f.Kind == "crash" ? " crashed at " : " error at ")
          .Append(f.When.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append('\n');
        sb.Append("App: ").Append(f.AppName).Append(' ').Append(f.Version).Append(" · ").Append(f.Edition)
          .Append(" · ").Append(f.Platform).Append('\n');
        sb.Append("OS: ").Append(f.Os).Append("\n\n");
        sb.Append("== Exception ==\n").Append(BugReportDiagnostics.ScrubPaths(f.Exception).TrimEnd()).Append("\n\n");
        sb.Append("== Documents ==\n");
        if (f.Documents.Count == 0) sb.Append("none open\n");
        foreach (var d in f.Documents)
            sb.Append(d.Name).Append(": ")
              .Append(d.Bytes is { } size ? $"{size} bytes" : "not saved yet")
              .Append(", ").Append(d.Pages).Append(d.Pages == 1 ? " sheet, " : " sheets, ")
              .Append(d.Markups).Append(d.Markups == 1 ? " markup" : " markups")
              .Append(d.Unsaved ? ", unsaved changes" : "").Append('\n');
        sb.Append("\n== Memory ==\n");
        foreach (string line in f.Memory) sb.Append(line).Append('\n');
        sb.Append("\n== Last actions (oldest first) ==\n");
        if (f.Trail.Count == 0) sb.Append("none\n");
        foreach (string line in f.Trail) sb.Append(line).Append('\n');
        sb.Append("\n== Page log (last lines) ==\n");
        if (f.PageLog.Count == 0) sb.Append("none\n");
        foreach (string line in f.PageLog) sb.Append(line).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Writes the record into <paramref name="dir"/> (created if missing), then prunes to
    /// the newest <see cref="KeptRecords"/>. Returns the file written, or null on an I/O
    /// failure — the crash path must never throw. Names sort chronologically (UTC).
    /// </summary>
    public static string? WriteRecord(string dir, string text, DateTime now)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, $"allelin-{now.ToUniversalTime():yyyyMMdd-HHmmss-fff}.txt");
            // No BOM: the reporter's view of the file must not start with U+FEFF.
            File.WriteAllText(file, text, new UTF8Encoding(false));
            Prune(dir, KeptRecords);
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the newest <paramref name="keep"/> crash records, deletes the rest.
    /// Name order is time order — the stamp is fixed-width (UTC) and the sort is ordinal,
    /// so "newest" is defined by the names themselves, never by the file system's clock
    /// or its enumeration order.
    /// </summary>
    public static void Prune(string dir, int keep)
    {
        try
        {
            var old = new DirectoryInfo(dir).GetFiles("allelin-*.txt")
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(keep);
            // A record can vanish between listing and delete, or be locked by a
            // scanner: skip it (the next session prunes again), never throw.
            foreach (var f in old) { try { f.Delete(); } catch (IOException) { } }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Appends one stamped block to the app log, then, once it outgrows its cap,
    /// cuts it back to about half the cap at a line boundary. Best effort: a failure while
    /// logging must never crash the logger.</summary>
    public static void AppendError(string dir, string text, long cap = ErrorLogBytes)
    {
        try
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, ErrorLogName);
            File.AppendAllText(file, text.TrimEnd() + "\n\n", new UTF8Encoding(false));
            var fi = new FileInfo(file);
            if (fi.Length <= cap) return;
            byte[] all = File.ReadAllBytes(file);
            int at = (int)(all.Length - cap / 2);
            while (at < all.Length && all[at] != '\n') at++;
            while (at < all.Length && all[at] == '\n') at++;
            File.WriteAllBytes(file, all.AsSpan(at).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>For a bundle: the error log's tail, the page log's last lines and the last
    /// actions, each under its own heading when it has any.</summary>
    public static IReadOnlyList<string> AppLogLines(string dir)
    {
        var lines = new List<string>();
        var tail = ErrorLogTail(dir);
        if (tail.Count > 0) { lines.Add("-- errors.log (last lines) --"); lines.AddRange(tail); }
        var pageLines = PageLog();
        if (pageLines.Count > 0) { lines.Add("-- page log (last lines) --"); lines.AddRange(pageLines); }
        var trail = Trail.Lines();
        if (trail.Count > 0) { lines.Add("-- last actions --"); lines.AddRange(trail); }
        return lines;
    }

    /// <summary>The error log's tail, empty when there is no log yet.</summary>
    public static IReadOnlyList<string> ErrorLogTail(string dir, int lines = 120) =>
        BugReportDiagnostics.Tail(Path.Combine(dir, ErrorLogName), lines, 400) ?? [];

    /// One writer at a time: a fault during the write (out of memory mid-record) reenters here
    /// rather than fighting itself for the folder.
    private static int _recording;

    /// <summary>Record a fault that escaped, along with the open documents at that
    /// moment. No-op if the folder is unknown. Best effort, never throws.</summary>
    public static void RecordCrash(object? exception)
    {
        if (Folder is null || Interlocked.Exchange(ref _recording, 1) == 1) return;
        try { WriteRecord(Folder, Build(Facts("crash", exception)), DateTime.UtcNow); }
        catch (Exception) { }
        finally { Interlocked.Exchange(ref _recording, 0); }
    }

    /// <summary>Record a handled failure the app did not die from into the error log.
    /// No-op if the folder is unknown. Best effort, never throws.</summary>
    public static void RecordError(string where, object? exception)
    {
        if (Folder is null) return;
        try
        {
            var f = Facts("error", exception);
            string line = f.When.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                + $" {where}: {BugReportDiagnostics.ScrubPaths(f.Exception)}";
            AppendError(Folder, line.Length > 4000 ? line[..4000] + "…" : line);
        }
        catch (Exception) { }
    }

    /// <summary>Fault handlers for the whole process: an unhandled managed fault on any thread
    /// leaves a crash record; a fault in a task nobody observed goes to the error log and is
    /// marked observed. Installs once.</summary>
    public static void Install(string folder, Func<(string, string, string, string)> app)
    {
        if (Folder is not null) return; // once
        Folder = folder;
        _app = app;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => RecordCrash(e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            RecordError("unobserved task", e.Exception);
            e.SetObserved();
        };
    }
}
