namespace Allelin;

/// <summary>
/// One stamp the picker can offer: its id and its title.
/// </summary>
internal sealed record StampChoice(string Id, string Title);

/// <summary>
/// The stamp dropdown beside the toolbar swatches: the recent five, Built-in, My Stamps,
/// More Stamps…, and next/previous commands. Pure. The key a stamp rides on is its group plus
/// name, so Built-in and My Stamps entries of the same name stay distinct.
/// </summary>
internal static class StampPicker
{
    /// <summary>How many recent stamps are kept and shown.</summary>
    public const int RecentCount = 5;
    /// <summary>The button's name and label.</summary>
    public const string Label = "Stamp";
    /// <summary>The button's tip.</summary>
    public const string Tip = "Stamp to place: [ and ] step through the stamps";
    /// <summary>The Recent header.</summary>
    public const string RecentHeader = "Recent";
    /// <summary>Built-in's header (and the preset set name that marks a library stamp).</summary>
    public const string LibraryHeader = "Built-in";
    /// <summary>My Stamps's header.</summary>
    public const string MineHeader = "My Stamps";
    /// <summary>The last item: open More Stamps….</summary>
    public const string More = "More Stamps…";
    /// <summary>Menu text of the next command.</summary>
    public const string NextTitle = "Next Stamp";
    /// <summary>Menu text of the previous command.</summary>
    public const string PreviousTitle = "Previous Stamp";
    /// <summary>The catalog commands' ids: remappable and persisted.</summary>
    public const string PreviousId = "tools.previousStamp";
    /// <summary>The catalog command's id.</summary>
    public const string NextId = "tools.nextStamp";

    /// <summary>The stamp name built-ins always carry.</summary>
    public const string FirstStamp = "APPROVED";

    /// <summary>The page command key for Previous.</summary>
    public const string PreviousKeyName = "@previousStamp";
    /// <summary>The page command key for Next.</summary>
    public const string NextKeyName = "@nextStamp";

    /// <summary>
    /// The key format: "lib:"/"my:" plus the name, so Built-in and My Stamps's same-named
    /// entries are distinct.
    /// </summary>
    public static string Key(ToolPreset e) => (e.Set == LibraryHeader ? "lib:" : "my:") + e.Name;

    /// <summary>
    /// The recent list after choosing a stamp: the chosen key first, then the earlier recents
    /// without it, capped at RecentCount.
    /// </summary>
    public static List<string> Remember(IEnumerable<string> recent, string key) =>
        (key.Length > 0 ? new[] { key } : Array.Empty<string>())
            .Concat((recent ?? Array.Empty<string>()).Where(r => r.Length > 0 && r != key)).Take(RecentCount)
            .ToList();

    /// <summary>
    /// The dropdown's items: recent first, then Library then Mine, each key once (a stamp shown
    /// in Recent is not repeated in its own group).
    /// </summary>
    public static List<Choice> Choices(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine,
        IEnumerable<string> recent)
    {
        var all = library.Select(e => new Choice(Key(e), e, Group.Library))
            .Concat(mine.Select(e => new Choice(Key(e), e, Group.Mine))).ToList();
        var byKey = new Dictionary<string, Choice>(StringComparer.Ordinal);
        foreach (Choice c in all) byKey.TryAdd(c.Key, c);
        var shown = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<Choice>();
        foreach (string k in (recent ?? Array.Empty<string>()).Take(RecentCount))
            if (byKey.TryGetValue(k, out Choice c) && shown.Add(k)) items.Add(c with { Group = Group.Recent });
        foreach (Choice c in all)
            if (shown.Add(c.Key)) items.Add(c);
        return items;
    }

    /// <summary>
    /// Next/Previous: step through the list in picker order, wrapping; from nowhere, the first item.
    /// </summary>
    public static ToolPreset Step(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine,
        string key, int dir)
    {
        List<Choice> items = Choices(library, mine, null);
        if (items.Count == 0) return null;
        int at = key == null ? -1 : items.FindIndex(c => c.Key == key);
        if (at < 0) return items[0].Entry;
        int n = items.Count;
        return items[((at + (dir < 0 ? -1 : 1)) % n + n) % n].Entry;
    }

    /// <summary>
    /// What the button places at startup: the last stamp used — Recent's top — else the first
    /// Built-in, else the first of anything; null when there are no stamps at all.
    /// </summary>
    public static ToolPreset LastUsed(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine,
        IEnumerable<string> recent)
    {
        List<Choice> items = Choices(library, mine, recent);
        return (items.FirstOrDefault(x => x.Group == Group.Recent)
            ?? items.FirstOrDefault(x => x.Group == Group.Library)
            ?? items.FirstOrDefault())?.Entry;
    }

    /// <summary>A section header's text.</summary>
    public static string Header(Group g) => g switch
    {
        Group.Recent => RecentHeader,
        Group.Library => LibraryHeader,
        _ => MineHeader,
    };

    /// <summary>My Stamps: the settings' custom library.</summary>
    public static List<ToolPreset> Mine(IReadOnlyList<string> stored) =>
        Stamps.Custom(stored).Select(e => e.Item2).ToList();

    /// <summary>
    /// Single-key chords ("shift+p") to the page command keys for the stamp commands, for
    /// commands whose effective binding has no Ctrl, no Alt and is not a function key.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PageKeys(KeyCatalog catalog,
        IReadOnlyDictionary<string, string> map)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach ((string id, string pageKey) in (ReadOnlySpan<(string Id, string PageKey)>)
            [(PreviousId, PreviousKeyName), (NextId, NextKeyName)])
        {
            CatalogCommand cmd = catalog.Command(id);
            if (cmd == null) continue;
            KeySpec? k = catalog.Effective(cmd, map);
            if (k is { Ctrl: false, Alt: false, IsFunctionKey: false, Key: { Length: 1 } })
                dict.TryAdd((k.Value.Shift ? "shift+" : "") + k.Value.Key.ToLowerInvariant(), pageKey);
        }
        return dict;
    }

    /// <summary>A group, in display order.</summary>
    public enum Group { Recent, Library, Mine }

    /// <summary>One item of the dropdown: its key, its preset, its group.</summary>
    public sealed record Choice(string Key, ToolPreset Entry, Group Group);
}
