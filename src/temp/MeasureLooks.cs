using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The measurement tools' properties dialog: its combo lists and hover texts, which rows a tool shows,
/// and the patches its choices produce.
/// </summary>
internal static class MeasureLooks
{
    /// <summary>Every look, in the combo's order: plain, or drawn as a dimension.</summary>
    public static readonly IReadOnlyList<(string Title, bool Dimension)> Looks =
    [
        ("Plain", false),
        ("Dimension", true),
    ];

    /// <summary>Where the caption sits relative to the value.</summary>
    public static readonly IReadOnlyList<(string Title, string Value)> LabelPlaces =
    [
        ("On the line", "inline"),
        ("Above the line", "above"),
    ];

    /// <summary>Whether a radius reads as a radius or a diameter.</summary>
    public static readonly IReadOnlyList<(string Title, bool Value)> RadiusShows =
    [
        ("Radius", false),
        ("Diameter", true),
    ];

    /// <summary>How the radius tool takes its points.</summary>
    public static readonly IReadOnlyList<(string Title, string Value)> RadiusPicks =
    [
        ("Centre, then edge", "center"),
        ("Three points on arc", "arc"),
    ];

    /// <summary>The ends a measurement's line can carry.</summary>
    public static readonly IReadOnlyList<(string Title, string Value)> Endings =
    [
        ("None", "none"),
        ("Open arrow", "openArrow"),
        ("Closed arrow", "closedArrow"),
        ("Circle", "circle"),
        ("Square", "square"),
        ("Slash", "slash"),
        ("Butt", "butt"),
    ];

    public const string StyleTip =
        "Dimension: extension lines at both ends, ticks or arrows (Start / End), the value on or above the line";
    public const string PickTip =
        "How the Radius tool takes its points: the centre then a point on the circle, or three points on an arc";
    public const string OffsetTip =
        "How far the dimension line sits from the measured points, in points (negative: the other side)";

    public const string StraightenTip = "Make every arc segment straight again (Option-click while drawing makes one)";
    public const string StraightenText = "Straighten";

    /// <summary>A sane offset window — far beyond a drawing's size, so a typo cannot send the line off the world.</summary>
    public const double MaxOffset = 2000;

    /// <summary>Which rows a tool's dialog shows.</summary>
    public sealed record Rows(bool Style, bool Text, bool Offset, bool Show, bool Pick, bool Ends, bool Arcs, bool FontSize, bool Scale)
    {
        /// <summary>Whether any row shows.</summary>
        public bool Any => Style || Text || Offset || Show || Pick || Ends || Arcs;
    }

    /// <summary>The rows a tool's dialog shows, from its tool (and, for length, its look).</summary>
    public static Rows RowsFor(string type, bool dimension, int arcs, bool toolDefaults)
    {
        var length = type == "measureLength";
        var radius = type == "measureRadius";
        return new(
            Style: length,
            Text: length && dimension,
            Offset: length && dimension,
            Show: radius,
            Pick: radius && toolDefaults,
            Ends: length || radius || type == "measurePolylength",
            Arcs: arcs > 0 && !toolDefaults,
            FontSize: Measure.IsMeasureType(type),
            Scale: type.StartsWith("measure", StringComparison.Ordinal) && type != "measureAngle");
    }

    /// <summary>
    /// Switching dimensions on adopts the drafting defaults — ticks at both ends — unless the
    /// user has already chosen ends.
    /// </summary>
    public static JsonObject StylePatch(bool dimension, string? lineStart, string? lineEnd)
    {
        var patch = new JsonObject
        {
            ["dimension"] = dimension,
        };
        if (dimension && (lineStart ?? "none") == "none" && (lineEnd ?? "none") == "none")
        {
            patch["lineStart"] = "slash";
            patch["lineEnd"] = "slash";
        }
        return patch;
    }
    public static JsonObject LabelPlacePatch(int index) =>
        new() { ["labelPlace"] = LabelPlaces[Math.Clamp(index, 0, LabelPlaces.Count - 1)].Value };
    public static JsonObject ShowPatch(int index) =>
        new() { ["diameter"] = RadiusShows[Math.Clamp(index, 0, RadiusShows.Count - 1)].Value };
    public static JsonObject PickPatch(int index) =>
        new() { ["radiusPick"] = RadiusPicks[Math.Clamp(index, 0, RadiusPicks.Count - 1)].Value };
    public static JsonObject EndPatch(string key, int index) =>
        new() { [key] = Endings[Math.Clamp(index, 0, Endings.Count - 1)].Value };

    /// <summary>The offset the user typed: points, a trailing "pt" tolerated. Invariant first, then the culture.</summary>
    public static double? ParseOffset(string text, System.Globalization.CultureInfo? culture = null)
    {
        var trimmed = text.Replace("pt", "", StringComparison.OrdinalIgnoreCase).Trim();
        if (!double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            && !double.TryParse(trimmed, System.Globalization.NumberStyles.Float, culture ?? System.Globalization.CultureInfo.CurrentCulture, out value))
        {
            return null;
        }
        return double.IsFinite(value) && Math.Abs(value) <= MaxOffset ? value : null;
    }

    /// <summary>The offset as the dialog shows it — in the user's culture, the way they would type it.</summary>
    public static string OffsetText(double offset, System.Globalization.CultureInfo? culture = null) =>
        (double.IsFinite(offset) ? offset : 0).ToString("0.##", culture ?? System.Globalization.CultureInfo.CurrentCulture);

    public static int StyleIndex(bool dimension) => dimension ? 1 : 0;
    public static int LabelPlaceIndex(string? value) => value == "above" ? 1 : 0;
    public static int RadiusPickIndex(string? value) => value == "arc" ? 1 : 0;
    public static int EndingIndex(string? value) =>
        System.Math.Max(0, Endings.ToList().FindIndex(e => e.Value == (value ?? "none")));

    /// <summary>
    /// Flatten the measurement's arc segments back to straight ones by dropping the geometry's bulges.
    /// Geometry without bulges is left unchanged.
    /// </summary>
    public static void Straighten(JsonObject markup)
    {
        if (markup["geometry"] is JsonObject geometry)
        {
            geometry.Remove("bulges");
        }
    }
}
