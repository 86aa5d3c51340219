using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One row of a combo box in the compare settings: the key stored in settings
/// and the label it is shown with.
/// </summary>
internal sealed record CompareChoice(string Key, string Title);

/// <summary>A size the dialog offers: its label and the side length.</summary>
internal sealed record CompareSize(string Title, double Side)
{
    public double MinArea => Side * Side;
}

/// <summary>
/// The user's answers in the Compare settings dialog, stored as one JSON object.
/// </summary>
internal sealed record CompareSettings(string Sheets, string Newer, string Sensitivity,
    double MinSide, string Stroke, bool Cloud)
{
    public static CompareSettings Default(int sheetCount) => new(
        Sheets: sheetCount > 1 ? "all" : "current",
        Newer: "open", Sensitivity: "medium", MinSide: 3, Stroke: "#E5007D", Cloud: true);

    public int SheetsIndex => IndexOf(CompareDocs.SheetModes, Sheets, 0);
    public int NewerIndex => IndexOf(CompareDocs.NewerChoices, Newer, 0);
    public int SensitivityIndex => IndexOf(CompareDocs.Sensitivities, Sensitivity, 1);

    public int SizeIndex
    {
        get
        {
            int at = CompareDocs.Sizes.ToList().FindIndex(s => s.Side == MinSide);
            return Math.Max(0, at);
        }
    }

    public int ColourIndex
    {
        get
        {
            int at = CompareDocs.Colours.ToList().FindIndex(c => string.Equals(
                c.Item2, Stroke, StringComparison.OrdinalIgnoreCase));
            return Math.Max(0, at);
        }
    }

    public bool AllSheets => Sheets == "all";

    private static int IndexOf(IReadOnlyList<CompareChoice> list, string key, int fallback)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Key == key)
            {
                return i;
            }
        }
        return fallback;
    }

    /// <summary>Lenient parse: bad JSON, unknown values, or missing fields
    /// fall back to defaults rather than leaving the dialog in a broken state.</summary>
    public static CompareSettings Parse(string? json, int sheetCount)
    {
        CompareSettings fallback = Default(sheetCount);
        if (string.IsNullOrWhiteSpace(json))
        {
            return fallback;
        }
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj)
            {
                return fallback;
            }
            string? sheets = Markup.Text(obj, "sheets");
            string? newer = Markup.Text(obj, "newer");
            string? sensitivity = Markup.Text(obj, "sensitivity");
            string? stroke = Markup.Text(obj, "stroke");
            double minSide = Styles.Number(obj["minSide"]) ?? fallback.MinSide;
            bool cloud = obj["cloud"] is JsonValue flag && flag.TryGetValue(out bool value) ? value : fallback.Cloud;
            return new CompareSettings(
                Sheets: CompareDocs.SheetModes.Any(c => c.Key == sheets) ? sheets! : fallback.Sheets,
                Newer: CompareDocs.NewerChoices.Any(c => c.Key == newer) ? newer! : fallback.Newer,
                Sensitivity: CompareDocs.Sensitivities.Any(c => c.Key == sensitivity) ? sensitivity! : fallback.Sensitivity,
                // Snap to a known size rather than trusting any number in storage.
                MinSide: CompareDocs.Sizes.Any(s => s.Side == minSide) ? minSide : fallback.MinSide,
                Stroke: CompareDocs.Colours.Any(c => string.Equals(c.Item2, stroke,
                    StringComparison.OrdinalIgnoreCase)) ? CompareDocs.Colours.First(c =>
                        string.Equals(c.Item2, stroke, StringComparison.OrdinalIgnoreCase)).Item2 : fallback.Stroke,
                Cloud: cloud);
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    /// <summary>Build from the dialog's combo indexes.</summary>
    public static CompareSettings FromDialog(int sheets, int newer, int sensitivity,
        int size, int colour, bool cloud) => new(
        Sheets: CompareDocs.SheetModes[Math.Clamp(sheets, 0, CompareDocs.SheetModes.Count - 1)].Key,
        Newer: CompareDocs.NewerChoices[Math.Clamp(newer, 0, CompareDocs.NewerChoices.Count - 1)].Key,
        Sensitivity: CompareDocs.Sensitivities[Math.Clamp(sensitivity, 0, CompareDocs.Sensitivities.Count - 1)].Key,
        MinSide: CompareDocs.Sizes[Math.Clamp(size, 0, CompareDocs.Sizes.Count - 1)].Side,
        Stroke: CompareDocs.Colours[Math.Clamp(colour, 0, CompareDocs.Colours.Count - 1)].Item2,
        Cloud: cloud);

    public string ToJson() => new JsonObject
    {
        ["sheets"] = Sheets,
        ["newer"] = Newer,
        ["sensitivity"] = Sensitivity,
        ["minSide"] = MinSide,
        ["stroke"] = Stroke,
        ["cloud"] = Cloud,
    }.ToJsonString();

    /// <summary>The per-region diff options for a File comparison.</summary>
    public JsonObject ToDiffOptions(string otherFileName) => new()
    {
        ["sensitivity"] = Sensitivity,
        ["minArea"] = MinSide * MinSide,
        ["newer"] = Newer,
        ["file"] = otherFileName,
    };

    /// <summary>Everything the web side needs for a File comparison.</summary>
    public JsonObject ToArgs(string url, string otherFileName) => new()
    {
        ["url"] = url,
        ["map"] = AllSheets ? "all" : "current",
        ["options"] = ToDiffOptions(otherFileName),
        ["cloud"] = Cloud,
        ["style"] = new JsonObject { ["stroke"] = Stroke, ["width"] = 1.5 },
    };
}
