namespace Allelin;

internal static partial class AppSettings
{
    /// <summary>Whether the floating Command Palette is showing, so it comes back as it was left.</summary>
    public static bool ToolPaletteVisible { get => _data.ToolPaletteVisible; set { _data.ToolPaletteVisible = value; SaveQuiet(); } }

    /// <summary>The palette's last position in screen coordinates; null until it has been placed.</summary>
    public static (int X, int Y)? ToolPaletteLocation
    {
        get => _data.ToolPaletteX is int x && _data.ToolPaletteY is int y ? (x, y) : null;
        set { _data.ToolPaletteX = value?.X; _data.ToolPaletteY = value?.Y; SaveQuiet(); }
    }

    public static IReadOnlyCollection<string> HiddenColumns => _data.HiddenColumns;

    public static void SetColumnHidden(string key, bool hidden)
    {
        _data.HiddenColumns.Remove(key);
        if (hidden) _data.HiddenColumns.Add(key);
        SaveQuiet();
    }

    /// <summary>Own application-data root under the roaming application-data folder.</summary>
    public static string AppDataFolder
    {
        get
        {
            if (_folderForTests is { } folder) return folder;
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, OperatingSystem.IsWindows() ? DataFolderName : "allelin");
        }
    }
}
