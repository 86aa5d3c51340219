using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The logic of the markups table view: what a cell shows, how a sort orders, how a filter fits,
/// what the row menu holds, and how the per-user layout is changed and stored.
/// </summary>
internal static partial class MarkupsTable
{
    public const string CustomPrefix = "custom:";
    public const string Ascending = "asc";
    public const string Descending = "desc";

    /// <summary>How narrow a column may be.</summary>
    public const int MinWidth = 30;

    /// <summary>How wide a column may be at most.</summary>
    public const int MaxWidth = 800;

    /// <summary>What a stored column that never carried a width falls back to.</summary>
    public const int MissingWidth = 100;

    /// <summary>The width a custom column with no width set yet is given.</summary>
    public const int CustomWidth = 110;

    /// <summary>A column's width kept within <see cref="MinWidth"/> and <see cref="MaxWidth"/>.</summary>
    public static int ClampWidth(int width) => Math.Clamp(width, MinWidth, MaxWidth);

    /// <summary>A layout with one column's width changed, its state added if that column had none yet.</summary>
    public static MarkupsTableLayout WithWidth(MarkupsTableLayout layout, string id, int width) =>
        WithState(layout, id, s => s with { Width = ClampWidth(width) });

    public const string NoSortDir = "none";

    public const string SubjectId = "subject";
    public const string PageId = "page";
    public const string CommentsId = "comments";
    public const string AuthorId = "author";
    public const string DateId = "date";
    public const string StatusId = "status";
    public const string ColourId = "colour";
    public const string LayerId = "layer";
    public const string SpaceId = "space";

    /// <summary>The photo-count column, offered when the document's list has one.</summary>
    public const string PhotosId = "photos";

    /// <summary>The smallest height the table may be given.</summary>
    public const int MinHeight = 120;

    /// <summary>Where the table begins when no other height has been stored.</summary>
    public const int DefaultHeight = 240;

    /// <summary>How wide a popped-out table may grow, and how wide it starts.</summary>
    public const int PoppedMaxWidth = 2400, PoppedWidth = 720;

    /// <summary>The id a custom column is given.</summary>
    public static string CustomId(string name) => CustomPrefix + name;

    /// <summary>The built-in columns, in their default order and widths.</summary>
    public static readonly IReadOnlyList<MarkupsTableColumn> FixedColumns =
        [ new(SubjectId, "Subject", 170),       new(PageId, "Page Label", 90),  new(CommentsId, "Comments", 280),
          new(AuthorId, "Author", 120),         new(DateId, "Date", 130),       new(StatusId, "Status", 90),
          new(ColourId, "Colour", 70),          new(LayerId, "Layer", 100),     new(SpaceId, "Space", 100) ];

    /// <summary>
    /// Every column the table can show: the fixed ones first, then the photos column if the list has one,
    /// then one per custom column of the list.
    /// </summary>
    /// <remarks>A custom column whose title gives an id already listed is left out.</remarks>
    public static List<MarkupsTableColumn> Columns(IEnumerable<MarkupColumn> listColumns)
    {
        var columns = FixedColumns.ToList();
        if (listColumns.Any(c => c.Key == PhotosId)) columns.Add(new MarkupsTableColumn(PhotosId, "Photos", 70));
        foreach (var c in listColumns.Where(c => c.Custom && c.Key.StartsWith("col:", StringComparison.Ordinal)))
            if (columns.All(x => x.Id != CustomId(c.Title)))
                columns.Add(new MarkupsTableColumn(CustomId(c.Title), c.Title, CustomWidth, Custom: true, c.Type,
                                                   c.Key["col:".Length..]));
        return columns;
    }

    /// <summary>A custom column's key in a row's <see cref="MarkupRow.Custom"/> map — the column's own key where it is known, otherwise the id with <see cref="CustomPrefix"/> stripped.</summary>
    private static string StoredKey(string id, IReadOnlyList<MarkupsTableColumn>? columns)
    {
        var column = columns?.FirstOrDefault(c => c.Id == id);
        return column is { Custom: true } ? column.CustomKey : id[CustomPrefix.Length..];
    }

    /// <summary>What a row's column reads as — the one text every consumer asks of a row, so filters match what is shown.</summary>
    public static string CellText(MarkupRow row, string id, CultureInfo culture,
                                  IReadOnlyList<MarkupsTableColumn>? columns = null) => id switch
    {
        SubjectId => MarkupList.Title(row),
        PageId => row.Sheet,
        CommentsId => row.Comments.Length > 0 ? row.Comments : row.Measurement,
        AuthorId => row.Author,
        DateId => MarkupTable.FormatDate(row.Date, culture),
        StatusId => row.Status,
        ColourId => ColourText(row),
        PhotosId => row.Photos == 0 ? "" : row.Photos.ToString(culture),
        LayerId => row.Layer,
        SpaceId => row.Space,
        _ => id.StartsWith(CustomPrefix, StringComparison.Ordinal)
            ? row.Custom.GetValueOrDefault(StoredKey(id, columns)) ?? "" : ""
    };

    /// <summary>
    /// The right-click menu over a row — the edition's own context menu without the commands that have no meaning
    /// in a table, with leading, doubled and trailing separators dropped.
    /// </summary>
    public static IReadOnlyList<Command?> RowMenu(bool pro)
    {
        var menu = new List<Command?>();
        foreach (var command in EditionRules.ContextMenu(pro, true))
        {
            if (command is { } c && NotOnRows.Contains(c)) continue;
            if (command is null && (menu.Count == 0 || menu[^1] is null)) continue;
            menu.Add(command);
        }
        while (menu.Count > 0 && menu[^1] is null) menu.RemoveAt(menu.Count - 1);
        return menu;
    }

    /// <summary>Whether a cell can be edited in place: the status always, the comments when the row is no measure and its comment is a single line. A locked row never.</summary>
    public static bool EditsInPlace(MarkupRow row, string id) => !row.Locked
        && (id == StatusId || (id == CommentsId && !Measure.IsMeasureType(row.Type) && !row.Comments.Contains('\n')));

    /// <summary>
    /// A row's colours as text — stroke before fill, joined by a slash when both are set, otherwise whichever one
    /// is set, empty when neither is.
    /// </summary>
    public static string ColourText(MarkupRow row)
    {
        var outline = Hex(row.Stroke);
        var through = Hex(row.Fill);
        return outline.Length > 0 && through.Length > 0 ? $"{outline} / {through}"
             : outline.Length > 0 ? outline : through;
    }

    /// <summary>A colour as stored, trimmed and upper-cased; empty for none.</summary>
    private static string Hex(string? colour) => string.IsNullOrWhiteSpace(colour) ? "" : colour.Trim().ToUpperInvariant();

    /// <summary>Whether a column right-aligns — a custom column whose type sums.</summary>
    public static bool RightAligned(MarkupsTableColumn c) => c.Custom && CustomColumns.Sums(c.Type);

    /// <summary>
    /// A natural comparison: runs of digits compare by their value, other runs by the culture ignoring case,
    /// so 2 comes before 10 and A-2 before A-10. Empty text sorts after any other.
    /// </summary>
    public static int NaturalCompare(string? a, string? b, CultureInfo? culture = null)
    {
        a ??= ""; b ??= "";
        if (a.Length == 0 || b.Length == 0) return a.Length != 0 ? -1 : b.Length != 0 ? 1 : 0;
        var compare = (culture ?? CultureInfo.CurrentCulture).CompareInfo;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int ii = i, jj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var an = a[ii..i].TrimStart('0');
                var bn = b[jj..j].TrimStart('0');
                if (an.Length != bn.Length) return an.Length.CompareTo(bn.Length);
                var alike = string.CompareOrdinal(an, bn);
                if (alike != 0) return alike;
                // The same number with different leading zeros — 1 and 01 — puts the shorter one first.
                if (i - ii != j - jj) return (i - ii).CompareTo(j - jj);
            }
            else
            {
                int ii = i, jj = j;
                while (i < a.Length && !char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && !char.IsAsciiDigit(b[j])) j++;
                var alike = compare.Compare(a[ii..i], b[jj..j], CompareOptions.IgnoreCase);
                if (alike != 0) return alike;
            }
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>
    /// The number a text's digits, commas, dots and minus signs make, read in the given culture.
    /// Null for a cell with no number in it.
    /// </summary>
    public static double? Number(string text, CultureInfo? culture = null)
    {
        var t = ColumnValues.InvariantDigits(
            new string(text.Where(ch => char.IsDigit(ch) || ch is ',' or '-' or '.').ToArray()),
            culture ?? CultureInfo.CurrentCulture);
        return t.Length == 0 || !text.Any(char.IsDigit)
               || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? null : value;
    }

    /// <summary>The header click's rule: asc → desc → off.</summary>
    public static MarkupsTableLayout NextSort(MarkupsTableLayout layout, string id) =>
        layout.SortId != id ? layout with { SortId = id, SortDir = Ascending }
      : !layout.Descending ? layout with { SortDir = Descending }
      : layout with { SortId = "", SortDir = Ascending };

    /// <summary>Every filter's words ANDed — each one somewhere in its own column, without caring about case.</summary>
    public static bool Matches(MarkupRow row, MarkupsTableLayout layout, CultureInfo culture,
                               IReadOnlyList<MarkupsTableColumn>? columns = null)
    {
        foreach (var (id, text) in layout.Filters)
        {
            var words = MarkupTable.FilterWords(text);
            if (words.Length == 0) continue;
            var cell = CellText(row, id, culture, columns);
            if (!words.All(w => cell.Contains(w, StringComparison.CurrentCultureIgnoreCase))) return false;
        }
        return true;
    }

    /// <summary>
    /// What the view shows and in what order — filters first, then the sort with the row's own place as
    /// the tie-break, so a table with no sort keeps the order the rows came in.
    /// </summary>
    /// <remarks>
    /// When <paramref name="columns"/> is given, filters on hidden columns are ignored and custom columns
    /// are read through it.
    /// </remarks>
    public static List<MarkupRow> Apply(IEnumerable<MarkupRow> rows, MarkupsTableLayout layout, CultureInfo culture,
                                        IReadOnlyList<MarkupsTableColumn>? columns = null)
    {
        var filtering = layout;
        if (columns is not null)
        {
            // A hidden column narrows nothing and underlines nothing, so its filter is no filter.
            var shownIds = Arranged(columns, layout).Where(a => !a.Hidden).Select(a => a.Column.Id).ToHashSet(StringComparer.Ordinal);
            filtering = layout with { Filters = layout.Filters.Where(f => shownIds.Contains(f.Key))
                                                              .ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal) };
        }

        var indexed = (filtering.HasFilters ? rows.Where(r => Matches(r, filtering, culture, columns)) : rows)
                      .Select((r, i) => (Row: r, Index: i)).ToList();
        if (layout.Sorted)
        {
            var id = layout.SortId;
            var desc = layout.Descending;
            indexed.Sort((x, y) => { var c = Compare(x.Row, y.Row, id, culture, columns); return (desc ? -c : c) == 0 ? x.Index.CompareTo(y.Index) : desc ? -c : c; });
        }
        return [.. indexed.Select(x => x.Row)];
    }

    // ------------------------------------------------------------ the per-user view state

    /// <summary>The search box's write: empty text takes its column out.</summary>
    public static MarkupsTableLayout WithFilter(MarkupsTableLayout layout, string id, string text)
    {
        var filters = new Dictionary<string, string>(layout.Filters, StringComparer.Ordinal);
        if (text.Trim().Length == 0) filters.Remove(id); else filters[id] = text;
        return layout with { Filters = filters };
    }

    /// <summary>"Clear filters" — the active ones only, which is what the button says.</summary>
    public static MarkupsTableLayout ClearedFilters(MarkupsTableLayout layout) =>
        layout with { Filters = new Dictionary<string, string>(StringComparer.Ordinal) };

    /// <summary>Every offered column paired with its stored width and hidden flag, in order.</summary>
    public static List<(MarkupsTableColumn Column, int Width, bool Hidden)> Arranged(IReadOnlyList<MarkupsTableColumn> available,
                                                                                    MarkupsTableLayout layout)
    {
        var byId = available.ToDictionary(c => c.Id, StringComparer.Ordinal);
        var ordered = new List<MarkupsTableColumn>();
        foreach (var id in layout.Order)
            if (byId.TryGetValue(id, out var c) && !ordered.Contains(c)) ordered.Add(c);
        ordered.AddRange(available.Where(c => !ordered.Contains(c)));   // new columns follow the old order

        return [.. ordered.Select(c =>
        {
            var state = layout.Columns.FirstOrDefault(s => s.Id == c.Id);
            return (c, ClampWidth(state?.Width ?? c.DefaultWidth), state?.Hidden ?? false);
        })];
    }

    /// <summary>Hides or shows one column — never the last one still shown — and drops the filter of a column it hides.</summary>
    public static MarkupsTableLayout WithHidden(MarkupsTableLayout layout, IReadOnlyList<MarkupsTableColumn> available,
                                                string id, bool hidden)
    {
        if (hidden && Arranged(available, layout).Count(a => !a.Hidden && a.Column.Id != id) == 0) return layout;
        var changed = WithState(layout, id, s => s with { Hidden = hidden });
        return hidden && layout.Filters.ContainsKey(id) ? WithFilter(changed, id, "") : changed;
    }

    /// <summary>A layout with the given column order, each id once.</summary>
    public static MarkupsTableLayout WithOrder(MarkupsTableLayout layout, IEnumerable<string> order) =>
        layout with { Order = order.Distinct().ToList() };

    /// <summary>What a header drag writes — one column moved to a new place among the arranged ones.</summary>
    public static MarkupsTableLayout Moved(MarkupsTableLayout layout, IReadOnlyList<MarkupsTableColumn> available,
                                           string id, int to)
    {
        var ids = Arranged(available, layout).Select(a => a.Column.Id).ToList();
        if (!ids.Remove(id)) return layout;
        ids.Insert(Math.Clamp(to, 0, ids.Count), id);
        return WithOrder(layout, ids);
    }

    /// <summary>Width and hidden flag of one column; adds its state if it had none yet.</summary>
    private static MarkupsTableLayout WithState(MarkupsTableLayout layout, string id,
                                                Func<MarkupsTableColumnState, MarkupsTableColumnState> change)
    {
        var columns = layout.Columns.ToList();
        var at = columns.FindIndex(c => c.Id == id);
        var current = at >= 0 ? columns[at] : new MarkupsTableColumnState(id,
            FixedColumns.FirstOrDefault(c => c.Id == id)?.DefaultWidth ?? CustomWidth, false);
        var changed = change(current);
        if (at >= 0) columns[at] = changed; else columns.Add(changed);
        return layout with { Columns = columns };
    }

    // ------------------------------------------------------------ storing the layout

    /// <summary>"Reset columns" — back to the defaults: nothing hidden, original order, widths from <see cref="FixedColumns"/> again.</summary>
    public static MarkupsTableLayout ResetColumns(MarkupsTableLayout layout) =>
        layout with { Columns = [], Order = [] };

    /// <summary>Whether two layouts would write the same file — the check before saving again, since a layout is a record but its filter map compares by reference.</summary>
    public static bool Same(MarkupsTableLayout? a, MarkupsTableLayout? b) =>
        a is null || b is null ? a is null && b is null : ToJson(a).ToJsonString() == ToJson(b).ToJsonString();

    /// <summary>A layout as JSON: columns in their stored order, then the filters, the order and the sort.</summary>
    public static JsonObject ToJson(MarkupsTableLayout layout) =>
        new()
        {
            ["columns"] = new JsonArray([.. layout.Columns.Select(c =>
                              new JsonObject { ["hidden"] = c.Hidden, ["id"] = c.Id, ["width"] = c.Width })]),
            ["filters"] = new JsonObject(layout.Filters.Where(f => f.Value.Trim().Length > 0)
                                               .OrderBy(f => f.Key, StringComparer.Ordinal)
                                               .Select(f => new KeyValuePair<string, JsonNode?>(f.Key, f.Value))),
            ["order"] = new JsonArray([.. layout.Order.Select(id => (JsonNode)id)]),
            ["sort"]  = layout.Sorted ? new JsonObject { ["dir"] = layout.Descending ? Descending : Ascending, ["id"] = layout.SortId }
                                      : new JsonObject { ["dir"] = NoSortDir, ["id"] = "" }
        };

    /// <summary>Reads one, tolerating anything it does not know — an older file never had most of this, and a newer one will in turn.</summary>
    public static MarkupsTableLayout? FromJson(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var columns = new List<MarkupsTableColumnState>();
        if (o["columns"] is JsonArray listColumns)
            foreach (var c in listColumns.OfType<JsonObject>())
            {
                var id = Str(c["id"]);
                if (id is { Length: > 0 } && columns.All(x => x.Id != id))
                    columns.Add(new(id, ClampWidth(Int(c["width"]) ?? MissingWidth), Bool(c["hidden"]) ?? false));
            }
        var order = o["order"] is JsonArray a ? a.Select(Str).Where(s => s.Length > 0).Distinct().ToList() : [];
        var sortId = "";
        var sortDir = Ascending;
        if (o["sort"] is JsonObject s)
        {
            sortId = Str(s["id"]);
            var dir = Str(s["dir"]);
            if (dir is not (Ascending or Descending)) sortId = "";
            sortDir = dir == Descending ? Descending : Ascending;
        }
        var filters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o["filters"] is JsonObject f)
            foreach (var (key, value) in f)
            {
                var text = Str(value);
                if (text is { } t && t.Trim().Length > 0) filters[key] = t;
            }
        return new MarkupsTableLayout { Columns = columns, Order = order, SortId = sortId, SortDir = sortDir, Filters = filters };
    }

    /// <summary>A layout from its JSON text; the default layout for empty or malformed text.</summary>
    public static MarkupsTableLayout Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new MarkupsTableLayout();
        try { return FromJson(JsonNode.Parse(json)) ?? new MarkupsTableLayout(); }
        catch (JsonException) { return new MarkupsTableLayout(); }
    }

    /// <summary>A layout as JSON text.</summary>
    public static string Serialize(MarkupsTableLayout layout) => ToJson(layout).ToJsonString();

    // ------------------------------------------------------------ small JSON readers (never throw)

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : "";
    private static bool? Bool(JsonNode? n) => n is JsonValue v && v.TryGetValue(out bool b) ? b : null;
    private static int? Int(JsonNode? n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue(out int i)) return i;
        return v.TryGetValue(out double d) ? (int)Math.Round(d) : null;
    }

    // ------------------------------------------------------------ where the table sits in the panel

    /// <summary>A height clamped so a list always keeps room to show rows, whatever a stored value says.</summary>
    public static int ClampHeight(int height, int available) => Math.Max(MinHeight, Math.Min(height, Math.Max(MinHeight, available - 160)));

    /// <summary>The commands the row menu leaves out — cut, paste, stacking order and the page's zoom and fit.</summary>
    private static readonly HashSet<Command> NotOnRows =
        [Command.Cut, Command.Paste, Command.BringToFront, Command.SendToBack, Command.ZoomIn, Command.ZoomOut, Command.FitPage, Command.FitWidth];
}
