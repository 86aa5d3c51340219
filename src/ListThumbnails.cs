namespace Allelin;

/// <summary>
/// The Sheets list's thumbnail sizes: the key each is stored under, and the well it draws a
/// sheet in. Everything here works in dpi-independent points.
/// </summary>
internal static class ListThumbnails
{
    /// <summary>The size a stored key names; the medium size for a key that names none.</summary>
    public static ListThumbnailSize Parse(string? key) => key?.Trim().ToLowerInvariant() switch
    {
        "small" => ListThumbnailSize.Small,
        "large" => ListThumbnailSize.Large,
        _ => ListThumbnailSize.Medium,
    };

    /// <summary>The key a size is stored under.</summary>
    public static string Key(ListThumbnailSize size) => size switch
    {
        ListThumbnailSize.Small => "small",
        ListThumbnailSize.Large => "large",
        _ => "medium",
    };

    /// <summary>The well a row's thumbnail is drawn in: its width, which is also the width a
    /// thumbnail is rendered at, and the box its height fits in. The row is 6 taller than the
    /// box. The medium well is the sidebar's 56 (FilmstripLayout.SidebarThumbnailWidth).</summary>
    public static (int Width, int Box) Well(ListThumbnailSize size) => size switch
    {
        ListThumbnailSize.Small => (40, 28),
        ListThumbnailSize.Large => (96, 68),
        _ => (56, 40),
    };
}
