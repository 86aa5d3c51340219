/*
 * Chooses which toolbar items to hide when the bar is too narrow, and what the overflow menu then
 * lists. Fit runs GiveWay over GiveWayOrder and runs it again, with room for the overflow button,
 * when a dropped item needs that menu. MoreMenu turns the dropped keys into the menu's contents.
 */
namespace Allelin;

internal static class ToolbarOverflow
{
    public const string FitPage = "fit";
    public const string OpacityPopup = "opacity";
    public const string WidthPopup = "width";
    public const string ToolChestButton = "toolChest";
    public const string FillCheck = "fillCheck";
    public const string FillWell = "fillWell";
    public const string StrokeWell = "strokeWell";
    public const string Swatches = "swatches";

    /// <summary>
    /// Drops each positive-width item until excess reaches zero or less, so the last drop can
    /// overshoot, and zero-width items are skipped. Widths a=30, b=0 and c=50 with excess 60 give
    /// [a, c], ending at -20.
    /// </summary>
    public static IReadOnlyList<string> GiveWay(
        IEnumerable<string> order,
        Func<string, int> width,
        int excess)
    {
        var gone = new List<string>();
        foreach (var key in order)
        {
            if (excess <= 0)
                break;
            var w = width(key);
            if (w <= 0)
                continue;
            gone.Add(key);
            excess -= w;
        }
        return gone;
    }

    public static IReadOnlyList<string> Fit(
        IEnumerable<string> order,
        Func<string, int> width,
        int needed,
        int available,
        int moreWidth)
    {
        // Materialized once so that both passes see the same sequence.
        var people = order as IReadOnlyCollection<string> ?? order.ToArray();
        var gone = GiveWay(people, width, needed - available);
        // A negative moreWidth counts as zero: needed 500, available 450 and moreWidth 40 make the
        // second pass free 90. That pass starts over rather than extending the first.
        return gone.Any(NeedsMore)
            ? GiveWay(people, width, needed - available + Math.Max(0, moreWidth))
            : gone;
    }

    public static bool IsTool(string key) => Tools.Find(key) is not null;

    public static bool NeedsMore(string key) => IsTool(key) || key == ToolChestButton;

    public static (IReadOnlyList<string> Tools, bool Chest) MoreMenu(IEnumerable<string> gone)
    {
        var people = gone as IReadOnlyCollection<string> ?? gone.ToArray();
        return (MoreTools(people), people.Contains(ToolChestButton));
    }

    public static bool MoreShown(IEnumerable<string> gone)
    {
        var (tools, chest) = MoreMenu(gone);
        return tools.Count > 0 || chest;
    }

    /// <summary>
    /// Follows catalogue order, not drop order. Navigation, menu-only and preset tools never
    /// appear.
    /// </summary>
    public static IReadOnlyList<string> MoreTools(IEnumerable<string> gone)
    {
        var hidden = gone.ToHashSet(StringComparer.Ordinal);
        return Tools.All
            .Where(t => t.Group != ToolGroup.Navigate && hidden.Contains(t.Name))
            .Select(t => t.Name)
            .ToArray();
    }

    /// <summary>
    /// Entries with Asked set are separator slots. A slot shows only with a visible item both
    /// before and after it, so leading, trailing and doubled separators vanish: [shown, slot, slot,
    /// hidden, shown] shows only the first slot.
    /// </summary>
    public static bool[] ShownSeparators(IReadOnlyList<(bool Asked, bool Shown)> items)
    {
        var shown = new bool[items.Count];
        var separer = -1;
        var held = false;
        for (int i = 0; i < items.Count; i++)
        {
            var (asked, shows) = items[i];
            if (asked)
            {
                if (held)
                {
                    separer = i;
                    held = false;
                }

                continue;
            }

            if (!shows)
                continue;
            if (separer >= 0)
                shown[separer] = true;
            separer = -1;
            held = true;
            shown[i] = true;
        }
        for (int i = 0; i < items.Count; i++)
            if (!items[i].Asked)
                shown[i] = items[i].Shown;
        return shown;
    }

    /// <summary>
    /// The tool-chest button comes first, then measure tools, then markup tools, each group taken
    /// from the catalogue's end backwards.
    /// </summary>
    public static IReadOnlyList<string> GiveWayOrder { get; } =
        new[] { "toolChest" }
        .Concat(Tools.All.Where(t => t.Group == ToolGroup.Measure).Select(t => t.Name).Reverse())
        .Concat(Tools.All.Where(t => t.Group == ToolGroup.Markup).Select(t => t.Name).Reverse())
        .ToArray();
}
