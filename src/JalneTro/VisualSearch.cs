namespace Allelin;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Visual Search — boxing a symbol on a sheet and finding every other place it's drawn.
/// </summary>
/// <remarks>
/// The texts, scripts and argument objects of the search; the search itself runs in the
/// renderer.
/// </remarks>
internal static class VisualSearch
{
    /// <summary>The query a Visual search's results carry.</summary>
    public const string Query = "Visual search";

    /// <summary>Where the threshold opens.</summary>
    public const double DefaultThreshold = 0.8;

    /// <summary>The loosest threshold accepted.</summary>
    public const double MinThreshold = 0.6;

    /// <summary>The strictest threshold accepted.</summary>
    public const double MaxThreshold = 0.95;

    /// <summary>The panel label of the visual mode.</summary>
    public const string ModeName = "Search for";

    /// <summary>The tooltip on that label and its dropdown.</summary>
    public const string ModeTip = "Find a symbol boxed on the sheet";

    /// <summary>The pick button's label.</summary>
    public const string PickButton = "Pick Symbol…";

    /// <summary>What the pick button is for, as its tooltip.</summary>
    public const string PickTip = "Drag a box around a symbol on the sheet to find every other one";

    /// <summary>The threshold control's label.</summary>
    public const string ThresholdName = "Match threshold";

    /// <summary>What the threshold control does, as its tooltip.</summary>
    public const string ThresholdTip = "Match threshold: how closely a place must look like the symbol";

    /// <summary>The "match rotated copies" option's label.</summary>
    public const string RotationsName = "Rotations";

    /// <summary>It as its tooltip.</summary>
    public const string RotationsTip = "Also find the symbol turned 90°, 180° and 270°";

    /// <summary>The "match slightly smaller or larger copies" option's label.</summary>
    public const string SizesName = "Size ±10 %";

    /// <summary>It as its tooltip.</summary>
    public const string SizesTip = "Also find the symbol up to 10 % smaller or larger";

    /// <summary>The "search every sheet" option's label.</summary>
    public const string AllSheetsName = "All Sheets";

    /// <summary>It as its tooltip.</summary>
    public const string AllSheetsTip = "Search every sheet of the document, not only this one";

    /// <summary>The label on the action that places a Count markup on every result.</summary>
    public const string PlaceCountsButton = "Place Counts";

    /// <summary>Its tooltip.</summary>
    public const string PlaceCountsTip = "A Count markup on every symbol found, with the Count tool's symbol";

    /// <summary>The label on the action that marks every result for redaction.</summary>
    public const string MarkForRedactionButton = "Mark for Redaction";

    /// <summary>Its tooltip.</summary>
    public const string MarkForRedactionTip =
        "A redaction mark over every symbol found";

    /// <summary>The label while a box is being picked.</summary>
    public const string Picking = "Drag a box around a symbol on the sheet";

    /// <summary>The label while a visual search is under way on a single sheet.</summary>
    public const string Looking = "Looking for the symbol…";

    /// <summary>The label when a finished search found nothing.</summary>
    public const string NoneFound =
        "No other place looks like the symbol";

    /// <summary>The message when the document layer has no visual search.</summary>
    public const string NoPage = "Visual Search needs visualSearch in the document layer, which this version doesn't have yet.";

    /// <summary>The message when Visual Search is used without a purchase.</summary>
    public const string NeedsPro = "Buy JalneTro to use Visual Search.";

    /// <summary>The find modes in the dropdown's order.</summary>
    public static readonly IReadOnlyList<string> ModeNames = ["Text", "Markups", "Visual"];

    /// <summary>Starts picking a box on the sheet.</summary>
    public const string PickBody =
        "return await window.allelin.visualSearch.pick(o)";

    /// <summary>Runs the search for the box picked.</summary>
    public const string RunBody =
        "return await window.allelin.visualSearch.run(o)";

    /// <summary>Places a Count markup on each result.</summary>
    public const string PlaceCountsBody =
        "return window.allelin.visualSearch.placeCounts(h, null)";

    /// <summary>Places a redaction mark on each result.</summary>
    public const string MarkForRedactionBody =
        "return window.allelin.visualSearch.markForRedaction(h, null)";

    /// <summary>Asks the renderer to abandon the search in hand.</summary>
    public const string CancelScript =
        "window.allelin.visualSearch && window.allelin.visualSearch.cancel(); 0";

    /// <summary>The tally that replaces <c>Looking</c> when a finished search found something.</summary>
    public static string Found(int n, int sheets) =>
        $"{SearchText.Plural(n, "symbol")}{(sheets > 1 ? " on " + sheets.ToString(CultureInfo.InvariantCulture) + " sheets" : "")}";

    /// <summary>The line shown while a search is under way; a run over several sheets says which
    /// one is being looked at.</summary>
    public static string Progress(int done, int total) =>
        total <= 1
            ? Looking
            : $"Looking on sheet {Math.Min(done + 1, total).ToString(CultureInfo.InvariantCulture)} of {total.ToString(CultureInfo.InvariantCulture)}…";

    /// <summary>The argument object the pick binding takes: its options.</summary>
    public static JsonObject PickArgs(VisualSearchOptions o) => new() { ["o"] = o.ToJson() };

    /// <summary>The argument object the search binding takes: its options, the page of the box
    /// picked, and the box.</summary>
    public static JsonObject RunArgs(VisualSearchOptions o, int page, IReadOnlyList<double> rect)
    {
        var options = o.ToJson();
        options["page"] = page;
        options["rect"] = new JsonArray(rect.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray());
        return new() { ["o"] = options };
    }

    /// <summary>The arguments of a binding that places things on the current search's hits.</summary>
    public static JsonObject HitsArgs(IEnumerable<TextHit> hits) =>
        new() { ["h"] = new JsonArray(hits.Select(h => (JsonNode?)h.ToJson()).ToArray()) };

    /// <summary>A value a binding settled with, unwrapped: a string is parsed as JSON, and one
    /// that is not JSON counts as nothing.</summary>
    private static JsonElement? Parsed(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String)
        {
            return value;
        }

        try
        {
            return JsonDocument.Parse(value.GetString() ?? "null").RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The search wrapped as <see cref="SearchBatch"/>, with the query restated.</summary>
    public static SearchBatch? Result(JsonElement value) =>
        Parsed(value) is { ValueKind: JsonValueKind.Object } root
            ? PageMessage.SearchResults(root) with { Query = Query, Done = true }
            : null;

    /// <summary>The box a search was run for, with the page it's on.</summary>
    public static (int page, double[] rect)? Source(JsonElement value) =>
        Parsed(value) is { ValueKind: JsonValueKind.Object } root &&
        root.TryGetProperty("source", out var source) &&
        source.ValueKind == JsonValueKind.Object &&
        source.TryGetProperty("rect", out var rect) &&
        rect.ValueKind == JsonValueKind.Array && rect.GetArrayLength() == 4
            ? ((source.TryGetProperty("page", out var page) &&
                    page.ValueKind == JsonValueKind.Number && page.TryGetInt32(out var p)
                   ? p : 0,
               rect.EnumerateArray().Select(x =>
                   x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d) ? d : 0)
                   .ToArray()))
            : null;

    /// <summary>How many places a binding reports it marked, and zero when it reported none.</summary>
    public static int MadeCount(JsonElement value) =>
        Parsed(value) is { ValueKind: JsonValueKind.Array } items ? items.GetArrayLength() : 0;
}
