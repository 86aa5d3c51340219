/*
 * Gathers the user-facing strings of the standards dialogs, settings row and tooltips as
 * constants, alongside small formatters that insert a source or profile name. Most formatters fall
 * back to generic firm-profile wording when the source is null or empty. SectionInfo gets its
 * locked count from StandardRules, and EditTitle takes its text from StandardItems.
 */
using System.Text.Json.Nodes;

namespace Allelin;

// The words the standard's dialogs and readouts show, in one place.
internal static class StandardsText
{
    public const string Caption = "STANDARDS";

    // Option shown for "no standard", and the status a state change leaves behind.
    public const string None = "None";
    public const string Removed = "Standards removed.";

    // Capture and per-item editing: buttons, tooltips, and what they say.
    public const string Edit = "Edit…";
    public const string Capture = "Capture Current Defaults";
    public const string Remove = "Remove Standards";
    public const string ApplyToDocument = "Apply to Document";
    public const string LockedColumn = "Locked";
    public const string StandardColumn = "Standard";
    public const string ValueColumn = "Value";
    public const string EditTip = "Change the selected item";
    public const string CaptureTip = "Put this computer's tool styles, colours, lists, scale, author rule and stamps into the profile's standards";
    public const string RemoveTip = "Take the standards out of this profile";
    public const string ApplyToDocumentTip = "Add the profile's custom columns to the document and give sheets without a scale the default scale";
    public const string CaptureQuestion = "Replace the standards with this computer's current defaults?";
    public const string CaptureInfo = "The locks stay as they are.";
    public const string RemoveQuestion = "Remove the standards from this profile?";
    public const string RemoveInfo = "Seats that use it keep the defaults it wrote, unlocked.";

    public const string DocumentFollows = "The document already follows the standard.";
    public const string NoTools = "No tool styles";
    public const string AuthorShownAs = "Author shown as:";
    public const string FullName = "Full name";
    public const string Initials = "Initials";
    public const string AuthorTip = "How your name is written into new markups and replies";

    // Applying the standards on this computer now.
    public static string ApplyToComputer(bool windows) => windows ? "Apply to This PC" : "Apply to This Computer";
    public static string ApplyToComputerTip => "Write these standards into this computer's settings now";

    public const string SettingsLabel = "Standards:";

    public const string StampsLocked = "The firm's stamps are locked";
    public const string AllowOthers = "Allow values not in the list";
    public const string LockedBox = "Locked";

    // Per-item editing labels and notes.
    public const string PresetLabel = "Preset:";
    public const string TemplateLabel = "Template:";
    public const string Custom = "Custom";
    public const string RemoveTool = "Remove Tool";
    public const string ToolLabel = "Tool:";
    public const string AllelinColours = "JalneTro's Colours";
    public const string DepthUnit = "Depth unit:";
    public const string NoteLocked = "Locked: every seat gets this value and can't change it.";
    public const string NoteDefault = "Not locked: a default each seat may change.";

    /// <summary>
    /// A null or empty source falls back to the generic wording: LockTip(null) gives "Set by the
    /// firm profile", while LockTip("Ops") gives "Set by Ops". StampsLockedInfo builds on this
    /// text.
    /// </summary>
    public static string LockTip(string? source) => "Set by " + (string.IsNullOrEmpty(source) ? "the firm profile" : source);

    // "Standards: <source>".
    public static string? Readout(string? source) =>
        "Standards: " + (string.IsNullOrEmpty(source) ? "firm profile" : source);

    // The section header: the profile being edited and how much is locked.
    public static string SectionInfo(string? profile, JsonObject? s)
    {
        if (profile == null) return "Choose a profile to see its standards.";
        // An empty object reads as "none yet", the same as a missing one, which matches how
        // StandardsState treats empty standards.
        if (s == null || s.Count <= 0)
            return $"of “{profile}” · none yet: Capture Current Defaults or Edit… to start";
        // With 3 locked items in profile P, the header reads "of “P” · 3 locked: enforced on every
        // seat, shown disabled".
        int n = StandardRules.LockedCount(s);
        return $"of “{profile}” · {n} locked: enforced on every seat, shown disabled";
    }

    /// <summary>
    /// Any non-null standards object shows a source, even an empty one; only null shows None. The
    /// fallback is capitalised here because it stands alone as a value.
    /// </summary>
    public static string SettingsValue(JsonObject? current, string? source)
        => current is { } ? (string.IsNullOrEmpty(source) ? "Firm profile" : source!) : None;

    // The reason the stamps are locked.
    public static string StampsLockedInfo(string? source) =>
        LockTip(source) + ": use the stamps in Tools ▸ Stamps and the Tool Chest.";

    // The standard's subject list, as a tooltip.
    public static string SubjectsTip(IReadOnlyList<string> subjects, bool closed, string? source)
        => "Subjects (" + (string.IsNullOrEmpty(source) ? "firm profile" : source!) +
           "): " + string.Join(", ", subjects) + (closed ? ". Only these." : "");

    /// <summary>
    /// With no source the parenthesis is omitted, giving "Include firm standards"; with "Ops" it
    /// gives "Include firm standards (Ops)".
    /// </summary>
    public static string IncludeStandards(string? source) =>
        "Include firm standards" + (string.IsNullOrEmpty(source) ? "" : " (" + source + ")");

    /// <summary>
    /// The presets and templates tooltips use the same firm-profile fallback as the subjects
    /// tooltip.
    /// </summary>
    public static string PresetsTip(string? source) =>
        "The firm's presets (" + (string.IsNullOrEmpty(source) ? "firm profile" : source) + ")";

    public static string TemplatesTip(string? source) =>
        "The firm's legend templates (" + (string.IsNullOrEmpty(source) ? "firm profile" : source) + ")";

    /// <summary>
    /// The title text comes from StandardItems.Title, while the subtitle names the profile being
    /// edited, such as "Standards of “P”".
    /// </summary>
    public static string EditTitle(StandardItem k) => StandardItems.Title(k);
    public static string EditSubtitle(string profile) => "Standards of “" + profile + "”";
}
