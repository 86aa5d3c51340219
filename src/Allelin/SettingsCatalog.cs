using System.Windows.Forms;

namespace Allelin;

/// <summary>The one list Allelin's settings are known by.</summary>
/// <remarks>
/// <para>An entry is the setting's <b>identity</b> — its id, its label, and where
/// it lives — plus, for an on/off setting, how to read its value.</para>
/// <para>It holds no control. Find matches an entry's names against the labels a
/// pane shows, so each platform keeps its own controls and the catalogue stays
/// the one list they share.</para>
/// </remarks>
/// <param name="Pane">The settings pane the setting lives on — Find jumps here.</param>
/// <param name="Find">
/// Alternate names Find answers to. For a toggle this is also what it is called in
/// its sentence, so "Check spelling while typing" is also a way to search for
/// spelling. Each name is normalized before it is matched, so a trailing colon
/// does not stop a match.
/// </param>
/// <param name="Keywords">
/// Extra words to match underneath, never shown.
/// </param>
/// <param name="On">
/// The on/off read, written next to the setting it reads. Not every setting has
/// one: a choice among named options has none.
/// </param>
/// <param name="Cloud">
/// Whether the setting belongs to the cloud features; such an entry is left out
/// wherever cloud features are not shown.
/// </param>
internal sealed record SettingEntry(
    string Id, string Label, SettingsPane Pane, params string[] Find)
{
    public string Keywords { get; init; } = "";
    /// <summary>Where the setting exists at all.</summary>
    public SettingPlatforms Platforms { get; init; } = SettingPlatforms.Both;
    public Func<bool>? On { get; init; }
    public bool Cloud { get; init; }
}

internal static class SettingsCatalog
{
    /// <summary>How long Find holds a result's highlight, in milliseconds.</summary>
    public const int HighlightMs = 1600;

    public static string WindowTitle => OperatingSystem.IsWindows() ? "Options" : "Settings";

    /// <summary>The pane's name, as its button row shows it — never a second vocabulary.</summary>
    public static string PaneTitle(SettingsPane pane) => pane switch
    {
        SettingsPane.General         => "General",
        SettingsPane.Tools           => "Tools",
        SettingsPane.AiAssistants    => "AI Assistants",
        _                            => "Connected Accounts",
    };

    /// <summary>"Options ▸ General" — the window, the pane, resolved when asked
    /// so the path survives a rename.</summary>
    public static string PathOf(SettingEntry e) => WindowTitle + " ▸ " + PaneTitle(e.Pane);

    /// <summary>Entries that apply on <paramref name="platform"/>, minus cloud ones
    /// unless <paramref name="cloud"/> is set. Pass <c>CloudFeature.Shown</c> for
    /// <paramref name="cloud"/>.</summary>
    public static IEnumerable<SettingEntry> For(SettingPlatforms platform, bool cloud) =>
        All.Where(e => (e.Platforms & platform) != 0 && (cloud || !e.Cloud));

    public static IEnumerable<SettingEntry> Shown =>
        For(OperatingSystem.IsWindows() ? SettingPlatforms.Windows : SettingPlatforms.Linux,
            CloudFeature.Shown);

    /// <summary>Finds an entry by id, wherever it lives — every settings window sees
    /// the same catalogue.</summary>
    public static SettingEntry? ById(string id) => All.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// Cleans a label for matching.
    /// </summary>
    /// <remarks>
    /// Strip what Windows uses for presentation and no search wants:
    /// <list type="bullet">
    ///   <item>mnemonic notation, and an escaped <c>&amp;amp;</c> back to <c>&amp;</c>.
    ///   Without this, "Profile" never equals <c>"Profile:"</c>.</item>
    ///   <item>a trailing colon, period or ellipsis — both state "there's more
    ///   here," which a search box already says.</item>
    /// </list>
    /// Runs of spaces collapse to one, and the result is lower case.
    /// </remarks>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Mnemonics and decoration are presentation, and Find does not improve by
        // inheriting either.
        var cleaned = PaletteCatalog.Clean(text).Replace("&amp;", "&", StringComparison.Ordinal).Trim();
        cleaned = cleaned.TrimEnd(':', '…', '.', ' ');
        return string.Join(" ", cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                     .ToLowerInvariant();
    }

    /// <summary>
    /// The one ranking Find uses to pick the view that shows <paramref name="entry"/>.
    /// For each of the entry's Find names in turn: an exact match first — searching
    /// <i>profile</i> reaches <b>Profile</b>, not <b>Firm profile</b> — then a text
    /// that begins with the name as a whole word. Nothing matches loosely.
    /// </summary>
    public static T? Pick<T>(SettingEntry entry, IEnumerable<(T view, string text)> candidates)
        where T : class
    {
        var all = candidates.Select(c => (view: c.view, text: Normalize(c.text)))
                            .Where(c => c.text.Length > 0)
                            .ToList();
        foreach (string find in entry.Find.Select(Normalize).Where(f => f.Length > 0))
        {
            // Exact first, then whole words — a search never wanders past Find's list.
            var exact = all.FirstOrDefault(c => c.text == find);
            if (exact.view is not null) return exact.view;
            var phrase = all.FirstOrDefault(c => c.text.StartsWith(find + " ", StringComparison.Ordinal)
                                              || c.text.StartsWith(find + "(", StringComparison.Ordinal));
            if (phrase.view is not null) return phrase.view;
        }
        return null;
    }

    // Labels are the window's own words. Cloud names the concept, never a provider.
    public static readonly IReadOnlyList<SettingEntry> All = new SettingEntry[]
    {
        new("theme",         "Appearance",       SettingsPane.General,
            "Appearance", "Theme")
        { Keywords = "theme dark light mode colours match system" },

        new("author",        "Author name",      SettingsPane.General,
            "Author name")
        { Keywords = "markups name who" },
        new("authorShownAs", "Author shown as",  SettingsPane.General,
            "Author shown as:")
        { Keywords = "initials full name" },

        new("defaultScale",  "Default scale",    SettingsPane.General,
            "Default scale")
        { Keywords = "measure measurement units" },
        new("precision",     "Precision",        SettingsPane.General,
            "Precision")
        { Keywords = "measure decimals fractions", Platforms = SettingPlatforms.Windows },

        new("autosave",      "Autosave",         SettingsPane.General,
            "Autosave")
        { Keywords = "unsaved changes recover" },
        new("compactFiles",  "Compact files",    SettingsPane.General,
            "Compact files")
        { Keywords = "file size saves" },

        new("rightColumn",   "Right column",     SettingsPane.General,
            "Right column")
        { Keywords = "properties markups list order panels" },
        new("panelRows",     "Panel rows",       SettingsPane.General,
            "Panel rows")
        { Keywords = "compact comfortable density panels" },

        new("wheelMode",     "Mouse wheel",      SettingsPane.General,
            "Mouse wheel")
        { Keywords = "scroll wheel zoom pan zooms scrolls" },

        new("ocrAutomatic",
            "Recognize text on scanned sheets automatically", SettingsPane.General,
            "Recognize text on scanned sheets automatically",
            "Scanned sheets")
        { Keywords = "scanned sheets ocr title block", On = () => AppSettings.OcrAutomatic },
        new("reopenDocuments",
            "Reopen documents from last session", SettingsPane.General,
            "Reopen documents from last session")
        { Keywords = "session launch start", On = () => AppSettings.ReopenDocuments },
        new("openInTabs",    "Open documents in tabs", SettingsPane.General,
            "Open documents in tabs")
        { Keywords = "tabs windows", On = () => AppSettings.OpenInTabs },
        new("checkSpelling",  "Check spelling while typing", SettingsPane.General,
            "Check spelling while typing")
        { Keywords = "spell checker editing", On = () => AppSettings.CheckSpelling },
        new("autoCheckUpdates", "Automatically check for updates", SettingsPane.General,
            "Automatically check for updates")
        { Keywords = "updates new version", On = () => AppSettings.AutoCheckUpdates },
        new("shareUsageStatistics", "Share usage statistics", SettingsPane.General,
            "Share usage statistics")
        { Keywords = "privacy analytics", On = () => AppSettings.ShareUsageStatistics },
        new("profile",       "Profile",          SettingsPane.General,
            "Profile:")
        { Keywords = "profiles office tool sets" },
        new("firmProfile",   "Firm profile",     SettingsPane.General,
            "Firm profile:")
        { Keywords = "profiles office shared drive" },
        new("shortcuts",     "Keyboard shortcuts", SettingsPane.General,
            "Keyboard", "Shortcuts")
        { Keywords = "keys keyboard" },
        new("standards",     "Standards",        SettingsPane.General,
            "Standards:")
        { Keywords = "firm standard locked" },
        new("toolStyles",    "Tool default styles", SettingsPane.Tools)
        { Keywords = "tools style colour line width opacity fill defaults" },

        new("aiAssistants",  "AI assistants", SettingsPane.AiAssistants,
            "Assistants")
        { Keywords = "claude mcp read only propose changes" },
        new("aiAssistantsPictures", "Let assistants see sheet pictures", SettingsPane.AiAssistants,
            "Let assistants see sheet pictures")
        { Keywords = "ai claude images", On = () => AppSettings.AiAssistantsPictures },
        new("aiAssistantsFolders", "Assistant folders", SettingsPane.AiAssistants,
            "Folders")
        { Keywords = "ai claude folders" },
        new("aiAssistantsSetup", "Copy assistant setup", SettingsPane.AiAssistants,
            "Copy Setup")
        { Keywords = "ai claude code vs code connect" },

        new("connectedAccounts", "Connected Accounts", SettingsPane.ConnectedAccounts)
        { Keywords = "cloud storage dropbox onedrive google drive sign in", Cloud = true },

        new("touchPlacing", "Place points above the finger", SettingsPane.General,
            "Place points above the finger:", "Touch screen")
        { Keywords = "touch screen finger loupe magnifier offset tablet precise" },

        new("touchLoupePen", "Show the loupe for a pen too", SettingsPane.General,
            "Show the loupe for a pen too")
        { Keywords = "pen stylus loupe magnifier touch", On = () => AppSettings.TouchLoupePen },

        new("showTips", "Show tips", SettingsPane.General,
            "Show tips", "Tips")
        { Keywords = "hints help tour getting started", On = () => AppSettings.ShowTips },
        new("resetTips", "Reset Tips", SettingsPane.General,
            "Reset Tips")
        { Keywords = "hints tour offer again" },
    };
}
