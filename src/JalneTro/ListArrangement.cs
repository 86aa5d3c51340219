namespace Allelin;

static class ListFilter
{
    // The bar button's window strings.
    public const string Menu = "Filter";
    public const string MenuTip = "Show only some markups: by status, author, sheet or layer, " +
        "only measurements, or changed since a time";

    // The flyout's row and items.
    public const string Status = "Status";
    public const string Author = "Author";
    public const string Sheet = "Sheet";
    public const string ThisSheet = "This Sheet";
    public const string AllSheets = "All Sheets";
    public const string Layer = "Layer";
    public const string NoLayer = "No layer";
    public const string MeasurementsOnly = "Measurements Only";
    public const string Clear = "Clear Filters";
    public const string NoChoices = "None on these markups";
    public const string HasPhotos = "Has Photos";

    // Whether a layer row value is the pseudo-row value: markups with no layer
    // at all, filtered by the word the menu shows. One place decides it, so the
    // filter, the choice lists and the group rows never disagree about it.
    public static bool IsNoLayer(string s) =>
        string.Equals(s.Trim(), NoLayer, StringComparison.OrdinalIgnoreCase);

    // The normalized comparison key. For status only, "None" denotes no status
    // at all, so it compares as empty. The display value is untouched.
    private static string Key(string s, bool status) =>
        status && s.Trim().Equals("None", StringComparison.OrdinalIgnoreCase) ? "" : s.Trim();

    // Whether a value is in the list — case-insensitively, so a value spelled
    // differently from the menu's label still lines up. One place decides it,
    // for the filter, the toggle and the flyout's ticks.
    public static bool Has(IReadOnlyList<string> list, string value, bool status = false) =>
        list.Any(x => string.Equals(Key(x, status), Key(value, status), StringComparison.OrdinalIgnoreCase));

    // A row's check removes every spelling of the value already in the list,
    // or adds the given spelling when none is there.
    public static IReadOnlyList<string> Toggled(IReadOnlyList<string> list, string value,
        bool status = false) =>
        Has(list, value, status)
            ? [.. list.Where(x =>
                !string.Equals(Key(x, status), Key(value, status), StringComparison.OrdinalIgnoreCase))]
            : [.. list, value.Trim()];

    // The status menu's rows — every chosen value still in effect plus what
    // the open markups use, first spelling kept, blanks skipped: a saved view
    // may carry a selection no visible markup uses today.
    public static List<string> StatusChoices(IEnumerable<string> values,
        IEnumerable<MarkupRow> rows)
    {
        List<string> choices = [];
        foreach (var value in values.Concat(rows.Select(r =>
            r.Status.Trim().Length == 0 ? "None" : r.Status.Trim())))
        {
            if (value.Trim().Length > 0 && !Has(choices, value, status: true)) choices.Add(value.Trim());
        }
        return choices;
    }

    // The author menu's rows — the distinct names in the open markups,
    // alphabetical.
    public static List<string> AuthorChoices(IEnumerable<MarkupRow> rows)
    {
        List<string> choices = [];
        foreach (var value in rows.Select(r => r.Author.Trim()))
        {
            if (value.Length > 0 && !Has(choices, value)) choices.Add(value);
        }
        choices.Sort(StringComparer.CurrentCultureIgnoreCase);
        return choices;
    }

    // The sheet menu's rows — the distinct sheets in page order.
    public static List<string> SheetChoices(IEnumerable<MarkupRow> rows)
    {
        List<string> choices = [];
        foreach (var value in rows.OrderBy(r => r.Page).Select(r => r.Sheet.Trim()))
        {
            if (value.Length > 0 && !Has(choices, value)) choices.Add(value);
        }
        return choices;
    }

    // The layer menu's rows — the distinct layers in the open markups,
    // alphabetical, with the no-layer pseudo-row appended wherever one of
    // them carries none.
    public static List<string> LayerChoices(IEnumerable<MarkupRow> rows)
    {
        List<string> choices = [];
        bool anyNone = false;
        foreach (var value in rows.Select(r => r.Layer.Trim()))
        {
            if (value.Length == 0) anyNone = true;
            else if (!Has(choices, value)) choices.Add(value);
        }
        choices.Sort(StringComparer.CurrentCultureIgnoreCase);
        if (anyNone) choices.Add(NoLayer);
        return choices;
    }

    public static ListArrangement ToggleLayer(ListArrangement a, string layer) =>
        a with { Layers = Toggled(a.Layers, layer) };

    public static ListArrangement ToggleStatus(ListArrangement a, string status) =>
        a with { Statuses = Toggled(a.Statuses, status, status: true) };

    public static ListArrangement ToggleAuthor(ListArrangement a, string author) =>
        a with { Authors = Toggled(a.Authors, author) };

    public static ListArrangement ToggleSheet(ListArrangement a, string sheet) =>
        a with { Sheets = Toggled(a.Sheets, sheet) };

    // This Sheet narrows the list to the one sheet; pressed again while it is
    // the only sheet chosen, it turns back to every sheet.
    public static ListArrangement OnlySheet(ListArrangement a, string sheet) =>
        a with { Sheets = IsThisSheet(a, sheet) ? [] : [sheet.Trim()] };

    public static bool IsThisSheet(ListArrangement a, string sheet) =>
        a.Sheets.Count == 1 && Has(a.Sheets, sheet);

    public static ListArrangement EverySheet(ListArrangement a) => a with { Sheets = [] };

    public static ListArrangement ToggleMeasurements(ListArrangement a) =>
        a with { MeasurementsOnly = !a.MeasurementsOnly };

    public static ListArrangement TogglePhotos(ListArrangement a) =>
        a with { PhotosOnly = !a.PhotosOnly };

    // Clear Filters empties every row filter, turns off both switches and
    // drops the changed-since time.
    public static ListArrangement Cleared(ListArrangement a) => a with
    {
        Statuses = [],
        Authors = [],
        Sheets = [],
        Layers = [],
        MeasurementsOnly = false,
        PhotosOnly = false,
        ChangedSince = null,
    };

    // The number of filters on — one per row whose list has a member (empty
    // is no filter) plus the two switches and the changed-since time.
    public static int Count(ListArrangement a, bool changedSince) =>
        (a.Statuses.Count > 0 ? 1 : 0) + (a.Authors.Count > 0 ? 1 : 0) + (a.Sheets.Count > 0 ? 1 : 0) +
        (a.Layers.Count > 0 ? 1 : 0) + (a.MeasurementsOnly ? 1 : 0) + (a.PhotosOnly ? 1 : 0) +
        (changedSince ? 1 : 0);

    // The button's own words: the bare name unfiltered, with the count
    // appended while any filter is on and the tooltip naming the total.
    public static string Title(int count) =>
        count == 0 ? Menu
            : Menu + " · " + count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string ButtonTip(int count) =>
        count <= 0 ? MenuTip
            : "Show only some markups: by status, author, sheet or layer, only measurements, " +
              "or changed since a time (" + count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " on)";

    // With any row filter on, the total is the count before the row filters;
    // otherwise it is the count listed.
    public static int Total(int beforeRowFilters, int listed, ListArrangement a) =>
        a.HasRowFilters ? beforeRowFilters : listed;
}
