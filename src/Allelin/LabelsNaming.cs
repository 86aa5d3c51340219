using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Everything Sheets &gt; Label sheets does to a PDF's bookmarks that can be tested
/// without a browser or a window. The page does the reading and the writing
/// (<c>sheetBookmarks</c>, <c>setOutline</c>, which Allelin PDF's own drawing view provides);
/// this decides which calls to make and what to ask first, and says so when those
/// functions are missing instead of failing.
/// </summary>
internal static class BookmarkText
{
    public const string OutlineBody = "return JSON.parse(await window.allelin.outlineTree());";
    public const string HereBody = "return JSON.parse(window.allelin.bookmarkHere());";
    public const string MarkupBody = "return JSON.parse(window.allelin.bookmarkForMarkup(id));";

    // `ensureLabels` is optional: it is called only when the view has it.
    public const string SheetsBody =
        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
        "return JSON.parse(window.allelin.sheetBookmarks());";
    public const string SetFunction = "setOutline";
    public const string TreeFunction = "outlineTree";
    public const string HereFunction = "bookmarkHere";
    public const string MarkupFunction = "bookmarkForMarkup";
    public const string SheetsFunction = "sheetBookmarks";

    public const string AddItem = "Add Bookmark";
    public const string AddChildItem = "Add Child Bookmark";
    public const string RenameItem = "Rename Bookmark";
    public const string GoItem = "Go to Bookmark";
    public const string FromLabelsItem = "Bookmarks from Sheet Labels…";

    public const string MarkMarkupItem = "Bookmark This Markup";

    public const string MoreTip = "More";
    public const string FilterPlaceholder = "Filter bookmarks";
    public const string Caption = "Bookmarks";
    public const string AddGlyph = "+";

    /// <summary>Making a child of the current bookmark.</summary>
    public const string ChildGlyph = "↳";
    public const string DeleteGlyph = "−";
    public const string MoreGlyph = "⋯";
    public const string NeedsPageTip = "Needs the drawing view's setOutline(), which this version doesn't have yet.";
    public const string ReplaceButton = "Replace";
    public const string CancelButton = "Cancel";

    public const string AddAfterButton = "Add After";
    public const string CouldntRead = "The bookmarks couldn't be read from the drawing view.";

    public static JsonObject MarkupArgs(string id) => new(null) { ["id"] = id };

    /// <summary>Whether editing bookmarks is on offer at all: the Pro edition is needed
    /// and the view has to have the function.</summary>
    public static bool CanEdit(Func<string, bool> hasFunction, bool pro) =>
        pro && hasFunction(SetFunction);

    public static JsonObject? ItemFrom(PageCallResult answer) =>
        answer.Ok && answer.Value.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(answer.Value.GetRawText()) as JsonObject
            : null;

    public static List<JsonObject> ItemsFrom(PageCallResult answer) =>
        !answer.Ok || answer.Value.ValueKind != JsonValueKind.Array
            ? [] : JsonNode.Parse(answer.Value.GetRawText())!.AsArray().OfType<JsonObject>().ToList();

    /// <summary>Singular or plural for the menu item.</summary>
    public static string DeleteItem(int count) => count <= 1 ? "Delete Bookmark" : "Delete Bookmarks";

    /// <summary>
    /// The question asked first when the document already has bookmarks: replace them,
    /// add after them, or stop. Null when there are none, where there's nothing to lose.
    /// </summary>
    public static LabelsQuestion? FromLabelsQuestion(int existing, int sheets)
    {
        if (existing <= 0) return null;
        var word = existing == 1 ? "" : "s";
        return new LabelsQuestion("Replace the bookmarks?",
            $"This document has {existing} bookmark{word}. Replace them with one per sheet " +
            $"({sheets}), or add the sheets after them. " +
            "Save to write the bookmarks into the PDF.",
            ReplaceButton, CancelButton, AddAfterButton);
    }

    /// <summary>
    /// What a choice of the From-labels question means to asking for the bookmarks:
    /// replace (true), add after (false), or declined (null). With nothing to lose
    /// there's no choice to wait for, so it's true.
    /// </summary>
    public static bool? ReplaceFor(LabelsChoice choice, int existing) =>
        existing <= 0 ? true
            : choice switch { LabelsChoice.Replace => true, LabelsChoice.AddAfter => false, _ => null };
}

/// <summary>The question asked before making bookmarks from sheet labels, with its buttons.</summary>
internal sealed record LabelsQuestion(
    string Title,
    string Body,
    string Replace,
    string Cancel,
    string AddAfter);
