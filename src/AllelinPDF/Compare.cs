using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Compare Documents: lay two issues of the same drawing set over each other
/// and put clouds where they differ. The work itself is done by the viewer's
/// <c>compare</c> functions; this class holds the command's names, the script
/// that drives them, and the text of the result.
/// </summary>
internal static class CompareDocs
{
    /// <summary>The layer the clouds go on.</summary>
    public const string Layer = "Compare";

    /// <summary>The markup type of the clouds.</summary>
    public const string CloudType = "cloud";

    /// <summary>The clouds' colour until the user picks another.</summary>
    public const string DefaultStroke = "#E5007D";

    /// <summary>The clouds' line width.</summary>
    public const double CloudWidth = 1.5;

    // ---- names, strings, colours ------------------------------------------

    /// <summary>The item in the Markups menu.</summary>
    public const string MenuItem = "Compare Documents…";

    /// <summary>The other item in the Markups menu: take the clouds off again.</summary>
    public const string RemoveMenuItem = "Remove Compare Clouds";

    /// <summary>The caption of the file-opening sheet.</summary>
    public const string OpenTitle = "Compare";

    /// <summary>The caption of the options sheet.</summary>
    public const string OptionsTitle = "Compare Documents";

    /// <summary>The options sheet's button.</summary>
    public const string CompareButton = "Compare";

    /// <summary>The caption shown after a failed comparison.</summary>
    public const string FailedTitle = "Couldn't compare the documents";

    /// <summary>The progress sheet's note while it is running.</summary>
    public const string ProgressText = "Comparing…";

    /// <summary>The progress sheet's note once Cancel has been clicked.</summary>
    public const string StoppingText = "Stopping after this sheet…";

    /// <summary>The progress sheet's Cancel button.</summary>
    public const string CancelTip = "Cancel the comparison";

    /// <summary>The remove command's tooltip.</summary>
    public const string RemoveTip = "Delete every cloud Compare Documents added (one undo step)";

    /// <summary>The viewer functions the comparison needs.</summary>
    public const string DiffFunction = "compare.diff";
    public const string CloudFunction = "compare.cloud";
    public const string ReportFunction = "compare.report";

    /// <summary>The viewer function that removes the clouds.</summary>
    public const string RemoveFunction = "compare.removeClouds";

    /// <summary>
    /// The names of the viewer's <c>compare</c> functions, as an array; an
    /// empty array when the viewer has none.
    /// </summary>
    public const string FunctionNamesScript =
        "(window.allelin && window.allelin.compare ? " +
        "Object.keys(window.allelin.compare).filter(function (k) { return typeof window.allelin.compare[k] === 'function'; }).map(function (k) { return 'compare.' + k; }) : [])";

    /// <summary>Asks a running comparison to stop, if the viewer can.</summary>
    public const string CancelScript =
        "if (window.allelin && window.allelin.compare && window.allelin.compare.cancelDiff) window.allelin.compare.cancelDiff(); 0";

    /// <summary>Removes the compare clouds.</summary>
    public const string RemoveCloudsScript = "window.allelin.compare.removeClouds(); 0";

    /// <summary>
    /// The body of the comparison script. <c>url</c>, <c>map</c>,
    /// <c>options</c>, <c>cloud</c>, and <c>style</c> arrive as parameters;
    /// the result carries the pages with changes, the report, the number of
    /// clouds, the number of pairs compared and the time taken.
    /// </summary>
    public const string Body =
        """
        const R = window.allelin;
        const regions = await R.compare.diff(url, map, options);
        const ids = cloud ? R.compare.cloud(regions, style) : [];
        const last = R.compare.lastDiff();
        const seen = {};
        const pages = [];
        regions.forEach(function (r) { if (!seen[r.page]) { seen[r.page] = true; pages.push(r.page); } });
        return { pages: pages, report: R.compare.report(regions), clouds: ids.length, pairs: last.pairs, ms: last.ms };
        """;

    /// <summary>The row's label.</summary>
    public const string SheetsLabel = "Sheets";

    /// <summary>The row's label.</summary>
    public const string NewerLabel = "This document is";

    /// <summary>The row's label.</summary>
    public const string SensitivityLabel = "Sensitivity";

    /// <summary>The row's label.</summary>
    public const string SizeLabel = "Smallest change";

    /// <summary>The row's label.</summary>
    public const string ColourLabel = "Cloud colour";

    /// <summary>The row's label.</summary>
    public const string CloudLabel = "Cloud the changes";

    /// <summary>The sheets row's tooltip.</summary>
    public const string SheetsTip = "All Matching Sheets pairs sheets by sheet number when both files are sets, else page by page";

    /// <summary>The sensitivity row's tooltip.</summary>
    public const string SensitivityTip = "Higher finds fainter changes (and more noise)";

    /// <summary>Which sheets to compare; the first is the default.</summary>
    public static readonly IReadOnlyList<CompareChoice> SheetModes = new CompareChoice[]
    {
        new("current", "This Sheet"),
        new("all", "All Matching Sheets")
    };

    /// <summary>Whether this document is the newer or the older issue; the first is the default.</summary>
    public static readonly IReadOnlyList<CompareChoice> NewerChoices = new CompareChoice[]
    {
        new("open", "The Newer Issue"),
        new("other", "The Older Issue")
    };

    /// <summary>The sensitivity choices, in display order.</summary>
    public static readonly IReadOnlyList<CompareChoice> Sensitivities = new CompareChoice[]
    {
        new("low", "Low"),
        new("medium", "Medium"),
        new("high", "High")
    };

    /// <summary>The smallest-change choices.</summary>
    public static readonly IReadOnlyList<CompareSize> Sizes = new CompareSize[]
    {
        new("1 pt", 1), new("3 pt", 3), new("6 pt", 6), new("12 pt", 12),
    };

    /// <summary>The cloud colours: the shared palette minus yellow.</summary>
    public static IReadOnlyList<(string Name, string Colour)> Colours { get; } =
        Theme.Hot.Where(c => c.Name != "Yellow").ToArray();

    // ---- gating on the document -------------------------------------------

    /// <summary>Compare can run: the viewer has every function it needs.</summary>
    public static bool CanCompare(Func<string, bool> has) =>
        has(DiffFunction) && has(CloudFunction) && has(ReportFunction);

    /// <summary>Remove Compare Clouds can run: the viewer can remove them.</summary>
    public static bool CanRemove(Func<string, bool> has) =>
        has(RemoveFunction);

    // ---- the prompts ------------------------------------------------------

    /// <summary>The options sheet's note, naming the other file.</summary>
    public static string OptionsBody(string thisName, string otherName) =>
        $"Compare “{thisName}” with “{otherName}”. Each pair of sheets is aligned and the regions that changed are found; clouds go on layer {Layer}.";

    /// <summary>The file-opening sheet's note.</summary>
    public static string OpenMessage(string thisName) =>
        $"Choose the other issue of “{thisName}”. Allelin PDF finds what changed between them and can cloud the changes.";

    /// <summary>
    /// The progress sheet's total before the report has arrived: one sheet
    /// when only the sheet on screen is compared, else the sheet count but
    /// never less than two.
    /// </summary>
    public static int InitialTotal(CompareSettings settings, int sheetCount) =>
        settings.AllSheets ? Math.Max(sheetCount, 2) : 1;

    /// <summary>Whether the comparison's error says it was cancelled rather than failed.</summary>
    public static bool IsCancelled(string? error) =>
        error != null && error.Contains("cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether any of the markups is a cloud on the compare layer.</summary>
    public static bool HasClouds(IEnumerable<JsonObject> markups) =>
        markups.Any(m => Markup.Type(m) == CloudType && Markup.Layer(m) == Layer);

    /// <summary>"1 change", "2 changes".</summary>
    private static string Plural(int n, string noun) =>
        string.Create(CultureInfo.InvariantCulture, $"{n} {noun}{(n == 1 ? "" : "s")}");

    /// <summary>The result's title: how many changes were found, on how many sheets, and whether they were clouded.</summary>
    public static string ResultTitle(CompareResult r, bool clouded)
    {
        if (r.Pairs == 0)
        {
            return "No sheets to compare";
        }

        if (r.Count == 0)
        {
            return "No changes found";
        }

        return Plural(r.Count, "change") + " on " + Plural(r.Sheets, "sheet") + (clouded ? ", clouded" : "");
    }

    /// <summary>
    /// The result's paragraph: what kinds of change were found and how many
    /// sheets were compared, and where the clouds are when there are any.
    /// </summary>
    public static string ResultBody(CompareResult r, bool clouded, string otherName)
    {
        if (r.Pairs == 0)
        {
            return $"None of the sheets in “{otherName}” matched this document's sheets by sheet number.";
        }

        if (r.Count == 0)
        {
            return $"{Plural(r.Pairs, "sheet")} compared with “{otherName}”.";
        }

        string kinds = string.Join(" · ", new[] { (r.Added, "added"), (r.Removed, "removed"), (r.Changed, "changed") }
            .Where(k => k.Item1 > 0).Select(k => $"{k.Item1} {k.Item2}"));
        return $"{kinds}. {Plural(r.Pairs, "sheet")} compared with “{otherName}”."
            + (clouded
                ? $" The clouds are on layer {Layer}; Markups ▸ {RemoveMenuItem} takes them off."
                : "");
    }

    /// <summary>Grace before the progress sheet paints.</summary>
    public static readonly TimeSpan ProgressDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>How long the comparison script may run before it is given up on.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(30);
}
