namespace Allelin;

/// <summary>A feature outside the commands that the edition decides on: searching by picture, and searching a whole set.</summary>
internal enum EditionFeature
{
    VisualSearch,
    WholeSetSearch,
}
