namespace Allelin;

/// <summary>What a row of the font picker's menu is: a group header, one of the standard PDF
/// fonts, a font installed on this machine, or the current font when it is in neither list.</summary>
internal enum FontEntryKind
{
    Header,
    Standard,
    Installed,
    Missing,
}
