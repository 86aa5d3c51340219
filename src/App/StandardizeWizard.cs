using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One thing a new drawing can copy: what the setup pane's dropdown shows, and what the wizard classifies a crate into.</summary>
internal enum StandardItem
{
    ToolStyles, HotColours, Subjects, Statuses, Scale, MeasureFormats, Author, Headers, Stamps, Legends, ToolSets
}

/// <summary>Keys and titles of what a new drawing can copy.</summary>
internal static class StandardItems
{
    /// <summary>The item's persisted key, also the dropdown's option value.</summary>
    public static string Key(StandardItem k) => k switch
    {
        StandardItem.ToolStyles => "toolStyles",
        StandardItem.HotColours => "hotColours",
        StandardItem.Subjects => "subjects",
        StandardItem.Statuses => "statuses",
        StandardItem.Scale => "scale",
        StandardItem.MeasureFormats => "measureFormats",
        StandardItem.Author => "author",
        StandardItem.Headers => "headers",
        StandardItem.Stamps => "stamps",
        StandardItem.Legends => "legends",
        _ => "toolSets",
    };

    /// <summary>What the pane's dropdown shows for an item.</summary>
    public static string Title(StandardItem k) => k switch
    {
        StandardItem.ToolStyles => "Tool styles",
        StandardItem.HotColours => "Hot colours",
        StandardItem.Subjects => "Subject values",
        StandardItem.Statuses => "Status values",
        StandardItem.Scale => "Default scale",
        StandardItem.MeasureFormats => "Measurement labels",
        StandardItem.Author => "Author shown as",
        StandardItem.Headers => "Headers & footers",
        StandardItem.Stamps => "Stamps",
        StandardItem.Legends => "Legend templates",
        _ => "Tool sets",
    };

    public static readonly IReadOnlyList<StandardItem> All = Enum.GetValues<StandardItem>();

    /// <summary>The dropdown's groups, top to bottom.</summary>
    public static readonly IReadOnlyList<(string Group, StandardItem[] Items)> Groups =
    [
        ("Tool styles", [StandardItem.ToolStyles]),
        ("Colours", [StandardItem.HotColours]),
        ("Lists", [StandardItem.Subjects, StandardItem.Statuses]),
        ("Scale and units", [StandardItem.Scale, StandardItem.MeasureFormats]),
        ("People", [StandardItem.Author]),
        ("Presets", [StandardItem.Headers, StandardItem.Stamps, StandardItem.Legends, StandardItem.ToolSets]),
    ];
}

/// <summary>The measurement label choices: whether a scale's worldUnit is imperial, and the displays, fractions and decimals on offer.</summary>
internal static class MeasureFormats
{
    private static readonly HashSet<string> ImperialUnits = new(StringComparer.Ordinal) { "in", "ft", "yd", "mi" };

    public static bool IsImperial(JsonObject scale)
    {
        var u = Markup.Text(scale, "worldUnit");
        return ImperialUnits.Contains(u is { Length: > 0 } ? u : "ft");
    }

    /// <summary>Key, label, and whether the display is an imperial one.</summary>
    public static readonly IReadOnlyList<(string Key, string Label, bool Imperial)> Displays =
    [
        ("ftin", "Feet and inches", true),
        ("decimalFt", "Decimal feet", true),
        ("in", "Inches", true),
        ("mm", "Millimetres", false),
        ("cm", "Centimetres", false),
        ("m", "Metres", false),
    ];

    public static readonly IReadOnlyList<int> Fractions = [2, 4, 8, 16, 32, 64];
    public static readonly IReadOnlyList<int> Decimals = [0, 1, 2, 3];
}
