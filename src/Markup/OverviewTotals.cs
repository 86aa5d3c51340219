namespace Allelin;

/// <summary>A request for the list's collapsed-group totals, in one piece so it can be cached as a whole.</summary>
sealed record TotalsRequest(
    IReadOnlyList<IReadOnlyList<string>> Sets, IReadOnlyList<string> GroupKeys, string Sort);
