using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// Document ▸ Detect Revisions… - reads the revision table in every sheet's title
/// block (<c>window.allelin.detectRevisions()</c>), shows the revision schedule it found,
/// and builds the arguments that apply the reviewed rows and tag each sheet with its
/// latest revision.
/// </summary>
internal static class DetectRevisions
{
    public const string MenuTitle = "Detect Revisions…";
    public const string DialogTitle = "Detect Revisions";
    public const string MenuTip =
        "Read the revision table in every sheet's title block and propose the revision schedule";
    public const string ReadButton = "Read Revisions…";
    public const string ReadTip =
        "Document ▸ Detect Revisions…: read each sheet's revision from its title block for the Rev column";
    public const string ReadSetTip =
        "Document ▸ Detect Revisions…: read each sheet's revision from its title block, in every file of the set, for the Rev column";
    public const string SetApplyingTitle = "Applying revisions";
    public const string SetDoneTitle = "Revisions applied";
    public const string UseColumn = "Use";
    public const string NumberColumn = "No.";
    public const string DescriptionColumn = "Description";
    public const string DateColumn = "Date";
    public const string SheetsColumn = "Sheets";
    public const string NoteColumn = "Note";
    public const string RowsLabel = "Proposed revisions";
    public const string Looking = "Reading the title blocks…";

    public const string ConflictTip =
        "The sheets that list this number describe or date it differently; the most common reading is proposed (edit it in place)";

    /// <summary>The page command behind Detect.</summary>
    public const string DetectFunction = "detectRevisions";

    /// <summary>The page command behind Apply.</summary>
    public const string ApplyFunction = "applyDetectedRevisions";

    /// <summary>The body script behind Detect: the viewer's <c>window.allelin.detectRevisions</c>.</summary>
    public const string FindBodyScript = "return await window.allelin.detectRevisions({});";

    /// <summary>The body script behind Apply, run with the reviewed rows and sheets.</summary>
    public const string ApplyBodyScript = "return window.allelin.applyDetectedRevisions(o);";

    /// <summary>The body script behind a set-level Detect: the viewer's <c>window.allelin.batch.detectRevisions</c>.</summary>
    public const string SetFindBodyScript = "return await window.allelin.batch.detectRevisions(files);";

    /// <summary>The body script behind the set-level Apply.</summary>
    public const string SetApplyBodyScript =
        "return await window.allelin.batch.applyDetectedRevisions(args, files);";

    public static string Failed(string error) =>
        "Couldn't read the title blocks: " + error;

    public static string LookingSet(int files) =>
        "Reading the title blocks of " + Plural(files, "file") + "…";

    public static string Empty(int read) =>
        "No revision tables found in the title blocks of " + Plural(read, "sheet") +
        ". JalneTro reads rows of a revision number (or a delta), a description and a date in the title block (the bottom-right corner, and the strips along the right and bottom edges); a scanned sheet needs Recognize Text (OCR) first.";

    public static string Summary(DetectedRevisions d, IReadOnlyList<RevisionProposal> rows)
    {
        if (rows.Count == 0) return Empty(d.Read);
        int tagged = d.Sheets.Count(s => s.Numbers.Count > 0);
        int conflicts = rows.Count(r => r.HasConflict);
        // Across a set the row's wording says where each one goes.
        if (d.Sheets.Any(s => s.InSet))
            return $"Found {Plural(rows.Count, "revision")} on {tagged} of {Plural(d.Read, "sheet")} in " +
                $"{Plural(d.Sheets.Where(s => s.InSet).Select(s => s.Key).Distinct().Count(), "file")}" +
                $"{(conflicts > 0 ? ", " + Plural(conflicts, "conflict") : "")}. " +
                "Ticked rows go into the revision schedule of each file whose sheets list them " +
                "(edit a number, description or date in place); each sheet is tagged with its latest " +
                "revision for the Sheet Index and transmittals, and each file is saved (a signed file " +
                "is left as it is).";
        return $"Found {Plural(rows.Count, "revision")} on {tagged} of {Plural(d.Read, "sheet")}" +
            $"{(conflicts > 0 ? ", " + Plural(conflicts, "conflict") : "")}. " +
            "Ticked rows go into the revision schedule (edit a number, description or date in place); " +
            "each sheet is tagged with its latest revision for the Sheet Index and transmittals. " +
            "Edit ▸ Undo takes it all back.";
    }

    /// <summary>The current propagation, "Sheets: A-001 → 2 · A-101 none · A-201 → B", or "".</summary>
    public static string SheetsLine(
        IReadOnlyList<RevisionSheetRead> sheets, IReadOnlyList<RevisionProposal> rows)
    {
        var parts = sheets.Select(s =>
        {
            var cur = CurrentOf(s, rows);
            return cur == null ? s.Name + " none" :
                cur.Date.Length > 0 ? $"{s.Name} → {cur.Number} ({cur.Date})" : s.Name + " → " + cur.Number;
        }).ToList();
        return parts.Count == 0 ? "" :
            "Sheets: " + string.Join(" · ", parts.Take(24)) + (parts.Count > 24 ? " · …" : "");
    }

    public static string ApplyButton(int count) => $"Apply {(count == 1 ? "1 Revision" : $"{count} Revisions")}";
    public static string UseLabel(string number) => "Use revision " + number;

    /// <summary>The names of the sheets that list a row, joined with commas.</summary>
    public static string SheetNames(RevisionProposal r, IReadOnlyList<RevisionSheetRead> sheets) =>
        string.Join(", ", r.Sheets.Select(p =>
            sheets.FirstOrDefault(s => s.Page == p)?.Name ?? $"Sheet {p + 1}"));

    /// <summary>A row's note: which sheets read it differently, or how it differs from the schedule.</summary>
    public static string Note(RevisionProposal r, IReadOnlyList<RevisionSheetRead> sheets)
    {
        if (r.HasConflict)
        {
            var other = r.Variants.FirstOrDefault(v => !Same(v.Description, r.Description) ||
                v.Date != r.Date);
            if (other != null)
            {
                string sheetsOf = string.Join(", ", other.Sheets.Select(p =>
                    sheets.FirstOrDefault(s => s.Page == p)?.Name ?? $"Sheet {p + 1}"));
                string how = !Same(other.Description, r.Description)
                    ? "“" + other.Description + "”" : other.Date;
                return "Differs on " + sheetsOf + ": " + how;
            }
        }
        if (r.ExistingDescription is { } old &&
            (!Same(old, r.Description) || (r.ExistingDate ?? "") != r.Date))
            return old.Length > 0 ? "Schedule has “" + old + "”" : "Replaces the schedule's entry";
        return "";
    }

    static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

    /// <summary>The finder's resolved value, a JSON string or object.</summary>
    public static DetectedRevisions Parse(JsonElement value)
    {
        try
        {
            string? json = value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            return Parse(json);
        }
        catch (InvalidOperationException) { return DetectedRevisions.Empty; }
    }

    /// <summary>
    /// The finder's answer: <c>{"rows":[{"number","description","date","sheets":[p],"use","conflict":[...],
    /// "variants":[{"description","date","sheets":[p]}],"existing":{"description","date"}}],
    /// "sheets":[{"page","sheet","label","numbers":[...],"current","date","file","key","filePage"}],
    /// "read":n}</c>. Unreadable: <see cref="DetectedRevisions.Empty"/>.
    /// </summary>
    public static DetectedRevisions Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return DetectedRevisions.Empty;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return DetectedRevisions.Empty;
            var rows = new List<RevisionProposal>();
            foreach (var r in o["rows"] as JsonArray ?? new JsonArray())
            {
                if (r is not JsonObject ro) continue;
                string number = PageTools.Str(ro["number"]).Trim();
                if (number.Length == 0) continue;
                var conflicts = (ro["conflict"] as JsonArray ?? new JsonArray())
                    .Select(PageTools.Str).Where(s => s.Length > 0).ToList();
                var alts = (ro["variants"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(v => new RevisionVariant(
                        PageTools.Str(v["description"]), PageTools.Str(v["date"]), ParsePages(v["sheets"])))
                    .ToList();
                var ex = ro["existing"] as JsonObject;
                rows.Add(new RevisionProposal(
                    number, PageTools.Str(ro["description"]), PageTools.Str(ro["date"]),
                    ParsePages(ro["sheets"]),
                    (ro["use"] is not JsonValue u || !u.TryGetValue<bool>(out bool use)) || use,
                    conflicts, alts,
                    ex == null ? null : PageTools.Str(ex["description"]),
                    ex == null ? null : PageTools.Str(ex["date"])));
            }
            var sheets = new List<RevisionSheetRead>();
            foreach (var s in o["sheets"] as JsonArray ?? new JsonArray())
            {
                if (s is not JsonObject so) continue;
                var numbers = (so["numbers"] as JsonArray ?? new JsonArray())
                    .Select(PageTools.Str).Where(x => x.Length > 0).ToList();
                string label = PageTools.Str(so["sheet"]);
                sheets.Add(new RevisionSheetRead(
                    PageTools.Int(so["page"], 0), label.Length > 0 ? label : null,
                    PageTools.Str(so["label"]), numbers, PageTools.Str(so["current"]),
                    PageTools.Str(so["date"]),
                    PageTools.Str(so["file"]), PageTools.Str(so["key"]),
                    PageTools.Int(so["filePage"], -1)));
            }
            return new DetectedRevisions(rows, sheets, PageTools.Int(o["read"], sheets.Count));
        }
        catch (JsonException) { return DetectedRevisions.Empty; }
    }

    internal static IReadOnlyList<int> ParsePages(JsonNode? n) => n is JsonArray a
        ? a.Select(x => PageTools.Int(x, -1)).Where(i => i >= 0).ToList()
        : Array.Empty<int>();

    /// <summary>The latest ticked revision a sheet lists, or null: its current.</summary>
    public static RevisionProposal? CurrentOf(
        RevisionSheetRead sheet, IReadOnlyList<RevisionProposal> rows) => sheet.Numbers
        .Select(n => rows.FirstOrDefault(r => r.Use && Revisions.SameNumber(r.Number, n)))
        .Where(r => r != null)
        .OrderBy(r => r!.Number, Comparer<string>.Create(Revisions.Compare))
        .LastOrDefault();

    /// <summary>A row after an in-place edit of its number, description or date (whitespace collapsed, length capped).</summary>
    public static RevisionProposal Edited(RevisionProposal r, string column, string text)
    {
        string v = string.Join(' ', (text ?? "").Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries));
        return column switch
        {
            NumberColumn when v.Length > 0 =>
                r with { Number = v.Length > 12 ? v[..12] : v },
            DescriptionColumn => r with { Description = v.Length > 200 ? v[..200] : v },
            DateColumn => r with { Date = v.Length > 40 ? v[..40] : v },
            _ => r
        };
    }

    public static int UseCount(IEnumerable<RevisionProposal> rows) => rows.Count(r => r.Use);
    public static bool CanApply(IEnumerable<RevisionProposal> rows) =>
        rows.Any(r => r.Use && r.Number.Length > 0);

    /// <summary>
    /// The page command's argument: the reviewed rows and the sheet list. When the detected
    /// rows are passed too, each number a sheet read is mapped from its place in the detected
    /// rows to the reviewed row at the same place.
    /// </summary>
    public static JsonObject ApplyArgs(
        IReadOnlyList<RevisionProposal> rows, IReadOnlyList<RevisionSheetRead> sheets,
        IReadOnlyList<RevisionProposal>? detected = null)
    {
        var jrows = new JsonArray();
        foreach (var r in rows)
            jrows.Add(new JsonObject
            {
                ["number"] = r.Number, ["description"] = r.Description,
                ["date"] = r.Date, ["use"] = r.Use
            });
        var jsheets = new JsonArray();
        foreach (var s in sheets)
        {
            var keys = s.Numbers.Select(n =>
            {
                if (detected == null) return n;
                int i = detected.ToList().FindIndex(r => Revisions.SameNumber(r.Number, n));
                return i < 0 || i >= rows.Count ? n : rows[i].Number;
            });
            var js = new JsonObject
            {
                ["page"] = s.Page,
                ["numbers"] = new JsonArray(keys.Select(n => (JsonNode)n).ToArray())
            };
            if (s.Sheet != null) js["sheet"] = s.Sheet;
            if (s.InSet) { js["key"] = s.Key; js["filePage"] = s.FilePage; }
            jsheets.Add(js);
        }
        return new JsonObject
        {
            ["o"] = new JsonObject { ["rows"] = jrows, ["sheets"] = jsheets }
        };
    }

    /// <summary>The set-level page command's argument: one entry per open file.</summary>
    public static JsonObject SetFindArgs(IEnumerable<JsonObject> files) =>
        new() { ["files"] = new JsonArray(files.Select(f => (JsonNode)f).ToArray()) };

    /// <summary>
    /// The set-level apply's arguments: the <c>o</c> object of <see cref="ApplyArgs"/>,
    /// taken out of the given object (an empty object when it has none).
    /// </summary>
    public static JsonObject SetApplyArgs(JsonObject answer)
    {
        if (answer["o"] is not JsonObject basis) return new JsonObject();
        answer.Remove("o");
        return basis;
    }

    /// <summary>
    /// One set-level apply's report: how many sheets and files were updated, the files left
    /// as they were (digitally signed: saving would invalidate the signature), and the files
    /// that failed.
    /// </summary>
    public static (string Title, string Text) SetReport(
        IReadOnlyList<BatchResult> results, JsonObject extra, string? error)
    {
        if (error is not null) return ("Applying revisions failed", error);
        int files = PageTools.Int(extra["files"], 0);
        int sheets = PageTools.Int(extra["sheets"], 0);
        var signed = (extra["signed"] as JsonArray ?? new JsonArray())
            .Select(PageTools.Str).Where(s => s.Length > 0).ToList();
        string text = $"Tagged {Plural(sheets, "sheet")} and updated the revision schedule of {Plural(files, "file")}, each saved.";
        if (signed.Count > 0)
            text += "\n\nLeft as they were (digitally signed; saving would invalidate the signature): " +
                string.Join(", ", signed.Take(8)) + (signed.Count > 8 ? ", …" : "") + ".";
        text += SetText.Failures(results.Where(r => !signed.Contains(r.Name)).ToList());
        if (SetText.Cancelled(results))
            text += "\n\nStopped after the file in hand; the files after it were not changed.";
        return (SetDoneTitle, text);
    }

    /// <summary>(entries written, sheets that had a read, current ("" = none read)), from the JSON answer.</summary>
    public static (int Entries, int Sheets, string Current) Applied(JsonElement value)
    {
        try
        {
            string? json = value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            if (json != null && JsonNode.Parse(json) is JsonObject o)
                return (PageTools.Int(o["entries"], 0), PageTools.Int(o["sheets"], 0),
                    PageTools.Str(o["current"]));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        return (0, 0, "");
    }
}
