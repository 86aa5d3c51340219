namespace Allelin;

/// <summary>One thing drawing can snap to: its key in <c>setSnap</c> and in the saved set, its
/// menu title, and its tip.</summary>
internal sealed record SnapSource(string Key, string Title, string Tip);
