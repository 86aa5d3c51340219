using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// Measurements on the shell's side: which markups measure, the scales a drawing can be set to,
/// the units a scale, a calibration and a volume's depth are given in, and how lengths are typed
/// and shown. The page measures; these are the choices the dialogs and the Properties pane offer
/// and read back.
/// </summary>
internal static class Measure
{
    /// <summary>The units a scale or a calibration can measure in, imperial then metric.</summary>
    public static readonly IReadOnlyList<string> WorldUnits = ["in", "ft", "yd", "mi", "mm", "cm", "m"];

    /// <summary>The units a volume's depth can be given in; the first is the default.</summary>
    public static readonly IReadOnlyList<string> DepthUnits = ["ft", "in", "m", "cm", "mm"];

    /// <summary>
    /// The scales a drawing's title block names: architectural (inches to the foot), engineering
    /// (feet to the inch) and metric ratios. The third, 1/8" = 1'-0", is the default.
    /// </summary>
    public static readonly IReadOnlyList<ScalePreset> Presets =
    [
        Architectural("1/32", 1 / 32d),
        Architectural("1/16", 1 / 16d),
        Architectural("1/8", 1 / 8d),
        Architectural("3/16", 3 / 16d),
        Architectural("1/4", 1 / 4d),
        Architectural("3/8", 3 / 8d),
        Architectural("1/2", 1 / 2d),
        Architectural("3/4", 3 / 4d),
        Architectural("1", 1),
        Architectural("1 1/2", 1.5),
        Architectural("3", 3),
        Engineering(10),
        Engineering(20),
        Engineering(30),
        Engineering(40),
        Engineering(50),
        Engineering(60),
        Engineering(100),
        Metric(1),
        Metric(5),
        Metric(10),
        Metric(20),
        Metric(25),
        Metric(50),
        Metric(100),
        Metric(200),
        Metric(250),
        Metric(500),
        Metric(1000),
    ];

    /// <summary>The presets' names, in the same order.</summary>
    public static readonly IReadOnlyList<string> PresetNames = [.. Presets.Select(p => p.Name)];

    private static ScalePreset Architectural(string inches, double pageLength) =>
        new($"{inches}\" = 1'-0\"", "architectural", "in", pageLength, "ft", 1);

    private static ScalePreset Engineering(int feet) =>
        new(string.Create(CultureInfo.InvariantCulture, $"1\" = {feet}'"), "engineering", "in", 1, "ft", feet);

    private static ScalePreset Metric(int ratio) =>
        new(string.Create(CultureInfo.InvariantCulture, $"1:{ratio}"), "metric", "mm", 1, "mm", ratio);

    /// <summary>The preset of that name; null when none has it.</summary>
    public static ScalePreset? FindPreset(string name) => Presets.FirstOrDefault(p => p.Name == name);

    /// <summary>Whether a markup of this type is a measurement: every tool of the Measure group
    /// draws a <c>measure…</c> markup (length, polylength, area, perimeter, count, volume, angle,
    /// radius).</summary>
    public static bool IsMeasureType(string? type) => type?.StartsWith("measure", StringComparison.Ordinal) == true;

    /// <summary>
    /// A custom scale: <paramref name="paper"/> <paramref name="paperUnit"/> on the sheet stands
    /// for <paramref name="world"/> <paramref name="worldUnit"/>. Feet show as feet and inches (the
    /// precision then is a fraction of an inch); any other unit shows as itself.
    /// </summary>
    public static Scale Custom(double paper, string paperUnit, double world, string worldUnit, double precision) =>
        new("custom", paperUnit, paper, worldUnit, world, precision, Display(worldUnit, null), null);

    /// <summary>
    /// The same scale measuring in another unit: its world length converted, and the display and
    /// precision that unit shows in (a feet display kept for feet). The scale itself when it
    /// already measures in that unit.
    /// </summary>
    public static Scale ForUnit(string unit, Scale scale)
    {
        if (scale.WorldUnit == unit)
        {
            return scale;
        }

        var display = Display(unit, scale.Display);
        var precision = display == scale.Display ? scale.Precision : display switch { "ftin" => 16, "mm" => 0, _ => 2 };
        var world = Metres(scale.WorldUnit) is { } from && Metres(unit) is { } to ? scale.WorldLength * from / to : scale.WorldLength;
        return new Scale("custom", scale.PageUnit, scale.PageLength, unit, world, precision, display, null);
    }

    /// <summary>
    /// The scale a calibration sets: two points <paramref name="points"/> PDF points apart on the
    /// sheet are <paramref name="length"/> <paramref name="unit"/> apart in the world. It reads as
    /// one inch of paper (a millimetre for a metric unit) to so much of the world, and measures
    /// with <paramref name="measure"/>'s display and precision.
    /// </summary>
    public static Scale Calibrate(double points, double length, string unit, Scale measure)
    {
        var metric = unit is "mm" or "cm" or "m";
        var paper = points / 72 * (metric ? 25.4 : 1);
        return new Scale("custom", metric ? "mm" : "in", 1, unit, length / paper, measure.Precision, measure.Display, null);
    }

    /// <summary>A number as a scale shows and edits it: rounded to at most
    /// <paramref name="decimals"/> places, with no trailing zeros, in the user's culture.</summary>
    public static string Number(double value, int decimals)
    {
        var places = Math.Max(0, Math.Min(decimals, 15));
        var rounded = Math.Round(value, places, MidpointRounding.AwayFromZero);
        return (rounded == 0 ? 0 : rounded).ToString(places == 0 ? "0" : "0." + new string('#', places), CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A typed length and the unit it is in. A bare number keeps <paramref name="unit"/>; a number
    /// with a unit ("3.5 m", "12 ft", "6\"") or feet and inches ("12'-6\"", "12' 6 1/2\"") sets it.
    /// Null for anything else, for a negative length or for a unit not in <see cref="WorldUnits"/>.
    /// </summary>
    public static double? ParseLength(string text, ref string unit) =>
        Parse(text, ref unit, WorldUnits, CultureInfo.CurrentCulture);

    /// <summary>A typed depth, read like <see cref="ParseLength"/> but in the units of
    /// <see cref="DepthUnits"/>, so "0.25 in" keeps its inches whatever the unit box says.</summary>
    public static double? ParseDepth(string text, ref string unit, CultureInfo? culture) =>
        Parse(text, ref unit, DepthUnits, culture ?? CultureInfo.CurrentCulture);

    /// <summary>A depth as the depth box shows it; empty when there is none.</summary>
    public static string DepthText(double? depth, CultureInfo? culture) =>
        depth is { } d && double.IsFinite(d) && d > 0 ? d.ToString("0.####", culture ?? CultureInfo.CurrentCulture) : "";

    /// <summary>How many of a measurement's segments are arcs: the bulges that are not 0.</summary>
    public static int ArcCount(IEnumerable<JsonNode?> bulges) =>
        bulges.Count(b => b is JsonValue v && v.TryGetValue<double>(out var d) && double.IsFinite(d) && d != 0);

    /// <summary>The arcs row's text: "1 arc segment", "3 arc segments".</summary>
    public static string ArcText(int arcs) =>
        arcs == 1 ? "1 arc segment" : arcs.ToString(CultureInfo.InvariantCulture) + " arc segments";

    // Feet, then inches with an optional fraction: 12'-6", 12' 6 1/2", 12 ft 6 in.
    private static readonly Regex FeetAndInches = new(
        @"^(?<ft>\d+(?:[.,]\d+)?)\s*(?:'|ft|feet|foot)\s*-?\s*(?<in>\d+(?:[.,]\d+)?(?:\s+\d+/\d+)?|\d+/\d+)\s*(?:""|in|inch|inches)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // One number, whole, decimal or with a fraction, then an optional unit.
    private static readonly Regex OneLength = new(
        @"^(?<n>\d+\s+\d+/\d+|\d+/\d+|\d*[.,]?\d+)\s*(?<unit>[^\d\s].*)?$",
        RegexOptions.CultureInvariant);

    private static double? Parse(string text, ref string unit, IReadOnlyList<string> units, CultureInfo culture)
    {
        var t = (text ?? "").Trim().Replace('\u2019', '\'').Replace('\u2032', '\'').Replace('\u201D', '"').Replace('\u2033', '"');
        var feet = FeetAndInches.Match(t);
        if (feet.Success)
        {
            if (!units.Contains("ft") || Amount(feet.Groups["ft"].Value, culture) is not { } ft
                || Amount(feet.Groups["in"].Value, culture) is not { } inches)
            {
                return null;
            }

            unit = "ft";
            return ft + inches / 12;
        }

        var one = OneLength.Match(t);
        if (!one.Success || Amount(one.Groups["n"].Value, culture) is not { } value)
        {
            return null;
        }

        if (one.Groups["unit"].Success)
        {
            if (UnitOf(one.Groups["unit"].Value.Trim()) is not { } typed || !units.Contains(typed))
            {
                return null;
            }

            unit = typed;
        }

        return value;
    }

    // A whole, decimal or fractional amount ("6 1/2", "3/4"); decimals read invariant first, then in
    // the culture.
    private static double? Amount(string text, CultureInfo culture)
    {
        var parts = text.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Length > 2)
        {
            return null;
        }

        double whole = 0;
        if (parts.Length == 2 && !double.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out whole))
        {
            return null;
        }

        var last = parts[^1];
        var slash = last.IndexOf('/');
        double value;
        if (slash >= 0)
        {
            if (!double.TryParse(last[..slash], NumberStyles.None, CultureInfo.InvariantCulture, out var over)
                || !double.TryParse(last[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var under)
                || under == 0)
            {
                return null;
            }

            value = whole + over / under;
        }
        else if (parts.Length == 2
            || !double.TryParse(last, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)
            && !double.TryParse(last, NumberStyles.AllowDecimalPoint, culture, out value))
        {
            return null;
        }

        return double.IsFinite(value) ? value : null;
    }

    // The unit a typed word or mark names.
    private static string? UnitOf(string word) => word.ToLowerInvariant() switch
    {
        "'" or "ft" or "foot" or "feet" => "ft",
        "\"" or "in" or "inch" or "inches" => "in",
        "yd" or "yard" or "yards" => "yd",
        "mi" or "mile" or "miles" => "mi",
        "mm" or "millimetre" or "millimetres" or "millimeter" or "millimeters" => "mm",
        "cm" or "centimetre" or "centimetres" or "centimeter" or "centimeters" => "cm",
        "m" or "metre" or "metres" or "meter" or "meters" => "m",
        _ => null,
    };

    // How a unit's measurements show: feet as feet and inches unless they already show as decimal
    // feet, the other displays as their unit, and a unit with no display of its own as not set.
    private static string? Display(string unit, string? current) => unit switch
    {
        "ft" => current is "ftin" or "decimalFt" ? current : "ftin",
        "in" or "mm" or "cm" or "m" => unit,
        _ => null,
    };

    // A unit's length in metres, for converting a scale between units.
    private static double? Metres(string unit) => unit switch
    {
        "in" => 0.0254,
        "ft" => 0.3048,
        "yd" => 0.9144,
        "mi" => 1609.344,
        "mm" => 0.001,
        "cm" => 0.01,
        "m" => 1,
        _ => null,
    };
}
