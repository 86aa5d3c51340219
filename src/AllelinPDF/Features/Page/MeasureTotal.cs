using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A running total over the selection: <c>kind</c> is distance, area, or columns, the <c>text</c> is the
/// finished display string, and <c>n</c> is how many measurements went into it. For <c>columns</c> the reply carries
/// every column in a <c>columns</c> object keyed by id, each with its name, sum and text, and the readout joins the
/// non-zero ones (<c>"Cost $12.00 · Qty 5"</c>).</summary>
internal static class MeasureTotals
{
    /// <summary>The <c>totalsId</c>s of the rows to total. Only measurements are asked; a plain markup has nothing to sum.</summary>
    public static List<string> Ids(IEnumerable<MarkupRow> rows) =>
        rows.Where(r => Measure.IsMeasureType(r.Type)).Select(r => r.TotalsId).ToList();

    /// <summary>The <c>totalsId</c>s of the rows to total — every row when <paramref name="columnSums"/> is on,
    /// otherwise only the measurements.</summary>
    public static List<string> Ids(IEnumerable<MarkupRow> rows, bool columnSums)
    {
        if (!columnSums) return Ids(rows);
        return rows.Select(r => r.TotalsId).ToList();
    }

    /// <summary>JS handing the selection's ids to <c>window.allelin.totals</c>.</summary>
    public static string Script(IEnumerable<string> ids) => Js.Value("totals", new JsonArray(ids.Select(id => (JsonNode?)id).ToArray()));

    /// <summary>JS handing several sets over at once, which come back as one array in the same order.</summary>
    public static string BatchScript(IEnumerable<IEnumerable<string>> sets)
    {
        var arrays = new JsonArray(sets.Select(ids => (JsonNode?)new JsonArray(ids.Select(id => (JsonNode?)id).ToArray())).ToArray()).ToJsonString();
        return "JSON.stringify(" + arrays + ".map(ids => JSON.parse(window.allelin.totals(ids))))";
    }

    /// <summary>Each set's totals from a <see cref="BatchScript"/> reply, or null when the reply is empty, unreadable,
    /// or does not have one entry per set.</summary>
    public static List<List<MeasureTotal>>? ParseBatch(string? json, int count)
    {
        if (string.IsNullOrEmpty(json)) return null;
        JsonNode? root;
        try { root = JsonNode.Parse(json); } catch (System.Text.Json.JsonException) { return null; }
        if (root is not JsonArray sets || sets.Count != count) return null;
        return sets.Select(set => set is JsonArray items ? Read(items) : new List<MeasureTotal>()).ToList();
    }

    /// <summary>Parses the bridge's JSON array into typed totals, skipping any entry that lacks a usable kind and text.
    /// A columns entry without any columns is skipped too.</summary>
    public static List<MeasureTotal> Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new List<MeasureTotal>();
        JsonNode? root;
        try { root = JsonNode.Parse(json); } catch (System.Text.Json.JsonException) { return new List<MeasureTotal>(); }
        return root is JsonArray items ? Read(items) : new List<MeasureTotal>();
    }

    private static List<MeasureTotal> Read(JsonArray items)
    {
        var totals = new List<MeasureTotal>();
        foreach (var obj in items.OfType<JsonObject>())
        {
            try
            {
                var kind = obj["kind"]?.GetValue<string>() ?? string.Empty;
                var text = obj["text"]?.GetValue<string>() ?? string.Empty;
                var n = Count(obj["n"]);
                if (kind == "columns")
                {
                    var columns = ReadColumns(obj["columns"]);
                    if (columns.Count > 0) totals.Add(new MeasureTotal(kind, n, text, columns));
                }
                else if (kind.Length > 0 && text.Length > 0) totals.Add(new MeasureTotal(kind, n, text, null));
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException) { /* value of the wrong type, skip this entry */ }
        }
        return totals;
    }

    private static int Count(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? (int)d : 0;

    /// <summary>The <c>columns</c> object keyed by id, each with its name, sum and finished text. A missing name falls
    /// back to the column's default name, a missing or non-finite sum to 0.</summary>
    private static List<ColumnSum> ReadColumns(JsonNode? columns)
    {
        var all = new List<ColumnSum>();
        if (columns is not JsonObject byId) return all;
        foreach (var (id, node) in byId)
        {
            if (node is not JsonObject v) continue;
            var name = v["name"] is JsonValue nameNode && nameNode.TryGetValue(out string? s) && s.Length > 0 ? s : CustomColumns.DefaultName(id);
            var sum = v["sum"] is JsonValue sumNode && sumNode.TryGetValue(out double d) && double.IsFinite(d) ? d : 0;
            var text = v["text"] is JsonValue textNode && textNode.TryGetValue(out string? t) ? t : string.Empty;
            all.Add(new ColumnSum(id, name, sum, Count(v["n"]), text));
        }
        return all;
    }

    /// <summary>Every total's text in one line, separated like a toolbar readout.</summary>
    public static string Line(IEnumerable<MeasureTotal> totals) =>
        string.Join(" · ", totals.Select(Part).Where(s => s.Length > 0));

    /// <summary>One total's worth: its title in front of its text, or for columns each non-zero column's name and text.</summary>
    private static string Part(MeasureTotal t)
    {
        if (t.Kind == "columns")
            return t.Columns is { } all
                ? string.Join(" · ", all.Where(c => c.Sum != 0 && c.Text.Length > 0).Select(c => $"{c.Name} {c.Text}"))
                : t.Text;
        return $"{t.Title} {t.Text}";
    }

    /// <summary>How many markups there are, as the left end of the readout.</summary>
    public static string CountText(int n) => n == 1 ? "1 markup" : $"{n.ToString(CultureInfo.InvariantCulture)} markups";
}
