using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One selectable value: a stored key and the title shown in a menu.</summary>
internal sealed record LegendChoice(string Key, string Title);

/// <summary>
/// One summary table's options: the heading, what its rows are grouped by, whether it describes this sheet or the
/// whole set, and which columns it shows — in the fixed order held by the definitions below, so the table reads
/// the same wherever it sits.
///
/// Reading is forgiving: a key this build does not know falls back to the default, a missing heading to "Legend",
/// and a cleared list to the default columns — so a half-written table still draws something sensible.
/// </summary>
internal sealed record LegendSettings(string Title, string GroupBy, string Scope, IReadOnlyList<string> Columns)
{
    /// <summary>Subject / This Sheet with the default columns — what a new table draws until it is first edited.</summary>
    public static LegendSettings Default { get; } = new("Legend", Legends.Groups[0].Key, Legends.Scopes[0].Key, Legends.DefaultColumns);

    /// <summary>Reads a table's <c>{ title, groupBy, scope, columns[] }</c> object as stored.</summary>
    public static LegendSettings Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Default;
        }

        try
        {
            if (JsonNode.Parse(json) is not JsonObject definition)
            {
                return Default;
            }

            string title = Markup.Text(definition, "title");
            string groupBy = Markup.Text(definition, "groupBy");
            string scope = Markup.Text(definition, "scope");
            List<string>? columns = (definition["columns"] as JsonArray)?.Select(c => c is JsonValue value && value.TryGetValue<string>(out string? key) ? key : "")
                                                                         .Where(c => Legends.Columns.Any(k => k.Key == c)).ToList();

            return new(title.Trim().Length > 0 ? title : "Legend",
                       Legends.Groups.Any(g => g.Key == groupBy) ? groupBy : Default.GroupBy,
                       Legends.Scopes.Any(s => s.Key == scope) ? scope : Default.Scope,
                       columns is { Count: > 0 } ? Legends.OrderedColumns(columns) : Default.Columns);
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <summary>Where this group lives in the submenu — falls back to Subject rather than marking none.</summary>
    public int GroupIndex => Math.Max(0, Legends.Groups.ToList().FindIndex(g => g.Key == GroupBy));

    /// <summary>Where this scope lives in the submenu — falls back to This Sheet rather than marking none.</summary>
    public int ScopeIndex => Math.Max(0, Legends.Scopes.ToList().FindIndex(s => s.Key == Scope));

    /// <summary>Whether a column is shown — for the submenu's checkmarks.</summary>
    public bool Has(string column) => Columns.Contains(column);

    /// <summary>The options serialized as JSON text.</summary>
    public string ToJson() => ToOptions().ToJsonString();

    /// <summary>The options as a JSON object: title, groupBy, scope and the columns array.</summary>
    public JsonObject ToOptions() =>
        new JsonObject { ["title"] = Title, ["groupBy"] = GroupBy, ["scope"] = Scope, ["columns"] = new JsonArray(Columns.Select(c => (JsonNode)c).ToArray()) };
}

/// <summary>
/// The legend family's declarations — the labels, the parameter lists the selects offer, and the reads and patches
/// over a table's stored definition.
/// </summary>
internal static class Legends
{
    /// <summary>The tool id a legend markup carries as its type and as the key of its definition.</summary>
    public const string ToolName = "legend";

    /// <summary>The heading a fresh table draws and the dialog prefills; an edit replaces or restores it.</summary>
    public const string DefaultTitle = "Legend";

    public const string MenuItem = "Insert Legend…";
    public const string DialogTitle = "Insert Legend";
    public const string DialogBody = "A table of the markups by subject (or status, author, layer) with their counts and measurement totals, placed at the top right of the sheet. It updates as the markups change.";

    /// <summary>The dialog's accept button — it inserts.</summary>
    public const string InsertButton = "Insert";

    public const string TitleLabel = "Title";
    public const string GroupLabel = "Group by";
    public const string ScopeLabel = "Scope";
    public const string ColumnsLabel = "Columns";
    public const string FontSizeLabel = "Font size";

    /// <summary>The checkbox that keeps the table following the markups; unticked, the table is frozen.</summary>
    public const string LiveLabel = "Live (follows the markups)";
    public const string LiveTip = "Keeps the table current as markups are drawn, moved and deleted; untick to freeze it for an issued set";

    /// <summary>The button that recomputes a table that is not Live — enabled just then.</summary>
    public const string Refresh = "Refresh";
    public const string RefreshTip = "Recompute the rows from the markups now";

    public const string InsertFunction = "insertLegend";
    public const string RefreshFunction = "refreshLegend";

    /// <summary>What the font-size field and its commit validate against — a legible spread either side of the 9 pt default.</summary>
    public const double MinFontSize = 4;
    public const double MaxFontSize = 48;
    public const double DefaultFontSize = 9;

    /// <summary>Group by — Subject leads, the established default, and stays the default for a table that never chose.</summary>
    public static readonly IReadOnlyList<LegendChoice> Groups =
    [
        new("subject", "Subject"),
        new("status", "Status"),
        new("author", "Author"),
        new("layer", "Layer"),
        new("space", "Space"),
    ];

    /// <summary>The one sheet first — a table reads of the sheet it sits on.</summary>
    public static readonly IReadOnlyList<LegendChoice> Scopes =
    [
        new("sheet", "This Sheet"),
        new("document", "All Sheets"),
    ];

    /// <summary>
    /// Every optional column a table can show, in the order it is drawn in. Swatch first, Comments last: the colour,
    /// then the metrics, then the free-text tail.
    /// </summary>
    public static readonly IReadOnlyList<LegendChoice> Columns =
    [
        new("swatch", "Swatch"),
        new("count", "Count"),
        new("length", "Length"),
        new("area", "Area"),
        new("volume", "Volume"),
        new("comments", "Comments"),
    ];

    /// <summary>The columns a fresh table shows: Subject with every metric, no comments (the established table).</summary>
    public static readonly IReadOnlyList<string> DefaultColumns = ["swatch", "subject", "count", "length", "area", "volume"];

    /// <summary>
    /// The cleaned, ordered column list a submenu stores: checked columns in the default order with the subject key
    /// always kept — the table is a table of subjects, and a column set of metrics alone is a number no row names.
    /// Columns outside the default set follow in the order they were given.
    /// </summary>
    public static IReadOnlyList<string> OrderedColumns(IEnumerable<string> checkedColumns)
    {
        List<string> keep = ["subject"];

        foreach (string column in checkedColumns)
        {
            if (!keep.Contains(column))
            {
                keep.Add(column);
            }
        }

        return DefaultColumns.Where(keep.Contains).Concat(keep.Where(c => !DefaultColumns.Contains(c))).ToList();
    }

    /// <summary>
    /// The native dialog's values as the settings that create its table: the selects' indices are clamped to the
    /// lists, and an unrecognized column is dropped rather than becoming a column nothing draws.
    /// </summary>
    public static LegendSettings FromDialog(string title, int groupIndex, int scopeIndex, IEnumerable<string> checkedColumns) =>
        new(title.Trim().Length == 0 ? DefaultTitle : title,
            Groups[Math.Clamp(groupIndex, 0, Groups.Count - 1)].Key,
            Scopes[Math.Clamp(scopeIndex, 0, Scopes.Count - 1)].Key,
            OrderedColumns(checkedColumns.Where(c => Columns.Any(k => k.Key == c))));

    /// <summary>The table definition inside a legend markup, or null for any other markup.</summary>
    public static JsonObject? Definition(JsonObject markup) =>
        Markup.Type(markup) == ToolName ? markup[ToolName] as JsonObject : null;

    /// <summary>
    /// The list row's second line: scope first, then the group, then "not live" for a frozen table. A revision
    /// schedule says so instead of scope and group.
    /// </summary>
    public static string Summary(JsonObject markup)
    {
        JsonObject legend = markup[ToolName] as JsonObject ?? new();
        List<string> lines = [];

        if (IsRevisionSchedule(legend))
        {
            lines.Add("Revision schedule · all sheets");

            if (!IsLive(legend))
            {
                lines.Add("not live");
            }

            return string.Join(" · ", lines);
        }

        lines.Add(Markup.Text(legend, "scope") == "document" ? "All sheets" : "This sheet");
        lines.Add("by " + (Groups.FirstOrDefault(g => g.Key == Markup.Text(legend, "groupBy"))?.Title ?? Groups[0].Title));

        if (!IsLive(legend))
        {
            lines.Add("not live");
        }

        return string.Join(" · ", lines);
    }

    /// <summary>The inspector header line: the heading and the summary — the title is the table's whole identity.</summary>
    public static string InspectorTitle(JsonObject markup)
    {
        string title = Markup.Subject(markup);

        return (title.Length > 0 ? title : DefaultTitle) + " · " + Summary(markup);
    }

    /// <summary>Heading — empty falls back to the default at read; the dialog prefills it, so the common edit is a tweak.</summary>
    public static string TitleOf(JsonObject legend)
    {
        string title = Markup.Text(legend, "title");

        return title is { Length: > 0 } ? title : DefaultTitle;
    }

    public static int GroupOf(JsonObject legend)
    {
        return Math.Max(0, Groups.ToList().FindIndex(g => g.Key == Markup.Text(legend, "groupBy")));
    }

    public static int ScopeOf(JsonObject legend)
    {
        return Math.Max(0, Scopes.ToList().FindIndex(s => s.Key == Markup.Text(legend, "scope")));
    }

    /// <summary>Whether the table is a revision schedule — marked by its <c>kind</c>.</summary>
    public static bool IsRevisionSchedule(JsonObject legend) =>
        Markup.Text(legend, "kind") == "revisions";

    public static bool IsLive(JsonObject legend)
    {
        return legend["live"] is not JsonValue value || !value.TryGetValue<bool>(out bool live) || live;
    }

    /// <summary>
    /// The stored size, or the default: a table inserted before the prop existed carries none, and one holding a size
    /// below the minimum falls back rather than drawing at nothing legible; a larger one is capped at the maximum.
    /// </summary>
    public static double FontSizeOf(JsonObject legend)
    {
        if (Styles.Number(legend["fontSize"]) is double size && size >= MinFontSize)
        {
            return Math.Min(size, MaxFontSize);
        }

        return DefaultFontSize;
    }

    /// <summary>
    /// The stored columns, or the default — a missing array (an older table), or one holding no non-empty keys, falls
    /// back rather than rendering a table of nothing.
    /// </summary>
    public static IReadOnlyList<string> ColumnsOf(JsonObject legend)
    {
        if (legend["columns"] is not JsonArray array)
        {
            return DefaultColumns;
        }

        List<string> keys = array.Select(c => c is JsonValue v && v.TryGetValue<string>(out string? key) ? key! : "")
                                 .Where(k => k.Length > 0).ToList();

        return keys.Count > 0 ? keys : DefaultColumns;
    }

    /// <summary>
    /// Whether the toolbar's Refresh may enable: only a table that will not move on its own is ever stale, and a
    /// read-only document never refreshes.
    /// </summary>
    public static bool CanRefresh(JsonObject legend, bool editable) => editable && !IsLive(legend);

    /// <summary>The commit's title patch — empty clears to the default heading, matching the dialog's behavior.</summary>
    public static JsonObject TitlePatch(string text) =>
        new() { ["title"] = text.Trim().Length == 0 ? DefaultTitle : text };

    /// <summary>The submenu's group action — the index is clamped to the list.</summary>
    public static JsonObject GroupPatch(int index) =>
        new() { ["groupBy"] = Groups[Math.Clamp(index, 0, Groups.Count - 1)].Key };

    public static JsonObject ScopePatch(int index) =>
        new() { ["scope"] = Scopes[Math.Clamp(index, 0, Scopes.Count - 1)].Key };

    public static JsonObject LivePatch(bool live) => new() { ["live"] = live };

    /// <summary>The checkbox commit: the boxes' states as the cleaned column list (fixed order, subject always kept).</summary>
    public static JsonObject ColumnsPatch(IEnumerable<string> checkedColumns) =>
        new() { ["columns"] = new JsonArray(OrderedColumns(checkedColumns).Select(c => (JsonNode)c).ToArray()) };

    /// <summary>
    /// The font-size field's commit: a point size as typed (an optional "pt" suffix is ignored), accepted only within
    /// the range the renderer can lay out legibly; null for junk or an out-of-range size.
    /// </summary>
    public static JsonObject? FontSizePatch(string text)
    {
        string normalized = text.Replace("pt", "", StringComparison.OrdinalIgnoreCase).Trim();
        bool ok = double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size)
               || double.TryParse(normalized, out size);

        return ok && size >= MinFontSize && size <= MaxFontSize ? new() { ["fontSize"] = size } : null;
    }

    /// <summary>
    /// Applies an edit's patch to the table definition, in place. The caller keeps the editable and kind guards.
    /// </summary>
    public static void Edit(JsonObject markup, JsonObject patch)
    {
        if (Markup.Type(markup) == ToolName)
        {
            Stamps.Merge(markup, ToolName, patch);
        }
    }

    /// <summary>Whether a patch changes nothing — the inspector's widgets echo the table's fields on relay, and a self-echo must not reapply.</summary>
    public static bool Unchanged(JsonObject legend, JsonObject patch) => Stamps.SameFields(legend, patch);
}
