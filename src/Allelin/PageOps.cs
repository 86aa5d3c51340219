using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Actions that change pages: turning them, taking them out, reordering, inserting.</summary>
internal static class PageOps
{
    // ---- Page script calls ----------------------------------------------------------------------

    public const string RotateBody = "return await window.allelin.rotatePages(indexes, degrees);";
    public const string DeleteBody = "return await window.allelin.deletePages(indexes);";
    public const string MoveBody = "return await window.allelin.movePages(indexes, to);";
    public const string InsertBody = "return await window.allelin.insertPages(source, at);";
    public const string LikeBody = "return await window.allelin.insertSheetLike(o);";
    public const string ExtractBody = "return await window.allelin.extractPages(indexes);";

    // ---- Titles ---------------------------------------------------------------------------------

    public const string RotateRightTitle = "Rotate Right";
    public const string RotateLeftTitle = "Rotate Left";
    public const string InsertTitle = "Insert Pages…";
    public const string InsertContextTitle = "Insert Pages After…";
    public const string MoveToContextTitle = "Move To…";
    public const string LikeTitle = "Another Sheet Like This";

    // ---- Messages -------------------------------------------------------------------------------

    public const string SyncRefusedTitle = "Sheets can't be changed on this sync server";

    public const string SyncRefusedBody =
        "This document is synced through an older sync server that keeps only markup changes, so a " +
        "sheet that turns, moves or disappears can't be sent. Extract Sheets… still works. Ask " +
        "whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect " +
        "Document) to reorganise its sheets; the project then stops following this file.";

    public const string FailedTitle = "Couldn't change the sheets";

    public const string DeleteAllTitle = "Can't delete every sheet";
    public const string DeleteAllBody = "A document needs at least one sheet. Deselect one and try again.";

    public const string DeleteButton = "Delete";
    public const string MoveButton = "Move";
    public const string InsertDialogNote = "Every page of the PDF you choose goes in after the sheet, with its markups.";
    public const string InsertButton = "Insert";

    public const string ExtractNote = "A new PDF of the sheets, markups included. This document stays as it is.";

    // ---- Key hints in the menu ------------------------------------------------------------------

    public const string RotateRightKey = "Ctrl+R";
    public const string RotateLeftKey = "Ctrl+L";

    /// <summary>The page function a command calls.</summary>
    public static string FunctionFor(SheetCommand command) => command switch
    {
        SheetCommand.RotateRight or SheetCommand.RotateLeft => "rotatePages",
        SheetCommand.MoveUp or SheetCommand.MoveDown or SheetCommand.MoveTo => "movePages",
        SheetCommand.Delete => "deletePages",
        SheetCommand.InsertAfter => "insertPages",
        SheetCommand.LikeAfter => "insertSheetLike",
        _ => "extractPages",
    };

    /// <summary>The argument object for insertSheetLike: the options plus where they go — straight
    /// after the sheet they copy.</summary>
    public static JsonObject LikeArgs(int like) => new()
    {
        ["o"] = new JsonObject { ["like"] = like, ["at"] = like + 1 },
    };

    /// <summary>The JSON value that names a sheet: what its manifest entry said, else where it stands
    /// now.</summary>
    public static JsonNode? SheetRef(JsonObject? page, int index)
    {
        if (page?["sheet"] is JsonValue value && value.TryGetValue(out string? name) && name.Length > 0) return JsonValue.Create(name);
        return JsonValue.Create(index);
    }

    /// <summary>The names or positions of the sheets the command acts on.</summary>
    public static JsonArray Refs(IEnumerable<int> sheets, Func<int, JsonObject?> pageOf)
        => new([.. sheets.Select(i => SheetRef(pageOf(i), i))]);

    /// <summary>The references of the sheets not in the selection, in document order.</summary>
    public static IReadOnlyList<JsonNode> RestRefs(IReadOnlyList<int> sheets, int count, Func<int, JsonObject?> pageOf)
        => [.. Enumerable.Range(0, count).Where(i => !sheets.Contains(i)).Select(i => SheetRef(pageOf(i), i))];

    /// <summary>Where the destination dialog's <c>k</c>-th entry puts the selected sheets — before the
    /// named row, or at the end when the entry is past the other sheets.</summary>
    public static JsonObject MoveDestination(IReadOnlyList<JsonNode> restRefs, int k)
        => k >= 0 && k < restRefs.Count
            ? new() { ["before"] = restRefs[k].DeepClone() }
            : new() { ["end"] = true };

    /// <summary>The argument object for the commands that vary in nothing but which sheets they name.</summary>
    public static JsonObject RefArgs(JsonArray refs) => new() { ["indexes"] = refs.DeepClone() };

    /// <summary>The argument object for movePages: the names plus where the block goes.</summary>
    public static JsonObject MoveArgs(JsonArray refs, JsonNode to) => new() { ["indexes"] = refs.DeepClone(), ["to"] = to.DeepClone() };

    /// <summary>The argument object for insertPages, placing the source after the named sheet.</summary>
    public static JsonObject InsertAfterArgs(string source, JsonNode afterRef)
        => new() { ["source"] = source, ["at"] = new JsonObject { ["after"] = afterRef.DeepClone() } };

    // ---- Argument objects -----------------------------------------------------------------------

    public static JsonArray Indexes(IEnumerable<int> sheets) => new([.. sheets.Select(i => (JsonNode)i)]);

    public static JsonObject RotateArgs(IEnumerable<int> sheets, bool right)
        => new() { ["indexes"] = Indexes(sheets), ["degrees"] = right ? 90 : -90 };

    public static JsonObject IndexArgs(IEnumerable<int> sheets) => new() { ["indexes"] = Indexes(sheets) };

    /// <summary>The argument object for movePages by position.</summary>
    public static JsonObject MoveArgs(IEnumerable<int> sheets, int to) => new() { ["indexes"] = Indexes(sheets), ["to"] = to };

    public static JsonObject InsertArgs(string source, int at) => new() { ["source"] = source, ["at"] = at };

    // ---- Targets --------------------------------------------------------------------------------

    /// <summary>The sheets to act on — the selection in document order, or the current sheet when
    /// nothing is selected.</summary>
    public static IReadOnlyList<int> Targets(IEnumerable<int> selected, int current)
    {
        List<int> marked = [.. selected.Where(i => i >= 0).Distinct().OrderBy(i => i)];
        return marked.Count > 0 ? marked : [Math.Max(0, current)];
    }

    // ---- Enabling -------------------------------------------------------------------------------

    /// <summary>True when a command must be turned away because the document is synced live on a server
    /// that does not take page operations. Extract is always allowed.</summary>
    public static bool RefusedWhileSynced(SheetCommand command, bool synced, bool live = true, bool serverTakesSheets = false)
        => synced && live && !serverTakesSheets && command != SheetCommand.Extract;

    public static bool RefusedWhileSynced(SheetCommand command, SyncLink? link, SyncStatus? status)
        => RefusedWhileSynced(command, link is not null, status?.State == "live", status?.PageOps ?? false);

    /// <summary>Where a run of sheets goes when moved one row up (toward the first), or null when it
    /// already starts at the top.</summary>
    public static int? MoveUpTarget(IReadOnlyList<int> sheets) => sheets.Count > 0 && sheets[0] > 0 ? sheets[0] - 1 : null;

    /// <summary>Where a run of sheets goes when moved one row down (toward the last), or null when none can.</summary>
    public static int? MoveDownTarget(IReadOnlyList<int> sheets, int count)
    {
        if (sheets.Count == 0) return null;
        int limit = count - sheets.Count;
        int to = RowsAbove(sheets, sheets[^1]) + 1;
        return to <= limit ? to : null;
    }

    /// <summary>The position movePages inserts a moved block at, for a drop that shows it *between* two
    /// rows — the number of the sheets that will be above the block once it is taken out.</summary>
    public static int DropTarget(IReadOnlyCollection<int> moved, int row) => RowsAbove(moved, row);

    private static int RowsAbove(IReadOnlyCollection<int> moved, int row)
        => Enumerable.Range(0, Math.Max(0, row)).Count(i => !moved.Contains(i));

    /// <summary>The entries of the destination list — every sheet not being moved, then "At the End" —
    /// and the entry the selection currently stands at.</summary>
    public static (IReadOnlyList<string> Targets, int Initial) MoveToChoices(IReadOnlyList<int> sheets, int count, Func<int, string> label)
    {
        List<int> rest = [.. Enumerable.Range(0, count).Where(i => !sheets.Contains(i))];
        return ([.. rest.Select(i => string.Format(System.Globalization.CultureInfo.CurrentCulture, "Before {0} · {1}", i + 1, label(i))), "At the End"], Math.Min(RowsAbove(sheets, sheets.Count > 0 ? sheets[0] : 0), rest.Count));
    }

    /// <summary>The rows the sheets occupy after the move, for the selection to follow.</summary>
    public static IReadOnlyList<int> SelectionAfterMove(int to, int moved) => [.. Enumerable.Range(to, moved)];

    // ---- The reply ------------------------------------------------------------------------------

    /// <summary>What the page function sends back once a change is committed.</summary>
    /// <remarks>Fields the reply leaves out come back null or empty.</remarks>
    public static PagesChanged Parse(System.Text.Json.JsonElement m)
    {
        List<int?> order = [];
        if (m.ValueKind == System.Text.Json.JsonValueKind.Object && m.TryGetProperty("order", out System.Text.Json.JsonElement raw) && raw.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (System.Text.Json.JsonElement item in raw.EnumerateArray())
                order.Add(item.ValueKind == System.Text.Json.JsonValueKind.Number && item.TryGetInt32(out int i) && i >= 0 ? i : null);
        }

        HashSet<int> rotated = [];
        if (m.ValueKind == System.Text.Json.JsonValueKind.Object && m.TryGetProperty("rotated", out System.Text.Json.JsonElement set) && set.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (System.Text.Json.JsonElement item in set.EnumerateArray())
                if (item.ValueKind == System.Text.Json.JsonValueKind.Number && item.TryGetInt32(out int index) && index >= 0) rotated.Add(index);
        }

        return new(PageMessage.Str(m, "reason"), Optional(m, "count"), order, rotated, Optional(m, "current"));
    }

    private static int? Optional(System.Text.Json.JsonElement m, string name)
        => m.ValueKind == System.Text.Json.JsonValueKind.Object && m.TryGetProperty(name, out System.Text.Json.JsonElement value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out int number) ? number : null;

    // ---- Menu titles ----------------------------------------------------------------------------
    // Titles carry the count, so the author knows what the command will take before pressing it.

    /// <summary>"Sheet" for one, "N Sheets" for more.</summary>
    public static string Sheets(int n)
        => n > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} Sheets", n) : "Sheet";

    /// <summary>The title of a move command, singular or plural.</summary>
    public static string MoveTitle(SheetCommand command, int n) => command switch
    {
        SheetCommand.MoveUp => n > 1 ? "Move Sheets Up" : "Move Sheet Up",
        SheetCommand.MoveDown => n > 1 ? "Move Sheets Down" : "Move Sheet Down",
        _ => n > 1 ? "Move Sheets To…" : "Move Sheet To…",
    };

    public static string DeleteTitle(int n)
        => n > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "Delete {0} Sheets…", n) : "Delete Sheet…";

    public static string ExtractTitle(int n)
        => n > 1 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "Extract {0} Sheets…", n) : "Extract Sheets…";

    public static string ExtractContextTitle(int n) => "Extract " + Sheets(n) + "…";

    public static string DeleteContextTitle(int n) => "Delete " + Sheets(n) + "…";

    /// <summary>How one sheet is named: its label in quotes, else by where it stands.</summary>
    public static string SheetName(string label, int index)
        => string.IsNullOrWhiteSpace(label) ? $"sheet {index + 1}" : "“" + label.Trim() + "”";

    /// <summary>The title of the confirmation a destructive command puts up first.</summary>
    public static string DeleteConfirmTitle(IReadOnlyList<int> sheets, Func<int, string> name)
        => sheets.Count == 1 ? "Delete " + name(sheets[0]) + "?" : $"Delete {sheets.Count} sheets?";

    /// <summary>The body of that confirmation — the markups that go with the sheets, and that Undo
    /// brings the pages back.</summary>
    public static string DeleteConfirmBody(int sheets, int markups, string? project = null)
    {
        string them = sheets == 1 ? "it" : "them";
        string gone = markups == 0 ? "" : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} markup{1} on {2} go{3} too. ", markups, markups == 1 ? "" : "s", them, markups == 1 ? "es" : "");
        string back = project is null
            ? $"Edit ▸ Undo brings {them} back until you close the document; saving writes the file without {them}."
            : $"The document is synced: {(sheets == 1 ? "it goes" : "they go")} for everyone in {project}. Edit ▸ Undo brings {them} back for everyone until you close the document.";
        return gone + back;
    }

    /// <summary>How many of these markups sit on the sheets the command is about to remove.</summary>
    public static int MarkupsOn(IEnumerable<JsonObject> markups, IReadOnlyCollection<int> sheets)
        => markups.Count(m => Markup.Type(m) != "unknown" && sheets.Contains(Markup.Page(m)));

    /// <summary>The title of the destination dialog.</summary>
    public static string MoveToTitle(IReadOnlyList<int> sheets, Func<int, string> name)
        => sheets.Count == 1 ? "Move " + name(sheets[0]) : $"Move {sheets.Count} Sheets";

    /// <summary>The prompt of that dialog — neutral about which way the sheets are going.</summary>
    public static string MoveToPrompt(int n) => "Where should " + (n == 1 ? "it" : "they") + " go?";

    /// <summary>The title of the Insert Pages dialog.</summary>
    public static string InsertDialogTitle(string afterName) => "Insert Pages after " + afterName;

    /// <summary>The title of the Extract Sheets dialog — one sheet is named, more are counted.</summary>
    public static string ExtractDialogTitle(IReadOnlyList<int> sheets, Func<int, string> name)
        => "Extract " + (sheets.Count == 1 ? name(sheets[0]) : $"the {sheets.Count} selected sheets");

    /// <summary>The suggested filename for an extraction: the document's name plus the sheet's label or
    /// the sheet count, with characters a filename cannot carry replaced.</summary>
    public static string ExtractFileName(string documentPath, IReadOnlyList<int> sheets, Func<int, string> label)
    {
        string stem = Path.GetFileNameWithoutExtension(documentPath);
        string title = sheets.Count == 1 ? label(sheets[0]) : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} sheets", sheets.Count);
        string joined = (stem + " " + title).Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars()) joined = joined.Replace(invalid, '-');
        return joined + ".pdf";
    }
}
