namespace Allelin;

/// <summary>A sheet's metadata, read into the rename preview: the old (full) path and the
/// sheet number, title and revision.</summary>
internal sealed record RenameSource(string Path, string Number, string Title, string Rev);
