namespace Allelin;

/// <summary>A paper size choice: its key, title and dimensions.</summary>
internal sealed record Paper(string Key, string Title, double Width, double Height);
