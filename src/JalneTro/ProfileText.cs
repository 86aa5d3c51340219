using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Texts the Profiles menu, its manager and the profile dialogs show, in one place.</summary>
internal static class ProfileText
{
    // The File menu submenu and its items.
    public const string MenuTitle = "Profiles";
    public const string ExportMenu = "Export Profile…";
    public const string ImportMenu = "Import Profile…";
    public const string ManageMenu = "Manage Profiles…";
    public const string AddColumnsMenu = "Add Profile Columns to Document";
    public const string NoSavedProfiles = "No Saved Profiles";

    // Export chooser.
    public const string ExportTitle = "Export Profile";
    public const string ExportInfo = "Your tool sets, stamps, custom columns, layout, defaults, units and status values, in one file to share with your office.";
    public const string NameLabel = "Name:";
    public const string FirmLabel = "Firm:";
    public const string FirmPlaceholder = "Your firm's name";
    public const string IncludeSignatures = "Include signatures (their pictures)";
    public const string SignaturesNote = "Without it, only the signatures' names go in the file.";
    public const string ExportButton = "Export…";
    public const string SaveMessage = "Share this file, or put it on the office drive and set it as the firm profile in Settings.";
    public const string ExportFailedTitle = "Couldn't export the profile";
    public const string FileFilter = "JalneTro profiles (*.allelin-profile.json)|*.allelin-profile.json|JSON files (*.json)|*.json";

    // Import chooser.
    public const string ImportMessage = "Choose a JalneTro profile (.allelin-profile.json) or a Revu profile (.bpx).";
    public const string ImportFilter = "Profiles (*.allelin-profile.json;*.bpx)|*.allelin-profile.json;*.json;*.bpx"
        + "|JalneTro profiles (*.allelin-profile.json)|*.allelin-profile.json"
        + "|Revu profiles (*.bpx)|*.bpx"
        + "|All files|*.*";
    public static string ImportTitle(string name) => "Import “" + name + "”";
    public static string ImportInfo(JsonObject p, System.Globalization.CultureInfo culture)
    {
        var firm = ProfileFile.Firm(p);
        var exported = System.DateTimeOffset.TryParse(Markup.Text(p, "exported"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var when);
        var credit = string.Join(", ", new[]
        {
            firm.Length == 0 ? null : "From " + firm,
            exported ? "exported " + HistoryText.When(when, culture) : null,
        }.Where(s => s != null));
        var about = (credit.Length > 0 ? credit + ". " : "") + "Your current setup is kept as the profile “Previous Settings”.";
        var bridge = RevuProfile.Summary(p); // "" for a profile without a Revu section
        return bridge is { Length: > 0 } ? about + "\n\n" + bridge : about;
    }
    public const string ImportButton = "Import";
    public const string ImportFailedTitle = "Couldn't import the profile";
    public static string ImportedTitle(string name) => "Imported “" + name + "”";
    public static string ImportedBody(IEnumerable<string> report) =>
        string.Join("\n", report) + "\n\nLayout changes apply to new windows.";

    // Merge help shown under the radios.
    public const string Replace = "Replace";
    public const string Merge = "Merge";
    public const string ToolsModeTip = "Replace: your tool sets become the profile's (stamps and signatures stay). Merge: yours stay, the profile's new tools are added.";
    public const string ShortcutsModeTip = "Replace: only the profile's shortcut changes. Merge: your changes stay, the profile's win where both change a command.";
    public const string ViewsModeTip = "Replace: the profile's Markups List views only. Merge: the profile's views first, then yours with other names.";
    // Columns merge like views: your own columns stay where the profile has the same name.
    public const string ColumnsModeTip = "Replace: the profile's columns only. Merge: your profile columns stay, new names are added.";
    public const string LayoutNote = "Layout changes apply to new windows.";

    // Switch confirmation.
    public static string SwitchTitle(string name) => "Switch to “" + name + "”?";
    public static readonly string SwitchBody = "Its tool sets, stamps, columns, layout, defaults and status values replace yours (your signatures stay). Your current setup is kept as “Previous Settings”.";
    public const string SwitchButton = "Switch";
    public const string CouldntReadTitle = "Couldn't read the profile";

    // Add profile columns.
    public const string HasEveryColumnTitle = "The document has every profile column already";

    // The Profiles manager.
    public const string ManagerTitle = "Profiles";
    public const string ProfileColumn = "Profile";
    public const string FirmColumn = "Firm";
    public const string ModifiedColumn = "Modified";
    public const string ActiveMark = "✓";
    public static string RevealTitle(bool windows) => windows ? "Show in Explorer" : "Show in Files";
    public const string NewFromCurrent = "New from Current…";
    public const string Duplicate = "Duplicate";
    public const string Rename = "Rename…";
    public const string Delete = "Delete";
    public const string SetActive = "Set Active";
    public const string NewFromCurrentTip = "Save your current tool sets, columns and settings as a profile";
    public const string SetActiveTip = "Apply this profile (your current setup is kept as Previous Settings)";
    public const string SelectProfileTip = "Select a profile";
    public const string NewPrompt = "Save the current setup as a profile";
    public static string RenamePrompt(string name) => "Rename “" + name + "”";
    public static string DeleteTitle(string name) => "Delete the profile “" + name + "”?";
    public static string DeleteBody(bool recycle) =>
        (recycle ? "The file goes to the " + (System.OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash") + ". " : "The file is deleted. ")
        + "Your current settings stay as they are.";
    public static string ManagerStatus(string active, string firm, string firmPath, string folder) =>
        "Active: " + (Description(active, firm) ?? "none")
        + (string.IsNullOrEmpty(firmPath) ? "" : "  ·  Firm profile: " + firmPath) + "  ·  " + folder;

    /// <summary>The active profile credited to its firm, or <c>null</c> with none: the name and the firm,
    /// whichever are set, joined by a dot.</summary>
    public static string? Description(string? name, string? firm)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return string.Join(" · ", new[] { name, firm }.Where(s => !string.IsNullOrEmpty(s)));
    }
    /// <summary>The Clear button's tooltip: it stops following a set firm profile, and says so when none is.</summary>
    public static string ClearTip(string firmPath) => string.IsNullOrEmpty(firmPath) ? ClearTipNone : ClearTipSet;
    public const string ClearTipSet = "Stop following the firm profile";
    public const string ClearTipNone = "No firm profile is set";
    /// <summary>Empty readouts draw muted.</summary>
    public static bool ReadoutMuted(string value) => string.IsNullOrEmpty(value);
    /// <summary>The Settings firm profile's path as the readout shows it: <c>~</c> for the user's folder when
    /// abbreviating, and <see cref="NoFirmProfile"/> when nothing is set.</summary>
    public static string FirmPathText(string path, string home, bool abbreviate)
    {
        if (string.IsNullOrEmpty(path)) return NoFirmProfile;
        if (abbreviate && home.Length > 0 && (path == home || path.StartsWith(home.TrimEnd('/') + "/", StringComparison.Ordinal)))
            return "~" + path[home.TrimEnd('/').Length..];
        return path;
    }
    // The card's profile line: the active profile, credited to its firm when set.
    public static string? WelcomeLabel(string? name, string? firm)
    {
        var credited = Description(name, firm);
        return credited is null ? null : "Profile: " + credited;
    }
    // The Settings page's profile rows.
    public const string SettingsProfileLabel = "Profile:";
    public const string SettingsFirmLabel = "Firm profile:";
    // Each row's text when nothing is set.
    public const string NoActiveProfile = "None (File ▸ Profiles)";
    public const string NoFirmProfile = "None";
    public const string Choose = "Choose…";
    public const string Clear = "Clear";
    /// <summary>A part count with its noun, pluralised: "1 tool set", "3 tool sets".</summary>
    public static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";
    public const string ChooseTip = "A profile on a shared drive: JalneTro reads it again at launch whenever it has changed";
    public const string ChooseMessage = "Choose the firm's profile on the shared drive. It is applied now and again whenever it changes.";
    public const string CouldntReadFirmTitle = "Couldn't read the firm profile";
}
