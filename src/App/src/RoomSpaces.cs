using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Allelin;

/// <summary>One closed region found on a sheet, proposed as a Space.</summary>
sealed record RoomProposal(
    int Page, string Label, string Name, bool Named, JsonNode? Points,
    string AreaText, string? Skip, string? Existing, bool Use, string Colour);

/// <summary>
/// Create Spaces from Rooms: the floor-plan pre-pass. wwwroot/rooms.js
/// (window.allelin.spaces.fromRooms / addMany, at the view's seam) walks a page's
/// linework until it closes on itself and answers the closed regions with the
/// text inside each, and the shell's <see cref="Spaces"/> layer records them.
/// This is the caller-owned half: the dialog, the pure argument shapes (plain
/// nodes → plain JsonObjects), and the answer parsed at the same seam Spaces.cs
/// uses. Nothing here is the view's code.
/// </summary>
static class RoomSpaces
{
    public const string MenuTitle = "Create Spaces from Rooms…";
    public const string DialogTitle = "Create Spaces from Rooms";
    public const string MenuTip = "Find the rooms the drawing's linework closes and make each a Space named after the text inside it";

    /// <summary>The dialog's scope line: this sheet, or every sheet in the document.</summary>
    public const string ScopeLabel = "Find rooms on:";
    public const string ScopeThis = "This Sheet";
    public const string ScopeAll = "All Sheets";
    public const string ScopeTip = "Look for rooms on the sheet on screen or on every sheet";
    public const string ScopeOneSheetTip = "This document has one sheet";

    /// <summary>The proposals table's column heads and the dialog's words (window.allelin.spaces.fromRooms + addMany, wwwroot/rooms.js).</summary>
    public const string UseColumn = "Create";
    public const string NameColumn = "Name";
    public const string AreaColumn = "Area";
    public const string SheetColumn = "Sheet";
    public const string NoteColumn = "Note";

    /// <summary>The table's read-only caption above it.</summary>
    public const string RowsLabel = "Proposed spaces";

    public const string SkipTip = "A space already covers more than half of this room; tick it to make another anyway";
    public const string Empty = "No closed rooms found. A room is a region the drawing's linework closes (Fill gap closes door openings); one under 20 sq ft at the sheet's scale is left out.";
    public const string Already = "already a Space";
    public const string Stopping = "Stopping after this sheet…";
    public const string CancelTip = "Stop looking for rooms";

    public const string FindBodyScript = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.spaces.fromRooms({ pages });";
    public const string CreateBodyScript = "return window.allelin.spaces.addMany(list).length;";

    /// <summary>The status line while the hidden view walks a page.</summary>
    public static string Looking(bool all) => all ? "Looking for rooms on every sheet…" : "Looking for rooms on this sheet…";

    /// <summary>The line a failed search answers with (the page threw, the sheet or its text did not load); the dialog opens with no rows.</summary>
    public static string Failed(string error) => "Couldn't look for rooms: " + error;

    /// <summary>Elapsed progress while scanning several pages. Counting sheets, not rooms, so it still reads before the first hit.</summary>
    public static string Progress(int done, int total)
    {
        if (total <= 1) return Looking(false);
        return $"Looking for rooms on sheet {Math.Clamp(done + 1, 1, total)} of {total}…";
    }

    /// <summary>The summary after a stopped scan says so; otherwise the counts say the same.</summary>
    public static string StoppedSummary(IReadOnlyList<RoomProposal> rows) => "Stopped. " + Summary(rows);

    /// <summary>The dialog's words for what was looked for (the header status line, wwwroot/rooms.js).</summary>
    public static string Summary(IReadOnlyList<RoomProposal> rows)
    {
        if (rows.Count == 0) return Empty;
        var already = rows.Count(r => r.Skip is not null);
        return $"Found {rows.Count} room{(rows.Count == 1 ? "" : "s")}{(already > 0 ? $", {already} already a Space" : "")}. Each ticked room becomes a Space named after the text inside it (double-click a name to change it), and markups inside take its name. Undo takes them all back off.";
    }

    public static string CreateButton(int count) =>
        count == 1 ? "Create 1 Space" : $"Create {count} Spaces";

    // The accessible label of a row's tick box.
    public static string UseLabel(string name) => "Create " + name;

    /// <summary>The note cell: why a row is skipped and the space already covering it, else blank.</summary>
    public static string Note(RoomProposal p) =>
        p.Skip is not null ? p.Skip + (string.IsNullOrEmpty(p.Existing) ? "" : ": " + p.Existing) : "";

    // --- What the caller does with what it reads back -------------------------

    // The proposals come back as an array (window.allelin.spaces.fromRooms,
    // wwwroot/rooms.js), one per closed region in drawing order, the page's
    // copy of the document coordinates; the loose node parse goes at the same
    // seam Spaces.cs reads a page's spaces at. Unreadable entries drop; no
    // points, none kept.
    public static IReadOnlyList<RoomProposal> Parse(JsonElement value, int existing = 0) =>
        ParseMany([value], existing);

    /// <summary>
    /// Several hidden-page answers in page order. This exposes the same colour
    /// numbering the dialog uses and is pure so the cross-sheet refresh can be
    /// checked without a webview.
    /// </summary>
    public static IReadOnlyList<RoomProposal> ParseMany(
        IEnumerable<JsonElement> answers, int existing = 0)
    {
        var rows = new List<RoomProposal>();
        var count = Math.Max(0, existing);
        foreach (var value in answers)
        {
            JsonNode? node = null;
            try
            {
                node = value.ValueKind == JsonValueKind.String
                    ? JsonNode.Parse(value.GetString() ?? "")
                    : value.ValueKind == JsonValueKind.Object
                        ? JsonNode.Parse(value.GetRawText())
                        : null;
            }
            catch (JsonException) { }
            if (node?["proposals"] is not JsonArray list) continue;
            foreach (var item in list)
                if (item is JsonObject row && row["points"] is JsonArray points && points.Count >= 3)
                {
                    var stated = PageTools.Str(row["name"]).Trim();
                    var skip = row["skip"] is JsonValue k && k.TryGetValue<string>(out var kk) && kk.Length > 0 ? kk : null;
                    var existingWord = row["existing"] is JsonValue l && l.TryGetValue<string>(out var ll) && ll.Length > 0 ? ll : null;
                    rows.Add(new RoomProposal(
                        PageTools.Int(row["page"], 0), PageTools.Str(row["label"]),
                        stated.Length > 0 ? stated : $"Room {rows.Count + 1}",
                        row["named"] is JsonValue b && b.TryGetValue<bool>(out var named) && named,
                        points.DeepClone(), PageTools.Str(row["areaText"]), skip, existingWord,
                        skip is null, Colours[count % Colours.Count]));
                    if (skip is null) count++;
                }
        }
        return rows;
    }

    public sealed record Search(IReadOnlyList<RoomProposal> Rows, string? Error, bool Stopped);

    public static async Task<Search> FindAsync(
        bool all, int page, int sheetCount, int existing,
        Func<JsonObject, Task<PageCallResult>> call,
        Action<string>? progress = null, Func<bool>? stopped = null)
    {
        progress?.Invoke(all && sheetCount > 1 ? Progress(0, sheetCount) : Looking(all));
        if (!all || sheetCount <= 1)
        {
            var one = await call(FindArgs(false, all ? 0 : page));
            return one.Ok
                ? new Search(Parse(one.Value, existing), null, false)
                : new Search([], one.Error, false);
        }

        var answers = new List<JsonElement>();
        for (var index = 0; index < sheetCount; index++)
        {
            if (stopped?.Invoke() == true) return new Search(ParseMany(answers, existing), null, true);
            progress?.Invoke(Progress(index, sheetCount));
            var res = await call(FindArgs(false, index));
            if (!res.Ok) return new Search(ParseMany(answers, existing), res.Error, false);
            answers.Add(res.Value);
        }
        return new Search(ParseMany(answers, existing), null, false);
    }

    /// <summary>A name typed over a row (or left empty, which keeps it), with runs of white space folded and the length capped.</summary>
    public static RoomProposal Renamed(RoomProposal p, string? text)
    {
        var trimmed = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return trimmed.Length == 0 ? p : p with { Name = trimmed.Length > 120 ? trimmed[..120] : trimmed };
    }

    public static int UseCount(IEnumerable<RoomProposal> rows) => rows.Count(r => r.Use);
    public static bool CanCreate(IEnumerable<RoomProposal> rows) => rows.Any(r => r.Use);

    /// <summary>The argument the find call sends: a sheet's 0-based index, or every sheet.</summary>
    public static JsonObject FindArgs(bool all, int page) =>
        new() { ["pages"] = all ? JsonValue.Create("all") : new JsonArray(page) };

    /// <summary>The argument the create call sends: one row per ticked room on any sheet, the page's 0-based index beside each.</summary>
    public static JsonObject CreateArgs(IEnumerable<RoomProposal> rows)
    {
        var list = new JsonArray();
        foreach (var r in rows.Where(r => r.Use))
            list.Add(new JsonObject
            {
                ["page"] = r.Page, ["name"] = r.Name, ["points"] = r.Points?.DeepClone(), ["colour"] = r.Colour
            });
        return new JsonObject { ["list"] = list };
    }

    public static int CreatedCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;

    /// <summary>The colours new spaces take in turn.</summary>
    public static readonly IReadOnlyList<string> Colours = new[] { "#2563C9", "#E5007D", "#00A86B", "#FF6A00", "#7A3FD1", "#00A3C4" };
}
