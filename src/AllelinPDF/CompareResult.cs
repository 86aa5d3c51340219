/*
 * Turns the comparison script's JSON message into a CompareResult and answers display questions
 * from it: completion properties, whether to show the list, and which sheet to show.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The comparison's report, as the script returns it: the counts of changes
/// by kind, the sheets with changes, the pairs compared, the clouds added,
/// and the pages the changes are on.
/// </summary>
internal sealed record CompareResult(int Count, int Added, int Removed, int Changed, int Sheets, int Pairs, int Clouds, IReadOnlyList<int> Pages)
{
    public static CompareResult Parse(JsonElement m)
    {
        var pages = new List<int>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("pages", out JsonElement arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in arr.EnumerateArray())
            {
                // Non-numbers, values beyond int range and negatives are skipped, not treated as
                // errors.
                if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int n) && n >= 0)
                    pages.Add(n);
            }
        }

        // Counts are read from the nested "report" object, are 0 when it or m is not an object,
        // and negatives are raised to 0.
        int ReportCount(string name) =>
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty("report", out JsonElement report) && report.ValueKind == JsonValueKind.Object
                ? Math.Max(0, PageMessage.Int(report, name))
                : 0;

        return new CompareResult(
            ReportCount("count"),
            ReportCount("added"),
            ReportCount("removed"),
            ReportCount("changed"),
            ReportCount("pages"),
            m.ValueKind == JsonValueKind.Object ? Math.Max(0, PageMessage.Int(m, "pairs")) : 0,
            m.ValueKind == JsonValueKind.Object ? Math.Max(0, PageMessage.Int(m, "clouds")) : 0,
            pages);
    }

    public Dictionary<string, object> CompletedProperties(string scope) => new()
    {
        ["change_count"] = Count,
        ["pair_count"] = Pairs,
        ["cloud_count"] = Clouds,
        ["scope"] = scope
    };

    public bool ShowsList(bool clouded) => Count > 0 && clouded;

    /// <summary>
    /// Null when nothing is listed or the current sheet is listed; otherwise the lowest page, so
    /// Pages [4, 2] on sheet 1 gives 2.
    /// </summary>
    public int? SheetToShow(int currentSheet) =>
        Pages.Count == 0 || Pages.Contains(currentSheet) ? null : Pages.Min();
}
