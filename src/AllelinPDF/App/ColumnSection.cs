namespace Allelin;

/// <summary>A section of the right-hand column, each of which can pop out into a window of its
/// own: Properties, the Markups List and Layers, in the order of <see cref="PopOutRules.Sections"/>.</summary>
internal enum ColumnSection
{
    Properties,
    List,
    Layers,
}
