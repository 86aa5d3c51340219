/*
 * Builds, combines and checks annotation styles held as JSON objects. Default and ToolBase produce
 * fresh base styles, and Merge lays partial styles over each other into a new object. Validate
 * checks user-entered JSON key by key before it is kept as a default style. It uses Colour, Number
 * and Text to read loosely typed values, and PenRules, Counts and Hatches for pen types, count
 * shapes and hatch fields. Hex and Rgb convert between "#RRGGBB" strings and channel triples.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

internal static class Styles
{
    /// <summary>
    /// Used as both the line colour and the text colour in Default.
    /// </summary>
    public const string DefaultStroke = "#E00000";

    /// <summary>
    /// Builds a new object on every call, so ToolBase and other callers can change it without
    /// affecting any other style.
    /// </summary>
    public static JsonObject Default() => new()
    {
        ["stroke"]        = DefaultStroke,
        ["fill"]          = null,
        ["width"]         = 1.5,
        ["opacity"]       = 1,
        ["dash"]          = null,
        ["lineStart"]     = "none",
        ["lineEnd"]       = "none",
        ["cloud"]         = false,
        ["cloudIntensity"] = 1,
        ["font"]          = "Helvetica",
        ["fontSize"]      = 12,
        ["color"]         = DefaultStroke,
        ["align"]         = "left",
        ["margin"]        = DefaultMargin,
        ["valign"]        = "top"
    };

    /// <summary>
    /// Two tools differ from Default: "highlight" gets the highlight fill and "stencil" a 0.75
    /// width; any other name gets the plain default.
    /// </summary>
    public static JsonObject ToolBase(string tool)
    {
        var defaults = Default();
        if (tool == "highlight")
            defaults["fill"] = HighlightFill;
        if (tool == "stencil")
            defaults["width"] = 0.75;
        return defaults;
    }

    /// <summary>
    /// True only for a JSON boolean true; null, the string "true" and numbers all give false.
    /// </summary>
    public static bool Flag(JsonNode? node)
    {
        return node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }

    /// <summary>
    /// Later layers win, and null layers are skipped. A key whose value is JSON null is still
    /// copied, so a layer can clear a field such as fill. Values are deep-cloned because a JsonNode
    /// can have only one parent, and cloning also leaves the input layers unchanged when the result
    /// is edited.
    /// </summary>
    public static JsonObject Merge(params JsonObject?[] layers)
    {
        var merged = new JsonObject();
        foreach (var layer in layers)
        {
            if (layer == null)
                continue;
            foreach (var (key, value) in layer)
                merged[key] = value?.DeepClone();
        }
        return merged;
    }

    /// <summary>
    /// Allowed values for lineStart and lineEnd; Validate also lists them in its error text.
    /// </summary>
    internal static readonly HashSet<string> LineEndings =
        ["none", "openArrow", "closedArrow", "circle", "square", "slash", "butt"];
    public static readonly string[] Aligns = ["left", "center", "right"];
    public static readonly string[] Valigns = ["top", "middle", "bottom"];
    public const string HighlightFill = "#FFD426";
    /// <summary>
    /// Margin in points used by Default; Validate accepts margins from 0 to MaxMargin.
    /// </summary>
    public const double DefaultMargin = 2;
    public const double MaxMargin = 72;

    /// <summary>What is wrong with the text as a default style — null when it's fine to save.</summary>
    public static string? Validate(string text, out JsonObject? style)
    {
        // Blank text is not an error: it returns null with style left null, so the caller has
        // nothing to save.
        style = null;
        if (string.IsNullOrWhiteSpace(text))
            return null;

        JsonNode? doc;
        try
        {
            // JsonNode.Parse returns null for the literal null, which then fails the object check
            // below.
            doc = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException ex)
        {
            return $"Not valid JSON: {ex.Message}";
        }

        if (doc is not JsonObject obj)
            return "The default style must be a JSON object, like {\"stroke\": \"#0040FF\", \"width\": 2}.";

        // Keys are checked in order and the first bad one ends the check, so only one problem is
        // reported at a time; for {"width": 200} the result is "width": a number of points from 0
        // to 144. Unknown keys are rejected too.
        foreach (var (key, value) in obj)
        {
            // Each arm yields null when the value is acceptable, or otherwise a phrase saying what
            // is expected. Colours, dash and countSize accept JSON null; numeric fields such as
            // width do not, because Number returns null for it.
            var problem = key switch
            {
                "stroke" or "fill" or "color" =>
                    value == null || Colour(value) != null ? null : "a colour like \"#E00000\" or null",
                "width" =>
                    Number(value) is double w and >= 0 and <= 144 ? null : "a number of points from 0 to 144",
                "opacity" =>
                    Number(value) is double op and >= 0 and <= 1 ? null : "a number from 0 to 1",
                "streamline" =>
                    Number(value) is double sl and >= 0 and <= 1 ? null : "a number from 0 to 1",
                "penType" =>
                    Text(value) is string pt && PenRules.Types.Any(t => t.Id == pt) ? null
                        : "one of " + string.Join(", ", PenRules.Types.Select(t => $"\"{t.Id}\"")),
                "fontSize" =>
                    Number(value) is double fs and > 0 and <= 400 ? null : "a font size in points",
                "cloudIntensity" =>
                    Number(value) is double ci and >= 0 and <= 2 ? null : "a number from 0 to 2",
                "cloud" =>
                    value is System.Text.Json.Nodes.JsonValue cl && cl.TryGetValue<bool>(out _) ? null : "true or false",
                "dash" =>
                    value == null || value is JsonArray a && a.Count == 2
                        && a.All(x => Number(x) is double d && d > 0)
                            ? null : "null or [on, off] in points",
                "lineEnd" or "lineStart" =>
                    value is System.Text.Json.Nodes.JsonValue le && le.TryGetValue<string>(out var lv) && LineEndings.Contains(lv)
                        ? null : "one of " + string.Join(", ", LineEndings),
                "font" =>
                    value is System.Text.Json.Nodes.JsonValue fv && fv.TryGetValue<string>(out _) ? null : "a font name",
                "strike" or "italic" or "border" or "bold" or "underline" =>
                    value is System.Text.Json.Nodes.JsonValue bv && bv.TryGetValue<bool>(out _) ? null : "true or false",
                "align" =>
                    Text(value) is string al && Aligns.Contains(al) ? null : "\"left\", \"center\" or \"right\"",
                "valign" =>
                    Text(value) is string va && Valigns.Contains(va) ? null : "\"top\", \"middle\" or \"bottom\"",
                "margin" =>
                    Number(value) is double mg and >= 0 and <= MaxMargin
                        ? null : $"a number of points from 0 to {MaxMargin.ToString(CultureInfo.InvariantCulture)}",
                "lineHeight" =>
                    Number(value) is double lh and >= 0.5 and <= 5 ? null : "a multiple of the font size from 0.5 to 5",
                "countShape" =>
                    Text(value) is string cs && Counts.Shapes.Any(c => c.Id == cs) ? null
                        : "one of " + string.Join(", ", Counts.Shapes.Select(c => c.Id)),
                "countSize" =>
                    value == null || Number(value) is double cz and >= 0 and <= 144 ? null : "null (automatic) or a size in points up to 144",
                "countNumbers" =>
                    value is System.Text.Json.Nodes.JsonValue cn && cn.TryGetValue<bool>(out _) ? null : "true or false",
                "dimension" or "diameter" =>
                    value is System.Text.Json.Nodes.JsonValue db && db.TryGetValue<bool>(out _) ? null : "true or false",
                "dimOffset" =>
                    Number(value) is double doff and >= -2000 and <= 2000 ? null : "a number of points from -2000 to 2000",
                "labelPlace" =>
                    Text(value) is string lp && (lp == "inline" || lp == "above") ? null : "\"inline\" or \"above\"",
                "labelAt" =>
                    Number(value) is double la and >= 0 and <= 1 ? null : "a number from 0 to 1",
                "radiusPick" =>
                    Text(value) is string rp && (rp == "center" || rp == "arc") ? null : "\"center\" or \"arc\"",
                "hatch" or "hatchScale" or "hatchColor" or "hatchAngle" or "hatchWidth" =>
                    Hatches.Problem(key, value),
                _ => "not a style field (stroke, fill, hatch, hatchColor, hatchScale, hatchAngle, hatchWidth, " +
                     "width, opacity, dash, lineStart, lineEnd, cloud, cloudIntensity, font, bold, italic, underline, " +
                     "strike, border, fontSize, color, align, valign, margin, lineHeight, countShape, countSize, " +
                     "countNumbers, dimension, dimOffset, labelPlace, labelAt, diameter, radiusPick)"
            };
            if (problem != null)
                return $"\"{key}\": {problem}.";
        }

        // The parsed object is kept exactly as written; colours are checked with Colour but not
        // rewritten in its uppercase form.
        style = obj;
        return null;
    }

    /// <summary>A colour as "#RRGGBB", or null if it isn't one.</summary>
    public static string? Colour(JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonValue v || !v.TryGetValue<string>(out var s))
            return null;
        s = s.Trim();
        // After trimming, the value must be exactly '#' plus six hex digits, so " #e00000 "
        // becomes "#E00000" and "#E00" is rejected.
        return s.Length == 7 && s[0] == '#' && s.Skip(1).All(Uri.IsHexDigit)
            ? s.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Returns the string held by a JSON string value, or null for any other node.
    /// </summary>
    public static string? Text(JsonNode? node)
    {
        return node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
    }

    /// <summary>
    /// A JsonValue may wrap a parsed JsonElement or a CLR number set in code, such as the 1.5 and 1
    /// in Default, so several readings are tried in turn.
    /// </summary>
    public static double? Number(JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonValue v)
            return null;
        if (v.TryGetValue<double>(out var d) && double.IsFinite(d))
            return d;
        if (v.TryGetValue<int>(out var i))
            return i;
        if (v.TryGetValue<long>(out var l))
            return l;
        if (v.TryGetValue<System.Text.Json.JsonElement>(out var e) && e.ValueKind == System.Text.Json.JsonValueKind.Number
            && e.TryGetDouble(out d))
            return d;
        return null;
    }

    /// <summary>
    /// Each channel prints as at least two uppercase hex digits, so (224, 0, 0) gives "#E00000".
    /// </summary>
    public static string Hex(int r, int g, int b) => string.Create(CultureInfo.InvariantCulture, $"#{r:X2}{g:X2}{b:X2}");

    public static (int R, int G, int B)? Rgb(string? hex)
    {
        // Only the seven-character "#RRGGBB" form is read; short forms and null give null.
        if (hex == null || hex.Length != 7 || hex[0] != '#')
            return null;
        // Shifting the parsed value splits out the channels: "#FFD426" parses to 0xFFD426, giving
        // (255, 212, 38).
        return int.TryParse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)
            ? ((n >> 16) & 0xff, (n >> 8) & 0xff, n & 0xff)
            : null;
    }
}
