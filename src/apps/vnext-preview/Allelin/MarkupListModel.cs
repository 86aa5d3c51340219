using System.Globalization;
using System.IO;

namespace Allelin;

/// <summary>The measurements list behind the side panel: the filtered and ordered rows, their grouping,
/// the collapsed groups and the totals.
///
/// The row ordering lives here and nowhere else: the headings, the collapse state and the two passes
/// that return aggregates all have to agree on it.</summary>
internal sealed class MarkupListModel
{
    /// <summary>The list's own sort.</summary>
    public string Sort { get; private set; } = "order";

    /// <summary>Whether the grouping rows are painted.</summary>
    public bool ShowGroups { get; set; } = true;

    /// <summary>Every row, with copies folded into their lead, in arrival order.</summary>
    public IReadOnlyList<MarkupRow> All { get; private set; } = Array.Empty<MarkupRow>();

    public IReadOnlyList<MarkupRow> Rows { get; private set; } = Array.Empty<MarkupRow>();
    public IReadOnlyList<MarkupGroup> Groups { get; private set; } = Array.Empty<MarkupGroup>();
    public IReadOnlyList<MarkupListItem> Items { get; private set; } = Array.Empty<MarkupListItem>();
    public IReadOnlyList<MeasureTotal> Totals { get; private set; } = Array.Empty<MeasureTotal>();

    private string _filter = "";
    private IReadOnlyDictionary<string, List<MarkupRow>> _members
        = new Dictionary<string, List<MarkupRow>>(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _collapsed = new(StringComparer.Ordinal);
    private IReadOnlyList<MarkupColumn> _shownColumns = Array.Empty<MarkupColumn>();
    private Dictionary<string, IReadOnlyList<MeasureTotal>> _groupTotals
        = new(StringComparer.Ordinal);
    private string _totalsSort = "";  // What the current per-group totals were computed under
    private bool _columnSums;  // Any shown custom column sums, so every pass needs the aggregates

    /// <summary>The most changed rows patched in place. A larger edit rebuilds, which is still correct.</summary>
    public const int PatchLimit = 500;

    /// <summary>Whether the current view is also grouped, as opposed to merely sorted. One source for
    /// every question of it below.</summary>
    public bool Grouped => ShowGroups && MarkupList.Groups(Sort);

    /// <summary>Sets the sort, falling back to Order for an unknown value.</summary>
    public void SetSort(string sort)
    {
        if (MarkupList.Sorts.All(s => s.Value != sort)) sort = "order";
        Sort = sort;
    }

    public void ResetCollapsed()
    {
        _collapsed.Clear();
        _groupTotals.Clear();
    }

    /// <summary>Rebuilds the list from the drawing's rows: copies fold into their lead first, then the
    /// filter, the order and the grouping apply and the display list is laid out again. Per-group totals
    /// computed under another sort are dropped.</summary>
    public void Update(IReadOnlyList<MarkupRow> all, string filter, IReadOnlyList<MarkupColumn> columns,
        CultureInfo culture)
    {
        (all, _members) = GroupLead.Collapse(all);
        All = all;
        _filter = filter;
        _shownColumns = columns;
        _columnSums = columns.Any(c => c.Custom && CustomColumns.Sums(c.Type));

        string[] words = MarkupTable.FilterWords(filter);
        bool grouped = Grouped;
        var filtered = words.Length == 0
            ? all
            : all.Where(r => MarkupTable.Matches(r, words, columns, culture,
                grouped ? MarkupList.GroupOf(r, Sort).Item2 : null)).ToList();
        Rows = MarkupList.Order(filtered, Sort, culture);
        Groups = grouped ? MarkupList.Group(Rows, Sort) : [];
        if (_totalsSort != Sort) _groupTotals = new(StringComparer.Ordinal);
        Layout();
    }

    /// <summary>Applies changed rows in place to the list as it stands and returns the display indices to
    /// repaint and whether the totals need recomputing. Null when the change cannot be applied in place
    /// (too many rows, a new row, a row changing group, position or filter match, an unshown custom
    /// field, an unloaded group), which sends the panel back to a full <see cref="Update"/>.</summary>
    public RowPatch? Patch(IReadOnlyDictionary<string, MarkupRow> changed, CultureInfo culture)
    {
        if (changed.Count > PatchLimit || All is not IList<MarkupRow> all ||
            Rows is not IList<MarkupRow> rows || Items is not IList<MarkupListItem> items)
            return null;
        if (Grouped &&
            Groups.Any(g => g.Members is not IList<MarkupRow>)) return null;  // An unloaded group: whole list

        string[] words = MarkupTable.FilterWords(_filter);
        var customKeys = new HashSet<string>(_shownColumns.Where(c => c.Custom).Select(c => c.Key),
            StringComparer.Ordinal);
        bool grouped = Grouped;
        bool sums = _columnSums;
        var allAt = Find(all, changed, r => r.Key);
        var rowAt = Find(rows, changed, r => r.Key);
        var itemAt = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
            if (items[i].Row is { } row && changed.ContainsKey(row.Key)) itemAt[row.Key] = i;

        foreach (var (key, now) in changed)
        {
            if (!allAt.TryGetValue(key, out int a))
            {
                if (now is not null) return null;
                continue;
            }

            var was = all[a];
            if (now is null || was.Group.Length > 0 || now.Group.Length > 0 ||
                was.File != now.File || was.FileIndex != now.FileIndex)
                return null;
            switch (Sort)
            {
                case "sheet":
                    if (now.File.Length > 0
                        ? (MarkupList.GroupOf(was, Sort) != MarkupList.GroupOf(now, Sort)
                            || was.Page != now.Page)
                        : was.Page != now.Page || was.Sheet != now.Sheet)
                        return null;
                    break;
                case "date":
                    if (was.Date != now.Date) return null;
                    break;
                case "order":
                    break;
                default:
                    if (MarkupList.GroupOf(was, Sort) != MarkupList.GroupOf(now, Sort)) return null;
                    break;
            }

            if (words.Length > 0)
            {
                bool wasShown = MarkupTable.Matches(was, words, _shownColumns, culture,
                    grouped ? MarkupList.GroupOf(was, Sort).Item2 : null);
                bool nowShown = MarkupTable.Matches(now, words, _shownColumns, culture,
                    grouped ? MarkupList.GroupOf(now, Sort).Item2 : null);
                if (wasShown != nowShown || wasShown != rowAt.ContainsKey(key)) return null;
            }

            if (now.Custom.Keys.Any(k => !customKeys.Contains("col:" + k))) return null;
            if (Measure.IsMeasureType(was.Type) ||
                Measure.IsMeasureType(now.Type)) sums = true;
        }

        var indices = new List<int>();
        foreach (var (key, now) in changed)
        {
            if (now is null || !allAt.TryGetValue(key, out int a)) continue;
            all[a] = now;
            if (rowAt.TryGetValue(key, out int r)) rows[r] = now;
            if (itemAt.TryGetValue(key, out int i))
            {
                items[i] = items[i] with { Row = now };
                indices.Add(i);
            }
        }
        if (grouped)
            foreach (var group in Groups)
            {
                var members = (IList<MarkupRow>)group.Members;
                for (int i = 0; i < members.Count; i++)
                    if (changed.TryGetValue(members[i].Key, out var now) && now is not null)
                        members[i] = now;
            }
        indices.Sort();
        return new RowPatch(indices, sums);
    }

    private static Dictionary<string, int> Find(IList<MarkupRow> rows,
        IReadOnlyDictionary<string, MarkupRow> wanted, Func<MarkupRow, string> key)
    {
        var found = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < rows.Count; i++)
            if (wanted.ContainsKey(key(rows[i]))) found[key(rows[i])] = i;
        return found;
    }

    /// <summary>Turns <see cref="Rows"/> and <see cref="Groups"/> into what the panel paints: the rows
    /// themselves flat, or each group heading followed by its rows unless the group is collapsed.</summary>
    private void Layout()
    {
        if (!Grouped)
        {
            Items = Rows.Select(r => new MarkupListItem(-1, r)).ToList();
            return;
        }

        var items = new List<MarkupListItem>();
        for (int g = 0; g < Groups.Count; g++)
        {
            items.Add(new MarkupListItem(g, null));
            if (IsOpen(g)) items.AddRange(Groups[g].Members.Select(r => new MarkupListItem(g, r)));
        }
        Items = items;
    }

    /// <summary>Whether a group's rows are laid out. Only the set of collapsed keys is stored, one per
    /// sort, so a state never bleeds into the others. Out-of-range is open: the safe default is for
    /// nothing to disappear from the list.</summary>
    public bool IsOpen(int group) =>
        group < 0 || group >= Groups.Count ||
        !_collapsed.TryGetValue(Sort, out var set) || !set.Contains(Groups[group].Key);

    /// <summary>Opens or closes one group; a no-op for an out-of-range index.</summary>
    public void Toggle(int group)
    {
        if (group < 0 || group >= Groups.Count) return;
        if (!_collapsed.TryGetValue(Sort, out var set)) _collapsed[Sort] = set = new(StringComparer.Ordinal);
        string key = Groups[group].Key;
        if (!set.Remove(key)) set.Add(key);
        Layout();
    }

    /// <summary>Forces one group open. A no-op for an out-of-range index and an open group, so the
    /// caller never has to look the group up before asking.</summary>
    public void Open(int group)
    {
        if (!IsOpen(group)) Toggle(group);
    }

    /// <summary>The ids a group action applies to: the group's whole membership, not just its visible
    /// rows, so collapsing never hides work from a group action.</summary>
    public List<string> GroupIds(int group) =>
        group >= 0 && group < Groups.Count ? Groups[group].Members.Select(r => r.Id).ToList() : [];

    /// <summary>A group's members' keys as listed, one per row the group holds.</summary>
    public List<string> GroupKeys(int group) =>
        group >= 0 && group < Groups.Count ? Groups[group].Members.Select(r => r.Key).ToList() : [];

    /// <summary>A group's totals. Empty until <see cref="ApplyTotals"/> has computed them for the current
    /// sort, and for an out-of-range index.</summary>
    public IReadOnlyList<MeasureTotal> GroupTotals(int group)
    {
        if (group < 0 || group >= Groups.Count || !Groups[group].HasMeasure && !_columnSums ||
            _totalsSort != Sort || !_groupTotals.TryGetValue(Groups[group].Key, out var totals))
            return Array.Empty<MeasureTotal>();
        return totals;
    }

    public TotalsRequest? TotalsRequest()
    {
        var sets = new List<IReadOnlyList<string>>
            { MarkupList.TotalledIds(WithMembers(Rows), _columnSums) };
        if (sets[0].Count == 0) return null;
        var keys = new List<string>();
        foreach (var group in Groups.Where(g => g.HasMeasure || _columnSums))
        {
            sets.Add(MarkupList.TotalledIds(WithMembers(group.Members), _columnSums));
            keys.Add(group.Key);
        }
        return new TotalsRequest(sets, keys, Sort);
    }

    /// <summary>Applies the totals of a request that is still current. The first list lands on
    /// <see cref="Totals"/> and the rest in sequence are the groups', matching the order
    /// <see cref="TotalsRequest"/> built.</summary>
    public void ApplyTotals(TotalsRequest request,
        IReadOnlyList<IReadOnlyList<MeasureTotal>> lists)
    {
        if (request.Sort != Sort || lists.Count != request.Sets.Count) return;
        Totals = lists[0];
        _totalsSort = Sort;
        var computed = new Dictionary<string, IReadOnlyList<MeasureTotal>>(StringComparer.Ordinal);
        for (int i = 0; i < request.GroupKeys.Count; i++)
            computed[request.GroupKeys[i]] = lists[i + 1];
        _groupTotals = computed;
    }

    /// <summary>The panel's view of "no totals": nothing drawn, nothing expected.</summary>
    public void ClearTotals()
    {
        Totals = Array.Empty<MeasureTotal>();
        _groupTotals = new(StringComparer.Ordinal);
        _totalsSort = Sort;
    }

    /// <summary>The total sets for the CSV: the working set and, when grouped, one per group in display
    /// order.</summary>
    public List<IReadOnlyList<string>> CsvTotalsSets()
    {
        var sets = new List<IReadOnlyList<string>>
            { MarkupList.TotalledIds(WithMembers(Rows), _columnSums) };
        if (Grouped)
            sets.AddRange(Groups.Select(g => MarkupList.TotalledIds(WithMembers(g.Members), _columnSums)));
        return sets;
    }

    /// <summary>The list as CSV with the given totals, in the list's own sort.</summary>
    public string ToCsv(IReadOnlyList<MarkupColumn> columns, CultureInfo culture,
        IReadOnlyList<IReadOnlyList<MeasureTotal>>? lists) =>
        Csv(CsvRows, CsvGroups, Sort, columns, culture, lists);

    /// <summary>Widens a row collection with what grouping has loaded about each listed markup, so a
    /// total or a row that covered less than the drawing comes to cover all of it.</summary>
    public IReadOnlyList<MarkupRow> WithMembers(IEnumerable<MarkupRow> rows)
    {
        if (_members.Count == 0) return rows as IReadOnlyList<MarkupRow> ?? rows.ToList();
        return GroupLead.Expand(rows, _members);
    }

    /// <summary>The CSV rows and groups: the working set widened with the loaded members, and the groups
    /// when the view is grouped.</summary>
    public IReadOnlyList<MarkupRow> CsvRows => WithMembers(Rows);
    public IReadOnlyList<MarkupGroup> CsvGroups => Grouped
        ? _members.Count > 0
            ? Groups.Select(g => g with { Members = WithMembers(g.Members) }).ToList()
            : Groups
        : Array.Empty<MarkupGroup>();

    /// <summary>The CSV body for the given rows, groups and columns. The totals are used only when there
    /// is one list for the whole set and one per group; otherwise the footers are left blank.</summary>
    public static string Csv(IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupGroup> groups,
        string sort, IReadOnlyList<MarkupColumn> columns, CultureInfo culture,
        IReadOnlyList<IReadOnlyList<MeasureTotal>>? lists)
    {
        bool balanced = lists is not null && lists.Count == 1 + groups.Count;
        var totals = balanced ? lists![0] : null;
        var perGroup = balanced ? lists!.Skip(1).ToList() : [];
        return MarkupTable.ToCsv(rows, columns, culture, totals, groups,
            MarkupList.GroupField(sort), perGroup);
    }
}
