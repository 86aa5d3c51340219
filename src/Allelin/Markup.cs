using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Reads a markup as the page sends it in the model: <c>{ id, type, page, subject, contents, author,
/// created, modified, status, layer, label, space, group, locked, style, geometry, measure, columns,
/// columnText, measureText, length3dText, slopeText, replies, photos }</c>. The readers are tolerant: a
/// field that is missing or of another kind reads as empty (a text ""), nought, false or null.
/// </summary>
internal static class Markup
{
    /// <summary>A string field; "" when it is absent, null or not a string.</summary>
    public static string Text(JsonObject? o, string key)
        => o?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>The markup's kind: "rect", "text", "measureArea"…; "unknown" is an annotation the page
    /// shows but does not edit.</summary>
    public static string Type(JsonObject m) => Text(m, "type");

    public static string Id(JsonObject m) => Text(m, "id");

    /// <summary>The sheet the markup is on, from 0.</summary>
    public static int Page(JsonObject m) => Number(m["page"]) is { } n ? (int)Math.Max(0, Math.Min(n, int.MaxValue)) : 0;

    /// <summary>The scale the markup measures at: its own, where the page gave it one, else its sheet's.</summary>
    public static Scale ScaleOf(JsonObject m, DocumentModel model) => Scale.FromJson(m["scale"], model.ScaleFor(Page(m)));

    public static string Subject(JsonObject m) => Text(m, "subject");

    public static string Contents(JsonObject m) => Text(m, "contents");

    public static string Author(JsonObject m) => Text(m, "author");

    /// <summary>The author filter's row for a name: the name, or "No author" for a blank one.</summary>
    public static string AuthorOrBlank(string name) => name.Trim().Length > 0 ? name : "No author";

    /// <summary>The review status, or null when the markup has none.</summary>
    public static string? Status(JsonObject m) => Text(m, "status") is { Length: > 0 } s ? s : null;

    public static string Layer(JsonObject m) => Text(m, "layer");

    public static string Label(JsonObject m) => Text(m, "label");

    public static string Space(JsonObject m) => Text(m, "space");

    /// <summary>The group the markup belongs to; "" when it is in none.</summary>
    public static string Group(JsonObject m) => Text(m, "group");

    public static bool Locked(JsonObject m) => m["locked"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static DateTimeOffset? Created(JsonObject m) => Date(Text(m, "created"));

    public static DateTimeOffset? Modified(JsonObject m) => Date(Text(m, "modified"));

    /// <summary>A time as the markups store it: UTC, to the millisecond, as JavaScript writes it.</summary>
    public static string Iso(DateTimeOffset at)
        => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The sheet a page index is shown as beside a markup: its number, from 1.</summary>
    public static string SheetDisplay(int page) => (page + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>The markup's style; an empty one when it has none.</summary>
    public static JsonObject Style(JsonObject m) => m["style"] as JsonObject ?? new JsonObject();

    /// <summary>The measurement as the page wrote it for the markup's sheet scale; "" for a markup
    /// that measures nothing.</summary>
    public static string MeasureText(JsonObject m, DocumentModel doc) => Text(m, "measureText");

    /// <summary>The measurement's number, in the unit of its text, that the list sorts by; null for a
    /// markup that measures nothing.</summary>
    public static double? MeasureValue(JsonObject m, DocumentModel doc) => Number(m["measureValue"]);

    public static string Length3DText(JsonObject m) => Text(m, "length3dText");

    public static string SlopeText(JsonObject m) => Text(m, "slopeText");

    public static bool IsVolume(JsonObject m) => Type(m) == "measureVolume";

    /// <summary>A volume's depth (measure.depth); null when it has none of its own.</summary>
    public static double? Depth(JsonObject m) => Number((m["measure"] as JsonObject)?["depth"]);

    /// <summary>The unit of a volume's depth (measure.depthUnit); null when it has none.</summary>
    public static string? DepthUnit(JsonObject m)
        => Text(m["measure"] as JsonObject, "depthUnit") is { Length: > 0 } unit ? unit : null;

    /// <summary>Sets a volume's depth and its unit (the caller sends the markup to the page).</summary>
    public static void SetDepth(JsonObject m, double depth, string unit)
    {
        if (m["measure"] is not JsonObject measure) m["measure"] = measure = new JsonObject();
        measure["depth"] = depth;
        measure["depthUnit"] = unit;
    }

    /// <summary>Whether an area's cut-out edges count in its perimeter (measure.includeHolePerimeter).</summary>
    public static bool IncludeHolePerimeter(JsonObject m)
        => (m["measure"] as JsonObject)?["includeHolePerimeter"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>An area's cut-out polygons (geometry.holes); empty when it has none.</summary>
    public static JsonArray Holes(JsonObject m) => Geometry(m, "holes");

    /// <summary>The markup's points (geometry.points): a count's dots, a line's vertices.</summary>
    public static JsonArray Points(JsonObject m) => Geometry(m, "points");

    /// <summary>One bulge per segment (geometry.bulges): 0 for a straight one, else the arc's.</summary>
    public static JsonArray Bulges(JsonObject m) => Geometry(m, "bulges");

    /// <summary>The markup's own column values (columns), as stored: key to text.</summary>
    public static IReadOnlyDictionary<string, string> Columns(JsonObject m) => Cells(m["columns"] as JsonObject);

    /// <summary>The column values as shown: the page's formatted text (columnText) over the stored
    /// values, so a formula column shows its result.</summary>
    public static IReadOnlyDictionary<string, string> ColumnCells(JsonObject m)
    {
        var cells = Cells(m["columns"] as JsonObject);
        foreach (var (key, text) in Cells(m["columnText"] as JsonObject))
            cells[key] = text;
        return cells;
    }

    public static int ReplyCount(JsonObject m) => (m["replies"] as JsonArray)?.Count ?? 0;

    public static int PhotoCount(JsonObject m) => (m["photos"] as JsonArray)?.Count ?? 0;

    /// <summary>An edited markup as the page's edit op: stamped modified now, put under its id.</summary>
    public static JsonObject Put(JsonObject m, DateTimeOffset now)
    {
        m["modified"] = Iso(now);
        return new JsonObject { ["op"] = "put", ["id"] = Id(m), ["markup"] = m };
    }

    private static JsonArray Geometry(JsonObject m, string key)
        => (m["geometry"] as JsonObject)?[key] as JsonArray ?? [];

    // A column's value is text; a number or a yes/no kept by the page reads as its JSON text.
    private static Dictionary<string, string> Cells(JsonObject? columns)
    {
        var cells = new Dictionary<string, string>(StringComparer.Ordinal);
        if (columns is null) return cells;
        foreach (var (key, node) in columns)
        {
            if (node is not JsonValue v) continue;
            cells[key] = v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
        }
        return cells;
    }

    private static DateTimeOffset? Date(string text)
        => text.Length > 0 && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var at) ? at : null;

    private static double? Number(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<double>(out var d)) return double.IsFinite(d) ? d : null;
        if (v.TryGetValue<int>(out var i)) return i;
        if (v.TryGetValue<long>(out var l)) return l;
        return null;
    }
}
