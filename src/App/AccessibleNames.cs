// The accessible names given to controls across the app, in one place instead of
// a string beside each control.
namespace Allelin;

/// <summary>
/// Keeps all the accessible names in one static table and offers For to pick out one window's
/// entries. For compares the owner with the == operator, so a window's name must match its entries
/// exactly, case included. An owner with no entries, or a null owner, gives an empty sequence
/// rather than an error. The result is a lazy LINQ query: each enumeration scans all 58 entries
/// again.
/// </summary>
internal static class AccessibleNames
{
    /// <summary>
    /// The second argument is the control's field name within its window, and field names repeat
    /// across windows: _choice appears under ExcelOptionsDialog and ChangesSincePrompt, _title
    /// under LegendDialog and StampDialog, and _name under several. A control is therefore only
    /// identified by window and field together. Most entries pass null as the last argument; the
    /// few that pass text give a longer hint, such as the threshold entry saying which way to move
    /// it. Naming a new control means adding one line here under its window's name.
    /// </summary>
    public static readonly IReadOnlyList<NameEntry> All = new NameEntry[]
    {
        new("CalibrateDialog", "_length", "Known length", null),
        new("CalibrateDialog", "_unit", "Unit", null),
        new("SetScaleForm", "_preset", "Scale", null),
        new("SetScaleForm", "_paper", "Paper length", null),
        new("SetScaleForm", "_paperUnit", "Paper unit", null),
        new("SetScaleForm", "_worldUnit", "Real-world unit", null),
        new("SetScaleForm", "_precision", "Precision", null),

        // Sheets
        new("HeadersDialog", "_batesStart", "Bates start", null),
        new("HeadersDialog", "_from", "From sheet", null),

        new("LicenseForm", "_keyBox", "License key", "Paste the key from your purchase email"),
        new("UpdateForm", "_notes", "Release notes", null),

        new("SettingsForm", "_author", "Author name", "Shown on markups you add"),
        new("SettingsForm", "_toolList", "Tools", "Choose a tool to edit its default style"),
        new("SettingsForm", "_styleBox", "Default style", "The tool's default style as JSON"),

        new("ColumnsDialog", "_add", "Add a column", null),

        new("ExcelOptionsDialog", "_choice", "Take-off layout", "Which markups go in the workbook and how they are grouped"),

        new("ExportMarkupsDialog", "_format", "Format", null),
        new("ExportMarkupsDialog", "_scope", "Markups", null),
        new("ChangesSincePrompt", "_choice", "Changes since", null),
        new("ChangesSincePrompt", "_picker", "Date and time", null),
        new("LegendDialog", "_title", "Title", null),
        new("LegendDialog", "_group", "Group by", null),
        new("LegendDialog", "_scope", "Scope", null),
        new("MoveToDialog", "_where", "Move to", null),
        new("RevisionEntryForm", "_number", "Revision", null),
        new("RevisionEntryForm", "_date", "Date", null),
        new("RevisionEntryForm", "_description", "Description", null),
        new("SequenceDialog", "_name", "Name", null),
        new("SequenceDialog", "_prefix", "Prefix", null),
        new("SequenceDialog", "_start", "Start at", null),
        new("SequenceDialog", "_step", "Step", null),
        new("SequenceDialog", "_padding", "Digits", null),
        new("SequenceDialog", "_format", "Format", null),
        new("SequenceDialog", "_kind", "Kind", null),
        new("StampDialog", "_title", "Title", null),
        new("StampDialog", "_subtitle", "Subtitle", null),
        new("StampDialog", "_shape", "Shape", null),
        new("StampDialog", "_colour", "Colour", null),
        new("ConnectDocumentDialog", "_project", "Project", null),
        new("ConnectDocumentDialog", "_path", "Document", null),

        // Profiles
        new("ExportProfileDialog", "_name", "Profile name", null),
        new("ImportProfileDialog", "_toolMode", "Tool sets: replace or merge", null),
        new("ImportProfileDialog", "_columnMode", "Custom columns: replace or merge", null),
        new("ImportProfileDialog", "_shortcutMode", "Keyboard shortcuts: replace or merge", null),
        new("ImportProfileDialog", "_viewMode", "Markups List views: replace or merge", null),
        new("SignatureDialog", "_name", "Name", null),
        new("SignatureDialog", "_face", "Handwriting style", null),
        new("SignatureDialog", "_threshold", "Threshold", "Raise it to drop more of the paper; lower it to keep fainter ink"),
        new("SignatureDialog", "_withInitials", "Also make initials", null),
        new("ShortcutsForm", "_search", "Search commands or keys", null),
        new("ToolChestManagerForm", "_name", "Name", null),
        new("ToolChestManagerForm", "_subject", "Subject", null),
        new("ToolChestManagerForm", "_comment", "Comment", null),

        // Save
        new("CloudPickerForm", "_tree", "Accounts and places", null),
        new("CloudPickerForm", "_list", "Files and folders", null),
        new("CloudPickerForm", "_search", "Filter this folder by name", null),
        new("CloudPickerForm", "_name", "File name", null),

        // Saved Views
        new("MainForm", "_bookmarkEdit", "Bookmark name", null),
    };

    /// The entries for one dialog, by the name the windows use for themselves.
    public static IEnumerable<NameEntry> For(string owner) =>
        All.Where(e => e.Owner == owner);
}
