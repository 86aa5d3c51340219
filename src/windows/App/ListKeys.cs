namespace Allelin;

/// <summary>
/// Where the markups list's group keys take the cursor. A list is given as its rows: the group index of a
/// group's header row, null for a markup's row.
/// </summary>
internal static class ListKeys
{
    /// <summary>In a list without groups: the last markup's row going forward, the first going back; -1 when
    /// there is none.</summary>
    public static int EdgeRow(IReadOnlyList<int?> rows, int step)
    {
        if (step > 0)
        {
            for (var i = rows.Count - 1; i >= 0; i--)
                if (rows[i] is null) return i;
        }
        else
        {
            for (var i = 0; i < rows.Count; i++)
                if (rows[i] is null) return i;
        }
        return -1;
    }

    /// <summary>
    /// The group the key moves to from the row at <paramref name="cursor"/>: the group after (or before) the one
    /// the row is in. From no row, the first group going forward and the last going back. -1 past either end.
    /// </summary>
    public static int GroupStepTarget(IReadOnlyList<int?> rows, int cursor, int groupCount, int step)
    {
        if (groupCount <= 0) return -1;
        var current = -1;
        for (var i = Math.Min(cursor, rows.Count - 1); i >= 0 && current < 0; i--)
            if (rows[i] is { } group) current = group;
        var target = current < 0 ? (step > 0 ? 0 : groupCount - 1) : current + Math.Sign(step);
        return target >= 0 && target < groupCount ? target : -1;
    }
}
