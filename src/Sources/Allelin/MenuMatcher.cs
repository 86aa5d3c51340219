using System;
using System.Collections.Generic;
using System.Linq;
namespace Allelin;

/// <summary>
/// Assigns each catalog command to at most one item of the host's installed menus: first by the host's own
/// catalog id for the item, then by menu path and title, then by a title unique among the remaining
/// commands and unmatched items, then by a title unique within the item's top-level menu.
/// </summary>
static class MenuMatcher
{
    static string Clean(string s) => ShortcutCatalog.CleanTitle(s);

    static string CleanPath(string path)
        => string.Join(" ▸ ", path.Split('▸').Select(p => Clean(p.Trim())));

    /// <summary>Host menu titles the catalog spells differently.</summary>
    static readonly Dictionary<string, string> TitleAliases = new(StringComparer.OrdinalIgnoreCase)
    { ["Options"] = "Settings", ["Preferences"] = "Settings", ["Exit"] = "Quit JalneTro",
      ["Quit"] = "Quit JalneTro",
      ["Dock Properties"] = "Pop Out Properties", ["Dock Markups List"] = "Pop Out Markups List",
      ["Dock Layers"] = "Pop Out Layers",
    };

    /// <summary>The catalog's spelling of a cleaned host menu title.</summary>
    internal static string ResolveTitle(string title)
    => TitleAliases.TryGetValue(Clean(title), out var alt) ? alt : Clean(title);

    public static IReadOnlyList<CatalogCommand> Match(KeyCatalog catalog, IReadOnlyList<(string Path, string Title)> items)
    {
        var menuCommands = catalog.Commands.Where(c => !c.IsTool).ToList();
        var result = new CatalogCommand[items.Count];
        var taken = new HashSet<string>(StringComparer.Ordinal);
        void Pass(System.Func<int, CatalogCommand> find)
        {
            for (var i = 0; i < items.Count; i++)
                if (result[i] == null && find(i) is CatalogCommand c && taken.Add(c.Id)) result[i] = c;
        }
        // The host's own catalog id for the item.
        Pass(i => MenuLayout.CatalogId(items[i].Path, items[i].Title) is string id ? catalog.Command(id) : null);
        Pass(i =>
        {
            // Menu path + exact title.
            var title = ResolveTitle(items[i].Title);
            return menuCommands.FirstOrDefault(c => !taken.Contains(c.Id) && c.Menu == CleanPath(items[i].Path)
                    && c.DisplayTitle.Equals(title, System.StringComparison.OrdinalIgnoreCase));
        });
        // Round one: exact title held by exactly one remaining command and exactly one unmatched item.
        Pass(i =>
        {
            var title = ResolveTitle(items[i].Title);
            var candidates = menuCommands.Where(c => !taken.Contains(c.Id)
                && c.DisplayTitle.Equals(title, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count != 1) return null;
            if (Enumerable.Range(0, items.Count).Count(j => result[j] == null
                    && ResolveTitle(items[j].Title).Equals(title, System.StringComparison.OrdinalIgnoreCase)) != 1)
                return null;
            return candidates[0];
        });
        // Round two: exact title unique within its top-level menu.
        Pass(i =>
        {
            var top = CleanPath(items[i].Path).Split(new[] { " ▸ " }, System.StringSplitOptions.None)[0];
            var title = ResolveTitle(items[i].Title);
            var candidates = menuCommands.Where(c => !taken.Contains(c.Id) && c.Group == top
                    && c.DisplayTitle.Equals(title, System.StringComparison.OrdinalIgnoreCase)).ToList();
            return candidates.Count == 1 ? candidates[0] : null;
        });
        return result;
    }
}
