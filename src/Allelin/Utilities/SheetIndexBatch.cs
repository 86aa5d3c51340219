using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// What running the drawing index needs doing over a set, kept free of the window so it
// can be proved without one: the scripted calls the browser runs (detection is read, Apply
// changes), the arguments each call carries, and the outcome read off the answers.
internal static class SheetIndexBatch
{
    // What the host asks for (so a wiring test can match them without the window).
    public const string Function = "sheetIndex.detect";
    public const string DetectBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.sheetIndex.detect({ sheets }));";
    public const string CoverBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.sheetIndex.detect({}));";
    public const string ApplyBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.sheetIndex.apply(o));";
    public const string SheetInfoBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.batch.runAll(files, 'sheetInfo', args, { save: 'changed' })";
    public const string PrintFunction = "batch.finishPrint";
    public const string TransmittalFunction = "batch.transmittal";
    // The three functions this window calls, as one expression so the startup probe can answer
    // with a single script evaluation.
    public const string DetectScript = "JSON.stringify([!!(window.allelin && window.allelin.sheetIndex && typeof window.allelin.sheetIndex.detect === 'function'), !!(window.allelin && window.allelin.batch && typeof window.allelin.batch.finishPrint === 'function'), !!(window.allelin && window.allelin.batch && typeof window.allelin.batch.transmittal === 'function')])";

    public static (bool SheetIndex, bool Print, bool Transmittal) ParseDetect(string? json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json)
                && JsonNode.Parse(json) is JsonArray { Count: >= 3 } a)
            {
                bool Flag(int i) { return a[i] is JsonValue jv && jv.TryGetValue<bool>(out var v) && v; }
                return (Flag(0), Flag(1), Flag(2));
            }
        }
        catch (JsonException) { }
        return (false, false, false);
    }

    public static JsonObject DetectArgs(IEnumerable<IndexSheet> sheets)
    {
        return new JsonObject
        {
            ["sheets"] = new JsonArray(sheets.Select(s => s.ToJson() as JsonNode).ToArray())
        };
    }

    /// <summary>The sheets as the strip/set model holds them, for the current-document path.</summary>
    public static IReadOnlyList<IndexSheet> DocumentSheets(DocumentModel model, string? file, int count)
    {
        return Enumerable.Range(0, count).Select(i => new IndexSheet(
            Key: "", File: file, Index: i,
            Label: model.PageInfo(i) is { } info ? Markup.Text(info, "label") : "",
            Title: model.TitleFor(i),
            Rev: SheetRev(model, i),
            SheetScale: (model.PageInfo(i)?["sheet"] as JsonValue)?.TryGetValue<string?>(out var s) == true ? s : null)).ToList();
    }

    public static string SheetRev(DocumentModel model, int index)
    {
        var entry = model.PageInfo(index);
        if (entry is null) return "";
        return Markup.Text(entry, "rev");
    }

    // The rows as sent and as read back — one shape either way ({number, title, rev, date}), so a
    // detection can be replayed by the tests without a browser.
    public static JsonObject RowJson(IndexRow r)
    {
        return new JsonObject
        {
            ["number"] = r.Number, ["title"] = r.Title, ["rev"] = r.Rev, ["date"] = r.Date
        };
    }

    public static JsonArray RowsJson(IEnumerable<IndexRow> rows)
    {
        return new JsonArray(rows.Select(r => RowJson(r) as JsonNode).ToArray());
    }

    public static JsonObject ApplyArgs(
        IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool titles, bool reorder)
    {
        var used = rows.Where(r => r.Use).ToList();
        var perIndexRow = new JsonArray(used.Select(r => r.Match is { } m && m >= 0 && m < sheets.Count
            ? sheets[m].Ref as JsonNode : null).ToArray());
        return new JsonObject
        {
            ["o"] = new JsonObject
            {
                ["rows"] = RowsJson(used),
                ["matches"] = perIndexRow,
                ["titles"] = titles,
                ["reorder"] = reorder
            }
        };
    }

    public static IndexOutcome ReadApplied(JsonElement value, string error, IndexOutcome plan)
    {
        plan.Error = error;
        if (value.ValueKind == JsonValueKind.Object)
        {
            plan.Labelled = PageMessage.Int(value, "labelled");
            plan.Titled = PageMessage.Int(value, "titled");
            plan.Moved = PageMessage.Int(value, "moved");
        }
        return plan;
    }

    /// <summary>One file's entry for the sheetInfo batch: the labels and titles to set in it.</summary>
    public static JsonObject SheetInfoFile(JsonObject file, SheetIndexModel.FileShare share)
    {
        file["args"] = new JsonObject
        {
            ["labels"] = new JsonObject(share.Labels.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value))),
            ["titles"] = new JsonObject(share.Titles.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value)))
        };
        return file;
    }

    // Fold the per-file answers into the outcome: files that failed are named instead of going
    // uncounted.
    public static void AddSetResults(IndexOutcome outcome, IReadOnlyList<BatchResult> results)
    {
        foreach (var r in results)
        {
            outcome.Labelled += r.Int("labels");
            outcome.Titled += r.Int("titles");
        }
        outcome.Files = results.Count(r => r.Saved);
        var failed = SetText.Failures(results).Trim();
        if (failed.Length > 0) outcome.Error = failed;
    }
}
