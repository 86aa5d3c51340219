/*
 * Turns typed sheet ranges into lists of 0-based page indexes, or into a message about the first
 * item that can't be used. The text is split on commas and semicolons, and one pattern reads each
 * item. An item ending in a dash runs to the last sheet.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Allelin;

/// Sheet ranges as people type them: "1-3, 5-, 7".
internal static class SheetRanges
{
    /// <summary>
    /// Group 1 is the start and group 2 the optional end; the separator may be a hyphen, an en
    /// dash, an em dash or the word "to".
    /// </summary>
    private static readonly Regex Item = new(@"^(\d+)\s*(?:[-–—]|to)?\s*(\d+)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Open = new(@"[-–—]\s*$", RegexOptions.CultureInvariant);

    /// The ranges as index lists, or a problem for the sentence.
    public static List<List<int>>? Parse(string? text, int count, out string? problem)
    {
        problem = null;
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            problem = "Type the sheet ranges, such as 1-3, 4-6, 7.";
            return null;
        }
        var ranges = new List<List<int>>();
        foreach (var raw in trimmed.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            var match = Item.Match(raw);
            if (!match.Success || !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var from))
            {
                problem = $"“{raw}” is not a sheet range (use numbers, like 1-3 or 7).";
                return null;
            }
            int to;
            if (match.Groups[2].Success && int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
                to = parsed;
            else if (Open.IsMatch(raw))
                to = count;
            else
                to = from;
            // Every range must lie within 1 to count, and its end must not come before its start.
            if (from < 1 || from > count || to < from || to > count)
            {
                problem = $"“{raw}” is outside sheets 1 to {count}.";
                return null;
            }
            // Shifts the 1-based range to 0-based indexes, so "2-4" gives [1, 2, 3].
            ranges.Add(Enumerable.Range(from - 1, to - from + 1).ToList());
        }
        // Reached when every piece was blank, such as ",;".
        if (ranges.Count == 0) problem = "Type the sheet ranges, such as 1-3, 4-6, 7.";
        return ranges.Count > 0 ? ranges : null;
    }
}
