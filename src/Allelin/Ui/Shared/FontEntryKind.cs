namespace Allelin;

/// <summary>What a row of the font picker's menu is.</summary>
internal enum FontEntryKind
{
    /// <summary>A group's title, which cannot be chosen.</summary>
    Header,
    /// <summary>One of the standard PDF fonts.</summary>
    Standard,
    /// <summary>A font installed on this machine.</summary>
    Installed,
    /// <summary>The current font, which neither list has.</summary>
    Missing,
}
