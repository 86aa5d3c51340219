using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What the text-selection features say and send — pure, so the
/// Highlight Text contract is a test rather than a guess at runtime
/// (<c>docs/requirements.md</c>, "Highlight Text" and "Search for
/// Selected Text").
/// </summary>
internal static class TextSelection
{
    public const string MarkupFunction = "markupTextSelection";
    public const string SearchFunction = "search";
    public const string SearchPlaceholder = "Search for Selected Text";

    /// <summary>
    /// How many text elements of a selection a Search label quotes
    /// before it quotes a shortened copy instead.
    /// </summary>
    public const int TitleLimit = 28;

    /// <summary>
    /// The words a search should find: the first line of the selection,
    /// trimmed. A selection runs across rows in the text layer, and
    /// what follows the first line is almost never the words to find.
    /// </summary>
    public static string SearchQuery(string text)
    {
        string line = text.Split(LineBreaks, StringSplitOptions.None)
            .FirstOrDefault(l => l.Trim().Length > 0);
        return line?.Trim() ?? "";
    }

    /// <summary>
    /// The words to find as a label can carry them: as typed when they
    /// fit, otherwise shortened with an ellipsis. Measured in text
    /// elements, not UTF-16 units, so a character above the Basic
    /// Multilingual Plane counts as one letter.
    /// </summary>
    public static string SearchTitle(string text)
    {
        var query = SearchQuery(text);
        var letters = new StringInfo(query);
        return letters.LengthInTextElements <= TitleLimit
            ? query
            : letters.SubstringByTextElements(0, TitleLimit - 1) + "…";
    }

    /// <summary>
    /// The Search command's label for a selection: the query quoted
    /// into it. With nothing selected there is nothing to search for,
    /// and the label says that instead of shipping an empty pair of
    /// quotes.
    /// </summary>
    public static string SearchLabel(string text, char escape = '\0')
    {
        string title = SearchTitle(text);
        if (title.Length == 0) return SearchPlaceholder;

        // Inside the quotes the escape character would end the
        // quotation early; doubling it keeps the label reading what a
        // sighted user sees, quotes and all.
        if (escape != '\0')
        {
            title = title.Replace(escape.ToString(), new string(escape, 2));
        }
        return $"Search for “{title}”";
    }

    /// <summary>Search needs the selection's words to look for.</summary>
    public static bool CanSearch(bool pageHasSearch, string text)
        => pageHasSearch && SearchQuery(text).Length > 0;

    /// <summary>
    /// Markup needs a Pro license, a page whose JS has the one function
    /// that draws it, and some selected text.
    /// </summary>
    public static bool CanMarkup(bool pro, bool pageHasMarkup, string text)
        => pro && pageHasMarkup && text.Length > 0;

    /// <summary>
    /// Why a gated markup button is gated, in a sentence a tooltip says
    /// (<c>docs/requirements.md</c>, "Failing silently").
    /// </summary>
    public static string MarkupNote(bool pro, bool pageHasMarkup)
    {
        if (pro)
        {
            return pageHasMarkup
                ? ""
                : "Needs the drawing view's markupTextSelection(), "
                + "which this version doesn't have yet.";
        }
        return "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
    }

    /// <summary>
    /// True for the types this build knows how to draw.
    /// </summary>
    public static bool IsMarkupType(string type)
        => MarkupTypes.Any(t => t.Id == type);

    /// <summary>
    /// The call a markup request becomes: the type, then the style when
    /// one is given. Null for a type this build does not draw.
    /// </summary>
    public static string? MarkupScript(string type, JsonObject? style)
    {
        if (!IsMarkupType(type)) return null;

        return style is not null
            ? Js.Call(MarkupFunction, type, style)
            : Js.Call(MarkupFunction, type);
    }

    /// <summary>
    /// The selection popup's context menu: Copy, then Highlight, Underline,
    /// Strikethrough and Redact (Pro only), then Search and Fit Page. Null
    /// entries are separators.
    /// </summary>
    public static IReadOnlyList<TextMenuItem?> ContextMenu(bool pro)
    {
        var items = new List<TextMenuItem?> { TextMenuItem.Copy, null };
        if (pro)
        {
            items.AddRange(new TextMenuItem?[]
            {
                TextMenuItem.Highlight, TextMenuItem.Underline,
                TextMenuItem.Strikeout, TextMenuItem.Redact, null,
            });
        }
        items.AddRange(new TextMenuItem?[]
        {
            TextMenuItem.Search, null,
            TextMenuItem.FitPage,
        });
        return items;
    }

    /// <summary>
    /// The markup type a context item names — the one definition pairing
    /// each item with its type.
    /// </summary>
    public static string? MarkupType(TextMenuItem item) => item switch
    {
        TextMenuItem.Highlight => "highlight",
        TextMenuItem.Underline => "underline",
        TextMenuItem.Strikeout => "strikeout",
        _ => null,
    };

    private static readonly string[] LineBreaks =
        ["\r\n", "\n", "\r", "\u0085", "\u2028", "\u2029"];

    /// <summary>Every markup type the drawing JS exposes today.</summary>
    public static readonly IReadOnlyList<(string Id, string Title)> MarkupTypes = new[]
    {
        ("highlight", "Highlight Text"),
        ("underline", "Underline Text"),
        ("strikeout", "Strikeout Text"),
    };
}
