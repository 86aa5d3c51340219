/*
 * Keeps the app's preferences in one in-memory Data record, which is loaded from settings.json
 * when the type is initialised and rewritten in full after each change. Properties in every part
 * of this partial class read and write _data. SaveQuiet writes the file through a temporary file
 * and a backup, while Save also lifts a failed-load block and raises Changed. Setting changes can
 * be reported as usage events through Counted and ReportUsage, which stay silent inside a Quietly
 * scope. RestoreDefaults rebuilds the record and carries listed groups of settings across.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Allelin;

/// <summary>Preferences stored on disk, so theme and author name survive restarts.</summary>
internal static partial class AppSettings
{
    /// <summary>Where the app keeps its data on this machine.</summary>
    public const string DataFolderName = "Allelin";
    /// <summary>
    /// Once set, this sink receives usage events directly; until then ReportUsage may queue events
    /// into _usagePending.
    /// </summary>
    static Action<string, IReadOnlyDictionary<string, object>>? _usageSink;
    /// <summary>
    /// Holds events that wait for the sink, at most eight; it becomes null once a sink has taken
    /// them.
    /// </summary>
    static List<(string Event, IReadOnlyDictionary<string, object> Properties)>? _usagePending;
    /// <summary>
    /// Depth of the open Quietly scopes; Counted reports nothing while it is above zero.
    /// </summary>
    static int _quiet;
    static string? _folderForTests;
    const int MaxRecent = 10;
    const int MaxFileStates = 300;
    /// <summary>
    /// Set only when the settings file failed to read twice on I/O or access errors. While it is
    /// set, SaveQuiet writes nothing; Save clears it.
    /// </summary>
    static bool _loadFailed;

    internal static void ReportUsage(string name, IReadOnlyDictionary<string, object> properties,
        bool waitForStart = false)
    {
        // The field is read once, so the check and the call use the same sink.
        var sink = _usageSink;
        if (sink != null) { sink(name, properties); return; }
        // Until a sink is set, only events that ask to wait are queued, and at most eight of them.
        if (!waitForStart) return;
        // The queue is created on first need and reset to null when a sink takes it.
        _usagePending ??= new List<(string, IReadOnlyDictionary<string, object>)>();
        if (_usagePending.Count < 8) _usagePending.Add((name, properties));
    }

    /// <summary>Inside the returned scope, setting changes are not reported as usage.</summary>
    public static IDisposable Quietly()
    {
        // Scopes nest: each one adds a level, and disposing it removes exactly one level, however
        // many times Dispose is called.
        _quiet++;
        return new QuietScope();
    }

    static void Counted(string key, object? value = null)
    {
        // Inside Quietly the caller still saves the value; only the usage report is skipped.
        if (_quiet > 0) return;
        var p = new Dictionary<string, object> { ["setting"] = key };
        // The value is added only when given, so callers that leave it out, such as the author
        // name, report only the setting's name.
        if (value != null) p["value"] = value;
        ReportUsage("setting_changed", p);
    }

    /// <summary>Hands events that were queued before the sink existed to the sink.</summary>
    public static Action<string, IReadOnlyDictionary<string, object>>? UsageSink
    {
        get => _usageSink;
        set
        {
            _usageSink = value;
            var pending = _usagePending;
            // The queue is detached before replaying, so each queued event is handed over once.
            // Assigning null throws the queued events away.
            _usagePending = null;
            if (value != null && pending != null)
                foreach (var (name, props) in pending) value(name, props);
        }
    }
    /// <summary>
    /// Load runs when the type is initialised, so the settings file has been read before any
    /// property reads _data.
    /// </summary>
    static Data _data = Load();

    /// <summary>
    /// Raised only by Save, after its write attempt; SaveQuiet never raises it.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// These setters save through Save even for an unchanged value, so Changed still fires. Each
    /// one counts the change only when the old and new values differ.
    /// </summary>
    public static string Theme { get => _data.Theme; set { var was = _data.Theme; _data.Theme = value; Save(); if (was != value) Counted("theme", value); } }
    /// <summary>
    /// The change is counted without its value, so the usage event carries only the fact of a
    /// change.
    /// </summary>
    public static string AuthorName { get => _data.AuthorName; set { var was = _data.AuthorName; _data.AuthorName = value; Save(); if (was != value) Counted("authorName"); } }
    /// <summary>
    /// A blank or all-space author name falls back to the operating system user name; otherwise the
    /// name is returned trimmed.
    /// </summary>
    public static string Author { get { var name = AuthorName.Trim(); return name.Length > 0 ? name : Environment.UserName; } }
    public static string DefaultScale { get => _data.DefaultScale; set { var was = _data.DefaultScale; _data.DefaultScale = value; Save(); if (was != value) Counted("defaultScale"); } }
    public static double DefaultPrecision { get => _data.DefaultPrecision; set { var was = _data.DefaultPrecision; _data.DefaultPrecision = value; Save(); if (was != value) Counted("defaultPrecision", value); } }
    public static bool ReopenDocuments { get => _data.ReopenDocuments; set { var was = _data.ReopenDocuments; _data.ReopenDocuments = value; Save(); if (was != value) Counted("reopenDocuments", value); } }
    /// <summary>
    /// Negative minutes read as 0 and are stored as 0. The change test compares these normalised
    /// values, so setting -5 over a stored 0 saves but is not counted.
    /// </summary>
    public static int AutosaveMinutes { get => Math.Max(0, _data.AutosaveMinutes); set { var was = AutosaveMinutes; _data.AutosaveMinutes = Math.Max(0, value); Save(); if (was != AutosaveMinutes) Counted("autosaveMinutes", AutosaveMinutes); } }
    public static int CompactAfter { get => Math.Max(0, _data.CompactAfter); set { var was = CompactAfter; _data.CompactAfter = Math.Max(0, value); Save(); if (was != CompactAfter) Counted("compactAfter", CompactAfter); } }
    public static bool AutoCheckUpdates { get => _data.AutoCheckUpdates; set { var was = _data.AutoCheckUpdates; _data.AutoCheckUpdates = value; Save(); if (was != value) Counted("autoCheckUpdates", value); } }

    /// <summary>
    /// Changing usage sharing is never itself counted.
    /// </summary>
    public static bool ShareUsageStatistics { get => _data.ShareUsageStatistics; set { _data.ShareUsageStatistics = value; Save(); } }
    /// <summary>
    /// This setter saves quietly, unlike most of its neighbours, so Changed is not raised.
    /// </summary>
    public static bool ShowWelcomeAtLaunch { get => _data.ShowWelcomeAtLaunch; set { var was = _data.ShowWelcomeAtLaunch; _data.ShowWelcomeAtLaunch = value; SaveQuiet(); if (was != value) Counted("showWelcomeAtLaunch", value); } }
    public static bool SampleCardHidden { get => _data.SampleCardHidden; set { _data.SampleCardHidden = value; SaveQuiet(); } }
    public static bool Snap { get => _data.Snap; set { var was = _data.Snap; _data.Snap = value; Save(); if (was != value) Counted("snap", value); } }
    public static bool FormHighlight { get => _data.FormHighlight; set { _data.FormHighlight = value; Save(); } }
    public static bool ShowCollaborators { get => _data.ShowCollaborators; set { _data.ShowCollaborators = value; Save(); } }
    public static bool OpenInTabs { get => _data.OpenInTabs; set { var was = _data.OpenInTabs; _data.OpenInTabs = value; Save(); if (was != value) Counted("openInTabs", value); } }

    public static bool InvertDrawing { get => _data.InvertDrawing; set { _data.InvertDrawing = value; Save(); } }

    /// <summary>The split choice, read through SplitSetting so an unrecognised stored value is normalised.</summary>
    public static string SplitView { get => SplitSetting.Key(SplitSetting.Orientation(_data.SplitView)); set { _data.SplitView = SplitSetting.Key(SplitSetting.Orientation(value)); SaveQuiet(); } }
    /// <summary>
    /// Both reads and writes pass through SplitSetting.Ratio, so the returned value is always what
    /// that helper gives for the stored one.
    /// </summary>
    public static double SplitRatio { get => SplitSetting.Ratio(_data.SplitRatio); set { _data.SplitRatio = SplitSetting.Ratio(value); SaveQuiet(); } }

    public static string SearchToggles { get => _data.SearchToggles; set { _data.SearchToggles = value; SaveQuiet(); } }

    public static bool ShowLinks { get => _data.ShowLinks; set { _data.ShowLinks = value; Save(); } }
    public static bool ShowSpaces { get => _data.ShowSpaces; set { _data.ShowSpaces = value; Save(); } }
    public static string LinkBorder { get => Links.BorderKey(_data.LinkBorder); set { _data.LinkBorder = Links.BorderKey(value); SaveQuiet(); } }

    /// <summary>The remembered link colour; an unparseable stored value reads as null.</summary>
    public static string? LinkColour
    {
        // The setter stores the text unchecked; the getter returns null when Styles.Rgb cannot
        // parse it.
        get => Styles.Rgb(_data.LinkColour) == null ? null : _data.LinkColour;
        set { _data.LinkColour = value; SaveQuiet(); }
    }

    public static bool SignatureDateBeside
    {
        get => _data.SignatureDateBeside;
        set { _data.SignatureDateBeside = value; SaveQuiet(); }
    }

    /// <summary>Where the picture stamp's Choose opens — the folder last picked.</summary>
    public static string StampPictureFolder
    {
        get => _data.StampPictureFolder;
        set { _data.StampPictureFolder = value ?? ""; SaveQuiet(); }
    }

    /// <summary>The palette actions used most recently.</summary>
    public static IReadOnlyList<string> CommandPaletteRecent => _data.CommandPaletteRecent;

    public static void NoteCommandPaletteRecent(string id)
    {
        // PaletteRecents.Note returns the updated list, which replaces the stored one.
        _data.CommandPaletteRecent = PaletteRecents.Note(_data.CommandPaletteRecent, id);
        SaveQuiet();
    }

    /// <summary>The depth applied to areas. Zero means none has been given.</summary>
    public static double VolumeDepth =>
        double.IsFinite(_data.VolumeDepth) && _data.VolumeDepth > 0 ? _data.VolumeDepth : 0;

    public static string VolumeDepthUnit => Measure.DepthUnits.Contains(_data.VolumeDepthUnit)
        ? _data.VolumeDepthUnit : "ft";

    public static void SetVolumeDepth(double depth, string unit)
    {
        // Invalid input is ignored rather than stored, so a bad depth never replaces a good one.
        // The unit must be one of Measure.DepthUnits.
        if (!double.IsFinite(depth) || depth <= 0 || !Measure.DepthUnits.Contains(unit)) return;
        // Unchanged input neither saves nor raises Changed.
        if (depth == _data.VolumeDepth && unit == _data.VolumeDepthUnit) return;
        _data.VolumeDepth = depth;
        _data.VolumeDepthUnit = unit;
        Save();
    }

    /// <summary>Take the depth back off.</summary>
    public static void ClearVolumeDepth()
    {
        // An already cleared depth means nothing to do. Otherwise the depth and the unit go back
        // to their initial 0 and "ft".
        if (_data.VolumeDepth == 0 && _data.VolumeDepthUnit == "ft") return;
        _data.VolumeDepth = 0;
        _data.VolumeDepthUnit = "ft";
        Save();
    }

    /// <summary>How Export Legend builds a sheet.</summary>
    public static LegendSettings LegendOptions
    {
        get => LegendSettings.Parse(_data.LegendOptions);
        set { _data.LegendOptions = value.ToJson(); SaveQuiet(); }
    }

    /// <summary>The Compare setup remembered from the last run.</summary>
    public static CompareSettings CompareOptions(int sheetCount) =>
        CompareSettings.Parse(_data.CompareOptions, sheetCount);

    public static void SetCompareOptions(CompareSettings options)
    {
        _data.CompareOptions = options.ToJson();
        SaveQuiet();
    }

    /// <summary>Remembered Print choices for one printer, or null.</summary>
    public static JsonObject? PrintChoicesFor(string printer) =>
        _data.PrintChoices.TryGetPropertyValue(printer, out var node) ? node as JsonObject : null;

    /// <summary>The printer Print last remembered choices for, or "" before any.</summary>
    public static string PrintLastPrinter => _data.PrintLastPrinter;

    /// <summary>Each printer's choices are remembered on their own.</summary>
    public static void SetPrintChoices(string printer, JsonObject choices)
    {
        // Only this printer's entry is replaced, so other printers' choices are left as they were,
        // and this printer becomes the last one used.
        _data.PrintChoices[printer] = choices;
        _data.PrintLastPrinter = printer;
        SaveQuiet();
    }

    /// <summary>
    /// The entries are read through Chest, so the first access opens the stored entries.
    /// </summary>
    public static IReadOnlyList<string> ToolChestEntries => Chest;

    /// <summary>
    /// Holds the opened form of _data.ToolChest, built on first use; null means not yet opened.
    /// StoreChest and the test helpers keep it in step with the stored form.
    /// </summary>
    static List<string>? _chest;

    static List<string> Chest
    {
        get
        {
            if (_chest != null) return _chest;
            // OpenAll turns the stored strings into their opened form and sets changed when any of
            // them needed changing.
            _chest = SignatureVault.OpenAll(_data.ToolChest, out var changed);
            // Re-seal the stored strings once when opening them changed something.
            if (changed)
            {
                var sealed_ = SignatureVault.SealAll(_chest);
                // The sealed list is written back only when it differs from what is stored, so an
                // unchanged file is not rewritten.
                if (!sealed_.SequenceEqual(_data.ToolChest, StringComparer.Ordinal))
                { _data.ToolChest = sealed_; SaveQuiet(); }
            }
            return _chest;
        }
    }

    /// <summary>One write path for the chest.</summary>
    static void StoreChest(List<string> next)
    {
        // The cache and the sealed stored list are updated together, so every later Chest read
        // matches what was saved.
        _chest = next;
        _data.ToolChest = SignatureVault.SealAll(next);
        Save();
    }

    /// <summary>
    /// The entry is appended without filtering. The collection expression builds a new list, so the
    /// previous cache list is never modified.
    /// </summary>
    public static void AddToolChestEntry(string json) => StoreChest([.. Chest, json]);

    /// <summary>Adds several entries in one write, so a multi-entry import does not
    /// reserialize the settings file once per entry.</summary>
    public static void AddToolChestEntries(IEnumerable<string> json)
    {
        // Blank strings are dropped, and an empty or all-blank batch writes nothing.
        var batch = json.Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
        if (batch.Count > 0) StoreChest([.. Chest, .. batch]);
    }

    public static void SetToolChestEntries(IEnumerable<string> json)
    {
        var next = json.Where(j => !string.IsNullOrWhiteSpace(j)).ToList();
        // The new entries are compared with the opened ones, ordinally and in order, so setting
        // the same list again does not save.
        if (next.SequenceEqual(Chest, StringComparer.Ordinal)) return;
        StoreChest(next);
    }

    public static void RemoveToolChestSet(string set)
    {
        var next = ToolChest.WithoutSet(Chest, set);
        // A set that matched nothing leaves the count the same, and the write is skipped.
        if (next.Count == Chest.Count) return;
        StoreChest(next);
    }

    public static void RemoveToolChestEntry(int index)
    {
        // An out-of-range index is ignored. The entry is removed from a copy, so the cache changes
        // only through StoreChest.
        if (index < 0 || index >= Chest.Count) return;
        var next = Chest.ToList();
        next.RemoveAt(index);
        StoreChest(next);
    }

    /// <summary>Recently used stamp texts.</summary>
    public static IReadOnlyList<string> RecentStamps => _data.RecentStamps;

    public static void RememberStamp(string key)
    {
        var next = StampPicker.Remember(_data.RecentStamps, key);
        // StampPicker.Remember builds the new list; when it equals the stored one, nothing is
        // saved.
        if (next.SequenceEqual(_data.RecentStamps, StringComparer.Ordinal)) return;
        _data.RecentStamps = next;
        SaveQuiet();
    }

    public static IReadOnlyList<string> RecentStencils => _data.RecentStencils;

    public static void SetRecentStencils(IEnumerable<string> recent)
    {
        // Stencils.Remember builds the list to store from the given entries; an unchanged result
        // is not saved.
        var next = Stencils.Remember(recent);
        if (next.SequenceEqual(_data.RecentStencils, StringComparer.Ordinal)) return;
        _data.RecentStencils = next;
        SaveQuiet();
    }

    /// <summary>
    /// These are the sealed strings as stored, unlike ToolChestEntries, which returns the opened
    /// ones.
    /// </summary>
    internal static IReadOnlyList<string> StoredToolChestEntries => _data.ToolChest;

    /// <summary>A project's saved list views for one tool, or null.</summary>
    public static JsonObject? ProjectToolsCache(string key) =>
        _data.ProjectTools.TryGetPropertyValue(key, out var node) ? node as JsonObject : null;

    /// <summary>Stores or clears one project's list views. No-op when unchanged.</summary>
    public static void SetProjectToolsCache(string key, JsonObject? entry)
    {
        var current = _data.ProjectTools.TryGetPropertyValue(key, out var node)
            ? node?.ToJsonString() : null;
        // Entries are compared as serialized JSON, so setting an equal entry or clearing an absent
        // one does nothing.
        if (current == entry?.ToJsonString()) return;
        if (entry == null) _data.ProjectTools.Remove(key);
        else _data.ProjectTools[key] = entry.DeepClone();
        SaveQuiet();
    }

    /// <summary>Remembered style defaults, one per kind of markup.</summary>
    public static string ToolDefault(string tool) =>
        _data.ToolDefaults.GetValueOrDefault(tool) ?? "";
    public static void SetToolDefault(string tool, string json)
    {
        // The JSON first passes through Standards.EnforceStoredJson. If the result is blank, the
        // tool's default is removed; otherwise it is stored trimmed.
        json = Standards.EnforceStoredJson(tool, json);
        if (string.IsNullOrWhiteSpace(json)) _data.ToolDefaults.Remove(tool);
        else _data.ToolDefaults[tool] = json.Trim();
        Save();
    }

    public static IReadOnlyList<string> ToolDefaultTools =>
        _data.ToolDefaults.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>The remembered defaults, parsed. Null when nothing is remembered or it
    /// does not validate.</summary>
    public static JsonObject? ToolStyle(string tool) =>
        Styles.Validate(ToolDefault(tool), out var style) == null ? style : null;

    /// <summary>Saves a default, or clears it on a null/empty one.</summary>
    public static void SetToolStyle(string tool, JsonObject? style) =>
        SetToolDefault(tool, style is { Count: > 0 } ? style.ToJsonString() : "");

    /// <summary>Merges one tool's partial style into the saved default.</summary>
    public static void MergeToolStyle(string tool, JsonObject partial)
        => SetToolStyle(tool, Styles.Merge([ToolStyle(tool), partial]));

    public static Scale DefaultScaleValue =>
        (Measure.FindPreset(DefaultScale) ?? Measure.Presets[2]).ToScale(DefaultPrecision);

    public static DateTimeOffset? LastUpdateCheck
    {
        get => _data.LastUpdateCheck;
        set { _data.LastUpdateCheck = value; SaveQuiet(); }
    }

    /// <summary>The newest version the person chose to skip.</summary>
    public static string SkippedUpdateVersion
    {
        get => _data.SkippedUpdateVersion;
        set { _data.SkippedUpdateVersion = value; SaveQuiet(); }
    }

    /// <summary>Whether the ended-trial notice has been shown.</summary>
    public static bool TrialEndNoticeShown
    {
        get => _data.TrialEndNoticeShown;
        set { _data.TrialEndNoticeShown = value; SaveQuiet(); }
    }
    public static int WindowWidth { get => _data.WindowWidth; set { _data.WindowWidth = value; SaveQuiet(); } }
    public static int WindowHeight { get => _data.WindowHeight; set { _data.WindowHeight = value; SaveQuiet(); } }
    public static bool SidebarVisible { get => _data.SidebarVisible; set { _data.SidebarVisible = value; SaveQuiet(); } }
    public static int SidebarWidth { get => _data.SidebarWidth; set { _data.SidebarWidth = value; SaveQuiet(); } }

    /// <summary>The sidebar's active tab.</summary>
    public static int SidebarTab { get => _data.SidebarTab; set { _data.SidebarTab = value; SaveQuiet(); } }

    public static bool MarkupsListVisible { get => _data.MarkupsListVisible; set { _data.MarkupsListVisible = value; SaveQuiet(); } }
    public static int MarkupsListHeight { get => _data.MarkupsListHeight; set { _data.MarkupsListHeight = value; SaveQuiet(); } }

    /// <summary>Whether the inspector panel is open at all.</summary>
    public static bool PropertiesVisible { get => _data.PropertiesVisible; set { _data.PropertiesVisible = value; SaveQuiet(); } }

    public static int PropertiesWidth { get => _data.PropertiesWidth; set { _data.PropertiesWidth = value; SaveQuiet(); } }

    public static int InspectorHeight { get => _data.InspectorHeight; set { _data.InspectorHeight = value; SaveQuiet(); } }

    public static bool ListGroupHeaders { get => _data.ListGroupHeaders; set { _data.ListGroupHeaders = value; SaveQuiet(); } }

    public static string SheetsPlacement
    {
        // The placement is normalised through PanelLayout both ways. LayoutChanged fires on every
        // set, but the change is counted only when the normalised value differs.
        get => PanelLayout.Placement(_data.SheetsPlacement);
        set
        {
            var was = SheetsPlacement;
            _data.SheetsPlacement = PanelLayout.Placement(value);
            SaveQuiet();
            LayoutChanged?.Invoke();
            if (was != SheetsPlacement) Counted("sheetsPlacement", SheetsPlacement);
        }
    }

    /// <summary>
    /// The check compares the normalised value, so a stored value that normalises to "bottom"
    /// counts as bottom.
    /// </summary>
    public static bool SheetsAtBottom => SheetsPlacement == "bottom";

    public static string OverlayPanels
    {
        get => PanelLayout.Overlay(_data.OverlayPanels);
        set
        {
            var was = OverlayPanels;
            _data.OverlayPanels = PanelLayout.Overlay(value);
            SaveQuiet();
            LayoutChanged?.Invoke();
            if (was != OverlayPanels) Counted("overlayPanels", OverlayPanels);
        }
    }
    /// <summary>The width under which Auto overlays (default 1280).</summary>
    public static int OverlayPanelsBelow
    {
        get => PanelLayout.OverlayBelow(_data.OverlayPanelsBelow);
        // PanelLayout.OverlayBelow normalises the threshold both ways, and the setter always
        // raises LayoutChanged.
        set { _data.OverlayPanelsBelow = PanelLayout.OverlayBelow(value); SaveQuiet(); LayoutChanged?.Invoke(); }
    }
    /// <summary>Fired when the whole-UI arrangement inputs change, so the live window re-arranges
    /// without asking for a restart.</summary>
    public static event Action? LayoutChanged;

    /// <summary>
    /// True after UseFolderForTests; nothing here sets it back.
    /// </summary>
    internal static bool UsingTestFolder => _folderForTests != null;

    internal static void UseFolderForTests(string folder)
    {
        // Clears the failed-load block, starts from an empty record and drops the chest cache.
        // Nothing is read here; ReloadForTests does the loading.
        _folderForTests = folder; _loadFailed = false; _data = new Data(); _chest = null;
    }

    /// <summary>Back to a fresh install's settings, keeping the window layout, lists, history and
    /// profile state. Tool defaults are kept only when asked.</summary>
    public static void RestoreDefaults(bool keepToolDefaults = false)
    {
        // The old record is kept so that its listed fields can be copied into the new one.
        var old = _data;
        // Anything not copied here or by the three Keep helpers returns to Data's initial values,
        // including theme, author name, snap, pen, ortho and tip settings. ToolChest is copied, so
        // the cached _chest still matches it.
        _data = new Data
        {
            WindowWidth = old.WindowWidth, WindowHeight = old.WindowHeight,
            SidebarVisible = old.SidebarVisible, SidebarWidth = old.SidebarWidth, SidebarTab = old.SidebarTab,
            MarkupsListVisible = old.MarkupsListVisible, MarkupsListHeight = old.MarkupsListHeight,
            PropertiesVisible = old.PropertiesVisible, PropertiesWidth = old.PropertiesWidth, HiddenColumns = old.HiddenColumns,
            InspectorHeight = old.InspectorHeight,
            ListGroupHeaders = old.ListGroupHeaders,
            SheetsPlacement = old.SheetsPlacement,
            OverlayPanels = old.OverlayPanels, OverlayPanelsBelow = old.OverlayPanelsBelow,
            ToolPaletteVisible = old.ToolPaletteVisible, ToolPaletteX = old.ToolPaletteX, ToolPaletteY = old.ToolPaletteY,
            TrialEndNoticeShown = old.TrialEndNoticeShown,
            VolumeDepth = old.VolumeDepth, VolumeDepthUnit = old.VolumeDepthUnit,
            RecentFiles = old.RecentFiles, SessionFiles = old.SessionFiles,
            SessionFront = old.SessionFront, SessionSplits = old.SessionSplits,
            FileStates = old.FileStates, LastUpdateCheck = old.LastUpdateCheck,
            SkippedUpdateVersion = old.SkippedUpdateVersion,
            SyncServers = old.SyncServers, SyncClientId = old.SyncClientId,
            ToolChest = old.ToolChest,
            RecentStamps = old.RecentStamps, RecentStencils = old.RecentStencils,
            LegendOptions = old.LegendOptions, CompareOptions = old.CompareOptions,
            BatchCompareOptions = old.BatchCompareOptions,
            PrintChoices = old.PrintChoices, PrintLastPrinter = old.PrintLastPrinter,
            ProjectTools = old.ProjectTools,
            InvertDrawing = old.InvertDrawing, CommandPaletteRecent = old.CommandPaletteRecent,
            SearchToggles = old.SearchToggles,
            SplitView = old.SplitView, SplitRatio = old.SplitRatio,
            ShowLinks = old.ShowLinks, ShowSpaces = old.ShowSpaces,
            LinkBorder = old.LinkBorder, LinkColour = old.LinkColour,
            SignatureDateBeside = old.SignatureDateBeside,
            StampPictureFolder = old.StampPictureFolder,
            ActiveProfile = old.ActiveProfile, ProfileFirm = old.ProfileFirm,
            FirmProfilePath = old.FirmProfilePath, FirmProfileApplied = old.FirmProfileApplied,
            ProfileColumns = old.ProfileColumns, ProfileStatuses = old.ProfileStatuses,
            ProfileExtras = old.ProfileExtras, ListShowModifiedBy = old.ListShowModifiedBy,
            Shortcuts = old.Shortcuts, ShortcutsForeign = old.ShortcutsForeign,
        };
        // Tool defaults survive only when asked for; otherwise the new record keeps its empty
        // dictionary.
        if (keepToolDefaults) _data.ToolDefaults = old.ToolDefaults;
        // The fill gap is carried over as it is, including null when it was never set.
        _data.FillGap = old.FillGap;
        KeepTitleBlockAcrossRestore(old, _data);
        KeepAcrossRestore(old, _data);
        KeepCloudAcrossRestore(old, _data);
        // Save lifts any failed-load block, writes the rebuilt record and raises Changed.
        Save();
        // The quiet depth is checked here directly, because this event is reported without going
        // through Counted.
        if (_quiet == 0)
            ReportUsage("setting_changed", new Dictionary<string, object> { ["setting"] = "restore_defaults" });
        // These events let open views re-read settings that the restore may have reset.
        // LayoutChanged and ShortcutsChanged are not raised here.
        PenChanged?.Invoke();
        OrthoChanged?.Invoke();
        RulerChanged?.Invoke();
        CheckSpellingChanged?.Invoke();
        OcrAutomaticChanged?.Invoke();
        WheelModeChanged?.Invoke();
        TouchPlacingChanged?.Invoke();
    }

    /// <summary>Restore keeps the panel view choices.</summary>
    static void KeepAcrossRestore(Data old, Data next)
    {
        // Collapsed and show-empty sections, detachment, layer height, floating frames, filmstrip
        // sizes and the sheets thumbnail size all carry over.
        next.PropertiesCollapsed = old.PropertiesCollapsed;
        next.PropertiesShowEmpty = old.PropertiesShowEmpty;
        next.PropertiesDetached = old.PropertiesDetached;
        next.ListDetached = old.ListDetached;
        next.LayersVisible = old.LayersVisible;
        next.LayersDetached = old.LayersDetached;
        next.LayersHeight = old.LayersHeight;
        next.LayersPanelFrame = old.LayersPanelFrame;
        next.PopOutHintShown = old.PopOutHintShown;
        next.PropertiesPanelFrame = old.PropertiesPanelFrame;
        next.ListPanelFrame = old.ListPanelFrame;
        next.FilmstripHeight = old.FilmstripHeight;
        next.FilmstripWidth = old.FilmstripWidth;
        next.SheetsListThumbnails = old.SheetsListThumbnails;
    }

    /// <summary>Cloud accounts and their last open/save are kept across a restore.</summary>
    static void KeepCloudAcrossRestore(Data old, Data next)
    {
        next.CloudAccounts = old.CloudAccounts;
        next.CloudLastOpen = old.CloudLastOpen;
        next.CloudLastSave = old.CloudLastSave;
        next.CloudCacheBytesNotice = old.CloudCacheBytesNotice;
    }

    static void KeepTitleBlockAcrossRestore(Data old, Data next)
    {
        // Both the global regions and the per-file regions survive a restore.
        next.TitleBlockRegions = old.TitleBlockRegions;
        next.TitleBlockRegionsByFile = old.TitleBlockRegionsByFile;
    }

    // ── persistence ────────────────────────────────────────────────────────────
    internal static void ReloadForTests() { _data = Load(); _chest = null; }

    /// <summary>
    /// SaveQuiet writes beside this path, using the .tmp and .bak suffixes.
    /// </summary>
    static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    static Data Load()
    {
        // The flag is reset first, so a reload after an earlier failure starts unblocked.
        _loadFailed = false;
        // No file means the initial Data values apply, and saving is allowed.
        if (!File.Exists(SettingsPath)) return new Data();
        var copiedBad = false;
        Data? mainData;
        // A successful read returns at once; only failures go on to the recovery below.
        try { return ReadFile(SettingsPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O or access failure gets one retry after a short pause. If the retry also
            // fails, copiedBad is set: the file is not copied aside, and SaveQuiet will not
            // overwrite it.
            Thread.Sleep(100);

            try { return ReadFile(SettingsPath); }
            catch { copiedBad = true; }
        }
        catch
        {
        }

        // A file that failed for any other reason, such as malformed JSON, is copied to a
        // .corrupt-yyyyMMddHHmmss name beside it. A copy from the same second is overwritten.
        if (!copiedBad)
        {
            try { File.Copy(SettingsPath, $"{SettingsPath}.corrupt-{DateTime.Now:yyyyMMddHHmmss}", true); }
            catch
            {
            }
        }

        mainData = null;
        // Next the .bak kept by the last replacing save is tried. If it is missing or unreadable,
        // the initial values are used.
        try { if (File.Exists(SettingsPath + ".bak")) mainData = ReadFile(SettingsPath + ".bak"); }
        catch
        {
        }
        // Only the case where I/O failed twice blocks saving. After a parse failure, the recovered
        // or fresh record may be saved over the bad file.
        _loadFailed = copiedBad;
        return mainData ?? new Data();
    }

    static Data ReadFile(string path)
    {
        // A file holding JSON null yields an empty record rather than null.
        var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(path)) ?? new Data();
        // An explicit null in the file overrides a property's initializer during deserialization,
        // so the reference properties that callers use without null checks are restored here.
        d.Theme ??= "auto";
        d.AuthorName ??= "";
        d.DefaultScale ??= Measure.Presets[2].Name;
        d.ToolDefaults ??= new Dictionary<string, string>();
        d.ToolChest ??= [];
        d.RecentStamps ??= [];
        d.RecentStencils ??= [];
        d.LegendOptions ??= "";
        d.CompareOptions ??= "";
        // Blank chest entries are dropped on load, as they are when entries are added in bulk.
        d.ToolChest.RemoveAll(string.IsNullOrWhiteSpace);
        d.SkippedUpdateVersion ??= "";
        d.HiddenColumns ??= [];
        d.RecentFiles ??= [];
        d.SessionFiles ??= [];
        d.SessionSplits ??= [];
        d.FileStates ??= [];
        d.SyncServers ??= [];
        d.SyncClientId ??= "";
        d.PrintChoices ??= new();
        d.PrintLastPrinter ??= "";
        d.VolumeDepthUnit ??= "ft";
        d.CommandPaletteRecent ??= [];
        d.ActiveProfile ??= "";
        d.ProfileFirm ??= "";
        d.FirmProfilePath ??= "";
        d.ProfileColumns ??= [];
        d.ProfileStatuses ??= [];
        d.ProfileExtras ??= "";
        return d;
    }

    static void SaveQuiet()
    {
        // After a load that failed twice on I/O, quiet saves do nothing until a Save clears the
        // flag.
        if (_loadFailed) return;
        // Every failure here is swallowed, so changing a setting never throws; the change just may
        // not reach disk.
        try
        {
            // The folder is created if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var temp = SettingsPath + ".tmp";
            // The whole record is written to a .tmp file first, so settings.json is only ever
            // replaced by a fully written file.
            using (FileStream fs = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, _data, new JsonSerializerOptions { WriteIndented = true });
                // The flush to disk pushes the bytes past the OS cache before the file swap.
                fs.Flush(flushToDisk: true);
            }
            // File.Replace swaps the new file in and keeps the previous one as .bak; where it
            // fails, an overwriting move is the fallback.
            if (!File.Exists(SettingsPath))
            {
                // When there is no file to replace, the temp file is simply moved into place.
                File.Move(temp, SettingsPath);
            }
            else
            {
                // Load reads the .bak made here when settings.json cannot be parsed.
                // ignoreMetadataErrors lets the swap go ahead when file attributes cannot be
                // carried over.
                try { File.Replace(temp, SettingsPath, SettingsPath + ".bak", ignoreMetadataErrors: true); }
                catch (Exception ex) when (ex is IOException or PlatformNotSupportedException)
                {
                    // This fallback overwrites settings.json without keeping a .bak.
                    File.Move(temp, SettingsPath, overwrite: true);
                }
            }

        }
        catch
        {
        }
    }

    static void Save()
    {
        // An explicit Save lifts the failed-load block, so this write may replace the file that
        // Load could not read.
        _loadFailed = false;
        SaveQuiet();
        // Changed is raised after the write attempt, whether or not the write reached disk.
        Changed?.Invoke();
    }

    public static string ThumbnailsPosition
    {
        // The position is normalised through DockLayout both ways. LayoutChanged fires on every
        // set, and only a real change is counted.
        get => DockLayout.Thumbnails(_data.ThumbnailsPosition);
        set
        {
            var was = ThumbnailsPosition;
            _data.ThumbnailsPosition = DockLayout.Thumbnails(value);
            SaveQuiet();
            LayoutChanged?.Invoke();
            if (was != ThumbnailsPosition) Counted("thumbnailsPosition", ThumbnailsPosition);
        }
    }

    public static string ToolbarPosition
    {
        get => DockLayout.Toolbar(_data.ToolbarPosition);
        set
        {
            var was = ToolbarPosition;
            _data.ToolbarPosition = DockLayout.Toolbar(value);
            SaveQuiet();
            LayoutChanged?.Invoke();
            if (was != ToolbarPosition) Counted("toolbarPosition", ToolbarPosition);
        }
    }

    public static int FilmstripWidth
    {
        get => DockLayout.StoredWidth(_data.FilmstripWidth);
        set
        {
            // The width is stored, and ThumbnailSizeChanged raised, only when the normalised width
            // differs.
            var next = DockLayout.StoredWidth(value);
            if (next == DockLayout.StoredWidth(_data.FilmstripWidth)) return;
            _data.FilmstripWidth = next;
            SaveQuiet();
            ThumbnailSizeChanged?.Invoke();
        }
    }

    /// <summary>
    /// Applies the Options window's Thumbnails pick to the thumbnails position and the sheets
    /// placement. Returns whether the pick needs a rebuild; null for a value that names no choice.
    /// </summary>
    public static bool? ChooseThumbnails(string choice)
    {
        // DockLayout.Choose works from the current sheets placement and thumbnails position. A
        // null plan, for a choice it does not recognise, returns null without changing anything.
        var plan = DockLayout.Choose(choice, SheetsAtBottom, ThumbnailsPosition);
        if (plan is not (var sheets, var thumbs, var rebuild)) return null;
        // Each setter is called only when its value changes, which avoids an extra write and
        // LayoutChanged for a side that already matches. Thumbnails are applied before sheets.
        if (thumbs != ThumbnailsPosition) ThumbnailsPosition = thumbs;
        if (sheets != SheetsPlacement) SheetsPlacement = sheets;
        return rebuild;
    }

    public static bool CheckSpelling
    {
        // An unset value reads as true, so only an explicit false turns spelling off.
        get => _data.CheckSpelling ?? true;
        set
        {
            if ((_data.CheckSpelling ?? true) == value) return;
            _data.CheckSpelling = value;
            SaveQuiet();
            Counted("checkSpelling", value);
            CheckSpellingChanged?.Invoke();
        }
    }
    public static event Action? CheckSpellingChanged;

    public static bool PenPressure
    {
        get => _data.PenPressure ?? true;
        set
        {
            // The raw nullable is compared, so the first set writes even when it matches the
            // default of true. was then keeps that first write from being counted: with null
            // stored, setting true saves and raises PenChanged but reports nothing.
            if (_data.PenPressure == value) return;
            var was = PenPressure;
            _data.PenPressure = value; SaveQuiet();
            PenChanged?.Invoke();
            if (was != value) Counted("penPressure", value);
        }
    }

    public static string PenPressureCurve
    {
        get => PenRules.Curve(_data.PenPressureCurve);
        set
        {
            var next = PenRules.Curve(value);
            // The raw stored value is compared with the normalised one, so a hand-edited value is
            // rewritten in normalised form. Counting still compares the normalised values.
            if (_data.PenPressureCurve == next) return;
            var was = PenPressureCurve;
            _data.PenPressureCurve = next; SaveQuiet();
            PenChanged?.Invoke();
            if (was != next) Counted("penPressureCurve", next);
        }
    }

    public static bool PenStraighten
    {
        get => _data.PenStraighten ?? false;
        set
        {
            // As with PenPressure, a first explicit set writes even at the default, but it is
            // counted only when the effective value changes.
            if (_data.PenStraighten == value) return;
            var was = PenStraighten;
            _data.PenStraighten = value; SaveQuiet();
            PenChanged?.Invoke();
            if (was != value) Counted("penStraighten", value);
        }
    }

    /// <summary>The pen's straight-lines constraint.</summary>
    public static bool Ortho
    {
        get => _data.Ortho ?? false;
        set
        {
            // Null differs from false here, so the first explicit set always writes and raises
            // OrthoChanged. Ortho itself is never counted.
            if (_data.Ortho == value) return;
            _data.Ortho = value; SaveQuiet();
            OrthoChanged?.Invoke();
        }
    }

    /// <summary>The angle step in whole degrees, normalised through PenRules.</summary>
    public static int OrthoStep
    {
        // An unset step is treated as 45 before PenRules.StepOf normalises it.
        get => PenRules.StepOf(_data.OrthoStep ?? 45);
        set
        {
            var next = PenRules.StepOf(value);
            // The step is compared after normalising, so a value that maps to the current step
            // does nothing.
            if (OrthoStep == next) return;
            _data.OrthoStep = next; SaveQuiet();
            OrthoChanged?.Invoke();
            Counted("orthoStep", next);
        }
    }

    public static bool RulerConstrain
    {
        get => _data.RulerConstrain ?? false;
        set
        {
            if (_data.RulerConstrain == value) return;
            _data.RulerConstrain = value; SaveQuiet();
            RulerChanged?.Invoke();
            Counted("rulerConstrain", value);
        }
    }

    public static double RulerLength
    {
        get => _data.RulerLength ?? 0;
        set
        {
            // The negated test also rejects NaN, so only a positive length that differs from the
            // stored one is written. An unset length reads as 0.
            if (!(value > 0) || _data.RulerLength == value) return;
            _data.RulerLength = value; SaveQuiet();
            RulerChanged?.Invoke();
        }
    }

    public static event Action? RulerChanged;

    /// <summary>Drafting-format dialog toggles, an opaque blob that dialog serializes itself.</summary>
    public static string DraftingPrefs
    {
        get => _data.DraftingPrefs ?? "";
        set
        {
            // Null is stored as an empty string; the blob itself is never inspected here.
            var next = value ?? "";
            if (_data.DraftingPrefs == next) return;
            _data.DraftingPrefs = next;
            SaveQuiet();
        }
    }

    public static string EraserMode
    {
        get => PenRules.EraserMode(_data.EraserMode);
        set
        {
            var next = PenRules.EraserMode(value);
            // This follows the same pattern as PenPressureCurve: compare the raw stored value,
            // write the normalised one, and count only when the effective value differs.
            if (_data.EraserMode == next) return;
            var was = EraserMode;
            _data.EraserMode = next; SaveQuiet();
            PenChanged?.Invoke();
            if (was != next) Counted("eraserMode", next);
        }
    }

    public static int EraserSize
    {
        get => PenRules.EraserSize(_data.EraserSize);
        set
        {
            var next = PenRules.EraserSize(value);
            if (_data.EraserSize == next) return;
            var was = EraserSize;
            _data.EraserSize = next; SaveQuiet();
            PenChanged?.Invoke();
            if (was != next) Counted("eraserSize", next);
        }
    }

    public static string HighlighterMode
    {
        get => PenRules.HighlighterMode(_data.HighlighterMode);
        set
        {
            var next = PenRules.HighlighterMode(value);
            if (_data.HighlighterMode == next) return;
            var was = HighlighterMode;
            _data.HighlighterMode = next; SaveQuiet();
            PenChanged?.Invoke();
            if (was != next) Counted("highlighterMode", next);
        }
    }

    public static double HighlighterSize
    {
        get => PenRules.HighlighterSize(_data.HighlighterSize);
        set
        {
            var next = PenRules.HighlighterSize(value);
            if (_data.HighlighterSize == next) return;
            var was = HighlighterSize;
            _data.HighlighterSize = next; SaveQuiet();
            PenChanged?.Invoke();
            if (was != next) Counted("highlighterSize", next);
        }
    }

    /// <summary>Each pen type's remembered look, one slot each by id; absent means the defaults.</summary>
    public static JsonObject PenTypeLooks
    {
        get
        {
            // Invalid JSON, or JSON that is not an object, reads as an empty object; each read
            // parses a fresh copy.
            try { return JsonNode.Parse(_data.PenTypeLooks ?? "{}") as JsonObject ?? new(); }
            catch (JsonException) { return new(); }
        }
        set
        {
            var next = value.ToJsonString();
            // The looks are compared as serialized text, so assigning unchanged looks writes
            // nothing.
            if (_data.PenTypeLooks == next) return;
            _data.PenTypeLooks = next; SaveQuiet();
        }
    }

    /// <summary>Runs a pen type's patch through PenRules and stores the looks it leaves behind.</summary>
    public static JsonObject PenTypePatch(string id, JsonObject current)
    {
        // The fresh copy goes to PenRules.TypePatch, which may change it, and is then assigned
        // back; an unchanged result is not saved.
        var looks = PenTypeLooks;
        var patch = PenRules.TypePatch(id, current, looks);
        PenTypeLooks = looks;
        return patch;
    }

    /// <summary>The ink script composed from the persisted eraser and highlighter settings.</summary>
    public static string InkScript() => PenRules.InkScript(EraserMode, EraserSize, HighlighterMode, HighlighterSize);
    public static event Action? PenChanged;
    public static event Action? OrthoChanged;

    /// <summary>Raised when the shortcuts are stored, so a view already onscreen is rebuilt
    /// with the new keymap.</summary>
    public static event Action? ShortcutsChanged;

    /// <summary>
    /// The serialized settings record. A property with JsonPropertyName uses that name in the file,
    /// and the rest use their C# names. A key missing from the file keeps the initializer below,
    /// and a nullable value property separates unset from stored, with the outer getter supplying
    /// the default.
    /// </summary>
    sealed class Data
    {
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistants")]
        public string AiAssistants { get; set; } = "off";
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsPictures")]
        public bool AiAssistantsPictures { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsFolders")]
        public List<string>? AiAssistantsFolders { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsNotice")]
        public bool AiAssistantsNotice { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("aiAssistantsChanges")]
        public string? AiAssistantsChanges { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("cloudAccounts")]
        public JsonArray? CloudAccounts { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("cloudLastOpen")]
        public JsonObject? CloudLastOpen { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("cloudLastSave")]
        public JsonObject? CloudLastSave { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("cloudCacheBytesNotice")]
        public long CloudCacheBytesNotice { get; set; }

        public string BatchCompareOptions { get; set; }

        public string ResubmittalOptions { get; set; }
        public bool InvertDrawing { get; set; }

        public bool SampleCardHidden { get; set; }
        public bool FormHighlight { get; set; }

        public bool Snap { get; set; } = true;
        public bool ShowCollaborators { get; set; } = true;
        public bool OpenInTabs { get; set; } = true;
        public string SearchToggles { get; set; } = "";
        public string SplitView { get; set; } = "vertical";
        public double SplitRatio { get; set; } = 0.5;
        public bool ShowLinks { get; set; }
        public bool ShowSpaces { get; set; }
        public string LinkBorder { get; set; } = "none";
        public string? LinkColour { get; set; }
        public bool SignatureDateBeside { get; set; }
        public string StampPictureFolder { get; set; } = "";
        public string ActiveProfile { get; set; } = "";
        public string ProfileFirm { get; set; } = "";
        public string FirmProfilePath { get; set; } = "";
        public double FirmProfileApplied { get; set; }

        public List<string> ProfileColumns { get; set; } = [];
        public List<string> ProfileStatuses { get; set; } = [];
        public string ProfileExtras { get; set; } = "";
        public bool ListShowModifiedBy { get; set; }

        public List<string> SyncServers { get; set; } = [];
        public string SyncClientId { get; set; } = "";

        public string Theme { get; set; } = "auto";
        public string AuthorName { get; set; } = "";
        public string DefaultScale { get; set; } = Measure.Presets[2].Name;
        public int AutosaveMinutes { get; set; } = 2;
        public int CompactAfter { get; set; } = 25;
        public double DefaultPrecision { get; set; } = 16;
        public bool ReopenDocuments { get; set; } = true;
        public bool AutoCheckUpdates { get; set; } = true;

        public bool ShareUsageStatistics { get; set; } = true;
        public bool ShowWelcomeAtLaunch { get; set; } = true;

        public Dictionary<string, string> ToolDefaults { get; set; } = new(); // tool id → style JSON
        public Dictionary<string, bool>? SnapSources { get; set; }            // source id → enabled
        public List<string> ToolChest { get; set; } = [];                     // full style JSON
        public List<string> RecentStamps { get; set; } = [];                  // most recent first
        public List<string> RecentStencils { get; set; } = [];                // most recent first
        public string LegendOptions { get; set; } = "";                       // LegendSettings JSON
        public string CompareOptions { get; set; } = "";                      // CompareSettings JSON
        public DateTimeOffset? LastUpdateCheck { get; set; }
        public string SkippedUpdateVersion { get; set; } = "";                // version the person declined
        [System.Text.Json.Serialization.JsonPropertyName("shortcuts")]
        public Dictionary<string, string>? Shortcuts { get; set; } = new Dictionary<string, string>();

        public string ShortcutsForeign { get; set; } = "";

        public bool TrialEndNoticeShown { get; set; }
        public int WindowWidth { get; set; } = 1280;
        public int WindowHeight { get; set; } = 860;
        public bool SidebarVisible { get; set; } = true;
        public int SidebarWidth { get; set; } = 220;
        public int SidebarTab { get; set; }                                   // which tab was showing
        public bool MarkupsListVisible { get; set; } = true;
        public int MarkupsListHeight { get; set; } = 200;
        public bool PropertiesVisible { get; set; } = true;
        public int PropertiesWidth { get; set; } = 300;
        public int InspectorHeight { get; set; } = 300;
        public bool ListGroupHeaders { get; set; } = true;
        public string SheetsPlacement { get; set; } = "bottom";
        public string OverlayPanels { get; set; } = "auto";
        public int OverlayPanelsBelow { get; set; } = 1280;
        public bool ToolPaletteVisible { get; set; }
        public int? ToolPaletteX { get; set; }
        public int? ToolPaletteY { get; set; }
        public string ThumbnailsPosition { get; set; } = "bottom";
        public string ToolbarPosition { get; set; } = "top";
        public int FilmstripWidth { get; set; } = 160;
        public string RightColumnOrder { get; set; } = "properties";
        public string RowPitch { get; set; } = "comfortable";
        public List<string> PropertiesCollapsed { get; set; } = [];
        public List<string> PropertiesShowEmpty { get; set; } = [];
        public bool PropertiesDetached { get; set; }

        public bool ListDetached { get; set; }

        public bool LayersVisible { get; set; }

        public bool LayersDetached { get; set; }

        public int LayersHeight { get; set; } = 240;
        public int[]? LayersPanelFrame { get; set; }
        public bool PopOutHintShown { get; set; }
        public int[]? PropertiesPanelFrame { get; set; }
        public int[]? ListPanelFrame { get; set; }
        public int FilmstripHeight { get; set; } = 104;           // the thumbnail pane's height (DIP)
        public string SheetsListThumbnails { get; set; } = "medium";

        public bool? CheckSpelling { get; set; }
        public double? FillGap { get; set; }
        public bool? OcrAutomatic { get; set; }

        public bool? PenPressure { get; set; }
        public string? PenPressureCurve { get; set; }
        public bool? PenStraighten { get; set; }

        public bool? Ortho { get; set; }
        public int? OrthoStep { get; set; }
        public bool? RulerConstrain { get; set; }
        public double? RulerLength { get; set; }
        public string? DraftingPrefs { get; set; }
        public string? EraserMode { get; set; }
        public int? EraserSize { get; set; }
        public string? HighlighterMode { get; set; }
        public double? HighlighterSize { get; set; }
        public string? PenTypeLooks { get; set; }

        public bool? RasterizeHintOff { get; set; }
        public string? DigitalSignOptions { get; set; } // per-app CSP/algorithm menus
        public bool XlsxSheetPerGroup { get; set; }
        public string XlsxTakeoffBy { get; set; }
        public string TakeoffBy { get; set; }
        public string? TitleBlockRegions { get; set; }
        public List<TitleBlockMemory>? TitleBlockRegionsByFile { get; set; }
        public string? TouchPlacing { get; set; }
        public bool? TouchLoupePen { get; set; }
        public bool? ShowTips { get; set; }
        public List<string>? TipsSeen { get; set; }           // ids already named
        public bool? TourDone { get; set; }
        public string? WheelMode { get; set; }
        public string? ListViews { get; set; }
        public string? ListView { get; set; }
        public string? MarkupsTable { get; set; }
        public bool MarkupsTableVisible { get; set; }
        /// <summary>
        /// Zero until set; MarkupsTableHeight reads any non-positive value as 240.
        /// </summary>
        public int MarkupsTableHeight { get; set; }
        public string? SealPresets { get; set; }
        public string? SealSetOptions { get; set; }
        public string? PhotoSize { get; set; }

        public List<string> RecentFiles { get; set; } = [];
        public List<string> SessionFiles { get; set; } = [];
        public string SessionFront { get; set; }

        public List<SessionSplit> SessionSplits { get; set; } = []; // tab groups left split
        public List<FileMemory> FileStates { get; set; } = [];

        public JsonObject PrintChoices { get; set; } = new();
        public string PrintLastPrinter { get; set; } = "";    // the most recent printer

        public JsonObject ProjectTools { get; set; } = new();
        public List<string> CommandPaletteRecent { get; set; } = [];
        public double VolumeDepth { get; set; }

        public string VolumeDepthUnit { get; set; } = "ft";

        public List<string> HiddenColumns { get; set; } = [];
    }

    sealed class QuietScope : IDisposable
    {
        /// <summary>
        /// Makes Dispose safe to repeat, so one scope can lower _quiet only once.
        /// </summary>
        bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _quiet--;
        }
    }

    /// <summary>
    /// Public because SessionSplitsAtQuit and SetSessionSplits expose it; the other memory classes
    /// stay private.
    /// </summary>
    public sealed class SessionSplit
    {
        public string Front { get; set; } = "";
        public string Second { get; set; } = "";
        public string Orientation { get; set; } = "vertical";  // "horizontal" | "vertical"
    }

    sealed class FileMemory
    {
        /// <summary>
        /// FileState and SetFileState match entries on this path through SamePath.
        /// </summary>
        public string Path { get; set; } = "";
        public int Page { get; set; }
        public double Zoom { get; set; }
    }

    sealed class TitleBlockMemory
    {
        public string Path { get; set; } = "";
        public string Regions { get; set; } = "";
    }
}
