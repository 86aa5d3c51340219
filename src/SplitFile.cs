using System.Globalization;

namespace Allelin;

/// One file a split would write.
internal sealed record SplitFile(string Name, IReadOnlyList<int> Pages, IReadOnlyList<string> Labels)
{
    /// The sheets it would get, in words.
    public string SheetsText => Labels.Count switch
    {
        0 => "",
        1 => Labels[0],
        _ => string.Create(CultureInfo.CurrentCulture, $"{Labels[0]} to {Labels[^1]} ({Labels.Count})")
    };
}
