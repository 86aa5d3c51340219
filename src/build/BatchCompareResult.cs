using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A finished batch comparison, built from the sidecar's compare payload. The counts
/// arrive pre-aggregated in that payload.
/// </summary>
/// <param name="Rows">What was compared, as positional rows.</param>
/// <param name="Totals">The counts: per-status row tallies.</param>
/// <param name="Regions">How many changed areas the run found.</param>
/// <param name="Clouds">How many revision clouds the run stamped.</param>
/// <param name="ReportBytes">The written report's size.</param>
/// <param name="OpenRegions">The changed areas themselves.</param>
/// <param name="Results">The decoded run.</param>
/// <param name="Stage">Which phase the run reports from.</param>
/// <param name="SavedNames">Names of any saved records.</param>
internal sealed record BatchCompareResult(
    bool Cancelled,
    IReadOnlyList<BatchCompareRow> Rows,
    BatchCompareTotals Totals,
    int Regions,
    int Clouds,
    int ReportBytes,
    JsonArray OpenRegions,
    List<BatchResult> Results,
    string Stage = "",
    IReadOnlyList<string> SavedNames = null)
{
    /// <summary>Parses a live <c>compareResult</c> payload (with its counts inline).</summary>
    public static BatchCompareResult Parse(JsonElement value)
    {
        var decoded = BatchResult.Parse(value, out var o);
        return From(decoded, o);
    }

    /// <summary>Builds one from an already-decoded payload.</summary>
    public static BatchCompareResult From(List<BatchResult> results, JsonObject o)
    {
        var rows = new List<BatchCompareRow>();
        foreach (var r in (o["rows"] as JsonArray ?? new()).OfType<JsonObject>())
        {
            rows.Add(new BatchCompareRow(
                Number: Markup.Text(r, "number"),
                Status: Markup.Text(r, "status"),
                File: Markup.Text(r, "file"),
                Page: OptionalInt(r, "page"),
                OtherFile: Markup.Text(r, "otherFile"),
                OtherPage: OptionalInt(r, "otherPage"),
                Counts: new BatchCounts(Int(r, "added"), Int(r, "removed"), Int(r, "changed"))));
        }

        var cancelled = Flag(o, "cancelled");
        var batchRows = rows;
        var totals = BatchCompareTotals.Of(rows);
        var regions = Int(o, "regions");
        var clouds = Int(o, "clouds");
        var report = Int(o, "report");
        var open = o["open"] as JsonArray ?? new JsonArray();
        var batchResults = results;
        var stage = Markup.Text(o, "stage");
        var saved = (o["saved"] as JsonArray ?? new JsonArray())
            .Select(n => (n as JsonValue) is { } v && v.TryGetValue<string>(out var s) ? s : "")
            .Where(s => s.Length > 0).ToList();
        return new BatchCompareResult(cancelled, batchRows, totals, regions, clouds, report, open, batchResults, stage, saved);
    }

    private static bool Flag(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static int Int(JsonObject o, string key)
    {
        double n = Styles.Number(o[key]) ?? 0;
        return double.IsFinite(n) ? (int)n : 0;
    }

    private static int? OptionalInt(JsonObject o, string key)
    {
        double? n = Styles.Number(o[key]);
        return n is double d && double.IsFinite(d) ? (int)d : null;
    }
}
