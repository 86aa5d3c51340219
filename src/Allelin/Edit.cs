/*
 * Describes which commands the Markups and Edit menus offer for a markup selection, when each is
 * enabled or checked, and why an entry is off. EditContext.From reduces the selected markup
 * objects to counts and flags. EditOps keeps the command tables and tests each command's EditNeeds
 * against that context in Enabled, Checked and Why. The script helpers turn a command into a call
 * string through Js.Call or Js.Value. StyleClipboard holds one copied markup for the whole app
 * behind a lock, accepting only JSON it can validate and handing out deep clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the current selection lets the Edit menu offer.</summary>
internal sealed record EditContext
{
    /// <summary>
    /// Enabled turns every command off unless both Pro and Ready are true, so these two gate all
    /// the other flags.
    /// </summary>
    public bool Pro { get; init; }
    public bool Ready { get; init; }
    /// <summary>
    /// The count of selected markups, which the two-, three- and one-markup needs compare against.
    /// </summary>
    public int Selected { get; init; }
    public bool AnyGrouped { get; init; }
    public bool StyleCopied { get; init; }
    public bool SameTool { get; init; }
    public bool AnyTextBox { get; init; }
    /// <summary>
    /// An empty string means there is no tool to reset. Enabled reads its Length, so it should not
    /// be null.
    /// </summary>
    public string ResetTool { get; init; }
    public bool AnyDraft { get; init; }
    public bool AnyMovedLabel { get; init; }
    /// <summary>
    /// Not set by the constructor, which always starts it at None. From replaces it through an init
    /// setter once the object is built.
    /// </summary>
    public TextStyleState TextStyle { get; init; }

    /// <summary>
    /// The ten positional values keep TextStyle out. Callers who need a text style must set it with
    /// an initializer, as From does.
    /// </summary>
    public EditContext(bool Pro, bool Ready, int Selected, bool AnyGrouped, bool StyleCopied, bool SameTool,
                       bool AnyTextBox = false, string ResetTool = "", bool AnyDraft = false, bool AnyMovedLabel = false)
    {
        this.Pro = Pro;
        this.Ready = Ready;
        this.Selected = Selected;
        this.AnyGrouped = AnyGrouped;
        this.StyleCopied = StyleCopied;
        this.SameTool = SameTool;
        this.AnyTextBox = AnyTextBox;
        this.ResetTool = ResetTool;
        this.AnyDraft = AnyDraft;
        this.AnyMovedLabel = AnyMovedLabel;
        this.TextStyle = TextStyleState.None;
    }

    /// <summary>
    /// Gives back the same ten values the constructor takes. TextStyle is left out, so
    /// deconstruction cannot see it.
    /// </summary>
    public void Deconstruct(out bool Pro, out bool Ready, out int Selected, out bool AnyGrouped, out bool StyleCopied,
                            out bool SameTool, out bool AnyTextBox, out string ResetTool, out bool AnyDraft, out bool AnyMovedLabel)
    {
        Pro = this.Pro;
        Ready = this.Ready;
        Selected = this.Selected;
        AnyGrouped = this.AnyGrouped;
        StyleCopied = this.StyleCopied;
        SameTool = this.SameTool;
        AnyTextBox = this.AnyTextBox;
        ResetTool = this.ResetTool;
        AnyDraft = this.AnyDraft;
        AnyMovedLabel = this.AnyMovedLabel;
    }

    /// <summary>
    /// selectedCount is passed apart from the list. Selected drives the count checks, while the
    /// list only gives the kind flags and the tool.
    /// </summary>
    public static EditContext From(bool pro, bool ready, int selectedCount,
        IReadOnlyList<JsonObject> selected, bool styleCopied, string activeTool = "",
        TextStyleState textStyle = null)
    {
        // A null tool is read as a selection with no single shared tool: SameTool becomes false
        // and the reset falls back to the active tool.
        string tool = ToolStyleDefault.ToolOf(selected);
        // Nothing selected and an authoring tool is active: the menu then offers
        // resetting the active tool's defaults.
        string resetTool = tool ?? (selected.Count == 0 && Tools.CreatesMarkups(activeTool) && activeTool != "place" ? activeTool : "");
        // A null textStyle becomes None, so Enabled and Checked can call it without testing for
        // null.
        return new EditContext(pro, ready, selectedCount,
            selected.Any(m => Markup.Group(m).Length > 0), styleCopied,
            tool != null, EditOps.HasTextBox(selected), resetTool, EditOps.HasDraft(selected),
            MeasureLabels.AnyMoved(selected)) { TextStyle = textStyle ?? TextStyleState.None };
    }
}

/// <summary>
/// The Edit menu's arrangement. The command ids are the keyboard shortcuts' ids.
/// </summary>
internal static class EditOps
{
    /// <summary>
    /// Menu and submenu names that the command table files each entry under.
    /// </summary>
    public const string MarkupsMenu = "Markups";
    public const string EditMenu = "Edit";
    public const string AlignMenu = "Align";
    public const string DistributeMenu = "Distribute";
    public const string MatchMenu = "Match";
    public const string RotateMenu = "Rotate";
    public const string ArrangeMenu = "Arrange";
    /// <summary>
    /// Shown as every entry's tooltip and returned by Why whenever there is no license.
    /// </summary>
    public const string ProTip = "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";

    /// <summary>
    /// Names of page-side functions. Each command stores one, and the script helpers pass them to
    /// Js.Call or Js.Value.
    /// </summary>
    public const string ArrangeFunction = "arrange";
    public const string GroupFunction = "groupSelection";
    public const string UngroupFunction = "ungroupSelection";
    public const string AlignFunction = "alignSelection";
    public const string DistributeFunction = "distributeSelection";
    public const string MatchFunction = "matchSize";
    public const string RotateFunction = "rotateSelection";
    public const string FlipFunction = "flipSelection";
    public const string CopyStyleFunction = "copyStyle";
    public const string PasteStyleFunction = "pasteStyle";
    public const string ToolStyleFunction = "toolStyleFrom";
    public const string ResetToolStyleFunction = "resetToolStyle";
    public const string LayerFunction = "moveToLayer";
    public const string LayersFunction = "markupLayers";
    public const string SimilarFunction = "selectSimilar";
    public const string OffsetFunction = "beginOffset";
    public const string AutosizeFunction = "autosizeText";
    public const string AutosizeTitle = "Autosize Text Box";
    public const string AcceptDraftFunction = "acceptDraft";
    public const string DiscardDraftFunction = "discardDraft";
    public const string ReviewDraftFunction = "reviewDraft";

    /// <summary>Whether a selection holds a text box or callout.</summary>
    public static bool HasTextBox(IEnumerable<JsonObject> markups) =>
        markups.Any(m => Markup.Type(m) is "text" or "callout");

    /// <summary>Whether a selection holds an assistant's unreviewed markup.</summary>
    public static bool HasDraft(IEnumerable<JsonObject> markups) =>
        markups.Any(m => m["draft"] is JsonObject);

    /// <summary>
    /// Short builder for the tables below. A null also becomes an empty array, so Also is never
    /// null, and separator puts a separator before the entry.
    /// </summary>
    private static EditCommand C(string id, string menu, string submenu, string title, string function,
                                 object arg, EditNeeds needs, string keys = "", string gtk = "",
                                 bool separator = false, bool special = false, bool builtin = false, string[] also = null)
        => new(id, menu, submenu, title, function, arg, needs, keys, gtk)
        {
            SeparatorBefore = separator,
            Special = special,
            Builtin = builtin,
            Also = also ?? [],
        };

    /// <summary>
    /// A linear search over All, in All's order. It returns null for an unknown id.
    /// </summary>
    public static EditCommand Find(string id) => All.FirstOrDefault(c => c.Id == id);

    /// <summary>The submenus a section's entries file under, in order of first use.</summary>
    public static IReadOnlyList<string> Submenus(IEnumerable<EditCommand> section) =>
        [.. section.Select(c => c.Submenu).Where(s => s.Length > 0).Distinct()];

    /// <summary>A section's entries filed under one submenu, in their order.</summary>
    public static IReadOnlyList<EditCommand> InSubmenu(IEnumerable<EditCommand> section, string submenu) =>
        [.. section.Where(c => c.Submenu == submenu)];

    /// <summary>Whether a markup's kind has a tool to reset.</summary>
    public static bool HasTool(string type) =>
        type.Length > 0 && Tools.Find(type) is { Creates: true };

    /// <summary>
    /// The license and readiness gate comes first. The default arm covers Selection and needs one
    /// markup. Document is on with nothing selected. For example, a Three command with Selected 2
    /// is off.
    /// </summary>
    public static bool Enabled(EditCommand command, EditContext context)
    {
        if (!(context.Pro && context.Ready)) return false;
        return command.Needs switch
        {
            EditNeeds.Two => context.Selected >= 2,
            EditNeeds.Three => context.Selected >= 3,
            EditNeeds.Grouped => context.AnyGrouped,
            EditNeeds.CopiedStyle => context.Selected >= 1 && context.StyleCopied,
            EditNeeds.ToolMarkup => context.Selected >= 1 && context.SameTool,
            EditNeeds.ToolToReset => context.ResetTool.Length > 0,
            EditNeeds.TextBox => context.Selected >= 1 && context.AnyTextBox,
            EditNeeds.Draft => context.Selected >= 1 && context.AnyDraft,
            EditNeeds.Document => true,
            EditNeeds.MovedLabel => context.Selected >= 1 && context.AnyMovedLabel,
            EditNeeds.TextStyle => context.TextStyle.Can(command.Argument as string ?? ""),
            _ => context.Selected >= 1,
        };
    }

    /// <summary>
    /// Only text-style entries can show a check, and only while the text style is enabled and
    /// reports that argument as on. A non-string argument is read as "".
    /// </summary>
    public static bool Checked(EditCommand command, EditContext context) =>
        command.Needs == EditNeeds.TextStyle && context.TextStyle.Enabled &&
        context.TextStyle.On(command.Argument as string ?? "");

    /// <summary>The tooltip for the menu's entries: why they are off without a license.</summary>
    public static string Tooltip(bool pro) => pro ? null : ProTip;

    /// <summary>
    /// The order of the tests matters. No license gives ProTip even when not ready. Not ready, or
    /// already enabled, gives null, so no reason is shown.
    /// </summary>
    public static string Why(EditCommand command, EditContext context)
    {
        if (!context.Pro) return ProTip;
        if (!context.Ready) return null;
        if (Enabled(command, context)) return null;
        // Mirrors Enabled's switch. When a need has two or three causes, the selection count picks
        // the message. For example, ToolMarkup with Selected 3 gives "Select markups of one
        // kind.", and with Selected 1 it means that markup's kind has no tool.
        return command.Needs switch
        {
            EditNeeds.Two => "Select two or more markups.",
            EditNeeds.Three => "Select three or more markups.",
            EditNeeds.Grouped => "Select a grouped markup.",
            EditNeeds.CopiedStyle => context.Selected < 1 ? "Select a markup." : "Copy a style first (Markups ▸ Copy Style).",
            EditNeeds.ToolMarkup => context.Selected < 1 ? "Select a markup." : context.Selected > 1 ? "Select markups of one kind." : "This kind of markup has no tool.",
            EditNeeds.ToolToReset => context.Selected > 1 ? "Select markups of one kind." : "Select a markup or choose a drawing tool.",
            EditNeeds.TextBox => "Select a text box or callout.",
            EditNeeds.Draft => "Select a markup of an assistant's draft.",
            EditNeeds.MovedLabel => "Select a measurement whose value you moved.",
            EditNeeds.TextStyle => "Select a text box or callout, or type in one.",
            _ => "Select a markup.",
        };
    }

    /// <summary>
    /// kind is one of the argument strings the Arrange entries carry, such as "front" or "back".
    /// </summary>
    public static string ArrangeScript(string kind) => Js.Call(ArrangeFunction, kind);

    /// <summary>The kind an Arrange entry runs.</summary>
    public static string ArrangeKind(bool toTop) => toTop ? "front" : "back";

    /// <summary>
    /// true gives "type" and false gives "similar", the same arguments as the two Selecting
    /// entries.
    /// </summary>
    public static string SelectScript(bool sameType) => Js.Call(SimilarFunction, sameType ? "type" : "similar");

    // ---- Style -------------------------------------------------------------------
    // The clipboard lives in C# rather than page memory: a style copied must survive
    // opening another file.

    public static string CopyStyleExpression => Js.Value(CopyStyleFunction);

    /// <summary>
    /// Built with Js.Value rather than Js.Call, so no argument goes with it, unlike the scripts
    /// below.
    /// </summary>
    public static string ToolStyleExpression => Js.Value(ToolStyleFunction);

    public static string LayersExpression => Js.Value(LayersFunction);

    /// <summary>
    /// The copied markup object is passed whole as the call's argument.
    /// </summary>
    public static string PasteStyleScript(JsonObject copied) => Js.Call(PasteStyleFunction, copied);

    /// <summary>
    /// The name is trimmed before it is passed. A null name would throw here.
    /// </summary>
    public static string MoveToLayerScript(string name) => Js.Call(LayerFunction, name.Trim());

    /// <summary>
    /// The bring-front and send-back entries are marked builtin and have no shortcut. The forward
    /// and backward steps have a shortcut in two forms: the keys text and the GTK accelerator
    /// string.
    /// </summary>
    public static readonly IReadOnlyList<EditCommand> Arrange =
    [
        C("bring-front",  MarkupsMenu, ArrangeMenu, "Bring to Front",   ArrangeFunction, "front",    EditNeeds.Selection, builtin: true),
        C("bring-forward", MarkupsMenu, ArrangeMenu, "Bring Forward",    ArrangeFunction, "forward",  EditNeeds.Selection, "Ctrl+]", "<Control>bracketright"),
        C("send-backward", MarkupsMenu, ArrangeMenu, "Send Backward",    ArrangeFunction, "backward", EditNeeds.Selection, "Ctrl+[", "<Control>bracketleft"),
        C("send-back",    MarkupsMenu, ArrangeMenu, "Send to Back",     ArrangeFunction, "back",     EditNeeds.Selection, builtin: true),
    ];

    /// <summary>Grouping, Align, Distribute, Match and Rotate, then the other commands
    /// that work on a selection.</summary>
    public static readonly IReadOnlyList<EditCommand> Arranging =
    [
        C("group",   MarkupsMenu, "", "Group",    GroupFunction,   null, EditNeeds.Two,     "Ctrl+J", "<Control>j"),
        C("ungroup", MarkupsMenu, "", "Ungroup",  UngroupFunction, null, EditNeeds.Grouped, "Ctrl+Shift+J", "<Control><Shift>j"),

        C("align-left",   MarkupsMenu, AlignMenu, "Left",   AlignFunction, "left",   EditNeeds.Two),
        C("align-centre", MarkupsMenu, AlignMenu, "Centre", AlignFunction, "centre", EditNeeds.Two),
        C("align-right",  MarkupsMenu, AlignMenu, "Right",  AlignFunction, "right",  EditNeeds.Two),
        C("align-top",    MarkupsMenu, AlignMenu, "Top",    AlignFunction, "top",    EditNeeds.Two, separator: true),
        C("align-middle", MarkupsMenu, AlignMenu, "Middle", AlignFunction, "middle", EditNeeds.Two),
        C("align-bottom", MarkupsMenu, AlignMenu, "Bottom", AlignFunction, "bottom", EditNeeds.Two),

        C("distribute-horizontal", MarkupsMenu, DistributeMenu, "Horizontally", DistributeFunction, "horizontal", EditNeeds.Three),
        C("distribute-vertical",   MarkupsMenu, DistributeMenu, "Vertically",   DistributeFunction, "vertical",   EditNeeds.Three),

        C("match-width",  MarkupsMenu, MatchMenu, "Width",  MatchFunction, "width",  EditNeeds.Two),
        C("match-height", MarkupsMenu, MatchMenu, "Height", MatchFunction, "height", EditNeeds.Two),
        C("match-size",   MarkupsMenu, MatchMenu, "Size",   MatchFunction, "size",   EditNeeds.Two),

        C("rotate-90",      MarkupsMenu, RotateMenu, "90° Clockwise",        RotateFunction, 90,    EditNeeds.Selection),
        C("rotate-minus-90", MarkupsMenu, RotateMenu, "90° Counter-clockwise", RotateFunction, -90,   EditNeeds.Selection),
        C("rotate-180",     MarkupsMenu, RotateMenu, "180°",                RotateFunction, 180,   EditNeeds.Selection),
        C("flip-horizontal", MarkupsMenu, RotateMenu, "Flip Horizontal",     FlipFunction, "horizontal", EditNeeds.Selection, separator: true),
        C("flip-vertical",  MarkupsMenu, RotateMenu, "Flip Vertical",       FlipFunction, "vertical",   EditNeeds.Selection),

        C("offset", MarkupsMenu, "", "Offset…", OffsetFunction, null, EditNeeds.Selection, "Ctrl+Alt+O", "<Control><Alt>o"),

        C("autosize-text", MarkupsMenu, "", AutosizeTitle, AutosizeFunction, null, EditNeeds.TextBox, "Alt+Z", "<Alt>z"),
        C("reset-label", MarkupsMenu, "", "Reset Label Position", "resetLabelPosition", null, EditNeeds.MovedLabel),

        C("text-bold",      MarkupsMenu, "Text Style", "Bold",          "toggleTextStyle", "bold",      EditNeeds.TextStyle, "Ctrl+B", "<Control>b"),
        C("text-italic",    MarkupsMenu, "Text Style", "Italic",        "toggleTextStyle", "italic",    EditNeeds.TextStyle, "Ctrl+I", "<Control>i"),
        C("text-underline", MarkupsMenu, "Text Style", "Underline",     "toggleTextStyle", "underline", EditNeeds.TextStyle, "Ctrl+U", "<Control>u"),
        C("text-strike",    MarkupsMenu, "Text Style", "Strikethrough", "toggleTextStyle", "strike",    EditNeeds.TextStyle),

        C("accept-draft",  MarkupsMenu, "", "Accept Draft Markups",  AcceptDraftFunction,  "selection", EditNeeds.Draft, separator: true),
        C("discard-draft", MarkupsMenu, "", "Discard Draft Markups", DiscardDraftFunction, "selection", EditNeeds.Draft),
        C("review-draft",  MarkupsMenu, "", "Review Draft",          ReviewDraftFunction,  null,        EditNeeds.Document),
    ];

    /// <summary>Transfers a style between markups, never changes an arrangement, so it
    /// reads as a section of its own.</summary>
    public static readonly IReadOnlyList<EditCommand> Styling =
    [
        C("copy-style", MarkupsMenu, "", "Copy Style", CopyStyleFunction, null, EditNeeds.Selection,
          "Ctrl+Alt+C", "<Control><Alt>c", special: true),
        C("paste-style", MarkupsMenu, "", "Paste Style", PasteStyleFunction, null, EditNeeds.CopiedStyle,
          "Ctrl+Alt+V", "<Control><Alt>v", special: true),
        // Sets the defaults the next markup of this kind is drawn with.
        C("set-tool-default", MarkupsMenu, "", "Set as Default for Tool", ToolStyleFunction, null,
          EditNeeds.ToolMarkup, special: true),
        C("reset-tool-default", MarkupsMenu, "", "Reset Tool Defaults", ResetToolStyleFunction, null,
          EditNeeds.ToolToReset, special: true),
        C("move-to-layer", MarkupsMenu, "", "Move to Layer…", LayerFunction, null,
          EditNeeds.Selection, special: true, also: [LayersFunction]),
    ];

    /// <summary>
    /// Filed under the Edit menu rather than Markups. Their arguments match what SelectScript
    /// produces.
    /// </summary>
    public static readonly IReadOnlyList<EditCommand> Selecting =
    [
        C("select-similar", EditMenu, "", "Select Similar", SimilarFunction, "similar", EditNeeds.Selection),
        C("select-type", EditMenu, "", "Select All of This Type on Sheet", SimilarFunction, "type", EditNeeds.Selection),
    ];

    /// <summary>
    /// All is the order Find searches in. MarkupsSections leaves out Arrange and Selecting, so
    /// those two lists are presented somewhere else.
    /// </summary>
    public static readonly IReadOnlyList<EditCommand> All = [.. Arrange, .. Arranging, .. Styling, .. Selecting];

    /// <summary>The Markups menu's sections, separated from each other.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<EditCommand>> MarkupsSections = [Arranging, Styling];
}

/// <summary>
/// The clipboard behind Markups ▸ Copy Style and Paste Style. Held by the app rather
/// than by a page, since the whole reason for copying a style is to carry it to another
/// file, and a page is replaced when one is opened.
/// </summary>
internal static class StyleClipboard
{
    /// <summary>
    /// Guards _copied, since reads and writes may come from different threads.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// The validated markup object itself, or null when nothing is copied. It is only replaced
    /// whole, never changed in place.
    /// </summary>
    private static JsonObject _copied;

    /// <summary>A copy, so the caller can't change what is held. Null when nothing has
    /// been copied.</summary>
    public static JsonObject Copied
    {
        // Clones inside the lock, so each caller gets its own copy. Changes to that copy never
        // reach what is held.
        get { lock (Lock) return _copied == null ? null : (JsonObject)_copied.DeepClone(); }
    }

    /// <summary>
    /// Reads through Copied, so it takes the lock and builds a clone just to test for null.
    /// </summary>
    public static bool Has => Copied != null;

    /// <summary>Takes the serialisation of a copied markup. Refuses one without a type
    /// and a style rather than holding it and pasting nothing later.</summary>
    public static bool Set(string json)
    {
        // Parse does the checking. On refusal, the style held before is kept unchanged.
        JsonObject style = Parse(json);
        if (style == null) return false;
        lock (Lock) _copied = style;
        return true;
    }

    /// <summary>
    /// Afterward, Copied returns null and Has is false until Set succeeds again.
    /// </summary>
    public static void Clear() { lock (Lock) _copied = null; }

    /// <summary>
    /// Keeps the whole markup, not only its style. It needs a JSON object with a non-empty string
    /// "type" and an object "style". For example, {"type":"line","style":{}} is accepted.
    /// {"type":"","style":{}}, a numeric type, or an array at the top level returns null.
    /// </summary>
    public static JsonObject Parse(string json)
    {
        // Null, empty or all-whitespace input returns null before any parsing.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // TryGetValue fails for a type that is a number or a bool, so only string types pass.
            return JsonNode.Parse(json) is JsonObject { } markup
                && markup["type"] is JsonValue type && type.TryGetValue(out string t) && t.Length > 0
                && markup["style"] is JsonObject
                ? markup 
                : null;
        }
        catch (JsonException) { return null; }
    }
}
