using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Spaces: rooms and zones on a sheet. A markup drawn inside one takes its name
/// (the Space column, the Markups List's By Space grouping). The on-screen layer
/// and the saved record are owned by wwwroot/spaces.js (window.allelin.spaces);
/// this is what the caller in Program.cs needs outside the page: the tool's and
/// the dialog's words, the pure argument shapes (plain nodes → plain
/// JsonObjects), and the answers parsed at the same seam Markup.cs uses. Nothing
/// here is another surface's code.
/// </summary>
static class Spaces
{
    public const string ToolName = "space";
    public const string ToolMenu = "Space";

    public const string ShowSpacesMenu = "Show Spaces";

    public const string CopyMenu = "Copy Spaces to All Sheets";

    public const string ToolTip = "Draw a room or zone; markups inside take its name";

    // The dialog that names a space as it is drawn (and a renamed one) can be
    // pressed straight away: the name placeholder says what gets kept, and OK
    // keeps it.
    public const string NameTitle = "Name This Space";
    public const string NameBody = "Markups inside it get this name in their Space column (Markups List ⋯ ▸ By Space groups them).";
    public const string NameButton = "OK";

    /// <summary>A markup's Space: typed against the sheet's space names, so a later drawing or moving suggests what is used.</summary>
    public const string SpaceLabel = "Space";

    public const string SpacePlaceholder = "From where it is";

    public const string SpaceTip = "The space this markup is in: filled in from the sheet's spaces as it is drawn and moved, unless you choose or type one here (clear it to go back to automatic)";

    // The List pane a bare drawing tool swaps in where the markup list lives
    // (window.allelin.spaces.showList; wwwroot/spaces.js renders the rows).
    public const string ListTitle = "Spaces";
    public const string ListTitleOnSheet = "Spaces on This Sheet";
    public const string EmptyHint = "Click the corners of a room or zone on the sheet, then double-click (or press Return) to close it. Markups drawn inside it get its name in their Space column.";
    public const string RenameTip = "Type over the name to rename the space";
    public const string DeleteTip = "Delete this space (markups in it lose its name)";
    public const string DeleteLabel = "Delete space";

    /// <summary>A row's own labelled field ("Space name"), so the box is named before it is read.</summary>
    public const string NameLabel = "Space name";

    public const string CopyButton = "Copy to All Sheets";
    public const string CopyTip = "Put this sheet's spaces on every other sheet, in the same place";
    public const string CopyAction = "Copy";
    public const string NoSpace = "No Space";
    public const string AllCopiedTitle = "Every other sheet already has these spaces";

    public const string CopyBody = "Each lands in the same place on every sheet that doesn't already have a space with its name. Markups inside them get the space's name. Undo takes them back off.";

    /// <summary>The List pane's one heading: the page's spaces when any are drawn, the plain title otherwise.</summary>
    public static string ListHeading(int count) => count == 0 ? ListTitle : ListTitleOnSheet;

    public const string CopyBodyScript = "return window.allelin.spaces.copyToAll(page);";

    public static string CopyTitle(int count, string sheetLabel) =>
        $"Copy {(count == 1 ? "the space" : $"the {count} spaces")} on {sheetLabel} to every other sheet?";

    /// <summary>The List pane shows only while drawing a space (the selection tool keeps the markup list). A selected link keeps its own card the same way.</summary>
    public static bool ShowsList(string tool, int selectedMarkups, bool linkSelected) =>
        tool == ToolName && selectedMarkups == 0 && !linkSelected;

    /// <summary>Copying shows only when there is something to copy and another sheet to copy it to.</summary>
    public static bool CanCopy(int spacesOnSheet, int sheetCount) =>
        spacesOnSheet > 0 && sheetCount > 1;

    // --- What the caller does with what it reads back -------------------------

    /// <summary>
    /// The names a new markup's Space offers: the sheet's distinct space names in
    /// their own capitals, first spelling wins (a markup's own space counts too,
    /// so one the sheet lost still shows while it is on a markup).
    /// </summary>
    public static IReadOnlyList<string> Choices(IEnumerable<SpaceInfo> spaces) =>
        spaces.Select(s => s.Name.Trim())
              .Where(n => n.Length > 0)
              .Distinct(StringComparer.Ordinal)
              .ToList();

    /// <summary>
    /// The edit a Space change sends: the name, and whether it is typed (locked)
    /// or cleared for the geometry to decide again.
    /// </summary>
    public static JsonObject EditPatch(string text)
    {
        var trimmed = text.Trim();
        return new JsonObject
        {
            [ToolName] = trimmed.Length == 0 ? null : (JsonNode)trimmed,
            ["spaceLocked"] = trimmed.Length > 0
        };
    }

    /// <summary>
    /// Whether the box still shows the markup as it stands: the same name AND
    /// whether it is typed (locked) or automatic. Answering the question only
    /// changes the lock, so comparing the name alone would put an untouched box
    /// down as a change and commit an empty record to every markup.
    /// </summary>
    public static bool Unchanged(JsonObject markup, string text)
    {
        var trimmed = text.Trim();
        return Markup.Space(markup) == trimmed
            && (markup["spaceLocked"] is JsonValue v && v.TryGetValue<bool>(out var locked) && locked) == trimmed.Length > 0;
    }

    /// <summary>Where a markup's space files together in a By Space list: its display name under the fold the By Author list uses (case-insensitive, so one spaced two ways is one place), and a blank space to the catch-all that sorts last.</summary>
    public static (string Key, string Name) GroupOf(string space)
    {
        var trimmed = space.Trim();
        return (MarkupList.Fold(trimmed), trimmed.Length == 0 ? NoSpace : trimmed);
    }

    // The rename box's answer (or the empty text one keeps the name).
    public static string? CleanName(string? text) =>
        string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    // One space, addressed like every other markup by its id.
    public static string RenameScript(string id, string name) => Statement("rename", id, name);
    public static string RemoveScript(string id) => Statement("remove", new JsonArray(id));
    public static string SetVisibleScript(bool on) => Statement("setVisible", on);

    // Copying answers with how many spaces it put on other sheets (Undoing too).
    public static JsonObject CopyArgs(int page) => new() { ["page"] = page };

    public static int CopiedCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var n) ? n : 0;

    // An already-awaited call (the view's), so the expression's value comes back
    // when the work is done; see Markup.cs's Statement for the shape.
    static string Statement(string fn, params object?[] args) =>
        $"window.allelin.spaces.{fn}({string.Join(", ", args.Select(Js.Arg))}); 0";
}
