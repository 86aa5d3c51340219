using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// One markup's rows plus the ordered column set and the number of files.
internal sealed record SetRowsResult(List<MarkupRow> Rows, List<ColumnDef> Columns, int Files);

/// Builds the page-side totals scripts for sets of names and parses their replies.
internal static class SetTotals
{
    private const string Gs = "\x01";

    /// Names inside sets are `<key>\x01<name>`; a name without the separator
    /// goes under openKey ("" when null). One object per set, key → names.
    public static List<JsonObject> Groups(IEnumerable<IEnumerable<string>> sets, string openKey) => [.. sets.Select(names =>
    {
        var g = new JsonObject();
        foreach (var nm in names)
        {
            var i = nm.IndexOf(Gs, StringComparison.Ordinal);
            var key = i < 0 ? openKey ?? "" : nm[..i];
            var rel = i < 0 ? nm : nm[(i + 1)..];
            if (g[key] is not JsonArray arr) g[key] = arr = [];
            arr.Add(rel);
        }
        return g;
    })];

    /// Call of the page's totals function with the groups, the files and the open key.
    public static string Script(IEnumerable<IEnumerable<string>> sets, IEnumerable<string> files, string openKey)
        => "window.allelin.batch.totals(" + new JsonArray(Groups(sets, openKey).Select(g => (JsonNode)g).ToArray()).ToJsonString() + ", "
           + new JsonArray(files.Select(f => (JsonNode)f).ToArray()).ToJsonString() + ", " + JsonSerializer.Serialize(openKey ?? "") + ")";

    /// One totals call per file, results collected in file order into a JSON array.
    public static string IndexScript(IEnumerable<(string file, IEnumerable<string> names)> files) =>
        "JSON.stringify(" + new JsonArray(files.Select(f =>
        {
            var o = new JsonObject { [f.file] = new JsonArray(f.names.Select(i => (JsonNode)i).ToArray()) };
            return (JsonNode)o;
        }).ToArray()).ToJsonString() +
        ".map(function (g) { return JSON.parse(window.allelin.batch.totals([g], [Object.keys(g)[0]], '')" +
        ")[0]; }))";

    /// Always `count` groups; blank or unparseable JSON, a non-array value or a
    /// non-array element leaves the affected groups empty.
    public static List<List<SetIndexTotal>> ParseIndex(string? json, int count)
    {
        var groups = Enumerable.Range(0, count).Select(_ => new List<SetIndexTotal>()).ToList();
        if (string.IsNullOrEmpty(json)) return groups;
        try
        {
            if (JsonNode.Parse(json) is not JsonArray arr) return groups;
            for (var k = 0; k < arr.Count && k < count; k++)
                if (arr[k] is JsonArray row)
                    foreach (var t in MeasureTotals.Parse(row.ToJsonString()))
                        groups[k].Add(new SetIndexTotal(t.Kind, t.Count, t.Text));
        }
        catch (JsonException) { }
        return groups;
    }
}
