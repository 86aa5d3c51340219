namespace Allelin;

// The pop-out rules for the three column headers: the section names, the tooltip text, the shortcut ids of
// each panel, and when the "panels are now windows" hint shows. Pure decisions with no window in them.
internal static class PopOutRules
{
    public const string HintText = "Pop these panels out onto a second display";

    // Catalog ids and default chords (Ctrl+Alt+Shift+letter); Layers has no default chord.
    public const string PropertiesId = "view.detachProperties";
    public const string ListId = "view.detachMarkupsList";
    public const string LayersId = "view.detachLayers";
    public const string PropertiesKey = "ctrl+alt+shift+p";
    public const string ListKey = "ctrl+alt+shift+m";
    public const string LayersKey = "";

    // The size of a header button and the gap between header buttons.
    public const double ButtonSize = 22;
    public const double ButtonGap = 4;

    public static string Name(ColumnSection s) => s switch
    {
        ColumnSection.Properties => "Properties",
        ColumnSection.List => "Markups List",
        _ => "Layers",
    };

    // The chords are bound through the shortcut catalog, so a remap there changes the tooltip too.
    public static string CatalogId(ColumnSection s) => s switch
    {
        ColumnSection.Properties => PropertiesId,
        ColumnSection.List => ListId,
        _ => LayersId,
    };

    public static string DefaultKey(ColumnSection s) => s switch
    {
        ColumnSection.Properties => PropertiesKey,
        ColumnSection.List => ListKey,
        _ => LayersKey,
    };

    // One section's tooltip: the action, the section's name, then the keys - no empty parentheses when none
    // are bound.
    public static string Tooltip(ColumnSection s, bool poppedOut, string? keys) =>
        (poppedOut ? "Dock " : "Pop out ") + Name(s) + (string.IsNullOrEmpty(keys) ? "" : $" ({keys})");

    // Null when the command is unknown or nothing is bound to it.
    public static string? CurrentKeys(ColumnSection s)
    {
        var catalog = KeyCatalog.Shared;
        var command = catalog.Command(CatalogId(s));
        if (command == null) return null;
        return catalog.Effective(command, catalog.Clean(AppSettings.ShortcutOverrides))?.Display;
    }

    public static string CurrentTooltip(ColumnSection s, bool poppedOut) => Tooltip(s, poppedOut, CurrentKeys(s));

    // The palette's dock button, named with the current chord of the view.toolPalette command.
    public static string PaletteDockTooltip()
    {
        var catalog = KeyCatalog.Shared;
        var command = catalog.Command("view.toolPalette");
        var keys = command == null ? null : catalog.Effective(command, catalog.Clean(AppSettings.ShortcutOverrides))?.Display;
        return "Dock the tools in the toolbar" + (keys is { Length: > 0 } ? $" ({keys})" : "");
    }

    public static string MenuTitle(ColumnSection s, bool poppedOut) => (poppedOut ? "Dock " : "Pop Out ") + Name(s);

    public static string ButtonName(ColumnSection s, bool poppedOut) => (poppedOut ? "Dock " : "Pop out ") + Name(s);

    // Whether the "panels are now windows" hint shows: never once ended this session, never without a section
    // in the column, never with both panels popped out. Forced shows it; otherwise only the first time and not
    // in a dev run.
    public static bool ShowHint(bool alreadyShown, bool devRun, bool forced,
                                bool propertiesOut, bool listOut, bool columnShowsASection, bool endedThisSession)
        => !endedThisSession && columnShowsASection
           && !(propertiesOut && listOut)
           && (forced || (!devRun && !alreadyShown));

    // Which panel the hint answers to: the docked one, checked in layout order. Null when neither is docked.
    public static ColumnSection? HintSection(bool listFirst, bool propertiesDocked, bool listDocked) => listFirst
        ? listDocked ? ColumnSection.List : propertiesDocked ? ColumnSection.Properties : null
        : propertiesDocked ? ColumnSection.Properties : listDocked ? ColumnSection.List : null;

    // The sections, and the order of each column's header buttons, left to right.
    public static readonly IReadOnlyList<ColumnSection> Sections =
        [ColumnSection.Properties, ColumnSection.List, ColumnSection.Layers];
    public static readonly IReadOnlyList<string> ListHeaderOrder = ["filter", "more", "popOut", "pin"];
    public static readonly IReadOnlyList<string> PropertiesHeaderOrder = ["popOut", "pin"];

    // One line per section state: NAME popped out|docked.
    public static string Describe(ColumnSection s, bool poppedOut) => FormattableString.Invariant($"{Name(s)} {(poppedOut ? "popped out" : "docked")}");
}
