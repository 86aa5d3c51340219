namespace Allelin;

/// <summary>The redaction dialog's answers. Immutable, so any change records a new one: <c>with</c>.</summary>
internal sealed record RedactionProperties(string OverlayText, int ColourIndex, string Fill)
{
    /// <summary>The dialog's caption and window title.</summary>
    public const string Caption = "Redaction";

    /// <summary>The dialog's heading, for the defaults it shows.</summary>
    public const string DefaultsTitle = "Redaction defaults";

    public const string OverlayLabel = "Overlay";
    public const string ColourLabel = "Colour";
    public const string OverlayPlaceholder = "Overlay text, e.g. REDACTED";
    public const string OverlayTip = "Written in the middle of each area when the redactions are applied (leave empty for none)";
    public const string ColourTip = "The colour the area is painted when the redactions are applied";
    public const string Note = "Markups ▸ Apply Redactions… removes what lies under the marks and paints their areas.";

    /// <summary>The longest overlay the form accepts; a redaction stamp is a word or a line, not a paragraph.</summary>
    public const int MaxOverlayLength = 200;

    /// <summary>Reads the drawing view's <c>style</c> object back from the dialog's answer.</summary>
    public static RedactionProperties From(System.Text.Json.Nodes.JsonObject? style)
    {
        var fill = (Styles.Colour(style?["fill"]) ?? Redaction.Black.Hex).ToUpperInvariant();
        var index = -1;
        for (var i = 0; i < Redaction.Colours.Count; i++)
        {
            if (string.Equals(Redaction.Colours[i].Hex, fill, System.StringComparison.OrdinalIgnoreCase)) { index = i; break; }
        }

        return new RedactionProperties(Styles.Text(style?["overlayText"]) ?? "", index, fill);
    }

    /// <summary>The style piece one Apply changes: the overlay words, capped to <see cref="MaxOverlayLength"/>.</summary>
    public static System.Text.Json.Nodes.JsonObject OverlayPatch(string text) =>
        new() { ["overlayText"] = text.Length > MaxOverlayLength ? text[..MaxOverlayLength] : text };

    /// <summary>The two style pieces that make up a colour: the fill and a legible stamp over it.</summary>
    public static System.Text.Json.Nodes.JsonObject? ColourPatch(int index)
    {
        if (index < 0 || index >= Redaction.Colours.Count) { return null; }

        var fill = Redaction.Colours[index].Hex;
        return new System.Text.Json.Nodes.JsonObject { ["fill"] = fill, ["color"] = Redaction.TextColour(fill) };
    }
}

/// <summary>
/// Redaction: the markups that say what is removed (<c>redact</c> in <c>window.allelin</c>), then the one
/// step that removes what the marks cover, <c>redact.apply</c>.
/// </summary>
internal static class Redaction
{
    /// <summary>The drawing view's tool name for redaction.</summary>
    public const string ToolName = "redact";

    /// <summary>The markup type the drawing view records for a redaction.</summary>
    public const string MarkType = "redact";

    public const string MarkTextTitle = "Mark Text for Redaction";
    public const string MarkAreaTitle = "Mark Area for Redaction";
    public const string ApplyTitle = "Apply Redactions…";

    /// <summary>What a right click on a mark says.</summary>
    public const string ContextTitle = "Mark for Redaction";

    /// <summary>The menu item that marks every Search result for redaction in one step.</summary>
    public const string MarkSearchTitle = "Mark Search Results for Redaction";

    public const string MarkSearchFunction = "redact.markSearch";

    /// <summary>The command's palette id.</summary>
    public const string MarkSearchPaletteId = "menu:redact-mark-search";

    /// <summary>The mark-search call, as a coroutine body with the query, options and style as <c>q</c>, <c>o</c> and <c>s</c>.</summary>
    public const string MarkSearchBody = "return await window.allelin.redact.markSearch(q, o, s);";

    public const string MarkTextFunction = "redact.markText";
    public const string CountFunction = "redact.count";
    public const string ApplyFunction = "redact.apply";

    public const string DetectScript =
        "JSON.stringify(['markText', 'count', 'apply', 'markSearch'].map(function (k) { return !!(window.allelin && window.allelin.redact && typeof window.allelin.redact[k] === 'function'); }))";

    /// <summary>The whole pass, as a coroutine body; the drawing view runs it with the choice as <c>o</c>.</summary>
    public const string ApplyBody = "return await window.allelin.redact.apply(o);";

    public const string ConfirmBody =
        "Everything under the marks is removed for good: text, linework, the covered parts of pictures, comments and form fields. Each area is painted over in its colour, and the copy is checked afterwards.";

    public const string UndoNote =
        "This can't be undone, so unless you choose to replace the original, the redacted copy is written as a new file and this document keeps its marks.";

    public const string ApplyButton = "Apply Redactions…";
    public const string CancelButton = "Cancel";
    public const string NewFileLabel = "Save as a new file";
    public const string MetadataLabel = "Also remove document metadata (title, author, keywords, XMP)";
    public const string SaveTitle = "Save the redacted copy";
    public const string SaveButton = "Save Redacted Copy";
    public const string ChooseAnotherTitle = "Choose another name";
    public const string FailedTitle = "The redactions couldn't be applied";
    public const string AppliedTitle = "Redactions applied";
    public const string CopySavedTitle = "Redacted copy saved";
    public const string OpenCopy = "Open Copy";
    public const string Done = "Done";
    public const string ShowInExplorer = "Show in Explorer";
    public const string ShowInFiles = "Show in Files";

    /// <summary>The fill the area tool starts with, for someone who never picks another: black, the drawing's own <c>#000000</c>.</summary>
    public static readonly RedactionColour Black = new("Black", "#000000");

    /// <summary>The fills the colour menu offers: black, then the palette's own light colours.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<RedactionColour> Colours =
        new[] { Black }.Concat(Theme.Hot.Select(h => new RedactionColour(h.Name, h.Light))).ToArray();

    /// <summary>
    /// The overlay text's colour over a fill: white over the dark ones and the light theme's text colour
    /// over the light ones.
    /// </summary>
    public static string TextColour(string fillHex)
    {
        var rgb = Theme.Rgb(fillHex);
        if (rgb is not (var r, var g, var b)) { return "#FFFFFF"; }

        var luminance = (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255;
        return luminance > 0.55 ? Theme.Light.Text : "#FFFFFF";
    }

    /// <summary>The menu's title for a mode.</summary>
    public static string Title(RedactionItem item) => item switch
    {
        RedactionItem.MarkText => MarkTextTitle,
        RedactionItem.MarkArea => MarkAreaTitle,
        _ => ApplyTitle,
    };

    /// <summary><c>Apply {n} Redactions…</c> once the document carries more than one mark.</summary>
    public static string ApplyMenuTitle(int marks) =>
        marks <= 1 ? ApplyTitle : $"Apply {marks} Redactions…";

    /// <summary>The menu's own title for one Search scan's result count, the way the search field says it.</summary>
    public static string MarkSearchMenuTitle(int hits) => hits switch
    {
        > 1 => $"Mark {hits} Search Results for Redaction",
        1 => "Mark 1 Search Result for Redaction",
        _ => MarkSearchTitle,
    };

    /// <summary>Whether <paramref name="title"/> is the command's own, whatever the count in it reads.</summary>
    public static bool IsMarkSearchTitle(string title) => title == MarkSearchTitle ||
        (title.StartsWith("Mark ", System.StringComparison.Ordinal) &&
         title.EndsWith(" for Redaction", System.StringComparison.Ordinal) &&
         title.Contains("Search Result", System.StringComparison.Ordinal));

    /// <summary>The command's palette entry, under Markups, titled with the current hit count.</summary>
    public static PaletteEntry MarkSearchPaletteEntry(int hits, bool enabled, System.Action run) => new(
        MarkSearchPaletteId, PaletteKind.Menu, $"Redaction ▸ {MarkSearchMenuTitle(hits)}", "Markups")
    {
        Enabled = enabled,
        Keywords = $"Markups Redaction {MarkSearchTitle}",
        Glyph = "scribble",
        Run = run,
    };

    /// <summary>
    /// The hits a mark-all-results pass can reach: text hits only, taken from the search panel when it
    /// shows results, for the open document.
    /// </summary>
    public static int SearchHitCount(SearchState search, string? openKey) => search.Shown
        ? search.Hits.Count(h => h.Kind == "text" &&
            (h.Key.Length == 0 || openKey is null || SetPaths.Comparer.Equals(h.Key, openKey)))
        : 0;

    /// <summary>
    /// Whether the command is switchable: Pro, a document open, the drawing view's own function there,
    /// and at least one hit.
    /// </summary>
    public static bool MarkSearchEnabled(bool document, bool pro, bool hasFunction, int hits) =>
        pro && document && hasFunction && hits > 0;

    /// <summary>
    /// The drawing view's argument: the scan's own parameters (so Match case and Whole word carry
    /// through) and the stamp to mark the hits with, which the dialog's settings right now decide.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject MarkSearchArgs(string query, SearchOptions options, System.Text.Json.Nodes.JsonObject style) => new()
    {
        ["q"] = query,
        ["o"] = options.ToJson(),
        ["s"] = style.DeepClone(),
    };

    /// <summary>
    /// The mark count the drawing view reports: a number, or a string carrying one. Anything else, or a
    /// number that is not finite, counts none.
    /// </summary>
    public static int MarkedCount(System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number &&
            value.TryGetDouble(out var exact) && double.IsFinite(exact))
        {
            return (int)System.Math.Clamp(exact, 0, int.MaxValue);
        }

        if (value.ValueKind == System.Text.Json.JsonValueKind.String &&
            double.TryParse(value.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) && double.IsFinite(d))
        {
            return (int)System.Math.Clamp(d, 0, int.MaxValue);
        }

        return 0;
    }

    /// <summary>The drawing view's function for one switch.</summary>
    public static string Function(RedactionItem item) => item switch
    {
        RedactionItem.MarkText => MarkTextFunction,
        RedactionItem.MarkArea => CountFunction,
        _ => ApplyFunction,
    };

    /// <summary>
    /// Whether a switch is on: Pro, a document open, the drawing view's own function there, and for
    /// Mark Text a selection to mark, for Apply a mark to apply.
    /// </summary>
    public static bool Enabled(RedactionItem item, bool document, bool pro, bool hasFunction,
        string selectedText, int marks)
    {
        var enabled = pro && document && hasFunction;
        return enabled && item switch
        {
            RedactionItem.MarkText => selectedText.Length > 0,
            RedactionItem.Apply => marks > 0,
            _ => true,
        };
    }

    /// <summary>Why one switch is off: the buy hint, or the missing function's name.</summary>
    public static string Tooltip(RedactionItem item, bool pro, bool hasFunction) =>
        !pro ? "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings."
            : hasFunction ? "" : $"Needs the drawing view's {Function(item)}(), which this version doesn't have yet.";

    /// <summary>The drawing view's answer: three flags, in function order; anything else counts none.</summary>
    public static (bool MarkText, bool Count, bool Apply) ParseDetect(string json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json) &&
                System.Text.Json.Nodes.JsonNode.Parse(json) is System.Text.Json.Nodes.JsonArray array && array.Count >= 3)
            {
                bool Flag(int i) => array[i] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) && b;
                return (Flag(0), Flag(1), Flag(2));
            }
        }
        catch (System.Text.Json.JsonException) { }

        return (false, false, false);
    }

    /// <summary>The drawing view's answer's fourth flag: whether it can mark one Search scan's results.</summary>
    public static bool ParseHasMarkSearch(string json)
    {
        try
        {
            return !string.IsNullOrEmpty(json) &&
                   System.Text.Json.Nodes.JsonNode.Parse(json) is System.Text.Json.Nodes.JsonArray array && array.Count >= 4 &&
                   array[3] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>Which markups are redactions.</summary>
    public static bool IsMark(System.Text.Json.Nodes.JsonObject markup) => Markup.Type(markup) == MarkType;

    public static System.Collections.Generic.IReadOnlyList<System.Text.Json.Nodes.JsonObject> Marks(
        System.Collections.Generic.IEnumerable<System.Text.Json.Nodes.JsonObject> markups) =>
        markups.Where(IsMark).ToList();

    /// <summary>How many sheets those marks sit on.</summary>
    public static int SheetCount(System.Collections.Generic.IEnumerable<System.Text.Json.Nodes.JsonObject> marks) =>
        marks.Select(Markup.Page).Distinct().Count();

    /// <summary>
    /// The style a new mark is recorded with: the merged layers, kept to the redaction's own keys, so a
    /// mark added after a rectangle doesn't inherit its stroke width.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject MarkStyle(params System.Text.Json.Nodes.JsonObject?[] layers)
    {
        var merged = Styles.Merge(layers);
        var style = new System.Text.Json.Nodes.JsonObject();
        foreach (var key in StyleKeys)
        {
            if (merged[key] is { } value) { style[key] = value.DeepClone(); }
        }

        return style;
    }

    /// <summary>The page call that turns on Mark Text's in-page marking with the given style.</summary>
    public static string MarkTextScript(System.Text.Json.Nodes.JsonObject style) =>
        $"window.allelin.redact.markText({Js.Arg(style)}); 0";

    /// <summary>
    /// Arms area redaction marking in the drawing view through the tool bridge: the tool, not sticky,
    /// and its style.
    /// </summary>
    public static string MarkAreaStatement(System.Text.Json.Nodes.JsonObject style) =>
        Js.Statement("setTool", "redact", new System.Text.Json.Nodes.JsonObject { ["sticky"] = false, ["style"] = style });

    /// <summary>A one-expression script that arms area marking, then yields a value that reads like a successful call.</summary>
    public static string MarkAreaScript(System.Text.Json.Nodes.JsonObject style) =>
        MarkAreaStatement(style) + " 0";

    /// <summary>The drawing view's argument: the choice's options, wrapped as <c>o</c>.</summary>
    public static System.Text.Json.Nodes.JsonObject ApplyArgs(RedactionChoice choice) =>
        new() { ["o"] = choice.Options() };

    public static string ConfirmTitle(int marks, int sheets) =>
        $"Apply {(marks == 1 ? "1 redaction" : $"{marks} redactions")} on {(sheets == 1 ? "1 sheet" : $"{sheets} sheets")}?";

    /// <summary>The confirm's body: what is removed, any bookmarks note, and the undo warning.</summary>
    public static string ConfirmText(RedactionExtras? extras = null) =>
        ConfirmBody + extras?.BookmarksNote + "\n\n" + UndoNote;

    /// <summary>The save panel's suggested name: the document's own name with ` redacted` before the extension.</summary>
    public static string CopyName(string documentPath) =>
        System.IO.Path.GetFileNameWithoutExtension(documentPath) + " redacted.pdf";

    /// <summary>The path, with <c>.pdf</c> added unless it already ends so.</summary>
    public static string WithPdfExtension(string path) =>
        string.Equals(System.IO.Path.GetExtension(path), ".pdf", System.StringComparison.OrdinalIgnoreCase) ? path : path + ".pdf";

    /// <summary>
    /// Why <paramref name="target"/> can't carry the redacted copy, or null when it may: the document
    /// itself, or a file open elsewhere in the program.
    /// </summary>
    public static string? CopyNameProblem(string target, string documentPath, System.Func<string, bool> isOpen) =>
        !AppSettings.SamePath(target, documentPath) && !isOpen(target) ? null :
        $"“{System.IO.Path.GetFileName(target)}” is open in JalneTro. To write over the document itself, choose Replace the original.";

    /// <summary>The failure's body: the reason the core gave, and what that leaves behind.</summary>
    public static string FailedBody(string error) =>
        (error.Length > 0 ? error : "Something went wrong while applying the redactions.") + "\n\nNothing was written.";

    public static string SummaryTitle(RedactionChoice choice) => choice.Replace ? AppliedTitle : CopySavedTitle;

    /// <summary>The result's body: the report's own summary, then the replace plan's note when the original was replaced.</summary>
    public static string SummaryBody(RedactionReport report, RedactionChoice choice, ReplacePlan plan) =>
        report.Summary + (choice.Replace && plan is not null ? "\n\n" + plan.SummaryNote : "");

    /// <summary>The style keys a new mark keeps; everything else is cleared.</summary>
    private static readonly string[] StyleKeys = ["fill", "color", "overlayText", "stroke"];

    /// <summary>How long one apply pass may run.</summary>
    public static readonly System.TimeSpan ApplyTimeout = System.TimeSpan.FromMinutes(30);
}
