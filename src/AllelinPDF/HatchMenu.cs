namespace Allelin;

/// <summary>One entry of the pattern menu: its id and its title.</summary>
sealed record HatchPattern(string Id, string Name);
