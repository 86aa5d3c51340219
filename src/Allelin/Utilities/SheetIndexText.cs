using System.Globalization;

namespace Allelin;

// The Sheet Index window's words and shaping, kept free of the window so they can be proved
// without one.
internal static class SheetIndexText
{
    public const string MenuTitle = "Sheet Index…";
    public const string DialogTitle = "Sheet Index";
    public const string NoIndexTitle = "No drawing index found";
    public const string CouldntReadTitle = "Couldn't read the sheets";
    public const string UseColumn = "Use";
    public const string NumberColumn = "Sheet No.";
    public const string TitleColumn = "Title";
    public const string RevColumn = "Rev";
    public const string MatchesColumn = "Matches";
    public const string TitlesBox = "Store the sheet titles";
    public const string TitlesTip =
        "Each matched sheet keeps the index's title; the Sheets list, the strip and the status band show it under the number";
    public const string ReorderBoxDocument = "Move the sheets into index order (sheets not in the index go last)";
    public const string ReorderBoxSet = "Order the Set list as the index (stored in .allelin/set.json)";
    public const string ApplyButton = "Apply";
    public const string LeftOut = "Left out";
    public const string NoSheet = "No sheet with this number";
    public const string EveryoneListed = "Every sheet is in the index.";
    public const string RowsLabel = "Drawing index rows";
    public const string ApplyingTitle = "Applying the sheet index";

    public static string UseLabel(string number) => "Use row " + number;

    public static string NoIndexBody(bool set)
        => "Allelin PDF looks for a table of sheet numbers (like A-101 or A1.01) with titles beside them on " +
           "the first three sheets of the open document. Open the file with the cover sheet and try again" +
           (set ? " (a set's index is read from the file on screen)." : ".");

    public static string ReorderBox(bool set) => set ? ReorderBoxSet : ReorderBoxDocument;

    public static string Summary(int rows, string? foundOn, int matched, int used, bool set)
        => $"Found a drawing index of {SetText.Plural(rows, "row")} on {foundOn ?? "the first sheets"}. " +
           $"{matched} of {used} match {(set ? "sheets of this set" : "sheets of this document")} by number. " +
           "Correct a number or title by double-clicking it; untick a row to leave it out.";

    /// <summary>Which page the index was read off, named the way the rest of the app names it.</summary>
    public static string? FoundOn(int? page, Func<int, string?> label)
    {
        if (page is not { } p) return null;
        var name = label(p);
        return string.IsNullOrEmpty(name) ? "sheet " + (p + 1).ToString(CultureInfo.InvariantCulture) : "sheet " + name;
    }

    public static string Missing(
        IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set)
    {
        var noSheet = SheetIndexModel.RowsWithoutSheet(rows);
        var unlisted = SheetIndexModel.UnlistedSheets(rows, sheets)
            .Select(i => SheetIndexModel.SheetName(sheets[i], set)).ToList();
        var parts = new List<string>();
        if (noSheet.Count > 0) parts.Add("No sheet for: " + string.Join(", ", noSheet));
        parts.Add(unlisted.Count == 0 ? EveryoneListed
            : "Not in the index: " + string.Join(", ", unlisted.Take(20)) + (unlisted.Count > 20 ? ", …" : ""));
        return string.Join("   ·   ", parts);
    }

    public static string MatchCell(IndexRow row, IReadOnlyList<IndexSheet> sheets, bool set)
    {
        if (!row.Use) return LeftOut;
        if (row.Match is not { } m || m < 0 || m >= sheets.Count) return NoSheet;
        return SheetIndexModel.SheetName(sheets[m], set) + (sheets[m].Rev.Length > 0 ? " · rev " + sheets[m].Rev : "");
    }

    public static string ReportTitle(IndexOutcome o)
        => o.Labelled + o.Titled <= 0 && o.Moved <= 0 ? "Nothing changed" : "Sheet index applied";

    public static string ReportBody(IndexOutcome o, bool set, bool titles, bool reorder)
    {
        var lines = new List<string>
        {
            "Named " + SetText.Plural(o.Labelled, "sheet") + " by number"
            + (titles ? " and stored " + SetText.Plural(o.Titled, "title") : "")
            + (set ? " in " + SetText.Plural(o.Files, "file") + ", each saved." : ".")
        };
        if (reorder) lines.Add(o.Moved == 0
            ? "The " + (set ? "files were" : "sheets were") + " already in index order."
            : set ? "The Set list now follows the index." : "Moved " + SetText.Plural(o.Moved, "sheet") + " into index order (Edit ▸ Undo puts them back).");
        if (o.Unmatched.Count > 0)
            lines.Add($"No sheet for {(o.Unmatched.Count == 1 ? "index row" : o.Unmatched.Count + " index rows")}: {string.Join(", ", o.Unmatched.Take(12))}{(o.Unmatched.Count > 12 ? ", …" : "")}.");
        if (o.Unindexed.Count > 0)
            lines.Add("Not in the index: " + string.Join(", ", o.Unindexed.Take(12)) + (o.Unindexed.Count > 12 ? ", …" : "") + ".");
        if (!set) lines.Add("Save to write the numbers and titles into the PDF.");
        if (o.Error is { Length: > 0 }) lines.Add(o.Error);
        return string.Join("\n\n", lines);
    }

    // The number and the title after a dash; the number alone when there is no title.
    public static string Band(string label, string title)
        => title.Length == 0 ? label : label + " — " + title;

    // What a thumbnail tile shows: with no title, the label only when it differs from the number;
    // with a title, the label (or else the number) and the title.
    public static string StatusLabel(string label, string number, string title)
    {
        var hasLabel = label.Length > 0 && label != number;
        if (title.Length == 0) return hasLabel ? label : "";
        return Band(hasLabel ? label : number, title);
    }

    // The details line: the title first, then the summary (a page count or a scale), with the
    // empty parts dropped.
    public static string Detail(string title, string countOrScale)
        => string.Join(" · ", new[] { title, countOrScale }.Where(s => s.Length > 0));

    // A card's hover text: the number first, then the title.
    public static string Tooltip(string label, string title) => Band(label, title);

    // Whether a card belongs in the filtered view: the number or the title, ignoring case, with a
    // blank filter matching everything.
    public static bool FilterMatches(string label, string title, string query)
    {
        var q = (query ?? "").Trim();
        return q.Length == 0
            || label.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || title.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    // What the Sheets window's first-sheet cell shows: the number (or "Sheet 1") and the title on
    // two lines, or nothing when the sheet has no title.
    public static string? FirstSheet(string label, string title)
        => title.Length == 0 ? null : (label.Length > 0 ? label : "Sheet 1") + "\n" + title;

    /// <summary>
    /// Split a value made by <see cref="FirstSheet"/> back into its number and title. Returns null
    /// when the value carries no title.
    /// </summary>
    public static (string Sub, string Title)? CardChip(string? firstSheet)
    {
        if (firstSheet is null) return null;
        var cut = firstSheet.IndexOf('\n');
        return cut > 0 && cut < firstSheet.Length - 1
            ? (firstSheet[..cut], firstSheet[(cut + 1)..])
            : null;
    }
}
