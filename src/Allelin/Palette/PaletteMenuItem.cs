namespace Allelin;

/// <summary>The platform-neutral description of one reachable menu item: <see cref="Path"/>
/// holds every menu title from the top menu down to its parent, so the palette can crumb
/// and find the item without knowing the platform's menu API.</summary>
internal sealed record PaletteMenuItem(
    IReadOnlyList<string> Path,
    string Title,
    string Keys,
    bool Enabled,
    bool Checked,
    string Identity,
    Action Run);
