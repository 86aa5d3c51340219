using System.Globalization;

namespace Allelin;

/// <summary>
/// One HTTP Range header ("bytes=a-b", "bytes=a-" or "bytes=-n") against a file of known size.
/// </summary>
internal static class ByteRange
{
    /// <summary>True when the header names a single range; <paramref name="satisfiable"/> is false
    /// when that range lies outside the file. Otherwise false, with the whole file as the range.</summary>
    public static bool TryParse(string? header, long size, out long start, out long end, out bool satisfiable)
    {
        satisfiable = true;
        if (Parse(header, size, out start, out end, ref satisfiable)) return true;
        start = 0;
        end = size - 1;
        return false;
    }

    private static bool Parse(string? header, long size, out long start, out long end, ref bool satisfiable)
    {
        start = 0;
        end = size - 1;
        if (string.IsNullOrWhiteSpace(header)) return false;
        var trimmed = header.Trim();
        if (!trimmed.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        var spec = trimmed[6..].Trim();
        // Several ranges: answered with the whole file.
        if (spec.Contains(',')) return false;
        var dash = spec.IndexOf('-');
        if (dash < 0) return false;
        var first = spec[..dash].Trim();
        var last = spec[(dash + 1)..].Trim();

        if (first.Length == 0)
        {
            // "bytes=-n": the last n bytes.
            if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out var suffix)) return false;
            if (suffix == 0 || size == 0) { satisfiable = false; return true; }
            start = Math.Max(0, size - suffix);
            end = size - 1;
            return true;
        }

        if (!long.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out start)) return false;
        if (last.Length > 0)
        {
            if (!long.TryParse(last, NumberStyles.None, CultureInfo.InvariantCulture, out end) || end < start) return false;
            end = Math.Min(end, size - 1);
        }
        else end = size - 1;

        if (start >= size) satisfiable = false;
        return true;
    }
}
