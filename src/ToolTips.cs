namespace Allelin;

// ToolTips · the Toolbar's tip text, rewritten after a shortcut change so it
// names the keys the user actually has.
internal sealed class ShortcutTips
{
    private readonly HashSet<string> _touched = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>English title → key string, for every shortcutted command touched so far (and now).</summary>
    public IReadOnlyDictionary<string, string> KeysByTitle(KeyCatalog catalog, IReadOnlyDictionary<string, string> map)
    {
        foreach (string id in new List<string>(map.Keys)) _touched.Add(id);
        Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string id in _touched)
        {
            CatalogCommand c = catalog.Command(id);
            if (c == null || c.Fixed) continue;
            dict[c.DisplayTitle] = catalog.Effective(c, map)?.Display ?? "";
        }
        return dict;
    }

    /// <summary>Rewrite ' (Label)' if the label is a known shortcutted command; leave it alone otherwise.</summary>
    public static string Retip(string tip, IReadOnlyDictionary<string, string> keysByTitle)
    {
        int i = tip.IndexOf(" (", StringComparison.Ordinal);
        if (i <= 0) return tip;                              // no suffix
        int j = tip.IndexOf(')', i);
        if (j < 0 || !AccessibleText.LooksLikeKeys(tip.Substring(i + 2, j - i - 2))) return tip;   // someone's else
        string title = tip.Substring(0, i);
        if (!keysByTitle.TryGetValue(title, out string keys)) return tip;     // not a shortcutted command
        return keys.Length == 0 ? title + tip.Substring(j + 1) : title + " (" + keys + ")" + tip.Substring(j + 1);
    }
}
