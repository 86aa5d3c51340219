using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One bookmark, flattened for display: its title, the page it opens (null when it has no
/// page of its own), how deep it sits, its URL, and the PDF.js item it came from.
/// </summary>
/// <param name="Item">
/// The item exactly as PDF.js returned it, kept so the bookmark can be followed: a bookmark
/// carrying only a destination name has no page number of its own, and handing the item
/// back lets PDF.js resolve its destination.
/// </param>
internal sealed record BookmarkRow(string Title, int? Page, int Depth, string Url, JsonObject Item) {
    /// <summary>Followed by jumping to its page.</summary>
    public bool OpensSheet => Page.HasValue;
    /// <summary>
    /// Followed by confirming an external link: a bookmark without a page whose URL is a
    /// web or mail link.
    /// </summary>
    public bool OpensLink => !Page.HasValue && Bookmarks.IsOpenableLink(Url);
    /// <summary>
    /// Neither form works: a group bookmark or a link without a URL. Drawn muted so a
    /// row does not promise a click that cannot do anything.
    /// </summary>
    public bool Dimmed => !Page.HasValue && Url.Length == 0;

    /// <summary>The row's text, as the panel draws it.</summary>
    public override string ToString() => Title;
}

/// <summary>
/// Turning PDF.js's outline into the panel's rows, and the rules for showing and
/// following them. Pure functions, so the document-side work can be tested without a web
/// view.
/// </summary>
internal static class Bookmarks {
    /// <summary>
    /// Shell call returning the outline already flattened to panel rows, as JSON text.
    /// </summary>
    public const string Body = "return JSON.parse(await window.allelin.outline());";

    /// <summary>
    /// Per level indent, so the nesting shows which bookmark falls under which.
    /// </summary>
    public const int IndentStep = 14;

    /// <summary>
    /// The deepest level that is indented: any deeper shares this indent, so a pathological
    /// nesting cannot push the row's text off the side.
    /// </summary>
    public const int MaxIndentLevels = 8;

    /// <summary>The title of the confirmation asked before following a link.</summary>
    public const string LinkTitle = "Open link?";
    /// <summary>The confirm button of that question.</summary>
    public const string LinkButton = "Open";

    /// <summary>
    /// Reads the flattened outline into rows. Anything malformed is skipped rather than
    /// failing the panel: a document's outline is arbitrary PDF data.
    /// </summary>
    public static IReadOnlyList<BookmarkRow> Parse(JsonElement outline) {
        if (outline.ValueKind != JsonValueKind.Array) return Array.Empty<BookmarkRow>();
        var rows = new List<BookmarkRow>();
        foreach (var entry in outline.EnumerateArray()) {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            // The item as-is, reparsed as a node and still carrying its destination, so it
            // can be handed back to follow the bookmark.
            if (JsonNode.Parse(entry.GetRawText()) is not JsonObject item) continue;
            int? page = entry.TryGetProperty("page", out var p)
                        && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int n) && n >= 0
                ? n : null;
            string title = PageMessage.Str(entry, "title").Trim();
            rows.Add(new BookmarkRow(title.Length > 0 ? title : "Untitled", page,
                                     Math.Max(0, PageMessage.Int(entry, "depth")), PageMessage.Str(entry, "url"), item));
        }
        return rows;
    }

    /// <summary>Parses the outline from the JS side; null or garbage gives empty.</summary>
    public static IReadOnlyList<BookmarkRow> Parse(string json) {
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<BookmarkRow>();
        try {
            using var doc = JsonDocument.Parse(json);
            return Parse(doc.RootElement);
        }
        catch (JsonException) {
            return Array.Empty<BookmarkRow>();
        }
    }

    /// <summary>
    /// Rows whose title contains the query, case-insensitively; depth is kept so the
    /// nesting stays readable. A blank query keeps everything.
    /// </summary>
    public static IReadOnlyList<BookmarkRow> Filter(IReadOnlyList<BookmarkRow> rows, string query) {
        string q = (query ?? "").Trim();
        return q.Length == 0 ? rows : (IReadOnlyList<BookmarkRow>)[.. rows.Where(r => r.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase))];
    }

    /// <summary>A row's left indent for its depth, capped at <see cref="MaxIndentLevels"/>.</summary>
    public static int Indent(int depth) => Math.Clamp(depth, 0, MaxIndentLevels) * IndentStep;

    /// <summary>
    /// Level-0 rows read in a heavier face, so they stand out against the bookmarks
    /// indented under them.
    /// </summary>
    public static bool Emphasised(BookmarkRow row) => row.Depth == 0;

    /// <summary>
    /// The sheet cell's text: the label of the bookmark's page, "link" for a bookmark that
    /// opens a link, otherwise empty. The label is injected, so the panel can be built
    /// without a document.
    /// </summary>
    public static string SheetText(BookmarkRow row, Func<int, string> label)
        => row.Page is int page ? label(page) : row.OpensLink ? "link" : "";

    /// <summary>
    /// Whether a bookmark's URL is worth asking to follow: only absolute http, https and
    /// mailto links are; javascript: and other schemes are not.
    /// </summary>
    public static bool IsOpenableLink(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme is "http" or "https" or "mailto";
}
