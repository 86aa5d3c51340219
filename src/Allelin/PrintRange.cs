using System.Globalization;

namespace Allelin;

/// <summary>
/// A page range as typed: <c>1,3,5-12</c>, parts split by commas or semicolons; a side of a span is optional
/// (<c>-5</c> from the first page, <c>5-</c> to the last). Anything not understood reads as no range at all.
/// </summary>
internal static class PrintRange
{
    /// <param name="labels">Page labels by 0-based page; a part is first looked up among them (trimmed, ignoring case, the lowest page winning) before it is read as numbers.</param>
    /// <returns>The 0-based pages, in the order given and each once; <c>null</c> where <paramref name="text"/> is empty, <paramref name="count"/> is not positive, or any part is not understood.</returns>
    public static IReadOnlyList<int>? Parse(string? text, int count, IReadOnlyDictionary<int, string>? labels = null)
    {
        List<string> parts = (text ?? "").Split(new[] { ',', ';' }).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (parts.Count == 0 || count <= 0) return null;
        List<int> pages = new();
        foreach (string part in parts)
        {
            if (labels is not null && labels.Where(l => string.Equals(l.Value.Trim(), part, StringComparison.OrdinalIgnoreCase)).Select(l => (int?)l.Key).Min() is { } named
                && named >= 0 && named < count) { pages.Add(named); continue; }
            string[] ends = part.Split('-').Select(e => e.Trim()).ToArray();
            if (ends.Length == 1 && Number(ends[0]) is { } page && page >= 1 && page <= count) pages.Add(page - 1);
            else if (ends.Length == 2 && Number(ends[0].Length == 0 ? "1" : ends[0]) is { } first
                     && Number(ends[1].Length == 0 ? count.ToString(CultureInfo.InvariantCulture) : ends[1]) is { } last
                     && first >= 1 && last >= first && first <= count)
                for (int p = first - 1; p < Math.Min(last, count); p++) pages.Add(p);
            else return null;
        }
        return pages.Distinct().ToList();
    }

    private static int? Number(string s) => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : null;
}
