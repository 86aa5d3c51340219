/*
 * Turns a byte count into a size string in KB, MB or GB, moving up a unit once the rounded value
 * reaches 1000.
 */
using System.Globalization;

namespace Allelin;

// File sizes in decimal units (1 KB is 1000 bytes).
internal static class DocToolsSize
{
    public static string Format(long bytes)
    {
        double value = Math.Max(0, bytes);
        double kb = Math.Round(value / 1000, MidpointRounding.AwayFromZero);
        // 999,500 bytes round to 1000 KB, so the value falls through and prints as 1 MB.
        if (kb < 1000) return kb.ToString("0", CultureInfo.CurrentCulture) + " KB";
        double mb = Math.Round(value / 1e6, 1, MidpointRounding.AwayFromZero);
        if (mb < 1000) return mb.ToString("0.#", CultureInfo.CurrentCulture) + " MB";
        return Math.Round(value / 1e9, 2, MidpointRounding.AwayFromZero).ToString("0.##", CultureInfo.CurrentCulture) + " GB";
    }
}
