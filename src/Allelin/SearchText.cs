using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The words the find box shows: its hint and results line, the options' own tips, the list's
/// group labels and its spoken form, and the replace panel's texts.
/// </summary>
internal static class SearchText
{
    public const string Placeholder = "Search the drawings and markups";
    public const string FieldName = "Search";
    public const string MatchCaseName = "Match Case";
    public const string WholeWordName = "Whole Word";
    public const string RegexName = "Regular Expression";
    public const string MarkupsName = "Search Markups";
    public const string MarkupsTip = "Search Markups (subjects, comments, replies, columns, stamps)";
    public const string ScopeName = "Search scope";
    public const string ReplaceButton = "Replace…";
    public const string ReplaceName = "Replace in markups";
    public const string ReplaceTip = "Replace text in this file's markups (subjects, comments, replies)";
    public const string ReplacePlaceholder = "Replace with";
    public const string ReplaceContinue = "Continue";
    public const string ReplaceNow = "Replace";
    public const string ReplaceNeedsQuery = "Type the text to replace in the search field first.";
    public const string ReplaceNoSearch = "This version of JalneTro can't replace text in markups.";
    public const string ReplaceFailedTitle = "Couldn't replace";
    public const string NoPageSearch = "Text search needs search() in the document layer, which this version doesn't have yet.";
    public const string WholeSetNeedsPro = "Buy JalneTro to search the whole set.";
    public const string ReplaceNoneBody = "Replace changes subjects, comments and replies (not the drawing's text, measurements or stamps).";

    public static string Plural(int n, string word) => string.Create(CultureInfo.InvariantCulture, $"{n} {word}{(n == 1 ? "" : "s")}");

    public static string Hits(int n) => Plural(n, "hit");

    public static string InMarkups(int n) => string.Create(CultureInfo.InvariantCulture, $" · {n} in markups");

    public static string InFiles(int n) => $" in {Plural(n, "file")}";

    /// <summary>Which file of the set the search has reached, never past the total.</summary>
    public static string Searching(int file, int total) =>
        string.Create(CultureInfo.InvariantCulture, $"Searching file {Math.Min(file, Math.Max(total, 1))} of {total}…");

    /// <summary>How far a single-sheet search has got.</summary>
    public static string SearchingSheet(int sheet) => string.Create(CultureInfo.InvariantCulture, $"searching sheet {sheet}…");

    public static string NoMatches(bool markups) => "No matches" + (markups ? " in the text or markups" : " in the text");

    public static string CantSearch(string error) => "Can't search: " + error;

    public static string SheetTitle(TextHit hit) =>
        hit.Sheet.Length > 0 ? hit.Sheet : string.Create(CultureInfo.InvariantCulture, $"Sheet {hit.Page + 1}");

    public static string Detail(TextHit hit)
    {
        if (!hit.IsMarkup)
        {
            return "";
        }

        var parts = new List<string> { hit.FieldLabel.Length > 0 ? hit.FieldLabel : "Markup" };
        if (hit.Count > 1)
        {
            parts.Add($"{hit.Count.ToString(CultureInfo.InvariantCulture)}×");
        }

        return string.Join(" · ", parts);
    }

    // The snippet split into before / the match / after. A hit without a snippet (or whose match
    // lies outside it) gives its whole text and no match, so there is always something to show.
    public static (string Before, string Match, string After) Split(TextHit hit)
    {
        string snip = hit.Snippet.Length > 0 ? hit.Snippet : hit.Text;
        if (hit.Snippet.Length == 0 || hit.MatchStart < 0 || hit.MatchEnd < hit.MatchStart || hit.MatchEnd > snip.Length)
        {
            return (snip, "", "");
        }

        return (snip[..hit.MatchStart], snip[hit.MatchStart..hit.MatchEnd], snip[hit.MatchEnd..]);
    }

    /// <summary>"the snippet, the detail" — the accessibility name of a hit row.</summary>
    public static string Spoken(TextHit hit) =>
        string.Join(", ", new[] { (hit.Snippet.Length > 0 ? hit.Snippet : hit.Text).ReplaceLineEndings(" "), Detail(hit) }.Where(s => s.Length > 0));

    public static string SpokenHeader(string title, int count) => title + ", " + Plural(count, "hit");

    public static string FileTitle(SearchRow row) => row.Title + (row.Open ? " (open)" : "");

    // ─── Replace in this file's markups ───

    /// <summary>"Replace “{query}” in markups" — the panel's title.</summary>
    public static string ReplaceTitle(string query) => "Replace “" + query + "” in markups";
    /// <summary>"In the subjects, comments and replies of {fileName}'s markups" — the panel's note under the title, with a hint on groups for a regex.</summary>
    public static string ReplaceInfo(string fileName, bool regex) =>
        "In the subjects, comments and replies of " + fileName + "'s markups"
        + (regex ? " ($1, $2 … insert the pattern's groups)." : ".");
    /// <summary>The confirmation's title when nothing matches.</summary>
    public static string ReplaceNoneTitle(string query) => "No markup text matches “" + query + "”";
    /// <summary>The confirmation's title — "Replace N matches in M markups?".</summary>
    public static string ReplaceConfirmTitle(int matches, int markups) =>
        string.Create(CultureInfo.InvariantCulture, $"Replace {matches} match{(matches == 1 ? "" : "es")} in {Plural(markups, "markup")}?");
    /// <summary>The confirmation's body — what is being replaced with, and that Undo puts it back.</summary>
    public static string ReplaceConfirmBody(string query, string with) =>
        $"“{query}” becomes “{with}”. Undo puts it back.";
}

/// <summary>
/// The scripts the find box calls, and the arguments each takes, kept in one place so the shape
/// of what is sent can be read without the call sites.
/// </summary>
internal static class SearchScripts
{
    public const string SetBody = "return await window.allelin.searchSet(files, q, o, openKey)";
    public const string ReplaceBody = "return window.allelin.replaceInMarkups(q, w, o)";

    /// <summary>Stops a running search in the document layer.</summary>
    public const string CancelScript = "window.allelin.cancelSearch(); 0";

    public static JsonObject SetArgs(JsonArray files, string query, SearchOptions options, string? openKey, SearchMode mode = SearchMode.Text) =>
        new()
        {
            ["files"] = files,
            ["q"] = query,
            ["o"] = options.ToJson(mode),
            ["openKey"] = openKey ?? "",
        };

    public static JsonObject ReplaceArgs(string query, string with, SearchOptions options, bool dryRun) =>
        new()
        {
            ["q"] = query,
            ["w"] = with,
            ["o"] = options.ToReplaceJson(dryRun),
        };

    /// <summary>Drops the search index the document layer holds for a file.</summary>
    public static string ForgetScript(string key) => "window.allelin.forgetSearchIndex(" + Js.Arg(key) + "); 0";

    /// <summary>
    /// When a hit is chosen from a file that wasn't open before: highlight that file's hits
    /// already in the results, then go to the chosen one.
    /// </summary>
    public static string ShowAfterOpen(IEnumerable<TextHit> sameFile, TextHit hit) =>
        Js.Statement("highlightHits", new JsonArray(sameFile.Select(h => (JsonNode)h.ToJson()).ToArray()))
        + Js.Statement("goToHit", hit.ToJson()) + " 0";

    /// <summary>One file of a set search as the script takes it: its url, key, name, stamp and, when known, its index.</summary>
    public static JsonObject FileEntry(string url, string key, string name, string stamp, string? index)
    {
        var entry = new JsonObject
        {
            ["url"] = url,
            ["key"] = key,
            ["name"] = name,
            ["stamp"] = stamp,
        };
        if (index != null)
        {
            entry["index"] = index;
        }

        return entry;
    }
}
