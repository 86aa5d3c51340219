using System.Globalization;

namespace Allelin;

/// <summary>Which sheets a Headers &amp; footers stamp covers, from the panel's from and to. 1-based; an empty
/// field means the first or the last sheet. Clamps at the document's end, refuses an inverted range and one
/// that starts past the end, and says why.</summary>
internal static class HeadersRange
{
    public static (int From, int To)? Parse(string? from, string? to, int count, out string? problem)
    {
        problem = null;
        var from0 = 1;
        var to0 = Math.Max(1, count);
        if (!string.IsNullOrWhiteSpace(from) && !int.TryParse(from.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out from0))
        { problem = "Sheet numbers are whole numbers."; return null; }
        if (!string.IsNullOrWhiteSpace(to) && !int.TryParse(to.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out to0))
        { problem = "Sheet numbers are whole numbers."; return null; }
        from0 = Math.Max(1, from0);
        if (from0 > count)
        { problem = $"This document has {count} sheet{(count == 1 ? "" : "s")}."; return null; }
        to0 = Math.Min(Math.Max(1, count), to0);
        if (from0 > to0)
        { problem = "The first sheet comes after the last."; return null; }
        return (from0, to0);
    }
}
