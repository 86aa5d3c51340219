using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// The paper a print can be carried on.
/// </summary>
internal static class PrintPaper
{
    /// <summary>
    /// Leave the paper to the system.
    /// </summary>
    public const string System = "system";

    /// <summary>
    /// Choose in the dialog. The paper is chosen in the print dialog.
    /// </summary>
    public const string ChooseInDialog = "Choose in the print dialog";

    /// <summary>
    /// The printer's default. The printer's own default paper is used.
    /// </summary>
    public const string PrinterDefault = "The printer's default paper";

    /// <summary>
    /// Common paper sizes the dialog offers.
    /// </summary>
    public static readonly IReadOnlyList<PrintPaperSize> All = new[]
    {
        new PrintPaperSize("letter", "Letter (8½ × 11 in)", 612, 792,
            "na-letter", "Letter", "US Letter", "na_letter_8.5x11in"),
        new PrintPaperSize("tabloid", "Tabloid (11 × 17 in)", 792, 1224,
            "Tabloid", "11x17", "na_ledger_11x17in", "Ledger", "tabloid"),
        new PrintPaperSize("archC", "Arch C (18 × 24 in)", 1296, 1728,
            "ARCHC", "ArchC", "arch-c", "na_arch-c_18x24in", "Arch C"),
        new PrintPaperSize("archD", "Arch D (24 × 36 in)", 1728, 2592,
            "ARCHD", "ArchD", "arch-d", "na_arch-d_24x36in", "Arch D"),
        new PrintPaperSize("archE", "Arch E (36 × 48 in)", 2592, 3456,
            "ARCHE", "ArchE", "arch-e", "na_arch-e_36x48in", "Arch E"),
    };

    /// <summary>
    /// Sizes known by their name, in points.
    /// </summary>
    private static readonly (string hand, double width, double height)[] Known =
    {
        ("letter", 612, 792),
        ("usletter", 612, 792),
        ("legal", 612, 1008),
        ("tabloid", 792, 1224),
        ("ledger", 792, 1224),
        ("11x17", 792, 1224),
        ("executive", 522, 756),
        ("statement", 396, 612),
        ("a0", 2383.94, 3370.39),
        ("a1", 1683.78, 2383.94),
        ("a2", 1190.55, 1683.78),
        ("a3", 841.89, 1190.55),
        ("a4", 595.28, 841.89),
        ("a5", 419.53, 595.28),
        ("archa", 648, 864),
        ("archb", 864, 1296),
        ("archc", 1296, 1728),
        ("archd", 1728, 2592),
        ("arche", 2592, 3456),
    };

    private static readonly Regex IppSize = new(@"_(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)(in|mm)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static PrintPaperSize? Find(string key) => All.FirstOrDefault(p => p.Key == key);

    /// <summary>
    /// The size of a name that is carrying one, in points, or nothing when there is none.
    /// </summary>
    public static (double width, double height)? SizeOfName(string name)
    {
        var ipp = IppSize.Match(name);
        if (ipp.Success
            && double.TryParse(ipp.Groups[1].Value, global::System.Globalization.NumberStyles.Float,
                global::System.Globalization.CultureInfo.InvariantCulture, out var first)
            && double.TryParse(ipp.Groups[2].Value, global::System.Globalization.NumberStyles.Float,
                global::System.Globalization.CultureInfo.InvariantCulture, out var second))
        {
            // A size written in inches or millimetres is put in points.
            var unit = ipp.Groups[3].Value.Equals("in", StringComparison.OrdinalIgnoreCase) ? 72 : 72 / 25.4;
            return (first * unit, second * unit);
        }

        var normal = Normal(name);
        foreach (var (hand, width, height) in Known)
            if (normal == hand || normal == "na" + hand || normal == "iso" + hand)
                return (width, height);
        return null;
    }

    /// <summary>
    /// A name with nothing in it that can vary from one printer to the next.
    /// </summary>
    public static string Normal(string name) => new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>
    /// Two papers that are the same size, in either orientation.
    /// </summary>
    public static bool SameSize(double w1, double h1, double w2, double h2, double tolerance = 2)
        => w1 > 0 && h1 > 0 && w2 > 0 && h2 > 0
           && ((Math.Abs(w1 - w2) <= tolerance && Math.Abs(h1 - h2) <= tolerance)
               || (Math.Abs(w1 - h2) <= tolerance && Math.Abs(h1 - w2) <= tolerance));

    /// <summary>
    /// What the printer offers a paper as, when it offers one that is the same size, or nothing when it does not.
    /// Empty when there is no printer.
    /// </summary>
    public static string? OfferedName(PrintPaperSize paper, PrinterInfo? printer)
    {
        if (printer == null) return "";

        // A paper the printer offers under one of this paper's names.
        var names = paper.Names.Select(Normal).ToHashSet();
        foreach (var offered in printer.Papers)
            if (names.Contains(Normal(offered.Name))) return offered.Name;

        // Or one of the same size, taken from its name when the printer gives no size.
        foreach (var offered in printer.Papers)
        {
            var (w, h) = offered.Width > 0 && offered.Height > 0
                ? (offered.Width, offered.Height)
                : SizeOfName(offered.Name) ?? (0, 0);
            if (SameSize(w, h, paper.Width, paper.Height)) return offered.Name;
        }
        return null;
    }
}

/// <summary>
/// A paper the dialog offers, and the size it is in points.
/// </summary>
/// <param name="Key">A key that does not depend on what any printer calls it.</param>
/// <param name="Title">What the dialog shows it as.</param>
/// <param name="Width">The size in points, across.</param>
/// <param name="Height">The size in points, down.</param>
/// <param name="Names">What papers of this size are called by printers, spelled out and in IPP's short names.</param>

/// <summary>
/// A printer, the papers it offers and its default paper size and margin in points.
/// </summary>
internal sealed record PrinterInfo(string Name, IReadOnlyList<PrinterPaper> Papers,
    double DefaultWidth = 0, double DefaultHeight = 0, double Margin = 18);
