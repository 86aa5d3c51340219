using System.Globalization;
using System.Text;

namespace Allelin;

/// <summary>
/// Helpers shared by the markup list and its group headers: titles, details,
/// and the ordering, grouping and caption rules. Kept free of UI so they are
/// testable.
/// </summary>
static class MarkupList
{
    public const string GroupHeadersTitle = "Show Group Headers";
    public const string GroupHeadersTip = "Sorted by subject, sheet, author, status, revision or space, list the markups in groups with their totals";
    public const string FilterPlaceholder = "Filter markups";
    public const string TotalsTip = "Totals of the measurements listed: filter the list to total a subject or a sheet";

    /// <summary>
    /// The sort options the markups panel's menu offers, as (key, label) pairs, in the order shown.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Sorts =
    [
        ("order", "As Drawn"),
        ("subject", "By Subject"),
        ("sheet", "By Sheet"),
        ("author", "By Author"),
        ("date", "By Date"),
        ("status", "By Status"),
        ("revision", "By Revision"),
        ("space", "By Space"),
    ];

    /// <summary>The menu line that opens the markups panel's two menus.</summary>
    public const string MenuTip = "Sort, group, custom columns, export";

    /// <summary>Copy for the panel's empty state: no markups yet, and the tool that draws one.</summary>
    public const string EmptyTitle = "No markups yet";
    public static string EmptyNote =>
        TourGuide.Shared.Empty("markups")?.Item2 is { Length: > 0 } note ? note : "Markups you draw appear here.";
    public static string EmptyAction =>
        TourGuide.Shared.Empty("markups")?.Item3 is { Length: > 0 } action ? action : "Draw a Rectangle";
    public const string EmptyFilteredTitle = "No markups match";

    /// <summary>
    /// The panel's empty state for <paramref name="rows"/> visible after the filter out of
    /// <paramref name="total"/> markups, on a list showing a whole set (<paramref name="wholeSet"/>)
    /// or one file, or null when there are rows or the list is still <paramref name="loading"/>.
    /// </summary>
    public static (string Title, string Detail)? EmptyState(int rows, int total, bool wholeSet, bool loading)
    {
        if (rows > 0 || loading) return null;
        if (total <= 0) return (EmptyTitle, wholeSet ? "The set's files have no markups." : EmptyNote);
        return (EmptyFilteredTitle, string.Create(CultureInfo.InvariantCulture, $"{total} markup{(total == 1 ? " is" : "s are")} hidden by the filter."));
    }

    /// <summary>Whether a sort key breaks the list into groups, each with its own header and totals.</summary>
    public static bool Groups(string sort) => sort == "subject" || sort == "sheet" || sort == "author" || sort == "status" || sort == "revision" || sort == "space";

    /// <summary>The column a grouped sort names in a group header's "Field: Value" line, taken from the option's label.</summary>
    public static string GroupField(string sort) => sort switch
    {
        "subject" => "Subject",
        "sheet" => "Sheet",
        "author" => "Author",
        "status" => "Status",
        "revision" => "Revision",
        "space" => "Space",
        _ => "",
    };

    /// <summary>
    /// A value folded for comparison: trimmed, decomposed (NFKD) so compatibility forms match their
    /// plain ones, stripped of combining marks so accents fold away, then recomposed and lowercased.
    /// </summary>
    public static string Fold(string text)
    {
        var n = text.Trim().Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(n.Length);
        foreach (var c in n)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat is not (UnicodeCategory.NonSpacingMark
                or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark)) sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>
    /// The group a markup falls in under <paramref name="sort"/>, as its key and title. Sheet groups
    /// by file when the markup has one, else by page; revision and space follow their own rules;
    /// subject, author and status compare folded, titled by the trimmed value or a "none" caption.
    ///
    /// Status "None" falls into the unnamed group rather than spawning a real "None" group.
    /// </summary>
    public static (string Key, string Title) GroupOf(MarkupRow row, string sort)
    {
        string raw, none;
        switch (sort)
        {
            case "sheet" when row.File.Length > 0:
                return (SetRows.FileGroupKey(row), SetRows.Stem(row.FileName));
            case "sheet":
                return (row.Page.ToString(CultureInfo.InvariantCulture), row.Sheet);
            case "revision":
                return Revisions.GroupOf(row.Revision);
            case "space":
                return Spaces.GroupOf(row.Space);
            case "subject": raw = row.Subject; none = "No Subject"; break;
            case "author": raw = row.Author; none = "No Author"; break;
            case "status": raw = row.Status; none = "None"; break;
            default: raw = ""; none = "—"; break;
        }
        var trimmed = raw.Trim();
        if (sort == "status" && trimmed == "None") trimmed = "";
        return (Fold(trimmed), trimmed.Length == 0 ? none : trimmed);
    }

    /// <summary>
    /// The list in <paramref name="sort"/> order: by sheet, newest first for date, or as drawn.
    /// Groups (subject, author, status, revision, space) sort by their group key and keep the rows
    /// in as-drawn order within a group; an empty key (None/"No Subject") sorts last.
    /// </summary>
    public static List<MarkupRow> Order(IEnumerable<MarkupRow> rows, string sort, CultureInfo culture) => sort switch
    {
        "sheet" => MarkupTable.Sort(rows, "sheet", true, culture),
        "date" => MarkupTable.Sort(rows, "date", false, culture),
        "subject" or "author" or "status" or "revision" or "space" => OrderedByGroup(rows, sort, culture),
        _ => rows.ToList(),
    };

    /// <summary>
    /// Rows ordered by their group key (GroupOf), as drawn within a group, with empty keys (None/"No
    /// Subject") last. Revision ranks by its own order; other keys compare culture-aware, ignoring case.
    /// </summary>
    private static List<MarkupRow> OrderedByGroup(IEnumerable<MarkupRow> rows, string sort, CultureInfo culture)
    {
        var keyed = rows.Select((r, i) => (Row: r, Key: GroupOf(r, sort).Key, Index: i)).ToList();
        keyed.Sort((a, b) =>
        {
            // Empty keys (None/"No Subject") last.
            if ((a.Key.Length == 0) != (b.Key.Length == 0)) return a.Key.Length == 0 ? 1 : -1;
            var c = sort == "revision" ? Revisions.Compare(a.Key, b.Key)
                : string.Compare(a.Key, b.Key, culture, CompareOptions.IgnoreCase);
            if (c == 0) c = string.CompareOrdinal(a.Key, b.Key); // case-sensitive tie-break keeps ordering deterministic
            return c != 0 ? c : a.Index.CompareTo(b.Index); // stable within a group
        });
        return keyed.Select(k => k.Row).ToList();
    }

    /// <summary>
    /// <paramref name="rows"/> split into consecutive runs sharing a <paramref name="sort"/> key,
    /// each with its key and title (GroupOf). The rows are assumed already ordered by Order.
    /// </summary>
    public static List<MarkupGroup> Group(IReadOnlyList<MarkupRow> rows, string sort)
    {
        var groups = new List<MarkupGroup>();
        List<MarkupRow>? current = null;
        string? currentKey = null;
        foreach (var row in rows)
        {
            var (key, title) = GroupOf(row, sort);
            if (current is null || key != currentKey)
            {
                current = [];
                groups.Add(new MarkupGroup(key, title, current));
                currentKey = key;
            }
            current.Add(row);
        }
        return groups;
    }

    /// <summary>The caption above the list: the count, and how many a filter leaves of the whole.</summary>
    public static string Caption(int shown, int total, CultureInfo culture) =>
        "Markups · " + (shown == total ? total.ToString("N0", culture) : shown.ToString("N0", culture) + " of " + total.ToString("N0", culture));

    /// <summary>A markup's title: its subject, or its tool's name.</summary>
    public static string Title(MarkupRow r)
    {
        var subject = r.Subject.Trim();
        if (subject.Length > 0) return subject;
        if (r.Type == "legend") return "Legend";
        return Tools.Find(r.Type)?.Label is {} found ? found : r.Type.Length > 0 ? r.Type : "Markup";
    }

    /// <summary>A markup's detail: its count with its unit, its legend, and its comments (single-line), dot-separated.</summary>
    public static string Detail(MarkupRow r) =>
        Detail(r, null);

    /// <summary>
    /// As Detail, with the markup's custom-column bits and history detail after the measurement.
    /// </summary>
    public static string Detail(MarkupRow r, IReadOnlyList<MarkupColumn>? columns)
    {
        var bits = new List<string>();
        if (r.GroupCount > 1) bits.Add(GroupLead.Label(r.GroupCount));
        if (r.Measurement.Length > 0) bits.Add(Counts.ListDetail(r.Type, r.Measurement));
        if (columns != null) bits.AddRange(ColumnValues.DetailBits(r, columns));
        var history = HistoryRows.Detail(r, columns);
        if (history is { Length: > 0 }) bits.Add(history);
        if (r.Legend.Length > 0) bits.Add(r.Legend);
        // Collapse newlines so the single-line list shows the whole comment; the full text is in the details panel.
        var comment = string.Join(" ", r.Comments.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        if (comment.Length > 0) bits.Add(comment);
        if (r.Status.Length > 0 && r.Status != "None") bits.Add(r.Status);
        return string.Join(" · ", bits);
    }

    /// <summary>An author's initials: the first character of each word, keeping surrogate pairs whole.</summary>
    public static string Initials(string author) =>
        string.Concat(author.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.IsSurrogate(w[0]) && w.Length > 1 ? w.Substring(0, 2) : w.Substring(0, 1)));

    /// <summary>The text at a row's end: its sheet (when shown) and its author's initials, or the set's own for a file row.</summary>
    public static string Trailing(MarkupRow r, bool showSheet)
    {
        if (r.File.Length > 0) return SetRows.Trailing(r);
        return string.Join(" · ", new[] { showSheet ? r.Sheet : "", Initials(r.Author) }.Where(s => s.Length > 0));
    }

    /// <summary>A group header's count.</summary>
    public static string CountText(MarkupGroup g, CultureInfo culture) =>
        "· " + g.Count.ToString("N0", culture);

    /// <summary>The tooltip on a group header's count.</summary>
    public static string CountTip(MarkupGroup g) =>
        "Click to select the " + MeasureTotals.CountText(g.Count) + " in " + g.Title;

    /// <summary>The tooltip on a group header.</summary>
    public static string HeaderTip(MarkupGroup g, bool open) =>
        (open ? "Click to collapse " : "Click to expand ") + g.Title;

    /// <summary>A group's "Field: Value (count)" heading.</summary>
    public static string Heading(string field, MarkupGroup g) =>
        $"{field}: {g.Title} ({MeasureTotals.CountText(g.Count)})";

    /// <summary>The ids of the rows with measurements.</summary>
    public static List<string> MeasuredIds(IEnumerable<MarkupRow> rows) =>
        MeasureTotals.Ids(rows);

    /// <summary>The ids of the rows that count towards the totals, custom-column sums included when asked.</summary>
    public static List<string> TotalledIds(IEnumerable<MarkupRow> rows, bool columnSums) =>
        MeasureTotals.Ids(rows, columnSums);
}
