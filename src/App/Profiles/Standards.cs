using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// The installed standard and what applying it does to this seat. The file is a
// record, not the standard itself: losing it, or being corrupt, leaves values
// where they are and just means the next launch applies nothing.
//
// Values are never cleared: unlocking a column leaves its value in place.
internal static class Standards
{
    public const string FileName = "standards.json";

    // Whether this seat is on the Pro plan.
    public static Func<bool> IsPro { get; set; } = () => true;

    private static StandardsState _state = new();
    private static string? _loadedFrom;

    public static event Action? Changed;

    public static string FilePath => Path.Combine(AppSettings.AppDataFolder, FileName);

    public static StandardsState State
    {
        get
        {
            string path = FilePath;
            if (_loadedFrom != path) { _state = StandardsState.Load(path); _loadedFrom = path; }
            return _state;
        }
    }

    // Reread the record before the next check, the way a fresh launch would.
    public static void Reload() => _loadedFrom = null;

    private static void Save()
    {
        try { State.Save(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // For callers that change the installed standard outside this class; fires the
    // Changed the way Install and Remove do.
    public static void RaiseChanged() => Changed?.Invoke();

    // -------- which standard is in force right now (the read side) --------

    public static JsonObject? Installed => State.Installed;
    public static string? SourceName => State.SourceName;

    // What a seat must give: the installed standard, and nothing when the seat
    // isn't Pro. A held standard falls away with the plan rather than lighting
    // locked controls behind a paywall.
    public static JsonObject? Current => IsPro() ? Installed : null;

    // Whether a column's control is disabled by the standard.
    public static bool IsLocked(StandardItem k) => StandardRules.IsLocked(Current, k);

    // The disabled control's tooltip.
    public static string LockTip => StandardsText.LockTip(SourceName);

    // The one-line readout of who may change this, if anything.
    public static string? Readout => Current is { } c ? StandardsText.Readout(SourceName) : null;

    public static SortedSet<string> LockedKeys(IEnumerable<string> types)
        => StandardRules.LockedKeys(Current, types);

    // What a seat may still choose, and what it may be left holding.
    public static JsonObject Filter(JsonObject patch, IEnumerable<string> types)
        => StandardRules.Filter(Current, patch, types);

    public static SortedSet<string> LockedOptions(IEnumerable<string> types)
        => StandardRules.LockedOptions(Current, types);

    // A stored tool style brought into line with the standard, so a locked field
    // reads the firm's value.
    //
    // A values object that won't parse comes back unchanged rather than as nothing:
    // the seat's own style must survive a file the seat can't read.
    public static string EnforceStoredJson(string tool, string json)
    {
        if (Current is not { } std || StandardRules.LockedKeys(std, tool).Count == 0) return json;
        JsonObject values;
        try { values = string.IsNullOrWhiteSpace(json) ? new JsonObject() : JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return json; }
        JsonObject kept = StandardRules.Enforce(std, tool, values, true);
        return kept.Count == 0 ? "" : kept.ToJsonString();
    }

    // The standard's hot colours.
    public static IReadOnlyList<(string Name, string Hex)> HotColours => StandardRules.HotColours(Current);

    // The statuses a review chip may carry.
    public static List<string> StatusValues(IEnumerable<string> custom)
        => StandardRules.StatusValues(Current, custom);

    public static List<string> SubjectValues => StandardRules.SubjectValues(Current);

    // Whether a markup's subject may be set to this value.
    public static bool SubjectAllowed(string value) => StandardRules.SubjectAllowed(Current, value);

    // What the author column reads: the standard's rule, else this seat's own
    // choice.
    public static string AuthorRule => StandardRules.AuthorRule(Current, State.AuthorRule);

    // This seat's own full-name / initials choice, for when nothing locks it.
    public static void SetAuthorRule(string rule)
    {
        State.AuthorRule = rule == "initials" ? "initials" : "fullName";
        Save();
        RaiseChanged();
    }

    public static string Author(string name) => StandardRules.Author(name, AuthorRule);

    // The firm's header options.
    public static List<JsonObject> HeaderPresets => StandardRules.HeaderPresets(Current);

    // The firm's legend templates.
    public static List<JsonObject> LegendTemplates => StandardRules.LegendTemplates(Current);

    // What the web viewer is told.
    public static JsonObject PagePayload() => StandardRules.PagePayload(Current, SourceName, AuthorRule);

    public static string PageScript() => PageCall() + " 0";

    // The page command that carries the standard to the viewer.
    public static string PageCall() =>
        "window.allelin && window.allelin.standards && window.allelin.standards.set(" +
        PagePayload().ToJsonString() + ");";

    // The preset a scale object names, or the one with the same units and lengths.
    public static ScalePreset? PresetFor(JsonObject scale)
    {
        if (Measure.FindPreset(Markup.Text(scale, "name")) is { } p) return p;
        double? pl = Styles.Number(scale["pageLength"]);
        double? wl = Styles.Number(scale["worldLength"]);
        return Measure.Presets.FirstOrDefault(q =>
            q.PageUnit == Markup.Text(scale, "pageUnit") &&
            q.WorldUnit == Markup.Text(scale, "worldUnit") &&
            pl is { } a && wl is { } b &&
            Math.Abs(q.PageLength - a) < 1e-9 &&
            Math.Abs(q.WorldLength - b) < 1e-9);
    }

    // Installs a standard and applies it to this seat's settings. An empty one
    // removes the standards.
    public static List<string> Install(JsonObject std, string name,
        JsonObject profile, IStandardsTarget? target = null)
    {
        if (std.Count == 0) { Remove(); return ["Standards removed."]; }
        State.Installed = StandardRules.Prepare(std, profile);
        State.SourceName = name;
        return ApplyToSettings(true, target);
    }

    public static void Remove()
    {
        State.Installed = null;
        State.SourceName = null;
        State.Applied = null;
        Save();
        RaiseChanged();
    }

    public static List<string> ApplyToSettings(bool force, IStandardsTarget? target = null)
    {
        if (State.Installed == null) return [];
        List<string> notes;
        using (AppSettings.Quietly())
        {
            notes = StandardsApplier.Apply(State, target ?? new AppSettingsStandardsTarget(), force);
        }
        Save();
        RaiseChanged();
        return notes;
    }

    // Launch: re-take the firm's values in this seat's settings.
    public static void Launch()
    {
        if (Installed != null) ApplyToSettings(false);
    }

    // The installed standard, for export.
    public static JsonObject ForExport() => StandardRules.ForExport(Installed);

    // The seat's current defaults, for Capture Current Defaults.
    public static StandardsCaptureInput CaptureInput(IReadOnlyList<string> documentSubjects)
    {
        var styles = new Dictionary<string, JsonObject>();
        foreach (string name in AppSettings.ToolDefaultTools)
        {
            JsonObject s = AppSettings.ToolStyle(name);
            if (s is not null && s.Count > 0) styles[name] = s;
        }
        HeadersSpec header = DocToolsSettings.Shared.Headers;
        LegendSettings lg = AppSettings.LegendOptions;
        return new StandardsCaptureInput(
            styles, Theme.Hot, documentSubjects, ProfileStatuses.Current,
            AppSettings.DefaultScaleValue.ToJson(), AppSettings.VolumeDepthUnit, AuthorRule,
            // A store that still holds the shipped defaults carries no
            // standard: no block on the sheet.
            header.IsEmpty ? null : header.ToStored(),
            lg.ToJson() == LegendSettings.Default.ToJson() ? null : lg.ToOptions(),
            new AppSettingsStandardsTarget().ToolChest.Where(ProfileFile.IsStamp).ToList());
    }

    // Writes, or clears, a profile's standards.
    public static void WriteToProfile(string path, JsonObject? standard)
    {
        JsonObject o = ProfileFile.Read(path);
        if (standard is { Count: > 0 }) o["standards"] = standard.DeepClone();
        else o.Remove("standards");
        ProfileFile.Write(path, o);
    }

    // Installed from a profile's own standards, with the current profile backed
    // up first.
    public static List<string> InstallFromProfile(JsonObject profile)
    {
        if (profile["standards"] is not JsonObject std || std.Count == 0) return new();

        ProfileService.Default.BackUpCurrent();
        return Install(std, ProfileFile.Name(profile), profile);
    }
}
