using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// A length measurement's slope: a gradient (1:12, 8 %, 4.5°) or a rise (3'-6") that gives it a
/// true 3D length. The run's slope is kept as typed in <c>measure.slope</c>, or one per segment
/// in <c>measure.slopes</c> ("" for a flat one); the page reads them and writes back the texts
/// it works out: <c>measureText</c> (the plan length), <c>length3dText</c>, and per segment
/// <c>segmentTexts</c> (<c>{ plan, length3d }</c>).
/// </summary>
internal static class MeasureSlope
{
    /// <summary>One row of the Segments table: the segment's plan length, its slope as typed
    /// ("" when flat) and its 3D length.</summary>
    internal sealed record Segment(string Plan, string Slope, string Length3D);

    /// <summary>What the Slope box shows for a run whose segments slope differently.</summary>
    public const string Mixed = "mixed";

    /// <summary>Whether a markup of this type can slope: the length and polylength measurements.</summary>
    public static bool Applies(string type) => type is "measureLength" or "measurePolylength";

    /// <summary>Whether the Segments table stands in for the Slope box: one markup selected, with
    /// more than one segment.</summary>
    public static bool UsesTable(IReadOnlyList<JsonObject> selected) =>
        selected.Count == 1 && Count(selected[0]) > 1;

    /// <summary>The measurement's segments, in drawing order.</summary>
    public static IReadOnlyList<Segment> Segments(JsonObject markup)
    {
        var texts = markup["segmentTexts"] as JsonArray;
        var slopes = Slopes(markup);
        var run = RunSlope(markup);
        return [.. Enumerable.Range(0, Count(markup)).Select(i =>
        {
            var text = texts is not null && i < texts.Count ? texts[i] as JsonObject : null;
            var slope = slopes is not null ? (i < slopes.Count ? slopes[i] : "") : run;
            return new Segment(Str(text?["plan"]), slope, Str(text?["length3d"]));
        })];
    }

    /// <summary>The run's slope as the Slope box shows it: the run's own, the segments' one slope
    /// when they all share it, <see cref="Mixed"/> when they differ, "" when the run is flat.</summary>
    public static string Text(JsonObject markup)
    {
        if (Slopes(markup) is not { } slopes)
        {
            return RunSlope(markup);
        }

        var distinct = slopes.Distinct(StringComparer.Ordinal).ToList();
        return distinct.Count == 1 ? distinct[0] : Mixed;
    }

    /// <summary>The line under the Segments table: the run's plan length and, once it slopes, its
    /// 3D length.</summary>
    public static string TotalLine(JsonObject markup)
    {
        var plan = Str(markup["measureText"]);
        var length3D = Str(markup["length3dText"]);
        if (plan.Length == 0)
        {
            return "";
        }

        return "Total: " + plan + " plan" + (length3D.Length > 0 ? " · " + length3D + " 3D" : "");
    }

    /// <summary>Whether the text is a slope the page can take: blank (flat), a ratio rise:run
    /// (1:12), a percentage (8 %), an angle below 90° (4.5°), or a rise with its unit (3'-6",
    /// 0.9 m).</summary>
    public static bool Valid(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
        {
            return true;
        }

        if (Ratio.Match(t) is { Success: true } ratio)
        {
            return Amount(ratio.Groups["rise"].Value) is >= 0 && Amount(ratio.Groups["run"].Value) is > 0;
        }

        if (Percent.Match(t) is { Success: true } percent)
        {
            return Amount(percent.Groups["n"].Value) is >= 0;
        }

        if (Degrees.Match(t) is { Success: true } degrees)
        {
            return Amount(degrees.Groups["n"].Value) is >= 0 and < 90;
        }

        var unit = "";
        return Measure.ParseLength(t, ref unit) is not null && unit.Length > 0;
    }

    /// <summary>Gives the whole run one slope (a rise is over the whole run); blank makes it flat.</summary>
    public static void Set(JsonObject markup, string text)
    {
        var measure = MeasureOf(markup);
        measure.Remove("slopes");
        if (text.Trim() is { Length: > 0 } t)
        {
            measure["slope"] = t;
        }
        else
        {
            measure.Remove("slope");
        }
    }

    /// <summary>Gives every segment the same slope or rise; blank makes the whole run flat.</summary>
    public static void ApplyToAll(JsonObject markup, string text)
    {
        var measure = MeasureOf(markup);
        measure.Remove("slope");
        if (text.Trim() is { Length: > 0 } t)
        {
            measure["slopes"] = new JsonArray([.. Enumerable.Repeat(t, Math.Max(1, Count(markup))).Select(s => (JsonNode?)s)]);
        }
        else
        {
            measure.Remove("slopes");
        }
    }

    /// <summary>Gives one segment its own slope or rise. The other segments keep theirs; when the
    /// run had one gradient they keep that (a rise belongs to the whole run, so they go flat).</summary>
    public static void SetSegment(JsonObject markup, int index, string text)
    {
        var count = Count(markup);
        if (index < 0 || index >= count)
        {
            return;
        }

        var run = RunSlope(markup);
        var seed = run.Length > 0 && IsGradient(run) ? run : "";
        var slopes = Slopes(markup)?.ToList() ?? [];
        while (slopes.Count < count)
        {
            slopes.Add(seed);
        }

        slopes[index] = text.Trim();
        var measure = MeasureOf(markup);
        measure.Remove("slope");
        if (slopes.All(s => s.Length == 0))
        {
            measure.Remove("slopes");
        }
        else
        {
            measure["slopes"] = new JsonArray([.. slopes.Take(count).Select(s => (JsonNode?)s)]);
        }
    }

    private static readonly Regex Ratio = new(@"^(?<rise>[\d.,]+)\s*:\s*(?<run>[\d.,]+)$", RegexOptions.CultureInvariant);
    private static readonly Regex Percent = new(@"^(?<n>[\d.,]+)\s*%$", RegexOptions.CultureInvariant);
    private static readonly Regex Degrees = new(@"^(?<n>[\d.,]+)\s*(?:°|deg)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    // A gradient holds for any part of the run; a rise does not.
    private static bool IsGradient(string text)
    {
        var t = text.Trim();
        return Ratio.IsMatch(t) || Percent.IsMatch(t) || Degrees.IsMatch(t);
    }

    // A number, read invariant first and then in the user's culture.
    private static double? Amount(string text) =>
        double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n)
        || double.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out n)
            ? n
            : null;

    // How many segments the measurement has: one fewer than its points.
    private static int Count(JsonObject markup)
    {
        var points = (markup["geometry"] as JsonObject)?["points"] as JsonArray;
        return Math.Max(points is null ? 0 : points.Count - 1, (markup["segmentTexts"] as JsonArray)?.Count ?? 0);
    }

    private static string RunSlope(JsonObject markup) => Str((markup["measure"] as JsonObject)?["slope"]).Trim();

    private static IReadOnlyList<string>? Slopes(JsonObject markup) =>
        (markup["measure"] as JsonObject)?["slopes"] is JsonArray slopes ? [.. slopes.Select(s => Str(s).Trim())] : null;

    private static JsonObject MeasureOf(JsonObject markup)
    {
        if (markup["measure"] is not JsonObject measure)
        {
            markup["measure"] = measure = new JsonObject();
        }

        return measure;
    }

    private static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
