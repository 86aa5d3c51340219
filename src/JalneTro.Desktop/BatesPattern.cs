/*
 * Splits a pattern around its last run of digits and rebuilds numbered labels from it, keeping
 * prefix, suffix and zero-padded width.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Allelin;

internal sealed record BatesPattern(string Prefix, long Start, int Digits, string Suffix)
{
    private static readonly Regex Shape = new(@"^(.*?)(\d+)(\D*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    public static BatesPattern? Parse(string? pattern)
    {
        if (string.IsNullOrEmpty(pattern)) return null;
        var m = Shape.Match(pattern);
        // Null when there are no digits or they overflow a long.
        if (!m.Success || !long.TryParse(m.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var start)) return null;
        // For "ABC0099-X": prefix "ABC", start 99, width 4, suffix "-X"; Format(2) gives
        // "ABC0101-X".
        return new BatesPattern(m.Groups[1].Value, start, m.Groups[2].Value.Length, m.Groups[3].Value);
    }

    /// The number at page `k` of the run (0-based), padded with zeroes.
    public string Format(int k)
        => Prefix + (Start + k).ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0') + Suffix;
}
