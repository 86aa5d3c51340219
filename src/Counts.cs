using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The count symbol's shape and size: which symbol each pin of a count wears (dot, square,
/// triangle, diamond, circle, check, cross, number, or a drawn group symbol), its size in points,
/// and the numbering. The symbol is stored as count attributes
/// (<c>countShape</c>/<c>countSize</c>/<c>countNumbers</c>); this module builds the patches the
/// panel applies, the texts it shows, and the viewer calls for count selections.
/// </summary>
internal static class Counts
{
    public const string ToolName = "measureCount";
    /// <summary>The button and its Measurements section name.</summary>
    public const string Caption = "Count";
    /// <summary>The symbol combo's label.</summary>
    public const string SymbolLabel = "Symbol";
    /// <summary>The size edit's label.</summary>
    public const string SizeLabel = "Size";
    public const string TotalLabel = "Total";
    /// <summary>The size edit's placeholder when no size is set (from the line width).</summary>
    public const string SizePlaceholder = "Auto";
    public const string SizeTip =
        "The symbol's size in points (empty: from the line width)";
    public const string NumbersLabel = "Show numbers (1, 2, 3 …)";
    public const string SelectAllLabel = "Select All";
    public const string SelectAllTip = "Select every point of this count";
    public const string UnitText = "EA";
    /// <summary>The largest drawing size the panel offers, in points.</summary>
    public const double MaxSize = 144;

    /// <summary>The default symbol: an unstyled measurement counts as this shape.</summary>
    public const string DefaultShape = "dot";
    /// <summary>The group symbol: a drawn symbol instead of a marker shape.</summary>
    public const string DrawingShape = "group";

    public const string AddToCountTitle = "Add to Count";
    public const string AddToCountTip =
        "Click more points onto this count with the Count tool (choose another tool to stop)";

    /// <summary>The shape combo's entries: the marker shapes, then the group symbol.</summary>
    public static readonly IReadOnlyList<SequenceChoice> Shapes =
    [
        new SequenceChoice(DefaultShape, "Dot"),
        new SequenceChoice("circle", "Circle"),
        new SequenceChoice("check", "Check"),
        new SequenceChoice("cross", "Cross"),
        new SequenceChoice("square", "Square"),
        new SequenceChoice("triangle", "Triangle"),
        new SequenceChoice("diamond", "Diamond"),
        new SequenceChoice("number", "Number"),
        new SequenceChoice(DrawingShape, "Symbol drawing"),
    ];

    /// <summary>The combo index for a stored shape id (the default when unrecognised).</summary>
    public static int ShapeIndex(string id)
    {
        var i = Shapes.ToList().FindIndex(s => s.Id == id);
        return i < 0 ? 0 : i;
    }

    /// <summary>The shape id for a combo index (the default on a bad index).</summary>
    public static string ShapeId(int index) => Shapes[Math.Clamp(index, 0, Shapes.Count - 1)].Id;

    /// <summary>The count-style rows state for a selection or the starting tool: the rows show for
    /// plain count selections (or while the Count tool is active with nothing selected), the
    /// Select All button only when counts are selected.</summary>
    public static (bool Visible, bool SelectAll) Rows(
        IReadOnlyList<JsonObject> selection, string tool)
    {
        bool visible = selection.Count > 0
            ? selection.All(m => Markup.Type(m) == ToolName)
            : tool == ToolName;
        return (visible, visible && selection.Count > 0);
    }

    /// <summary>Whether symbol drawing applies: for the group symbol, or when any selected count
    /// already carries a drawn symbol.</summary>
    public static bool SymbolDrawingEnabled(IEnumerable<JsonObject> selection, string shape) =>
        shape == DrawingShape || selection.Any(m => m["symbol"] is JsonObject);

    /// <summary>The measurement patch a symbol shape choice applies.</summary>
    public static JsonObject ShapePatch(int index) => new() { ["countShape"] = ShapeId(index) };

    /// <summary>The count title for a total (the legend's "5 EA").</summary>
    public static string ValueText(int total) =>
        total.ToString(CultureInfo.InvariantCulture) + " " + UnitText;

    /// <summary>The total text with its "Total" prefix.</summary>
    public static string TotalText(int total) => "Total " + ValueText(total);

    /// <summary>The totals tooltip for the Measurements list: one count's total plainly, several
    /// selected counts' combined total.</summary>
    public static string TotalTip(IReadOnlyList<JsonObject> selection)
    {
        var total = TotalOf(selection);
        if (selection.Count == 1)
        {
            var note = Markup.Subject(selection[0]).Trim();
            return (note.Length > 0 ? note : Caption) + ": " + total.ToString(CultureInfo.InvariantCulture);
        }
        return total.ToString(CultureInfo.InvariantCulture) + " points in "
            + selection.Count.ToString(CultureInfo.InvariantCulture) + " counts";
    }

    /// <summary>A list row's measurement text: counts read "Total N", everything else as given.</summary>
    public static string ListDetail(string type, string measurement) =>
        type == ToolName && measurement.Length > 0 ? "Total " + measurement : measurement;

    /// <summary>The count symbol's size as the edit box text: empty selects the automatic size.</summary>
    public static string SizeText(double size) =>
        !(size > 0) ? "" : size == Math.Round(size)
            ? ((long)size).ToString(CultureInfo.InvariantCulture)
            : size.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Parses the size edit box: true with the patch when valid (empty selects the
    /// automatic size; otherwise above 0 and up to 144 pt), false otherwise. A "12pt" suffix
    /// parses too.</summary>
    public static (bool Ok, JsonObject? Edit) SizeEdit(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return (true, new JsonObject { ["countSize"] = null });
        if (t.EndsWith("pt", StringComparison.OrdinalIgnoreCase)) t = t[..^2].Trim();
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            && double.IsFinite(v) && v > 0 && v <= MaxSize)
            return (true, new JsonObject { ["countSize"] = v });
        return (false, null);
    }

    /// <summary>A count's number of points.</summary>
    public static int PointsOf(JsonObject count) => Markup.Points(count).Count;

    /// <summary>The total count across a selection's plain counts.</summary>
    public static int TotalOf(IEnumerable<JsonObject> selection) =>
        selection.Where(m => Markup.Type(m) == ToolName).Sum(PointsOf);

    /// <summary>The symbol attribute patch a numbers checkbox applies.</summary>
    public static JsonObject NumbersPatch(bool on) => new() { ["countNumbers"] = on };

    /// <summary>Select All's viewer statement for a selected count; null for anything else.</summary>
    public static string? SelectAllStatement(string? type, string id) =>
        type != ToolName || id.Length <= 0
            ? null
            : "window.allelin.count.selectAll(" + Js.Arg(id) + ");";

    /// <summary>The same statement with a completion value.</summary>
    public static string? SelectAllScript(string? type, string id) =>
        SelectAllStatement(type, id) is not { } call ? null : call + " 0";

    /// <summary>The resume call that re-selects a count after a command: by id (JSON string), or
    /// <c>null</c> for none (no count selected).</summary>
    public static string ResumeCall(string? id) =>
        "count.resume(" + (id is null ? "null" : JsonSerializer.Serialize(id)) + ")";

    /// <summary>The count-mode viewer message's <c>count</c> object (the clicked count's total
    /// and lock state): null when absent or without an id.</summary>
    public static CountContext? ParseContext(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object
            || !m.TryGetProperty("count", out var c) || c.ValueKind != JsonValueKind.Object) return null;
        var id = PageMessage.Str(c, "id");
        return id.Length == 0 ? null : new CountContext(id, PageMessage.Int(c, "total"), PageMessage.Bool(c, "locked"));
    }
}

/// <summary>The clicked count in count mode: its id, total points, and lock state.</summary>
internal sealed record CountContext(string Id, int Total, bool Locked)
{
    /// <summary>Points may join an unlocked count.</summary>
    public bool CanAdd => !Locked;
}

/// <summary>One check finding: the check that raised it, its severity, where it sits (file, page,
/// sheet), its message, the markups involved, whether it is ignored, and the wire object it came
/// from.</summary>
internal sealed record CheckFinding(
    string Key, string Check, string Severity, string File, string FileKey, int Page,
    string Sheet, string SheetName, string Message, IReadOnlyList<string> Markups,
    bool Ignored, JsonObject Raw)
{
    /// <summary>Whether the finding is an error (not a check).</summary>
    public bool IsError => Severity == "error";

    /// <summary>The severity column's text: check/error, or "Ignored" for an ignored one.</summary>
    public string SeverityText =>
        Ignored ? "Ignored" :
        IsError ? "Error" :
        "Check";

    /// <summary>The header text: the sheet name, or "File · Sheet" when more than one file is open.</summary>
    public string SheetText(bool set) => set && File.Length > 0 ? File + " · " + SheetName : SheetName;

    /// <summary>The wire shape with the panel's flag applied.</summary>
    public JsonObject ToJson()
    {
        var r = (JsonObject)Raw.DeepClone();
        r["ignored"] = Ignored;
        return r;
    }
}
