using System.Globalization;

namespace Allelin;

/// One line of the palette list: an entry with the positions its match hit, or, without an entry,
/// the header of a section.
internal readonly record struct PaletteRow(PaletteKind Kind, int Count, PaletteEntry? Entry, int[] Hits)
{
    public bool IsHeader => Entry is null;

    public string Caption =>
        PaletteText.KindTitle(Kind).ToUpperInvariant() +
        (Kind == PaletteKind.Menu ? "" : "  ·  " + Count.ToString(CultureInfo.InvariantCulture));
}
