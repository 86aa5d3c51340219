namespace Allelin;

/// <summary>
/// The Seal Set… and Seal Presets… menu items' titles, enablement and tooltip.
/// </summary>
internal static class SealMenu
{
    public const string SetTitle = "Seal Set…";
    public const string PresetsTitle = "Seal Presets…";

    public static bool Enabled(bool pro, bool ready, bool hasFile, int pages, bool signing) =>
        pro && ready && hasFile && pages > 0 && !signing;

    public static string Tooltip(bool pro) =>
        pro ? "" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
}
