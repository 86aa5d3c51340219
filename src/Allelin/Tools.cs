/*
 * Holds the tool catalogue: toolbar tools in All, menu-only tools, and preset-only tools that are
 * found by name but get no shortcut. Name and shortcut lookups go through two dictionaries that
 * Index rebuilds from the current lists, and SetKeys ends by calling it. PageKeyMap merges plain
 * and Shift shortcuts with the stamp-stepping keys, and StampStepFor reads those keys back in the
 * same "shift+" plus lowercase form.
 */
namespace Allelin;

internal sealed record ToolInfo(
    string Name,
    string Label,
    string MenuText,
    ToolGroup Group,
    string Key,
    bool Free,
    string Glyph)
{
    /// <summary>
    /// Removes every ampersand and any trailing ellipsis, so "Cali&amp;brate…" becomes "Calibrate".
    /// </summary>
    public string Title => MenuText.Replace("&", "", StringComparison.Ordinal).TrimEnd('…');
    public bool Creates => Tools.CreatesMarkups(Name);
    /// <summary>
    /// Matching is ordinal and case-sensitive, so a key written "shift+v" does not set Shift.
    /// </summary>
    public bool Shift => Key.Contains("Shift+", StringComparison.Ordinal);
    public bool Alt => Key.Contains("Alt+", StringComparison.Ordinal);
    /// <summary>
    /// Takes the last character of the combo, lowercased: "Shift+Alt+L" gives 'l', and an empty key
    /// gives '\0'.
    /// </summary>
    public char Letter => Key.Length > 0 ? char.ToLowerInvariant(Key[^1]) : '\0';
}

internal static class Tools
{
    /// <summary>
    /// All comes before MenuOnly, and that order decides which tool keeps a shortcut when both have
    /// it.
    /// </summary>
    public static IEnumerable<ToolInfo> Listed => All.Concat(MenuOnly);

    /// <summary>
    /// Only select and pan are Free, and no shortcut is repeated across this list and BaseMenuOnly.
    /// SetKeys always starts again from this list.
    /// </summary>
    private static readonly ToolInfo[] BaseAll =
    [
        new("select",           "Select",           "&Select",                  ToolGroup.Navigate, "V",        true,  "⬉"),
        new("pan",              "Pan",              "&Pan",                     ToolGroup.Navigate, "Shift+V",  true,  "✋"),
        new("rect",             "Rect",             "&Rectangle",               ToolGroup.Markup,   "R",        false, "▭"),
        new("ellipse",          "Ellipse",          "&Ellipse",                 ToolGroup.Markup,   "E",        false, "◯"),
        new("line",             "Line",             "&Line",                    ToolGroup.Markup,   "L",        false, "╱"),
        new("arrow",            "Arrow",            "&Arrow",                   ToolGroup.Markup,   "A",        false, "↗"),
        new("polyline",         "Polyline",         "Pol&yline",                ToolGroup.Markup,   "Shift+N",  false, "⌇"),
        new("polygon",          "Polygon",          "Poly&gon",                 ToolGroup.Markup,   "Shift+P",  false, "⬠"),
        new("cloud",            "Cloud",            "&Cloud",                   ToolGroup.Markup,   "C",        false, "☁"),
        new("pen",              "Pen",              "Pe&n",                     ToolGroup.Markup,   "P",        false, "✎"),
        new("highlight",        "Highlight",        "&Highlight",               ToolGroup.Markup,   "H",        false, "▮"),
        new("eraser",           "Eraser",           "E&raser",                  ToolGroup.Markup,   "Shift+E",  false, "⌫"),
        new("underline",        "Underline",        "&Underline Sheet Text",    ToolGroup.Markup,   "U",        false, "U"),
        new("strikeout",        "Strikeout",        "Stri&ke Through Sheet Text", ToolGroup.Markup, "D",        false, "S"),
        new("text",             "Text",             "&Text Box",                ToolGroup.Markup,   "T",        false, "T"),
        new("callout",          "Callout",          "Call&out",                 ToolGroup.Markup,   "Q",        false, "⌐T"),
        new("cloudCallout",     "Cloud Callout",    "Clou&d Callout",           ToolGroup.Markup,   "Shift+Q",  false, "☁"),
        new("note",             "Note",             "N&ote",                    ToolGroup.Markup,   "N",        false, "◰"),
        new("stamp",            "Stamp",            "Sta&mp",                   ToolGroup.Markup,   "S",        false, "⎚"),
        new("stencil",          "Stencil",          "Stenci&l",                 ToolGroup.Markup,   "Shift+B",  false, "◫"),
        new("edittext",         "Edit Text",        "Edit Te&xt",               ToolGroup.Markup,   "Shift+T",  false, "⌶"),
        new("siteItem",         "Site Item",        "Site &Item",               ToolGroup.Markup,   "I",        false, "⌖"),
        new("snapshot",         "Snapshot",         "Snaps&hot",                ToolGroup.Markup,   "G",        false, "⛶"),
        new("measureLength",    "Length",           "&Length",                  ToolGroup.Measure,  "Shift+Alt+L", false, "⟷"),
        new("measurePolylength","Polylength",       "Pol&ylength",              ToolGroup.Measure,  "Shift+Alt+Y", false, "⤳"),
        new("measureArea",      "Area",             "&Area",                    ToolGroup.Measure,  "Shift+Alt+A", false, "▱"),
        new("measurePerimeter", "Perimeter",        "&Perimeter",               ToolGroup.Measure,  "Shift+Alt+P", false, "⬡"),
        new("measureCount",     "Count",            "&Count",                   ToolGroup.Measure,  "Shift+Alt+C", false, "#"),
        new("measureVolume",    "Volume",           "&Volume",                  ToolGroup.Measure,  "Shift+Alt+V", false, "▣"),
        new("dynamicfill",      "Fill",             "Dynamic &Fill",            ToolGroup.Measure,  "Shift+Alt+F", false, "◪"),
        new("measureAngle",     "Angle",            "A&ngle",                   ToolGroup.Measure,  "Shift+Alt+G", false, "∠"),
        new("measureRadius",    "Radius",           "Rad&ius",                  ToolGroup.Measure,  "Shift+Alt+D", false, "◉"),
        new("calibrate",        "Calibrate",        "Cali&brate…",              ToolGroup.Measure,  "Shift+Alt+K", false, "⊾"),
        new("viewport",         "Scale Region",     "Scale &Region…",           ToolGroup.Measure,  "Shift+Alt+R", false, "⊾")
    ];

    /// <summary>
    /// Their empty keys keep these tools out of the shortcut index, but Find and CreatesMarkups
    /// still know them.
    /// </summary>
    public static readonly IReadOnlyList<ToolInfo> PresetOnly =
    [
        new("place",            "Group",            "&Place Group",             ToolGroup.Markup,   "",   false, "⊕"),
        new("redact",           "Redact",           "Mark Area for &Redaction", ToolGroup.Markup,   "",   false, "▮")
    ];

    private static readonly ToolInfo[] BaseMenuOnly =
    [
        new("revcloud",         "Revision Cloud",   "Revision Clou&d",          ToolGroup.Markup,   "Shift+C",  false, "△"),
        new("link",             "Link",             "L&ink",                    ToolGroup.Markup,   "K",        false, "⛓"),
        new("space",            "Space",            "Spa&ce",                   ToolGroup.Markup,   "Shift+S",  false, "⊞")
    ];

    public static IReadOnlyList<ToolInfo> All { get; private set; } = BaseAll;

    public static IReadOnlyList<ToolInfo> MenuOnly { get; private set; } = BaseMenuOnly;

    /// <summary>
    /// Null until the static constructor runs Index. Static field initializers run before it, so
    /// the lists already exist by then.
    /// </summary>
    private static Dictionary<string, ToolInfo> ByName = null!;
    private static Dictionary<string, ToolInfo> ByKey = null!;

    static Tools() => Index();

    private static void Index()
    {
        // ToDictionary throws on a duplicate name, so every name across the three lists must be
        // unique.
        ByName = Listed.Concat(PresetOnly)
            .ToDictionary(t => t.Name, StringComparer.Ordinal);
        // Case-insensitive, so "shift+v" finds the "Shift+V" entry.
        ByKey = new Dictionary<string, ToolInfo>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first tool for a key, so when keys clash the All entry wins over a
        // menu-only one.
        foreach (var t in Listed.Where(t => t.Key.Length > 0))
            ByKey.TryAdd(t.Key, t);
    }

    /// <summary>
    /// Each call rebuilds from the base lists, so remaps do not pile up. A name absent from keys
    /// goes back to its default, and an empty key drops the tool from the shortcut index.
    /// Preset-only tools are never remapped.
    /// </summary>
    public static void SetKeys(IReadOnlyDictionary<string, string> keys)
    {
        All = BaseAll.Select(t => keys.TryGetValue(t.Name, out var key) ? t with { Key = key } : t).ToArray();
        MenuOnly = BaseMenuOnly.Select(t => keys.TryGetValue(t.Name, out var key) ? t with { Key = key } : t).ToArray();
        Index();
    }

    public static ToolInfo? Find(string name) => ByName.TryGetValue(name, out var t) ? t : null;

    /// <summary>
    /// The listed names never create markups. Any other name creates one only if the catalogue
    /// knows it, so "place" yields true and an unknown name yields false.
    /// </summary>
    public static bool CreatesMarkups(string name) => name switch
    {
        "select" or "redact" or "eraser" or "pan" or "calibrate" or "link" or "space"
            or "edittext" or "siteItem" => false,
        _ => ByName.ContainsKey(name)
    };

    public static ToolInfo? ForShortcut(string combo) => ByKey.TryGetValue(combo, out var t) ? t : null;

    /// <summary>
    /// For example, ForKey('l', true, true) builds "Shift+Alt+L" and returns measureLength.
    /// </summary>
    public static ToolInfo? ForKey(char key, bool shift, bool alt)
        => ForShortcut(Combo(shift, alt, key.ToString()));

    /// <summary>
    /// Modifiers always come in Shift-then-Alt order and the key is uppercased, which matches how
    /// the default combos are written.
    /// </summary>
    public static string Combo(bool shift, bool alt, string key)
        => (shift ? "Shift+" : "") + (alt ? "Alt+" : "") + key.ToUpperInvariant();

    /// <summary>
    /// Alt combos are left out and keys are lowercased, so "Shift+V" becomes "shift+v" and maps to
    /// "pan". TryAdd lets a tool shortcut win over a stamp-step key with the same text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> PageKeyMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var tool in Listed.Where(t => t.Key.Length > 0 && !t.Key.Contains("Alt+", StringComparison.Ordinal)))
            map.TryAdd(tool.Key.ToLowerInvariant(), tool.Name);
        foreach (var (key, action) in StampStepKeys)
            map.TryAdd(key, action);
        return map;
    }

    /// <summary>
    /// Keys use the same lowercase form as PageKeyMap, and the values are action names rather than
    /// tool names.
    /// </summary>
    public static IReadOnlyDictionary<string, string> StampStepKeys { get; private set; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["["] = "@previousStamp",
        ["]"] = "@nextStamp"
    };

    /// <summary>
    /// Replaces the whole map, which changes what later PageKeyMap and StampStepFor calls see.
    /// </summary>
    public static void SetStampStepKeys(IReadOnlyDictionary<string, string> keys) => StampStepKeys = keys;

    public static int StampStepFor(char key, bool shift) =>
        StampStepKeys.TryGetValue((shift ? "shift+" : "") + char.ToLowerInvariant(key), out var action)
            ? action == "@nextStamp" ? 1 : -1
            : 0;
}
