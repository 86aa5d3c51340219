namespace Allelin;

using System.Text.Json.Nodes;

/// <summary>How strictly a place must look like the symbol for a match.</summary>
/// <param name="Threshold">The agreement a place needs with the symbol, as a fraction between
/// 60 % and 95 %.</param>
/// <param name="Rotations">Also look for the symbol turned a quarter, half and three quarters
/// round.</param>
/// <param name="Sizes">Also look for it at 10 % either side of its size.</param>
/// <param name="AllSheets">Look on every sheet of the document, not only this one.</param>
internal sealed record VisualSearchOptions(
    double Threshold = VisualSearch.DefaultThreshold,
    bool Rotations = false,
    bool Sizes = false,
    bool AllSheets = false)
{
    /// <summary>The threshold in the range the renderer's matcher accepts.</summary>
    public static double Clamp(double t) =>
        double.IsFinite(t) ? Math.Round(Math.Clamp(t, VisualSearch.MinThreshold, VisualSearch.MaxThreshold), 2) : VisualSearch.DefaultThreshold;

    /// <summary>The options as the plain object the searches receive.</summary>
    public JsonObject ToJson() =>
        new()
        {
            ["threshold"] = Clamp(Threshold),
            ["rotations"] = Rotations,
            ["sizes"] = Sizes,
            ["scope"] = AllSheets ? "document" : "sheet",
        };

    /// <summary>The options, whatever arrived — anything that is not options starts clean.</summary>
    public static VisualSearchOptions FromJson(JsonNode? node)
    {
        if (node is not JsonObject o)
        {
            return new VisualSearchOptions();
        }

        var threshold = o["threshold"] is JsonValue t && t.TryGetValue<double>(out var d) ? d : VisualSearch.DefaultThreshold;
        bool Flag(string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        return new VisualSearchOptions(
            Clamp(threshold),
            Flag("rotations"),
            Flag("sizes"),
            o["scope"] is JsonValue s && s.TryGetValue<string>(out var scope) && scope == "document");
    }

    /// <summary>The threshold as the label beside the slider shows it: 60 % to 95 %.</summary>
    public string ThresholdText =>
        FormattableString.Invariant($"{Math.Round(Clamp(Threshold) * 100)} %");
}
