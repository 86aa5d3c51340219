namespace Allelin;

/// <summary>
/// What a model delta changed: the ids of the markups it changed or added, and whether it only
/// changed markups that were already there, so the list can patch their rows in place.
/// </summary>
internal sealed record ModelDelta(IReadOnlyCollection<string> Changed, bool InPlace)
{
    /// <summary>This delta followed by <paramref name="next"/>, as one.</summary>
    public ModelDelta Then(ModelDelta next)
        => new([.. Changed.Union(next.Changed, StringComparer.Ordinal)], InPlace && next.InPlace);
}
