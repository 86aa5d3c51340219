/*
 * Reads, checks, clamps and writes the five hatch fields of a shape style held as JSON. Menu
 * position 0 means no hatch, and positions 1 onward follow Patterns in order, so Titles, Index,
 * IdAt and PatternPatch all share that offset. The readers fall back to a default and clamp
 * whatever the JSON holds, while Problem rejects out-of-range values instead of clamping them.
 * Each patch builder returns a small object holding the one field it names, and CopyInto copies a
 * StyleView's hatch fields only when a pattern is set.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The shape styles' <c>hatch</c> fields - a hatch laid over a shape's fill, in a named <c>pattern</c>, tinted <c>hatchColor</c>,
/// sized, angled and weighted. <c>null</c> hatch is off.
/// </summary>
internal static class Hatches
{
    /// <summary>
    /// Order matters here: a pattern's menu index is its position in this list plus one, so
    /// reordering the list changes which id a given menu index resolves to.
    /// </summary>
    public static readonly IReadOnlyList<HatchPattern> Patterns =
    [
        new("diagonal", "Diagonal"),
        new("diagonal2", "Diagonal (other way)"),
        new("crosshatch", "Crosshatch"),
        new("horizontal", "Horizontal"),
        new("vertical", "Vertical"),
        new("grid", "Grid"),
        new("dots", "Dots"),
        new("sand", "Sand"),
        new("concrete", "Concrete"),
        new("earth", "Earth"),
        new("gravel", "Gravel"),
        new("brick", "Brick"),
        new("block", "Block"),
        new("tile", "Tile"),
        new("tile45", "Tile (diagonal)"),
        new("wood", "Wood"),
        new("insulation", "Insulation"),
        new("steel", "Steel"),
        new("glass", "Glass")
    ];

    public static readonly string[] Keys = ["hatch", "hatchColor", "hatchScale", "hatchAngle", "hatchWidth"];

    public const string NoneTitle = "None", Title = "Hatch", ScaleTitle = "Hatch scale", AngleTitle = "Hatch angle",
        ColourTitle = "Hatch colour", WeightTitle = "Hatch weight", Tip = "Hatch over the fill", ScaleTip = "The hatch's size",
        AngleTip = "The hatch's angle in degrees, 0 to 180", ColourTip = "Hatch colour (until set, the stroke colour)",
        WeightTip = "The hatch's line weight in points, 0.05 to 6";

    /// <summary>The scale multipliers offered for selection.</summary>
    public static readonly double[] Scales = [0.25, 0.5, 0.75, 1, 1.5, 2, 3, 4, 6, 8];

    /// <summary>
    /// Entry 0 is NoneTitle, which keeps these titles aligned with the numbers from Index and the
    /// input to IdAt.
    /// </summary>
    public static IReadOnlyList<string> Titles { get; } =
        new[] { NoneTitle }.Concat(Patterns.Select(p => p.Name)).ToArray();
    public static IReadOnlyList<string> ScaleTitles { get; } = Scales.Select(ScaleName).ToArray();

    public static readonly IReadOnlySet<string> Types = new HashSet<string>(StringComparer.Ordinal)
    {
        "rect", "ellipse", "polygon", "cloud", "text", "callout", "measureArea", "measureVolume",
        "revcloud", "dynamicfill", "cloudCallout"
    };
    /// <summary>
    /// The value "multiple" is accepted as well as the listed types.
    /// </summary>
    public static bool Applies(string? type) => type is not null && (Types.Contains(type) || type == "multiple");

    /// <summary>
    /// An unknown id is shown as itself rather than as None.
    /// </summary>
    public static string PatternTitle(string? id) =>
        string.IsNullOrEmpty(id) ? NoneTitle : Patterns.FirstOrDefault(p => p.Id == id)?.Name ?? id;

    /// <summary>
    /// Returns 0 for null or empty, the pattern's position plus one when the id is found, and -1
    /// when it is not. For example, "crosshatch" gives 3.
    /// </summary>
    public static int Index(string? id)
    {
        if (string.IsNullOrEmpty(id)) return 0;
        for (var i = 0; i < Patterns.Count; i++)
            if (Patterns[i].Id == id) return i + 1;
        return -1;
    }

    /// <summary>
    /// This is the inverse of Index. Index 0 or any out-of-range index gives null, so PatternPatch
    /// then writes a null hatch, which turns the hatch off.
    /// </summary>
    public static string? IdAt(int index) => index >= 1 && index <= Patterns.Count ? Patterns[index - 1].Id : null;

    /// <summary>The name for a scale - "1×", "0.5×", "1.5×" - with two decimals at most.</summary>
    public static string ScaleName(double v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "×";

    /// <summary>
    /// Non-finite input falls back to each field's default. Angles are also rounded to whole
    /// degrees, so 22.6 becomes 23.
    /// </summary>
    public static double ClampScale(double v) => double.IsFinite(v) ? Math.Clamp(v, 0.25, 8) : 1;
    public static double ClampAngle(double v) => double.IsFinite(v) ? Math.Clamp(Math.Round(v), 0, 180) : 0;
    public static double ClampWidth(double v) => double.IsFinite(v) ? Math.Clamp(v, 0.05, 6) : 0.5;

    /// <summary>The nearest <see cref="Scales"/> entry to a value.</summary>
    public static int ScaleIndex(double v)
    {
        v = ClampScale(v);
        var best = 0;
        // Because the comparison is strict, a tie keeps the earlier entry. For example, 1.25 is
        // 0.25 away from both 1 and 1.5, so index 3 (the value 1) wins.
        for (var i = 1; i < Scales.Length; i++)
            if (Math.Abs(Scales[i] - v) < Math.Abs(Scales[best] - v)) best = i;
        return best;
    }

    /// <summary>The width's menu name, two decimals at most - "0.05", "0.5", "1", with no trailing zeros.</summary>
    public static string WidthName(double v) => (Math.Round(v * 100) / 100).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty string counts as no hatch, the same as a missing field.
    /// </summary>
    public static string? Id(JsonNode? style) => Styles.Text(style?["hatch"]) is { Length: > 0 } id ? id : null;
    public static string? Colour(JsonNode? style) => Styles.Colour(style?["hatchColor"]);
    public static double Scale(JsonNode? style) => ClampScale(Styles.Number(style?["hatchScale"]) ?? 1);
    public static double Angle(JsonNode? style) => ClampAngle(Styles.Number(style?["hatchAngle"]) ?? 0);
    public static double Width(JsonNode? style) => ClampWidth(Styles.Number(style?["hatchWidth"]) ?? 0.5);
    public const double MinScale = 0.25, MaxScale = 8, DefaultScale = 1,
        MinAngle = 0, MaxAngle = 180, DefaultAngle = 0, AngleStep = 15,
        MinWidth = 0.05, MaxWidth = 6, DefaultWidth = 0.5, WidthStep = 0.25;

    public static JsonObject PatternPatch(int index) => new() { ["hatch"] = IdAt(index) };
    /// <summary>
    /// An out-of-range index is clamped to the nearer end of Scales, so 12 gives 8.
    /// </summary>
    public static JsonObject ScalePatch(int index) => new() { ["hatchScale"] = Scales[Math.Clamp(index, 0, Scales.Length - 1)] };
    public static JsonObject AnglePatch(double degrees) => new() { ["hatchAngle"] = ClampAngle(degrees) };
    public static JsonObject ColourPatch(string hex) => new() { ["hatchColor"] = hex };
    public static JsonObject WidthPatch(double points) => new() { ["hatchWidth"] = ClampWidth(points) };

    /// <summary>
    /// Nothing is copied when there is no pattern. The colour is left absent when it is null, but
    /// scale, angle and width are always written.
    /// </summary>
    public static void CopyInto(JsonObject target, StyleView style)
    {
        if (style.Hatch is null) return;
        target["hatch"] = style.Hatch;
        if (style.HatchColor is not null) target["hatchColor"] = style.HatchColor;
        target["hatchScale"] = style.HatchScale;
        target["hatchAngle"] = style.HatchAngle;
        target["hatchWidth"] = style.HatchWidth;
    }

    /// <summary>
    /// Returns null when the value is valid, and otherwise a phrase describing what is expected.
    /// Nothing is clamped here, so a hatchScale of 9 is rejected. Angles are not rounded either, so
    /// 22.5 passes even though the readers round it.
    /// </summary>
    public static string? Problem(string key, JsonNode? value) => key switch
    {
        "hatch" => value is null || Index(Styles.Text(value)) >= 1 ? null
            : "a pattern id (" + string.Join(", ", Patterns.Select(p => p.Id)) + ") or null",
        "hatchColor" => value is null || Styles.Colour(value) is not null ? null : "a colour like \"#000000\" or null",
        "hatchScale" => Styles.Number(value) is double s && s is >= 0.25 and <= 8 ? null : "a number from 0.25 to 8",
        "hatchAngle" => Styles.Number(value) is double a && a is >= 0 and <= 180 ? null : "a number of degrees from 0 to 180",
        "hatchWidth" => Styles.Number(value) is double w && w is >= 0.05 and <= 6 ? null : "a number of points from 0.05 to 6",
        _ => "not a hatch field"
    };

    /// <summary>
    /// The pattern title is lowercased, so "diagonal2" gives "hatch diagonal (other way)".
    /// </summary>
    public static string? Summary(JsonObject style)
    {
        var id = Id(style);
        return id is null ? null : "hatch " + PatternTitle(id).ToLowerInvariant();
    }
}
