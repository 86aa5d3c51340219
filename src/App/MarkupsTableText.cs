using System.Globalization;

namespace Allelin;

/// <summary>
/// The strings the Markups Table panel shows, in one place: the menus, shortcuts and
/// tooltips speak them.
/// </summary>
internal static class MarkupsTableText
{
    // --- menus and shortcuts
    public const string MenuItem = "Markups Table";
    public const string MenuTip = "A wide table of the markups along the bottom of the window: sort, filter and arrange its columns";
    public const string Key = "Ctrl+Shift+M";

    // --- the panel, its header and the filter row
    public const string Caption = "Markups Table";
    public const string Name = "Markups table";
    public const string CloseTip = "Hide the Markups Table (" + Key + ")";
    public const string FilterRowName = "Column filters";

    // --- a column header's menu
    public const string SortAscending = "Sort Ascending";
    public const string SortDescending = "Sort Descending";
    public const string NoSort = "Not Sorted";
    public const string HideColumn = "Hide Column";
    public const string ShowColumns = "Columns";
    public const string ResetColumns = "Reset Columns";
    public const string ClearFilters = "Clear All Filters";
    public const string FilterColumn = "Filter…";

    // --- a row's menu, and the empty state
    public const string EmptyTitle = "No markups match the column filters";
    public const string ShowOnSheet = "Show on Sheet";
    public const string EditRow = "Edit…";
    /// <summary>The name of the comments editor a row's Edit… opens.</summary>
    public const string EditCommentsName = "Edit comments";

    // --- computed
    /// <summary>The name a column's filter box is announced as.</summary>
    public static string FilterName(string title) => "Filter " + title;
    /// <summary>The greyed placeholder inside a column's filter box.</summary>
    public static string FilterPlaceholder(string title) => title;
    /// <summary>What a header's tooltip says, by its title.</summary>
    public static string HeaderTip(string title) => "Click to sort by " + title + "; right-click for columns";

    /// <summary>What the panel's caption says: its name and how many markups it lists, and
    /// of how many when the filters hide the rest.</summary>
    public static string CaptionText(int shown, int total, CultureInfo culture) =>
        Caption + " · " + (shown == total
            ? total.ToString("N0", culture)
            : shown.ToString("N0", culture) + " of " + total.ToString("N0", culture));

    /// <summary>A row, read out whole: each column the user has showing, by its title and
    /// its value. A screen reader needs the row as a sentence, not loose cells.</summary>
    public static string RowName(MarkupRow row, IEnumerable<MarkupsTableColumn> shown, CultureInfo culture)
    {
        var columns = shown.ToList();
        return string.Join(", ", columns
            .Select(c => (c.Title, Value: MarkupsTable.CellText(row, c.Id, culture, columns)))
            .Where(x => x.Value.Length > 0)
            .Select(x => x.Title + " " + x.Value));
    }

    /// <summary>A header row, read out: its title, and — on the column the user has sorted
    /// by — its direction.</summary>
    public static string HeaderName(string title, MarkupsTableLayout layout, string id) =>
        layout.SortId == id ? title + (layout.Descending ? ", sorted descending" : ", sorted ascending") : title;
}
