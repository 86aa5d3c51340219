namespace Allelin;

/// <summary>
/// Which sheets a gesture means.
/// </summary>
/// <remarks>
/// The anchor is where a run of sheets starts and the lead the end the cursor
/// last named. A shift-click run replaces what's selected instead of growing
/// from it; ctrl-click toggles a single sheet.
/// </remarks>
internal sealed class SheetSelection
{
    /// <summary>How close to either end of the strip a drag has to be to scroll it.</summary>
    public const double AutoscrollZone = 28;

    /// <summary>How far the strip scrolls per tick.</summary>
    public const double AutoscrollStep = 16;

    /// <summary>How far a press has to move before it's a drag rather than a click.</summary>
    public const double DragThreshold = 4;

    /// <summary>
    /// What the strip's keys do, for the help text.
    /// </summary>
    public const string StripHelp =
        "Left and right arrows change the sheet; " +
        "Home and End go to the first and last; " +
        "Shift with them selects several; " +
        "Ctrl+A selects every sheet; " +
        "Delete deletes the selected sheets; " +
        "Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller";

    /// <summary>
    /// <see cref="StripHelp"/> for a strip laid out as a column — the same
    /// keys with the arrows turned.
    /// </summary>
    public const string ColumnStripHelp =
        "Up and down arrows change the sheet; " +
        "Home and End go to the first and last; " +
        "Shift with them selects several; " +
        "Ctrl+A selects every sheet; " +
        "Delete deletes the selected sheets; " +
        "Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller";

    public int Anchor { get; private set; } = -1;
    public int Lead { get; private set; } = -1;

    /// <summary>
    /// A click on a thumbnail.
    /// </summary>
    /// <remarks>
    /// A plain click selects that sheet alone. Shift runs from the anchor to
    /// the clicked sheet, replacing the selection; with ctrl as well, the run
    /// is added to it. Ctrl alone toggles the clicked sheet, falling back to
    /// the current sheet when nothing would be left. An index outside the
    /// sheets leaves the selection as it was.
    /// </remarks>
    public IReadOnlyList<int> Click(int index, bool toggle, bool extend,
        IEnumerable<int> selected, int current, int count)
    {
        if (index < 0 || index >= count)
        {
            return Basis(selected, current, count);
        }

        if (!toggle && !extend)
        {
            Anchor = Lead = index;
            return [index];
        }

        var basis = Basis(selected, current, count);
        if (extend)
        {
            var from = Anchor >= 0 && Anchor < count ? Anchor : Math.Clamp(current, 0, count - 1);
            Anchor = from;
            Lead = index;
            var run = Run(from, index);
            return toggle ? Clean(basis.Concat(run), count) : run;
        }

        Anchor = Lead = index;
        if (!basis.Remove(index))
        {
            basis.Add(index);
        }

        if (basis.Count == 0 && current >= 0 && current < count)
        {
            basis.Add(current);
        }

        return Clean(basis, count);
    }

    /// <summary>
    /// Every sheet. The anchor stays where it was, or moves to the current
    /// sheet, and the lead goes to the last sheet.
    /// </summary>
    public IReadOnlyList<int> SelectAll(int current, int count)
    {
        if (count <= 0)
        {
            return [];
        }

        if (Anchor < 0 || Anchor >= count)
        {
            Anchor = Math.Clamp(current, 0, count - 1);
        }

        Lead = count - 1;
        return Enumerable.Range(0, count).ToList();
    }

    /// <summary>
    /// The arrow keys with shift: moves the lead by <paramref name="step"/>
    /// and selects the run from the anchor to it.
    /// </summary>
    /// <remarks>
    /// The anchor and lead are only kept while they are in the selection;
    /// otherwise the run starts from the current sheet. The ends clamp rather
    /// than wrap, and <see cref="int.MinValue"/> and <see cref="int.MaxValue"/>
    /// go to the first and last sheet.
    /// </remarks>
    public IReadOnlyList<int> Extend(int step,
        IEnumerable<int> selected, int current, int count)
    {
        if (count <= 0)
        {
            return [];
        }

        var basis = Basis(selected, current, count);
        var from = Anchor >= 0 && Anchor < count && basis.Contains(Anchor)
            ? Anchor : Math.Clamp(current, 0, count - 1);
        var to = Lead >= 0 && Lead < count && basis.Contains(Lead)
            ? Lead : from;
        to = step switch
        {
            int.MinValue => 0,
            int.MaxValue => count - 1,
            _ => Math.Clamp(to + step, 0, count - 1),
        };
        Anchor = from;
        Lead = to;
        return Run(from, to);
    }

    /// <summary>
    /// Return to one sheet — Escape. Both ends land on the current sheet.
    /// </summary>
    public IReadOnlyList<int> Collapse(int current, int count)
    {
        Anchor = Lead = current;
        return current >= 0 && current < count ? [current] : [];
    }

    /// <summary>
    /// The selection as the shortcuts see it: the given one when it still
    /// holds the current sheet, a collapse to the current sheet when it
    /// doesn't.
    /// </summary>
    public IReadOnlyList<int> CurrentShown(IEnumerable<int> selected, int current, int count)
    {
        var shown = Clean(selected, count);
        return shown.Contains(current) ? shown : Collapse(current, count);
    }

    /// <summary>
    /// The ends a freshly made selection leaves the next run from.
    /// </summary>
    public void Follow(IReadOnlyList<int> selection)
    {
        if (selection.Count == 0)
        {
            return;
        }

        Anchor = selection.Min();
        Lead = selection.Max();
    }

    /// <summary>
    /// What a click on this sheet acts on: its selection when the sheet is
    /// part of a selection of several, just the sheet otherwise.
    /// </summary>
    public static IReadOnlyList<int> ActsOn(int index, IEnumerable<int> selected)
    {
        var acting = selected.Where(i => i >= 0).Distinct().OrderBy(i => i).ToList();
        return acting.Count > 1 && acting.Contains(index) ? acting : [index];
    }

    /// <summary>
    /// Whether a thumbnail shows as selected: it's in the selection, unless
    /// the selection is just the current sheet.
    /// </summary>
    public static bool Marked(int index, IReadOnlyCollection<int> selected, int current) =>
        selected.Contains(index) && !(selected.Count == 1 && index == current);

    /// <summary>
    /// Whether a selection of this size can be deleted: at least one sheet,
    /// and at least one sheet left after it.
    /// </summary>
    public static bool CanDelete(int selected, int total) =>
        selected > 0 && selected < total;

    /// <summary>
    /// Whether moving these sheets to this slot changes where anything is.
    /// </summary>
    public static bool MoveChangesOrder(IReadOnlyCollection<int> moved, int to, int count)
    {
        var block = moved.Where(i => i >= 0 && i < count).Distinct().OrderBy(i => i).ToList();
        if (block.Count == 0)
        {
            return false;
        }

        // What's left when the block comes out, and the index it lands on there.
        var rest = Enumerable.Range(0, count).Where(i => !block.Contains(i)).ToList();
        var slot = Math.Clamp(to, 0, rest.Count);

        return !rest.Take(slot).Concat(block).Concat(rest.Skip(slot))
            .SequenceEqual(Enumerable.Range(0, count));
    }

    /// <summary>
    /// Where a drag that stopped at this point along the strip would put the
    /// sheets: before the first thumbnail whose midpoint is past it. Past the
    /// last one is the append slot.
    /// </summary>
    public static int DropSlot(IReadOnlyList<StripTile> tiles, double along)
    {
        for (var column = 0; column < tiles.Count; column++)
        {
            var midpoint = tiles[column].X + tiles[column].Width / 2;
            if (along < midpoint)
            {
                return column;
            }
        }

        return tiles.Count;
    }

    /// <summary>
    /// Where a marker for that slot belongs: halfway between the thumbnails
    /// on either side of it, or just outside the first or last one.
    /// </summary>
    public static double DropMarkerAlong(IReadOnlyList<StripTile> tiles, int slot)
    {
        if (tiles.Count == 0)
        {
            return 8;
        }

        if (slot <= 0)
        {
            return tiles[0].X - 1;
        }

        if (slot >= tiles.Count)
        {
            return tiles[^1].X + tiles[^1].Width + 1;
        }

        var previous = tiles[slot - 1];
        return (previous.X + previous.Width + tiles[slot].X) / 2;
    }

    /// <summary>
    /// Which way a drag's pointer wants the strip to scroll: -1 near the
    /// start, 1 near the end, 0 otherwise.
    /// </summary>
    public static int Autoscroll(double inView, double length) =>
        length <= 0 ? 0 :
        inView < AutoscrollZone ? -1 :
        inView > length - AutoscrollZone ? 1 : 0;

    /// <summary>The sheets that exist, each once, in order.</summary>
    public static IReadOnlyList<int> Clean(IEnumerable<int> sheets, int count) =>
        sheets.Where(i => i >= 0 && i < count).Distinct().OrderBy(i => i).ToList();

    private static List<int> Basis(IEnumerable<int> selected, int current, int count)
    {
        var basis = Clean(selected, count).ToList();
        if (basis.Count == 0 && current >= 0 && current < count)
        {
            basis.Add(current);
        }

        return basis;
    }

    private static List<int> Run(int from, int to)
    {
        var low = Math.Min(from, to);
        var high = Math.Max(from, to);
        return Enumerable.Range(low, high - low + 1).ToList();
    }

    /// <summary>
    /// Which selection key a key press on the thumbnails is, if any: Ctrl+A
    /// selects all, Escape collapses, Delete and Backspace delete, and the
    /// arrows, Home and End with shift extend. Left and right count when the
    /// strip isn't vertical, up and down when it is; a column takes both.
    /// </summary>
    public static SheetSelectionKey Key(string key, bool ctrl, bool shift, bool alt, bool vertical = false, bool column = false)
    {
        if (alt)
        {
            return SheetSelectionKey.None;
        }

        if (ctrl && !shift)
        {
            return key switch
            {
                "A" => SheetSelectionKey.SelectAll,
                _ => SheetSelectionKey.None,
            };
        }

        if (ctrl)
        {
            return SheetSelectionKey.None;
        }

        if (!shift)
        {
            return key switch
            {
                "Escape" => SheetSelectionKey.Collapse,
                "Delete" or "Back" => SheetSelectionKey.Delete,
                _ => SheetSelectionKey.None,
            };
        }

        var leftRight = !vertical || column;
        var upDown = vertical || column;
        return key switch
        {
            "Left" when leftRight => SheetSelectionKey.ExtendPrevious,
            "Right" when leftRight => SheetSelectionKey.ExtendNext,
            "Up" when upDown => SheetSelectionKey.ExtendPrevious,
            "Down" when upDown => SheetSelectionKey.ExtendNext,
            "Home" => SheetSelectionKey.ExtendFirst,
            "End" => SheetSelectionKey.ExtendLast,
            _ => SheetSelectionKey.None,
        };
    }

    /// <summary>
    /// Which way <see cref="Extend"/> steps: negative back, positive forward,
    /// and the two ends for the first and last sheet. Any other key is zero.
    /// </summary>
    public static int StepFor(SheetSelectionKey key) => key switch
    {
        SheetSelectionKey.ExtendPrevious => -1,
        SheetSelectionKey.ExtendNext => 1,
        SheetSelectionKey.ExtendFirst => int.MinValue,
        SheetSelectionKey.ExtendLast => int.MaxValue,
        _ => 0,
    };
}
