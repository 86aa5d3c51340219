using System.Text.Json.Nodes;

namespace Allelin;

/// Paper sizes: the built-in Arch, ANSI and ISO A list, and the list the page reports.
internal static class Papers
{
    /// The built-in sizes in points, width by height.
    public static readonly IReadOnlyList<Paper> Default = new[]
    {
        new Paper("archA", "Arch A (9 × 12 in)",   648, 864),
        new Paper("archB", "Arch B (12 × 18 in)",  864, 1296),
        new Paper("archC", "Arch C (18 × 24 in)",  1296, 1728),
        new Paper("archD", "Arch D (24 × 36 in)",  1728, 2592),
        new Paper("archE1", "Arch E1 (30 × 42 in)", 2160, 3024),
        new Paper("archE", "Arch E (36 × 48 in)",  2592, 3456),
        new Paper("ansiA", "ANSI A, Letter (8½ × 11 in)",   612, 792),
        new Paper("ansiB", "ANSI B, Tabloid (11 × 17 in)",  792, 1224),
        new Paper("ansiC", "ANSI C (17 × 22 in)",  1224, 1584),
        new Paper("ansiD", "ANSI D (22 × 34 in)",  1584, 2448),
        new Paper("ansiE", "ANSI E (34 × 44 in)",  2448, 3168),
        new Paper("a4", "A4 (210 × 297 mm)", 595.28, 841.89),
        new Paper("a3", "A3 (297 × 420 mm)", 841.89, 1190.55),
        new Paper("a2", "A2 (420 × 594 mm)", 1190.55, 1683.78),
        new Paper("a1", "A1 (594 × 841 mm)", 1683.78, 2383.94),
        new Paper("a0", "A0 (841 × 1189 mm)", 2383.94, 3370.39)
    };

    /// The list in use: the built-in one until the page's own list has been remembered.
    public static IReadOnlyList<Paper> Current { get; private set; } = Default;

    /// Read the page's list: each entry's key, title and size.
    public static List<Paper> Parse(JsonNode? node)
    {
        var result = new List<Paper>();
        if (node is not JsonArray array) return result;
        foreach (var entry in array)
            if (entry is JsonObject option
                && PageTools.Str(option["key"]) is { Length: > 0 } key
                && PageTools.Str(option["title"]) is { Length: > 0 } title
                && option["size"] is JsonArray { Count: 2 } size
                && PageTools.Num(size[0]) is var width and > 0
                && PageTools.Num(size[1]) is var height and > 0)
                result.Add(new Paper(key, title, width, height));
        return result;
    }

    /// Take the page's list once, while the built-in list still stands.
    public static void Remember(IReadOnlyList<Paper> papers)
    {
        if (papers.Count > 0 && ReferenceEquals(Current, Default)) Current = papers;
    }

    public static int IndexOf(IReadOnlyList<Paper> list, string key, string fallback = "archD")
    {
        for (var i = 0; i < list.Count; i++) if (list[i].Key == key) return i;
        for (var i = 0; i < list.Count; i++) if (list[i].Key == fallback) return i;
        return 0;
    }
}
