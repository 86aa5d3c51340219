namespace Allelin;

/// <summary>One row of the names table: the window (by its class), the field that holds the
/// control, the name a screen reader reads for it, and its help, if any.</summary>
internal sealed record NameEntry(string Owner, string Field, string Name, string? Description);
