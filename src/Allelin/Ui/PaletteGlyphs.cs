/*
 * Maps a menu title to the glyph name its palette commands show, falling back to the generic
 * command glyph when the menu is not known.
 */
namespace Allelin;

/// The glyph names a palette row can show, and the one each menu's commands get.
internal static class PaletteGlyphs
{
    public const string Command = "command";
    public const string Doc = "doc";
    public const string Pencil = "pencil";
    public const string Eye = "eye";
    public const string Stack = "stack";
    public const string Wrench = "wrench";
    public const string Scribble = "scribble";
    public const string List = "list";
    public const string Sync = "sync";
    public const string Window = "window";
    public const string Help = "help";
    public const string Swatch = "swatch";
    public const string Sheet = "sheet";
    public const string Gear = "gear";
    public const string DocGear = "docgear";

    /// <summary>
    /// The title goes through ShortcutCatalog.CleanTitle before a case-insensitive lookup, so
    /// "edit" gives Pencil, and an unlisted menu gives Command.
    /// </summary>
    public static string ForMenu(string menu) =>
        ByMenu.TryGetValue(ShortcutCatalog.CleanTitle(menu), out string? glyph) ? glyph : Command;

    /// <summary>
    /// Keys are compared ignoring case, so two entries that differ only in case collide and the
    /// later one overwrites the earlier. The two Gear entries are separate keys.
    /// </summary>
    static readonly Dictionary<string, string> ByMenu = new(StringComparer.OrdinalIgnoreCase)
    {
        ["File"] = Doc,
        ["Edit"] = Pencil,
        ["View"] = Eye,
        ["Sheets"] = Stack,
        ["Tools"] = Wrench,
        ["Markups"] = Scribble,
        ["Forms"] = List,
        ["Document"] = DocGear,
        ["Sync"] = Sync,
        ["Window"] = Window,
        ["Help"] = Help,
        ["Allelin"] = Gear,
        ["JalneTro"] = Gear,
    };
}
