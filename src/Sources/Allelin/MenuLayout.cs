namespace Allelin;

/// <summary>
/// The Windows menus beside the shortcut catalog: the catalog id of an item they build under an id of its
/// own, where they place or word it otherwise than the catalog, and the titles an item goes by besides the
/// one it shows, so that a search by the catalog's or the Mac's title finds it.
/// </summary>
internal static class MenuLayout
{
    // The items built under a catalog id of their own, by top-level menu and title: the menus' arrangement
    // moves items between submenus, never between the top-level menus.
    private static readonly Dictionary<string, string> Ids = new(StringComparer.OrdinalIgnoreCase)
    {
        // File holds the cloud commands, and Connected Accounts, which the catalog keeps in the app menu.
        ["File ▸ Open from Cloud"] = "file.openFromCloud",
        ["File ▸ Open Set from Cloud"] = "file.openSetFromCloud",
        ["File ▸ Save to Cloud"] = "file.saveToCloud",
        ["File ▸ Connected Accounts"] = "app.connectedAccounts",

        // View: the drafting aids, the panels' pop-out items under either title, and the trace paper's
        // sheet commands, Lock Sheet also while it reads Unlock Sheet.
        ["View ▸ Triangle"] = "view.triangle",
        ["View ▸ Protractor"] = "view.protractor",
        ["View ▸ Pop Out Properties"] = "view.detachProperties",
        ["View ▸ Dock Properties"] = "view.detachProperties",
        ["View ▸ Pop Out Markups List"] = "view.detachMarkupsList",
        ["View ▸ Dock Markups List"] = "view.detachMarkupsList",
        ["View ▸ Pop Out Layers"] = "view.detachLayers",
        ["View ▸ Dock Layers"] = "view.detachLayers",
        ["View ▸ Merge Down"] = "view.traceMergeDown",
        ["View ▸ Merge Visible"] = "view.traceMergeVisible",
        ["View ▸ Merge onto Drawing"] = "view.traceMergeOntoDrawing",
        ["View ▸ Duplicate Sheet"] = "view.traceDuplicateSheet",
        ["View ▸ Copy Sheet"] = "view.traceCopySheet",
        ["View ▸ Paste Trace Sheet"] = "view.tracePasteSheet",
        ["View ▸ Copy Sheet To"] = "view.traceCopySheetTo",
        ["View ▸ Move Sheet To"] = "view.traceMoveSheetTo",
        ["View ▸ Bring Sheet to Front"] = "view.traceBringSheetToFront",
        ["View ▸ Send Sheet to Back"] = "view.traceSendSheetToBack",
        ["View ▸ Lock Sheet"] = "view.traceLockSheet",
        ["View ▸ Unlock Sheet"] = "view.traceLockSheet",
        ["View ▸ Solo Sheet"] = "view.traceSoloSheet",
        ["View ▸ Export Sheet as PDF"] = "view.traceExportSheet",

        // Tools: the steps through the stamps.
        ["Tools ▸ Previous Stamp"] = "tools.previousStamp",
        ["Tools ▸ Next Stamp"] = "tools.nextStamp",
    };

    // The catalog's and the Mac's titles of items the Windows menus word otherwise.
    private static readonly Dictionary<string, string[]> OtherTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Open Document Folder"] = ["Show in Finder"],
        ["Forget This Computer's Servers"] = ["Forget This Mac's Servers"],
        ["Options"] = ["Settings", "Preferences"],
        ["Exit"] = ["Quit JalneTro", "Quit"],
    };

    /// <summary>The catalog id the menus give the item at <paramref name="path"/> (its menus from the top,
    /// '▸'-joined, access keys and all) titled <paramref name="title"/>; null for an item without one.</summary>
    public static string? CatalogId(string path, string title)
    {
        var top = ShortcutCatalog.CleanTitle(path.Split('▸')[0]);
        return Ids.TryGetValue(top + " ▸ " + ShortcutCatalog.CleanTitle(title), out var id) ? id : null;
    }

    /// <summary>The other titles of the item a palette row names ("Parent ▸ Title", or the title alone);
    /// none for most items.</summary>
    public static IReadOnlyList<string> OldTitlesOf(string foundIn)
    {
        var title = ShortcutCatalog.CleanTitle(foundIn.Split('▸')[^1]);
        return OtherTitles.TryGetValue(title, out var others) ? others : [];
    }
}
