using System.Text.Json;
using System.Text.Json.Nodes;


namespace Allelin;

#region Second-pane state

/// <summary>
/// The decisions Split View makes about the second pane, with no WebView2 and no
/// windows in them.
/// </summary>
internal sealed class SplitState
{
    /// <summary>The open orientation, or null when the split is closed.</summary>
    public SplitOrientation? Orientation { get; private set; }

    public bool IsOpen => Orientation is not null;

    /// <summary>True once the second surface reported ready.</summary>
    public bool SecondReady { get; set; }

    /// <summary>True once the second pane has been seeded with the current document.</summary>
    public bool Seeded { get; set; }

    public bool FocusedSecond { get; set; }

    /// <summary>The other document drawn in the second pane. Null is a mirror of the
    /// first pane, which is Split View's own mode.</summary>
    public string? OtherFile { get; set; }

    public string? DocPath { get; set; }

    /// <summary>A structural change is owed to the second pane.</summary>
    public bool StructureStale { get; set; }

    /// <summary>The document has structural changes that have not yet been saved.</summary>
    public bool SheetsUnsaved { get; private set; }

    /// <summary>The second pane is holding for a structural reload to finish.</summary>
    public bool ReloadPending { get; private set; }

    /// <summary>The view link between the two panes.</summary>
    public bool Sync { get; set; }

    /// <summary>Whether the sheets follow along with the view link.</summary>
    public bool SyncSheets { get; set; }

    /// <summary>The offset between the two panes, set by the nudges.</summary>
    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }
    public bool HasOffset => OffsetX != 0 || OffsetY != 0;

    /// <summary>Mirrors delivered to the second pane and not yet confirmed.</summary>
    public int Mirrored { get; set; }

    /// <summary>The second pane's mirror bookkeeping, reset with it.</summary>
    public MirrorBook Book { get; } = new();

    /// <summary>Opens toward <paramref name="orientation"/>, returning false when it is open
    /// already — a second Split View only changes the orientation.</summary>
    /// <param name="otherFile">The document the second pane is opened on. Null is the mirror
    /// of the first pane.</param>
    public bool Open(SplitOrientation orientation, string? otherFile = null)
    {
        if (IsOpen)
        {
            Orientation = orientation;
            return false;
        }
        Reset();
        Orientation = orientation;
        OtherFile = otherFile;
        // Unsaved structural edits are owed to the new second pane.
        StructureStale = SheetsUnsaved;
        return true;
    }

    public void Reset()
    {
        Orientation = null;
        StructureStale = false;
        ReloadPending = false;
        FocusedSecond = false;
        Seeded = false;
        SecondReady = false;
        OtherFile = null;
        DocPath = null;
        SyncSheets = false;
        Sync = false;
        OffsetX = OffsetY = 0;
        Mirrored = 0;
        Book.Reset();
    }

    /// <summary>Sets the unsaved-structure flag from the relayed pages, markups and
    /// saved messages.</summary>
    public void NoteStructure(string type, string reason, bool dirty)
    {
        if (type == "pages" || type == "slipSheet" || (type == "markups" && reason is "flatten" or "recovered"))
            SheetsUnsaved = true;
        else if (type == "saved" && !dirty)
            SheetsUnsaved = false;
    }

    /// <summary>Marks the second pane as mid-reload for a renumbering, when it mirrors the
    /// first pane and is ready. Returns whether the hold was taken.</summary>
    public bool BeginReloadHold(bool renumbers)
    {
        if (!renumbers || OtherFile is not null || !SecondReady)
            return false;
        ReloadPending = true;
        return true;
    }

    /// <summary>Ends a reload hold. Returns true when the pane was on hold.</summary>
    public bool EndReloadHold()
    {
        var was = ReloadPending;
        ReloadPending = false;
        return was;
    }

    /// <summary>True when a batch from the second pane arrives while it is mid-reload.</summary>
    public bool DropsSecondBatch(bool fromSecond) => fromSecond && ReloadPending;

    /// <summary>A document is about to be read on both surfaces — the pane is no longer
    /// seeded, and its mirror bookkeeping starts a new seed.</summary>
    public void BeginLoad()
    {
        Seeded = false;
        Book.BeginSeed();
    }

    public bool ShowOther(string? file, string? primaryPath, Func<string, string, bool> samePath)
    {
        OtherFile = file is not null
            && (primaryPath is null || !samePath(file, primaryPath)) ? file : null;
        if (!FocusedSecond)
            return false;
        FocusedSecond = false;
        return true;
    }

    /// <summary>The pane that has focus changed. Reports it — and, with no second
    /// document, says the tool should move to the newly focused pane.</summary>
    public bool FocusChanged(bool second, out bool takeTool)
    {
        takeTool = false;
        if (second == FocusedSecond)
            return false;
        FocusedSecond = second;
        takeTool = OtherFile is null;
        return true;
    }

    /// <summary>The sheet toggle moved. Turning it on turns the link on with it.</summary>
    public void SetSyncSheets(bool on) { SyncSheets = on; if (on) Sync = true; }

    /// <summary>Moves the second pane's offset by one step at this zoom, or clears it when
    /// both deltas are zero, and turns the link on if it was off.</summary>
    public SplitNudgeResult Nudge(double dx, double dy, double zoom)
    {
        double step = SplitNudges.Step(zoom);
        if (dx == 0 && dy == 0)
        {
            OffsetX = OffsetY = 0;
        }
        else
        {
            OffsetX -= dx * step;
            OffsetY -= dy * step;
        }

        // A nudge works on linked views, so it turns the link on if it was off.
        if (Sync)
            return SplitNudgeResult.Aligned;
        Sync = true;
        return SplitNudgeResult.SyncTurnedOn;
    }
}

/// <summary>The four keys that nudge the second pane. Step scales inversely with
/// zoom: four screen pixels at any zoom, with a floor when the view is far in.</summary>
internal static class SplitNudges
{
    public sealed record Item(string Title, string Action, double Dx, double Dy);

    public static readonly IReadOnlyList<Item> All =
    [
        new("Nudge Second Pane Left", "split-nudge-left", -1, 0),
        new("Nudge Second Pane Right", "split-nudge-right", 1, 0),
        new("Nudge Second Pane Up", "split-nudge-up", 0, -1),
        new("Nudge Second Pane Down", "split-nudge-down", 0, 1),
    ];

    public static double Step(double zoom) => Math.Max(0.5, 4 / Math.Max(zoom, 0.01));
}
#endregion

#region Pairing

/// <summary>
/// The second pane's mirror bookkeeping — what it has seen, what its seed covers, and
/// what waits for a seed — kept together so no caller prunes one and not the others.
/// </summary>
internal sealed class MirrorBook
{
    const int MaxSeen = 4096;

    readonly HashSet<(int From, long Seq)> _seen = [];
    readonly Queue<(int From, long Seq)> _order = new();
    readonly Dictionary<int, long> _covered = new();
    readonly List<(int From, long Seq, string Script)> _queue = [];

    /// <summary>Which seed this is — bumped every time the pane's reading is replaced.</summary>
    public int Generation { get; private set; }

    /// <summary>Mirrors held until a seed covers them.</summary>
    public int Queued => _queue.Count;

    /// <summary>Cleared when the second document goes away.</summary>
    public void Reset()
    {
        Generation = 0;
        BeginSeed();
        Generation = 0;
    }

    /// <summary>Forgets what belongs to the pane's previous reading and starts a new
    /// generation.</summary>
    public void BeginSeed()
    {
        Generation++;

        _seen.Clear();
        _order.Clear();
        // Covered resets as Seen does — its sequences belong to the pane's previous reading.
        _covered.Clear();
        // The queue's mirrors are about the previous document too.
        _queue.Clear();
    }

    /// <summary>Records the highest sequence a seed covers for one sender.</summary>
    public void Covered(int from, long seq) => _covered[from] = Math.Max(seq, _covered.GetValueOrDefault(from));

    /// <summary>Whether a mirror is new: not covered by the seed and not seen before.</summary>
    public bool Accept(int from, long seq)
    {
        if (from <= 0 || seq <= 0 || seq <= _covered.GetValueOrDefault(from))
            return false;
        if (!_seen.Add((from, seq)))
            return false;
        _order.Enqueue((from, seq));
        if (_order.Count > MaxSeen)
            _seen.Remove(_order.Dequeue());
        return true;
    }

    /// <summary>The sender a mirror is relayed under — the second pane's own sender is
    /// offset by its seed generation.</summary>
    public int RelayFrom(int from) => from != 2 ? from
        : from + 100 * Math.Max(0, Generation - 1);

    /// <summary>Holds a mirror until the reading it applies to arrives.</summary>
    public void Enqueue(int from, long seq, string script) => _queue.Add((from, seq, script));

    /// <summary>Empties the queue, returning in order the scripts of the mirrors the seed
    /// does not cover.</summary>
    public IReadOnlyList<string> Drain()
    {
        var held = _queue.Where(q => q.Seq > _covered.GetValueOrDefault(q.From)).Select(q => q.Script).ToList();
        _queue.Clear();
        return held;
    }
}
#endregion

#region WebMessages

/// <summary>
/// The scripts Split View evaluates in the panes.
/// </summary>
internal static class SplitScripts
{
    /// <summary>Reads the pane's current view.</summary>
    public const string Current = "JSON.stringify(window.allelin.viewsync.current())";
    /// <summary>Has the pane announce its current view.</summary>
    public const string Announce = "window.allelin.viewsync.announce(); 0";
    /// <summary>Returns the first pane to its own role with the view link off.</summary>
    public const string ClosePrimary = "window.allelin.viewsync.setRole({ \"pane\": 1, \"role\": \"primary\", \"mirror\": false }); " +
        "window.allelin.setViewSync({ \"on\": false }); 0";
    /// <summary>Names and opens a document, returning the page the pane was on before.</summary>
    public const string OpenBody = "window.allelin.setDocumentName(name); const before = window.allelin.state.pageIndex; await window.allelin.open(url); return before";
    /// <summary>Takes the primary's role and returns its seed data.</summary>
    public const string SeedPrimaryBody = "window.allelin.viewsync.setRole({ pane: 1, role: 'primary', mirror: true }); return window.allelin.viewsync.seedData()";
    public const string SeedSecondBody = "return window.allelin.viewsync.seed(data)";
    public const string SnapshotBody = "return await window.allelin.viewsync.snapshot()";
    static string Num(double v) => !double.IsFinite(v) ? "0" : v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Takes a relayed batch to the viewsync adapter, tagged with its sender and
    /// sequence — "meta" and "layout" ride along when there are any.</summary>
    public static string Receive(string? opsJson, int from, long seq, string? metaJson,
        long? layout = null)
    {
        var done = new System.Text.StringBuilder("window.allelin.viewsync.receive(");
        // A batch that arrived without operations is an empty batch, not a parse failure.
        done.Append(string.IsNullOrWhiteSpace(opsJson) ? "[]" : opsJson)
            .Append(", { \"reason\": \"mirror\", \"from\": ")
            .Append(from.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Append(", \"seq\": ")
            .Append(seq.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(metaJson))
            done.Append(", \"meta\": ").Append(metaJson);
        // The view counter of the document the gesture is of, where there is one.
        if (layout is { } lv)
            done.Append(", \"layout\": ").Append(lv.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return done.Append(" }); 0").ToString();
    }

    /// <summary>Copies a viewChanged message without its type, leaving the message
    /// itself untouched.</summary>
    public static string ViewOf(System.Text.Json.Nodes.JsonObject message)
    {
        var copy = (System.Text.Json.Nodes.JsonObject)message.DeepClone();
        copy.Remove("type");
        return copy.ToJsonString();
    }

    /// <summary>Has a pane follow this view, shifted by the offset between the two —
    /// negated when the second pane leads.</summary>
    public static string Follow(string viewJson, double offsetX, double offsetY, bool secondLeads) =>
        "window.allelin.viewsync.follow(" + viewJson +
        ", { \"dx\": " + Num(offsetX * (secondLeads ? -1 : 1)) +
        ", \"dy\": " + Num(offsetY * (secondLeads ? -1 : 1)) + " }); 0";

    /// <summary>Sets the view link and its sheets toggle directly.</summary>
    public static string SetViewSync(bool on, bool sheets) =>
        "window.allelin.setViewSync({ \"on\": " + (on ? "true" : "false") +
        ", \"sheets\": " + (sheets ? "true" : "false") + " }); 0";

    /// <summary>Switches the pane to a tool unless it already has it, then announces its view.</summary>
    public static string TakeTool(string tool) => "if (window.allelin.overlay.tool !== " + Js.Arg(tool) + ") window.allelin.setTool(" + Js.Arg(tool) + "); window.allelin.viewsync.announce(); 0";

    /// <summary>The script that brings a ready second pane up to the host's role and settings.</summary>
    public static string SecondReady(bool other, bool pro, string? author, bool snap,
        IReadOnlyDictionary<string, bool> snapSources, bool invert, string? defaultScaleJson,
        double depth, string? depthUnit, bool showCollaborators, string? standardsCall = null)
    {
        var s = new System.Text.StringBuilder();
        s.Append(SecondRole(other, pro));
        s.Append(" window.allelin.setAuthor(").Append(Js.Arg(author)).Append("); ")
        .Append("window.allelin.").Append(SnapModel.Call(snap, snapSources)).Append(";")
        .Append(" window.allelin.setInvertDrawing(").Append(invert ? "true" : "false").Append(");");
        // The default scale, and the depth with its unit, only where set.
        if (!string.IsNullOrEmpty(defaultScaleJson))
            s.Append(" window.allelin.setDefaultScale(").Append(defaultScaleJson).Append(");");
        if (depth > 0)
            s.Append(" window.allelin.setDefaultDepth(").Append(Num(depth)).Append(", ").Append(Js.Arg(depthUnit)).Append(");");
        // Presence is on by default, so only its off needs sending.
        if (!showCollaborators)
            s.Append(" window.allelin.setPresenceVisible(false);");
        if (!string.IsNullOrEmpty(standardsCall))
            s.Append(' ').Append(standardsCall);
        return s.Append(" 0").ToString();
    }

    /// <summary>The second pane's role and read-only state.</summary>
    public static string SecondRole(bool other, bool pro) =>
        "window.allelin.viewsync.setRole({ \"pane\": 2, \"role\": \"" + (other ? "other" : "secondary") + "\" }); " +
        // Another document, or a cell without Pro, is read-only in the second pane.
        "window.allelin.setReadOnly(" + (other || !pro ? "true" : "false") + ");";

    /// <summary>setReadOnly machinery; see SecondRole above.</summary>
    public static string SecondReadOnly(bool on) =>
        "window.allelin.setReadOnly(" + (on ? "true" : "false") + "); 0";

    // The argument objects of the open and seed bodies above.
    public static JsonObject OpenArgs(string url, string name) => new() { ["url"] = url, ["name"] = name };

    public static JsonObject SeedArgs(string data) => new() { ["data"] = data };

    /// <summary>Returns to a page, clamped to the document that is open.</summary>
    public static string GoTo(int page) => "window.allelin.goTo(Math.max(0, Math.min(" + page.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", window.allelin.state.pageCount - 1))); 0";

    /// <summary>What a seed is recorded as covering — the sender and the sequence — when its
    /// JSON begins with them; null otherwise.</summary>
    public static (int From, long Seq)? SeedCoverage(string? seedJson)
    {
        if (string.IsNullOrEmpty(seedJson))
            return null;
        var m = System.Text.RegularExpressions.Regex.Match(seedJson,
            "^\\s*\\{\\s*\"from\"\\s*:\\s*(\\d+)\\s*,\\s*\"seq\"\\s*:\\s*(\\d+)");
        return m.Success
            && int.TryParse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture, out var from)
            && long.TryParse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, out var seq)
                ? ((int From, long Seq)?)(from, seq)
                : null;
    }
}

/// <summary>The second pane's documents, served by token rather than by path. Bytes and
/// paths live here under their token; GET only.</summary>
internal sealed class SplitDocuments
{
    // The body of the response to a mutating request.
    public const string Refusal = "The second pane of Split View never writes the file; save from the first pane.";

    readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    readonly Dictionary<string, byte[]> _blobs = new(StringComparer.Ordinal);

    // A file already on disk is served by its path.
    public string RegisterFile(string path)
    {
        var token = NewId();
        _files[token] = path;
        return token;
    }

    // One blob at a time; the latest wins.
    public string RegisterBytes(byte[] data)
    {
        _blobs.Clear();
        var token = NewId();
        _blobs[token] = data;
        return token;
    }

    /// <summary>The file or bytes a token serves, null when it serves nothing.</summary>
    public (string? Path, byte[]? Bytes)? Resolve(string? id)
    {
        if (id is null)
            return null;
        if (_blobs.TryGetValue(id, out var bytes))
            return (null, bytes);
        if (_files.TryGetValue(id, out var path))
            return (path, null);
        return null;
    }

    /// <summary>Whether a token this layer minted is still served.</summary>
    public bool Owns(string? id) => id is not null && (_blobs.ContainsKey(id) || _files.ContainsKey(id));

    public void Clear()
    {
        _files.Clear();
        _blobs.Clear();
    }

    /// <summary>The status a request is answered with — GETs serve, nothing else writes
    /// or changes anything. The body of every mutating response is <see cref="Refusal"/>.</summary>
    public static int StatusFor(string? method) => (method ?? "GET").ToUpperInvariant() switch
    {
        "GET" or "HEAD" => 200,
        "OPTIONS" => 204,
        _ => 403,
    };

    static string NewId() => Guid.NewGuid().ToString("N");
}
#endregion
