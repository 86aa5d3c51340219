namespace Allelin;

/// <summary>One choice in the Sequence toolbar's ▾ menu.</summary>
/// <param name="Id">The sequence kind.</param>
/// <param name="Title">The heading the menu item names the kind by.</param>
internal sealed record SequenceChoice(string Id, string Title);
