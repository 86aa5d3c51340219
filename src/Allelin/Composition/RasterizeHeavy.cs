using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The sheets whose drawing is very dense, read from the page's
/// answer; turned into a range text and a line the summary can print.</summary>
/// <param name="Pages">Zero-based indexes of the very dense sheets, in page
/// order.</param>
/// <param name="Labels">The sheets' own labels, in the same order.</param>
internal sealed record RasterizeHeavy(
    IReadOnlyList<int> Pages,
    IReadOnlyList<string> Labels)
{
    /// <summary>Read the array of <c>{ page, label, heavy }</c>, keeping only
    /// the very dense ones.</summary>
    public static RasterizeHeavy Parse(JsonElement value) =>
        From(PageTools.Node(value));

    public static RasterizeHeavy From(JsonNode? node)
    {
        var pages = new List<int>();
        var labels = new List<string>();
        if (node is JsonArray a)
        {
            foreach (var s in a.OfType<JsonObject>())
            {
                if (s["heavy"] is not JsonValue v || !v.TryGetValue<bool>(out var heavy))
                    continue;
                if (!heavy) continue;
                var page = PageTools.Int(s["page"], -1);
                if (page < 0) continue;
                pages.Add(page);
                labels.Add(PageTools.Label(PageTools.Str(s["label"]), page));
            }
        }
        return new RasterizeHeavy(pages, labels);
    }

    /// <summary>The very dense sheets as range text.</summary>
    public string RangeText => RasterizeRange.Text(Pages);

    /// <summary>The line for the tool's summary: how many sheets are very
    /// dense and their labels, or that none is.</summary>
    public string Line =>
        Pages.Count != 0
            ? string.Create(CultureInfo.CurrentCulture,
                $"{Pages.Count} sheet{(Pages.Count == 1 ? "" : "s")} with very dense drawing: {string.Join(", ", Labels)}")
            : "No sheet has very dense drawing.";
}
