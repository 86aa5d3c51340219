/*
 * Holds the split dialog's mode and settings, sends them to the page as JSON, and saves and
 * restores them. The stored form leaves out the base name, and FromStored takes it from the
 * current document instead. Ranges mode can be checked locally with SheetRanges before the page is
 * asked.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// The split dialog's answers, in the shape the page reads them.
internal sealed class SplitOptions
{
    /// <summary>
    /// List positions match SplitMode values, because ModeKey and FromStored convert between the
    /// two by index.
    /// </summary>
    public static readonly IReadOnlyList<(string Title, string Key)> Modes =
    [
        ("Sheet ranges", "ranges"),
        ("Every N sheets", "every"),
        ("Top-level bookmarks", "bookmarks"),
        ("Sheet-name prefix (A-, S-, M-…)", "prefix")
    ];

    public SplitMode Mode { get; set; } = SplitMode.Prefix;
    public string Ranges { get; set; } = "";
    public int Every { get; set; } = 1;
    public string Base { get; set; } = "";

    public string ModeKey => Modes[(int)Mode].Key;
    public bool ShowsRanges => Mode == SplitMode.Ranges;
    public bool ShowsEvery => Mode == SplitMode.Every;

    /// <summary>
    /// The result is never below 1.
    /// </summary>
    public static int ParseEvery(string? text) => Math.Max(1, PageTools.ParseInt(text, 1));

    public JsonObject ToPage() => new()
    {
        ["mode"] = ModeKey,
        ["ranges"] = Ranges,
        ["every"] = Math.Max(1, Every),
        ["base"] = Base
    };

    /// A problem before asking the page: ranges naming nothing.
    public string? LocalProblem(int count)
    {
        if (Mode != SplitMode.Ranges) return null;
        // Only the problem is used here, and the parsed ranges are discarded.
        SheetRanges.Parse(Ranges, count, out var problem);
        return problem;
    }

    public JsonObject ToStored() => new()
    {
        ["mode"] = ModeKey,
        ["ranges"] = Ranges,
        ["every"] = Math.Max(1, Every)
    };

    public static SplitOptions FromStored(JsonObject? o, string documentBase)
    {
        var options = new SplitOptions { Base = documentBase };
        if (o == null) return options;
        var key = PageTools.Str(o["mode"]);
        // An unknown or missing key leaves the default Prefix mode in place.
        for (var i = 0; i < Modes.Count; i++)
            if (Modes[i].Key == key) options.Mode = (SplitMode)i;
        options.Ranges = PageTools.Str(o["ranges"]);
        options.Every = Math.Max(1, PageTools.Int(o["every"], 1));
        return options;
    }

    /// The base the page would derive: the open document's name.
    public static string BaseOf(string? documentPath) =>
        Path.GetFileNameWithoutExtension(documentPath) is { Length: > 0 } name ? name : "Document";
}
