/*
 * Turns a loosely shaped JSON style node into a record of checked values, and turns the record
 * back into JSON. From reads each key through the Styles, Counts and Hatches helpers and
 * substitutes a default when a key is missing or its value is rejected. ToJson writes members back
 * under the keys that From reads.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A markup tool's style sheet, flattened into a record; each member is an
/// already-validated value.
/// </summary>
/// <remarks>
/// Defaults: border <c>#E00000</c>, width <c>1.5</c>, opaque, 12 pt text in the border
/// colour. The extras cover the callout's line endings, the cloud's emphasis, the
/// count's shape and the hatch pattern.
/// </remarks>
sealed record StyleView(
    string Stroke,
    string Fill,
    double Width,
    double Opacity,
    double FontSize,
    string Color,
    string Align = "left",
    string Valign = "top",
    double Margin = 2,
    double LineHeight = 1.2,
    string CountShape = "dot",
    double CountSize = 0,
    bool CountNumbers = false,
    string Font = "Helvetica",
    bool Bold = false,
    bool Italic = false,
    string LineStart = "none",
    string LineEnd = "none",
    bool Cloud = false,
    bool BoldGiven = false,
    bool Border = true,
    double CloudIntensity = 1,
    bool Underline = false,
    bool Strike = false,
    string? Hatch = null,
    string? HatchColor = null,
    double HatchScale = 1,
    double HatchAngle = 0,
    double HatchWidth = 0.5) {
    /// <summary>
    /// CountSize at or below zero and an unset bold both become JSON null, so a re-read through
    /// From gives the default size and leaves BoldGiven false.
    /// </summary>
    public JsonObject ToJson()
        => new() {
            ["stroke"] = Stroke,
            ["fill"] = Fill,
            ["width"] = Width,
            ["opacity"] = Opacity,
            ["fontSize"] = FontSize,
            ["color"] = Color,
            ["align"] = Align,
            ["valign"] = Valign,
            ["margin"] = Margin,
            ["lineHeight"] = LineHeight,
            ["countShape"] = CountShape,
            ["countSize"] = CountSize > 0 ? CountSize : null,
            ["countNumbers"] = CountNumbers,
            ["font"] = Font,
            ["bold"] = BoldGiven ? Bold : null,
            ["italic"] = Italic,
            ["lineStart"] = LineStart,
            ["lineEnd"] = LineEnd,
            ["cloud"] = Cloud,
            ["border"] = Border,
            ["underline"] = Underline,
            ["strike"] = Strike
        };

    /// <summary>
    /// A style sheet from whatever shape arrived — missing keys read as the defaults,
    /// out-of-range numbers fall back to them.
    /// </summary>
    public static StyleView From(JsonNode? style) {
        // A null node or a non-object such as an array leaves o null, so every member below takes
        // its default.
        JsonObject? o = style as JsonObject;
        // Only an absent key gives the default; a present key always goes through Colour.
        string stroke = o is not null && o.ContainsKey("stroke") ? Styles.Colour(o["stroke"]) : "#E00000";
        string fill = Styles.Colour(o?["fill"]);
        double width = Styles.Number(o?["width"]) ?? 1.5;
        double opacity = Styles.Number(o?["opacity"]) ?? 1;
        double fontSize = Styles.Number(o?["fontSize"]) ?? 12;
        // Text colour follows the resolved stroke, so a style with only "stroke" set also colours
        // its text.
        string color = Styles.Colour(o?["color"]) ?? stroke;
        string align = Styles.Text(o?["align"]) is { } a && Styles.Aligns.Contains(a) ? a : "left";
        string valign = Styles.Text(o?["valign"]) is { } v && Styles.Valigns.Contains(v) ? v : "top";
        double margin = Styles.Number(o?["margin"]) is { } m && m >= 0 ? m : 2;
        // Bounds are inclusive: 0.5 and 5 are kept, while 6 or 0.4 gives 1.2.
        double lineHeight = Styles.Number(o?["lineHeight"]) is { } lh && lh >= 0.5 && lh <= 5 ? lh : 1.2;
        string shape = (Styles.Text(o?["countShape"]) is { } key && Counts.Shapes.Any(c => c.Id == key)) ? key : "dot";
        // Zero stands for no size given, so 0, negatives and anything above 144 all collapse to
        // it.
        double countSize = Styles.Number(o?["countSize"]) is { } cs && cs > 0 && cs <= 144 ? cs : 0;
        // Only a JSON boolean true turns this on; the string "true" or the number 1 leaves it
        // false.
        bool countNumbers = o is not null && o.ContainsKey("countNumbers") && o["countNumbers"] is JsonValue cv
                            && cv.TryGetValue(out bool c) && c;
        // An empty string falls back to Helvetica, just like a missing key.
        string font = Styles.Text(o?["font"]) is { Length: > 0 } f ? f : "Helvetica";
        bool bold = Styles.Flag(o?["bold"]);
        bool italic = Styles.Flag(o?["italic"]);
        string lineStart = Styles.Text(o?["lineStart"]) is { } ls && Styles.LineEndings.Contains(ls) ? ls : "none";
        string lineEnd = Styles.Text(o?["lineEnd"]) is { } le && Styles.LineEndings.Contains(le) ? le : "none";
        bool cloud = Styles.Flag(o?["cloud"]);
        // Records whether bold was stated at all; a JSON null has no node, so it is not a
        // JsonValue and counts as not given.
        bool boldGiven = o is not null && o.ContainsKey("bold") && o["bold"] is JsonValue;
        // The border stays on unless the value is a JSON boolean false; for example "border": "no"
        // fails TryGetValue and keeps it true.
        bool border = o is null || !o.ContainsKey("border") || o["border"] is not JsonValue bb || !bb.TryGetValue(out bool bv) || bv;
        double cloudIntensity = Styles.Number(o?["cloudIntensity"]) is { } ci && ci > 0 ? ci : 1;
        bool underline = Styles.Flag(o?["underline"]);
        bool strike = Styles.Flag(o?["strike"]);
        // The hatch helpers receive the whole object and read their own keys from it.
        string? hatch = Hatches.Id(o);
        string? hatchColor = Hatches.Colour(o);
        double hatchScale = Hatches.Scale(o);
        double hatchAngle = Hatches.Angle(o);
        double hatchWidth = Hatches.Width(o);
        return new StyleView(stroke, fill, width, opacity, fontSize, color, align, valign, margin, lineHeight, shape, countSize, countNumbers, font, bold, italic, lineStart, lineEnd, cloud, boldGiven, border, cloudIntensity, underline, strike, hatch, hatchColor, hatchScale, hatchAngle, hatchWidth);
    }
}
