using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page now shown: its index, the page count, its size and its label.</summary>
internal sealed record PageShown(int Index, int Count, double Width, double Height, string Label);

/// <summary>
/// A page reporting its own selection: the ids of the selected annotations and a
/// summary of what they are.
/// </summary>
internal sealed record SelectionChanged(IReadOnlyList<string> Ids, SelectionSummary Summary);

/// <summary>What a selection means, gathered on the page where the annotations live.</summary>
internal sealed record SelectionSummary(
    string Type, JsonObject? Style, string Subject, string Contents, string Author,
    string Measure)
{
    public bool TakesPhotos { get; init; }
    public int Photos { get; init; }
    public bool SiteItem { get; init; }
}

/// <summary>Markups changed or removed on the page, whether the document is dirty, and why.</summary>
internal sealed record MarkupsChanged(
    IReadOnlyList<string> Changed, IReadOnlyList<string> Removed, bool Dirty, string Reason, string Delta = "");
