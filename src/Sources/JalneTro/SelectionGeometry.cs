using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>"Position and size": the fields anchored under a quick-properties window — X, Y,
/// W and H for the selection, editable when the selection isn't locked. Mirrors
/// <c>Sources/Viewer/text.js</c> (<c>selectionGeometry</c>,
/// <c>setSelectionGeometry</c>).</summary>
internal sealed record SelectionGeometry(int N, double X, double Y, double W, double H,
    bool Locked, ScaledGeometry? Scaled)
{
    /// <summary>The value behind a field's key; 0 for an unknown key.</summary>
    public double Value(string key) => key switch
    {
        "x" => X,
        "y" => Y,
        "w" => W,
        "h" => H,
        _ => 0,
    };
}

/// <summary>A length scale's reading of the bounds: the supplied text beside what the number
/// means, read in the sheet's scale — printed under the fields, which stay in points.</summary>
internal sealed record ScaledGeometry(string X, string Y, string W, string H, string Name);

internal static class PositionFields
{
    public const string Function = "selectionGeometry";
    public const string SetFunction = "setSelectionGeometry";
    public const string Title = "Position";
    public const int InnerLabelWidth = 22;
    public const int MinFieldWidth = 48;

    /// <summary>The fields' rows in order: the key, the label and the name the tooltip gives.</summary>
    public static readonly IReadOnlyList<(string key, string label, string name)> Fields =
    [
        ("x", "X", "Left edge, from the sheet's left"),
        ("y", "Y", "Top edge, from the sheet's top"),
        ("w", "W", "Width"),
        ("h", "H", "Height"),
    ];

    public static string Tooltip((string key, string label, string name) field) =>
        $"{field.name}: {Hint}";

    public const string Hint = "points, or a length in the sheet's scale (12'-6\", 3.5 m)";

    public static bool Applies(string type) => type != "unknown";

    public static bool Editable(bool editable, SelectionGeometry? geometry) =>
        editable && geometry is { Locked: false };

    /// <summary>The expression reading the edited markups' bounds. Matches
    /// <c>selectionGeometryExpression</c>.</summary>
    public static string Expression(IEnumerable<string> ids) =>
        Js.Value(Function, IdArray(ids));

    /// <summary>The expression moving or resizing every edited markup by one field's change.
    /// Matches <c>setSelectionGeometryExpression</c>.</summary>
    public static string SetExpression(string key, string text, IEnumerable<string> ids) =>
        Js.Value(SetFunction, new JsonObject { [key] = text }, IdArray(ids));

    private static JsonArray IdArray(IEnumerable<string> ids) =>
        new(ids.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray());

    /// <summary>Reads the viewer's answer, or null when it can't be read. Matches
    /// <c>parseSelectionGeometry</c>/<c>parseScaledGeometry</c>.</summary>
    public static SelectionGeometry? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj) return null;
            double Num(string key) => obj[key] is JsonValue v && v.TryGetValue<double>(out var n) && double.IsFinite(n) ? n : 0;
            string Str(JsonObject source, string key) => source[key] is JsonValue v && v.TryGetValue<string>(out var text) ? text : "";

            int n = (int)Num("n");
            ScaledGeometry? scaled = null;
            if (obj["scaled"] is JsonObject s)
                scaled = new ScaledGeometry(Str(s, "x"), Str(s, "y"), Str(s, "w"), Str(s, "h"), Str(s, "name"));
            bool locked = (obj["locked"] as JsonValue)?.TryGetValue<bool>(out var l) == true && l;
            return new SelectionGeometry(n, Num("x"), Num("y"), Num("w"), Num("h"), locked, scaled);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // --- what the fields say ----------------------------------------------------

    /// <summary>Formats a point for a field, at most two decimal positions, one trailing zero
    /// dropped, so a round point says it as one. Matches <c>formatPositionNumber</c>.</summary>
    public static string Format(double value)
    {
        value = Math.Round(value, 2);
        if (value == 0) return "0"; // not -0
        if (value == Math.Round(value)) return ((long)value).ToString(CultureInfo.InvariantCulture);
        var text = value.ToString("0.00", CultureInfo.InvariantCulture);
        return text.EndsWith('0') ? text[..^1] : text;
    }

    /// <summary>The fields' texts for a state. Matches <c>selectionGeometryTexts</c>.</summary>
    public static IReadOnlyDictionary<string, string> Texts(SelectionGeometry g) =>
        Fields.ToDictionary(f => f.key, f => Format(g.Value(f.key)));

    /// <summary>The reader's scaled readout's text; null without one. Matches
    /// <c>scaledSummaryText</c>.</summary>
    public static string? ScaledText(SelectionGeometry g) =>
        g.Scaled is { } s ? $"{s.W} × {s.H} at {s.X}, {s.Y}" : null;

    /// <summary>The same text with its own spaces — inside a unit, before it, around the × —
    /// made unbreakable, so wrapping falls between the dimensions (the units printed under the
    /// fields would otherwise wrap by whole words onto lines of their own). Matches
    /// <c>scaledSummaryLabelText</c>.</summary>
    public static string? ScaledLabel(SelectionGeometry g)
    {
        static string Whole(string t) => t.Replace(' ', '\u00A0');
        return g.Scaled is { } s ? $"{Whole(s.W)}\u00A0×\u00A0{Whole(s.H)} at\u00A0{Whole(s.X)}, {Whole(s.Y)}" : null;
    }

    // --- one field's edit: classify, then plan ----------------------------------

    /// <summary>Matches <c>classifyPositionEntry</c>: a number, with or without pt (either case),
    /// is points; other text with a digit is a length in the sheet's scale; text without a digit
    /// is invalid.</summary>
    public static PositionEntry Classify(string text)
    {
        var cleaned = (text ?? "").Trim();
        if (cleaned.Length == 0 || !cleaned.Any(char.IsDigit)) return PositionEntry.Invalid;
        var number = cleaned.EndsWith("pt", StringComparison.OrdinalIgnoreCase) ? cleaned[..^2].TrimEnd() : cleaned;
        var comma = number.Replace(',', '.');
        return double.TryParse(comma, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? PositionEntry.Points
            : PositionEntry.Length;
    }

    /// <summary>Matches <c>positionEditAction</c>.</summary>
    public static PositionAction Plan(string typed, string shown)
    {
        var cleaned = (typed ?? "").Trim();
        if (cleaned.Length == 0) return PositionAction.Restore;
        if (cleaned == shown) return PositionAction.Nothing;
        return Classify(cleaned) != PositionEntry.Invalid ? PositionAction.Apply : PositionAction.Reject;
    }

    /// <summary>Matches <c>positionEditRefusal</c>: the viewer's short codes to the guide's
    /// sentences; anything else (the reader's own messages) passes through.</summary>
    public static string Refusal(string reason) => reason switch
    {
        "nothing selected" => "Nothing is selected.",
        "locked" => "Locked markups can't be moved or resized.",
        "not a length" => "That isn't a number or a length.",
        "the size must be more than zero" => "The size must be more than zero.",
        "read-only" => "Markups can't be changed while JalneTro is view-only.",
        _ => reason,
    };
}
