using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// Folds a group's member rows under the group's lead row, so the list shows one row per group ("Group of N"), and unfolds them again.
internal static class GroupLead
{
    public static string Label(int count) => $"Group of {count.ToString(CultureInfo.InvariantCulture)}";

    private static string LeadKey(MarkupRow row) => row.File.Length != 0 ? row.File + "\u0001" + row.Group : row.Group;

    /// The rows with each lead carrying its group's count, and the members held back, by their lead's key. Rows with no lead among them stay as they are.
    public static (IReadOnlyList<MarkupRow>, IReadOnlyDictionary<string, List<MarkupRow>>) Collapse(IReadOnlyList<MarkupRow> rows)
    {
        var none = new Dictionary<string, List<MarkupRow>>(StringComparer.Ordinal);
        if (rows.All(r => r.Group.Length == 0))
        {
            return (rows, none);
        }
        var leads = new HashSet<string>(rows.Where(r => r.Group.Length > 0 && r.Group == r.Id).Select(r => r.Key), StringComparer.Ordinal);
        if (leads.Count == 0)
        {
            return (rows, none);
        }
        var kept = new List<MarkupRow>(rows.Count);
        var members = new Dictionary<string, List<MarkupRow>>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (row.Group.Length > 0 && row.Group != row.Id && leads.Contains(LeadKey(row)))
            {
                var key = LeadKey(row);
                if (!members.TryGetValue(key, out var list))
                {
                    members[key] = list = new List<MarkupRow>();
                }
                list.Add(row);
            }
            else
            {
                kept.Add(row);
            }
        }
        if (members.Count == 0)
        {
            return (rows, none);
        }
        for (var i = 0; i < kept.Count; i++)
        {
            if (members.TryGetValue(kept[i].Key, out var list))
            {
                kept[i] = kept[i] with
                {
                    GroupCount = list.Count + 1,
                    GroupMeasure = Measure.IsMeasureType(kept[i].Type) || list.Any(m => Measure.IsMeasureType(m.Type)),
                };
            }
        }
        return (kept, members);
    }

    /// The rows with every folded lead followed by its members again.
    public static List<MarkupRow> Expand(IEnumerable<MarkupRow> rows, IReadOnlyDictionary<string, List<MarkupRow>> members)
    {
        var result = new List<MarkupRow>();
        foreach (var row in rows)
        {
            if (row.GroupCount > 1 && members.TryGetValue(row.Key, out var group))
            {
                result.Add(row with { GroupCount = 1, GroupMeasure = false });
                result.AddRange(group);
            }
            else
            {
                result.Add(row);
            }
        }
        return result;
    }

    /// How many markups the rows stand for, a folded group counting all its members.
    public static int Count(IEnumerable<MarkupRow> rows) => rows.Sum(r => Math.Max(1, r.GroupCount));
}
