/*
 * Records hold a markups table's column definitions and per-column width and visibility, plus a
 * layout with column order, sort settings and text filters whose flags derive from those values.
 */
namespace Allelin;

internal sealed record MarkupsTableColumn(
    string Id,
    string Title,
    int DefaultWidth,
    bool Custom = false,
    string Type = "text",
    string CustomKey = "");

internal sealed record MarkupsTableColumnState(string Id, int Width, bool Hidden = false);

internal sealed record MarkupsTableLayout
{
    public IReadOnlyList<MarkupsTableColumnState> Columns { get; init; }
    public IReadOnlyList<string> Order { get; init; }
    public string SortId { get; init; }
    // "asc" | "desc"; unsorted when sortId is empty.
    public string SortDir { get; init; }
    public IReadOnlyDictionary<string, string> Filters { get; init; }

    public MarkupsTableLayout()
    {
        Columns = Array.Empty<MarkupsTableColumnState>();
        Order = Array.Empty<string>();
        SortId = "";
        SortDir = "asc";
        // Filter keys compare ordinally, so they are case-sensitive.
        Filters = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Sorting turns on only when SortId is non-empty, whatever SortDir holds.
    /// </summary>
    public bool Sorted => SortId.Length > 0;
    /// <summary>
    /// Only the exact string "desc" counts as descending, so "DESC" reads as ascending.
    /// </summary>
    public bool Descending => SortDir == "desc";
    /// <summary>
    /// A filter value made only of whitespace does not count as an active filter.
    /// </summary>
    public bool HasFilters => Filters.Values.Any(v => v.Trim().Length > 0);
}
