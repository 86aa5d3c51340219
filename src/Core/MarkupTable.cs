using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The .NET-side table.</summary>
internal static class MarkupTable
{
    /// <summary>The columns that always exist, in display order.</summary>
    public static readonly IReadOnlyList<MarkupColumn> FixedColumns = new[]
    {
        new MarkupColumn("subject", "Subject"), new MarkupColumn("sheet", "Sheet"), new MarkupColumn("author", "Author"),
        new MarkupColumn("date", "Date"), new MarkupColumn("status", "Status"), new MarkupColumn("comments", "Comments"),
        new MarkupColumn("replies", "Replies"), new MarkupColumn("measurement", "Measurement"), new MarkupColumn("space", "Space"),
        new MarkupColumn("label", "Label"), new MarkupColumn("layer", "Layer"),
    };

    /// <summary>Backend-computed columns (slope/height). Inserted only when some displayed row has one.</summary>
    public static readonly IReadOnlyList<MarkupColumn> SlopeColumns = new[]
    {
        new MarkupColumn("length3d", "3D Length"), new MarkupColumn("slope", "Slope"),
    };

    /// <summary>Resolved photo count — inserted only when some displayed row has one.</summary>
    public static readonly MarkupColumn PhotosColumn = new("photos", "Photos");

    /// <summary>Multi-file tables prepend one non-sortable "file" column (the document's tab title).</summary>
    public static readonly IReadOnlyList<MarkupColumn> FileColumns =
        new[] { new MarkupColumn("file", "File") }.Concat(FixedColumns).ToList();

    /// <summary>The table's columns: the fixed ones (with "File" first for a set), the computed ones when some row has them, then the user-defined ones.</summary>
    public static List<MarkupColumn> Columns(IEnumerable<MarkupRow> rows, IEnumerable<ColumnDef>? defs = null, bool setScope = false)
    {
        var cols = (setScope ? FileColumns : FixedColumns).ToList(); // else "File" duplicates what the file selector says
        if (rows.Any(r => r.Length3D.Length > 0))
        {
            // After Measurement: "Measurement" names the XY measure, and the slope columns extend it.
            cols.InsertRange(cols.FindIndex(c => c.Key == "measurement") + 1, SlopeColumns);
        }
        if (rows.Any(r => r.Photos > 0))
        {
            // After Replies: the discussion-ish pair (both count attached conversation).
            cols.Insert(cols.FindIndex(c => c.Key == "replies") + 1, PhotosColumn);
        }
        var effective = CustomColumns.Effective(defs ?? [], rows.SelectMany(r => r.Custom.Keys));
        cols.AddRange(effective.Select(d => new MarkupColumn(CustomPrefix + d.Key, d.Name, true, d.Type)));
        return cols;
    }

    /// <summary>Key prefix of user-defined columns.</summary>
    public const string CustomPrefix = "col:";

    /// <summary>Computed-column keys shared by the sort list and <see cref="Compare"/>.</summary>
    public const string Length3DKey = "length3d", SlopeKey = "slope", PhotosKey = "photos";

    /// <summary>Whether a table key names an editable cell: the real contents (subject, comments) or a user-defined column.</summary>
    public static bool CellEditable(string key) =>
        key is "subject" or "comments" || (key.StartsWith(CustomPrefix, StringComparison.Ordinal) && key.Length > CustomPrefix.Length);

    /// <summary>Writes one cell's text into a markup object in place: the real contents go to their standard members, a user-defined column into the object's "columns" object (created on demand, shared with the markup panel's field edits). Returns false for keys that aren't editable cells.</summary>
    public static bool SetCell(JsonObject markup, string key, string text)
    {
        if (!CellEditable(key)) return false;
        text = text.Replace("\r\n", "\n"); // normalise line endings
        if (key == "subject")
        {
            markup["subject"] = text;
        }
        else if (key == "comments")
        {
            markup["contents"] = text;
        }
        else
        {
            var cols = markup["columns"] as JsonObject ?? (JsonObject)(markup["columns"] = new JsonObject());
            var id = key[CustomPrefix.Length..];
            cols[id] = text;
        }
        return true;
    }

    /// <summary>Every listed markup as a row, in document order.</summary>
    public static List<MarkupRow> Rows(DocumentModel doc) => doc.Markups.Where(SetListing.Listed)
        .Select(m => Row(m, doc)).ToList();

    public static MarkupRow Row(JsonObject m, DocumentModel doc)
    {
        int page = Markup.Page(m);
        var type = Markup.Type(m);
        var isMeasure = Measure.IsMeasureType(type);
        var id = Markup.Id(m);
        var file = page;
        var label = doc.LabelFor(page);
        var measureType = type;
        var subject = Markup.Subject(m);
        var author = Markup.Author(m);
        var date = Markup.Modified(m) ?? Markup.Created(m);
        var status = Markup.Status(m) ?? "";
        var contents = isMeasure ? "" : Markup.Contents(m);
        var measurement = Markup.MeasureText(m, doc);
        var measureValue = Markup.MeasureValue(m, doc);
        var measureSpace = Markup.Space(m);
        var label2 = Markup.Label(m);
        var layer = Markup.Layer(m);
        var locked = Markup.Locked(m);
        var replies = Markup.ReplyCount(m);
        var custom = Markup.ColumnCells(m);
        var stroke = Styles.Colour(m["style"]?["stroke"]) ?? Styles.Colour(m["style"]?["color"]);
        var fill = Styles.Colour(m["style"]?["fill"]);
        var measureDetail = type == "legend" ? Legends.Summary(m) : "";
        return new MarkupRow(id, file, label, measureType, subject, author, date, status, contents, measurement,
            measureValue, measureSpace, label2, layer, locked, replies, custom, stroke, fill, measureDetail, Markup.Columns(m)) { Revision = Revisions.Of(m), Group = Markup.Group(m), ModifiedBy = Markup.Text(m, "modifiedBy"), ChangedAt = HistoryRows.ChangedAt(m), Length3D = Markup.Length3DText(m), Slope = Markup.SlopeText(m), Photos = Markup.PhotoCount(m) };
    }

    public static string FormatDate(DateTimeOffset? date, CultureInfo culture) =>
        date is { } d ? d.ToLocalTime().ToString("g", culture) : "";

    /// <summary>The filter's words, split at whitespace; each must be found case-insensitively in some cell.</summary>
    public static string[] FilterWords(string filter) =>
        filter.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    public static IEnumerable<MarkupRow> Filter(IEnumerable<MarkupRow> rows, string filter,
        IReadOnlyList<MarkupColumn> columns, CultureInfo culture)
    {
        var words = FilterWords(filter);
        return words.Length == 0
            ? rows
            : rows.Where(r => Matches(r, words, columns, culture));
    }

    public static bool Matches(MarkupRow row, IReadOnlyList<string> words,
        IReadOnlyList<MarkupColumn> columns, CultureInfo culture) =>
        Matches(row, words, columns, culture, null);

    public static bool Matches(MarkupRow row, IReadOnlyList<string> words,
        IReadOnlyList<MarkupColumn> columns, CultureInfo culture, string? also)
    {
        if (words.Count == 0) return true;
        var texts = columns.Select(c => row.Text(c.Key, culture)).ToList();
        if (!string.IsNullOrEmpty(also)) texts.Add(also);
        return words.All(w => texts.Any(t => t.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>Sorted copy. Equal keys keep their incoming order.</summary>
    public static List<MarkupRow> Sort(IEnumerable<MarkupRow> rows, string key, bool ascending, CultureInfo culture)
    {
        var indexed = rows.Select((r, i) => (r, i)).ToList();
        indexed.Sort((a, b) =>
        {
            var c = Compare(a.r, b.r, key, culture);
            if (!ascending) c = -c;
            return c == 0 ? a.i.CompareTo(b.i) : c;
        });
        return indexed.Select(x => x.r).ToList();
    }

    public static int Compare(MarkupRow a, MarkupRow b, string key, CultureInfo culture) => key switch
    {
        "sheet" => a.FileIndex == b.FileIndex ? a.Page.CompareTo(b.Page) : a.FileIndex.CompareTo(b.FileIndex),
        "date" => Nullable.Compare(a.Date, b.Date),
        "measurement" => CompareValues(a, b),
        "replies" => a.Replies.CompareTo(b.Replies),
        PhotosKey => a.Photos.CompareTo(b.Photos),
        _ => CompareText(a.Text(key, culture), b.Text(key, culture), culture),
    };

    /// <summary>Measurements sort by type first, then by value; rows without a value go last.</summary>
    private static int CompareValues(MarkupRow a, MarkupRow b)
    {
        var c = string.CompareOrdinal(a.MeasureValue is null ? "~" : a.Type, b.MeasureValue is null ? "~" : b.Type);
        return c == 0 ? Nullable.Compare(a.MeasureValue, b.MeasureValue) : c;
    }

    private static int CompareText(string a, string b, CultureInfo culture)
    {
        if (a.Length == 0 || b.Length == 0) return (a.Length == 0 ? 1 : 0) - (b.Length == 0 ? 1 : 0); // blanks sink
        return string.Compare(a, b, culture, CompareOptions.IgnoreCase);
    }

    public static readonly Encoding CsvEncoding = new UTF8Encoding(true); // with BOM, so Excel reads the text as UTF-8

    public static string ToCsv(IEnumerable<MarkupRow> rows, IReadOnlyList<MarkupColumn> columns, CultureInfo culture, IReadOnlyList<MeasureTotal>? totals = null) =>
        ToCsv(rows, columns, culture, totals, [], "", []);

    /// <summary>Export of the table's rows in their current order, headers being the columns' names, closed by the totals. With groups, each group gets a heading line and its rows, then its own subtotal before the totals block.</summary>
    public static string ToCsv(IEnumerable<MarkupRow> rows, IReadOnlyList<MarkupColumn> columns,
        CultureInfo culture, IReadOnlyList<MeasureTotal>? totals, IReadOnlyList<MarkupGroup> groups,
        string groupField, IReadOnlyList<IReadOnlyList<MeasureTotal>> groupTotals)
    {
        var sb = new StringBuilder();
        void Line(IEnumerable<string> cells) => sb.Append(string.Join(",", cells)).Append("\r\n");
        void Row(MarkupRow r) => Line(columns.Select(c => { var t = r.Text(c.Key, culture); return Cell(t, c.Key == "measurement" || ColumnValues.IsNumberCell(c.Type, t)); })); // measurements and number columns numerically
        void Rows(string label, IEnumerable<MeasureTotal> list)
        {
            foreach (var t in list)
            {
                if (t.Kind == MeasureTotal.ColumnsKind)
                    foreach (var c in t.Columns ?? [])
                        Line([Cell(label, false), Cell(c.Name, false), Cell(c.Text, true), Cell(MeasureTotals.CountText(c.Count), false)]);
                else
                    Line([Cell(label, false), Cell(t.Title, false), Cell(t.Text, true), Cell(MeasureTotals.CountText(t.Count), false)]);
            }
        }
        Line(columns.Select(c => Cell(c.Title, false)));
        if (groups.Count == 0)
        {
            foreach (var r in rows) Row(r);
        }
        for (var i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            Line([Cell(MarkupList.Heading(groupField, g), false)]);
            foreach (var r in g.Members) Row(r);
            if (i < groupTotals.Count) Rows("Subtotal: " + g.Title, groupTotals[i]);
            sb.Append("\r\n");
        }
        if (totals is { Count: > 0 })
        {
            if (groups.Count == 0) sb.Append("\r\n");
            Rows("Totals", totals);
        }
        return sb.ToString();
    }

    /// <summary>Field rules: comma/quote/CR/LF → quoted, inner quotes doubled. Non-literal cells Excel would read as a formula start ('=', '+', '-', '@', tab, CR) get a leading apostrophe.</summary>
    private static string Cell(string text, bool literal)
    {
        if (!literal && text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r') text = "'" + text;
        return text.IndexOfAny(['"', ',', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}

/// <summary>One "added measures" line in the table's footer: the kind's title, the sum in the table's display space, and how many rows contributed. <see cref="ColumnsKind"/> lists carry one line per measurement column instead, labelled by <see cref="ColumnSum.Name"/>.</summary>
internal sealed record MeasureTotal(string Kind, int Count, string Text, IReadOnlyList<ColumnSum>? Columns = null)
{
    public const string ColumnsKind = "columns";

    /// <summary>Lower-case names are this list's vocabulary: length, area, volume, count.</summary>
    public string Title => Kind switch
    {
        "length" => "Length", "area" => "Area", "volume" => "Volume", "count" => "Count",
        _ => Kind.Length > 0 ? char.ToUpperInvariant(Kind[0]) + Kind[1..] : Kind,
    };
}

/// <summary>One custom column's total: the sum of its numeric cells, its name, how many rows carried a value, and the sum's text.</summary>
internal sealed record ColumnSum(string Key, string Name, double Sum, int Count, string Text);
