namespace Allelin;

/// <summary>
/// The order of the window's docked rows: the menu on top, the tab strip under it, the
/// stage filling the rest. Windows Forms docks a container's children from the last
/// child index to the first, so the menu needs the highest index and the stage the lowest.
/// </summary>
internal static class WindowRows
{
    /// <summary>The window's rows, top to bottom.</summary>
    public enum Row { Menu, Tabs, Stage }

    /// <summary>
    /// The moves that put the rows back in order, from each row's present child index:
    /// the rows keep the indexes they hold between them, handed out stage first, and each
    /// row that must move comes with the index it takes, lowest first. Empty when the
    /// order is right.
    /// </summary>
    public static IReadOnlyList<(Row Row, int Index)> Repairs(IReadOnlyDictionary<Row, int> indexes)
    {
        var slots = indexes.Values.OrderBy(i => i).ToList();
        var wanted = indexes.Keys.OrderByDescending(row => row).ToList();
        return [.. wanted.Select((row, i) => (Row: row, Index: slots[i]))
            .Where(move => indexes[move.Row] != move.Index)];
    }
}
