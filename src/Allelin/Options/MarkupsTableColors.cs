namespace Allelin;

/// The markups table's selected row colors, taken from the theme.
internal static class MarkupsTableColors
{
    /// The row wash and the text on it.
    public static string SelectedBack(ThemePalette p) => p.AccentTint;
    public static string SelectedText(ThemePalette p) => p.Text;

    /// The contrast ratio of two hex colors.
    public static double Contrast(string a, string b)
    {
        var x = Luminance(a);
        var y = Luminance(b);
        return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
    }

    private static double Luminance(string hex)
    {
        var h = hex.TrimStart('#');
        double Channel(int i)
        {
            var v = int.Parse(h.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255.0;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(0) + 0.7152 * Channel(2) + 0.0722 * Channel(4);
    }
}
