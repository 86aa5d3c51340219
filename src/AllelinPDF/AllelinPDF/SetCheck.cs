using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One check of a set, as the page reported it. <see cref="Raw"/> is the object the page pushed
/// back, less its per-file results: the export forwards it with the findings as they stand now.
/// </summary>
/// <param name="Findings">What was found, in sheet order.</param>
/// <param name="Files">How many files were read.</param>
/// <param name="Sheets">How many sheets were read.</param>
/// <param name="Index">Where the set's sheet index came from, or "none".</param>
/// <param name="Cancelled">True when the check was stopped early.</param>
/// <param name="Raw">The whole answer, for the export to forward.</param>
internal sealed record CheckReport(IReadOnlyList<CheckFinding> Findings, int Files, int Sheets, string Index,
    bool Cancelled, JsonObject Raw)
{
    /// <summary>A report with nothing in it — the panel's state before a check has run.</summary>
    public static CheckReport Empty { get; } =
        new([], 0, 0, "none", false, new JsonObject());

    /// <summary>
    /// The report with the given findings ignored (on) or put back (off).
    /// </summary>
    /// <param name="keys">The findings' keys.</param>
    /// <param name="on">true to leave them out, false to put them back.</param>
    /// <returns>The new report.</returns>
    public CheckReport WithIgnored(IEnumerable<string> keys, bool on)
    {
        var set = new HashSet<string>(keys, StringComparer.Ordinal);
        return this with
        {
            Findings = Findings.Select(f => set.Contains(f.Key) ? f with { Ignored = on } : f).ToList(),
        };
    }

    /// <summary>
    /// The answer the page pushed back, with the findings as they stand now (ignored flags
    /// included).
    /// </summary>
    /// <returns>The JSON.</returns>
    public JsonObject ToJson()
    {
        var o = (JsonObject)Raw.DeepClone();
        o["findings"] = new JsonArray(Findings.Select(f => (JsonNode)f.ToJson()).ToArray());
        return o;
    }
}
