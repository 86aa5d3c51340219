namespace Allelin;

/// Recents as they are shown:  what each file is called, what it shows on its
/// card, and what choosing it does.  A set is a folder but not a file, which
/// decides every one of those, and it is split out of the window so it runs
/// where no window does.
internal static class RecentCard {

    public const string RemoveTitle = "Remove from Recents";         // context menu, item detail
    public const string NoRecent    = "No Recent Documents";         // empty panel
    public const string ClearMenu   = "Clear Menu";                  // the menu's own menu

    public static string Title(RecentItem item) =>
        item.IsSet ? item.Name
            : item.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                ? item.Name[..^4] : item.Name;

    /// What a set is, not how big its backing file came out to be.
    public static string Meta(RecentItem item, bool exists) {
        if (!exists) return "Not found";
        if (item.IsSet) {
            var set   = item.Sheets.HasValue    ? $" · {item.Sheets} PDF{(item.Sheets == 1 ? "" : "s")}" : "";
            var marks = item.Markups.HasValue   ? $" · {item.Markups} markup{(item.Markups == 1 ? "" : "s")}" : "";
            return "Folder set" + set + marks;
        }
        List<string> parts = [];
        if (item.Sheets.HasValue) parts.Add($"{item.Sheets} sheet{(item.Sheets == 1 ? "" : "s")}");
        if (item.Markups.HasValue) parts.Add($"{item.Markups} markup{(item.Markups == 1 ? "" : "s")}");
        return parts.Count == 0 ? "PDF" : string.Join(" · ", parts);
    }

    public static string AccessibleName(RecentItem item, bool exists) =>
        item.Name + (exists ? "" : ", not found");

    public static string OpenTitle(RecentItem item) => item.IsSet ? "Open Set" : "Open";
    public static string MissingTitle(RecentItem item) => $"“{item.Name}” can't be found";
    public static string MissingBody(RecentItem item) =>
        $"It may have been moved, renamed or deleted. ({item.Path})";

    /// The File menu's readout:  nothing when it has nothing to say.
    public static string CountText(int count) =>
        count <= 0 ? "" : count.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// A document's title and the folder it is in; a set is marked as one.
    public static string MenuText(RecentItem item) =>
        item.IsSet ? $"{item.Name}  —  set" : item.Folder.Length > 0 ? $"{item.Name}  —  {item.Folder}" : item.Name;

    /// Where the item is: its full path, marked for a set.
    public static string MenuTooltip(RecentItem item) =>
        item.IsSet ? $"Set: {item.Path}" : item.Path;
}
