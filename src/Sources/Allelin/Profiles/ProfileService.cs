using System.Reflection;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What happened with the firm-profile file at launch.</summary>
enum FirmOutcome { None, UpToDate, Applied, Missing, Unreadable }

readonly record struct FirmResult(FirmOutcome Outcome, string Text = "");

/// <summary>Named profiles over the settings store: save the current state under a name,
/// switch back to it, export to a file, import one (backed up first). A firm profile is
/// applied again whenever its file changes.</summary>
sealed class ProfileService(ProfileLibrary library, IProfileStore store,
    Func<DateTimeOffset>? clock = null, string app = "JalneTro") {
    readonly Func<DateTimeOffset> clock = clock ?? (() => DateTimeOffset.UtcNow);
    readonly string app = app;

    public ProfileLibrary Library { get; } = library;
    public IProfileStore Store { get; } = store;

    /// <summary>The signing standards to export with a profile, or null when there are none to add.</summary>
    public Func<JsonObject>? ExportStandards { get; init; }

    public Func<JsonObject, string, JsonObject, IReadOnlyList<string>>? InstallStandards { get; init; }

    public static ProfileService Default => new(ProfileLibrary.Default, new AppSettingsProfileStore(),
        app: $"JalneTro {AppVersion}") {
        ExportStandards = Standards.ForExport,
        InstallStandards = (std, profileName, profile) => Standards.Install(std, profileName, profile),
    };

    static string AppVersion {
        get {
            Version? v = Assembly.GetEntryAssembly()?.GetName().Version;
            return v is null ? "" : $"{v.Major}.{v.Minor}";
        }
    }

    /// <summary>The profile switched to (shown checked), or <c>null</c>.</summary>
    public string? ActiveName => this.Store.Load().ActiveName;

    /// <summary>The name a fresh export proposes: the one switched to, or "My Profile" when
    /// there is none or it is the back-up.
    /// <paramref name="setup"/> lets a caller that already loaded the setup skip the reload.</summary>
    public string ExportName(ProfileSetup? setup = null) {
        string? name = (setup ?? this.Store.Load()).ActiveName;
        return name is { Length: > 0 } b && b != "Previous Settings" ? b : "My Profile";
    }

    /// <param name="includeStandards">False when the signing standards must be left out of
    /// the export.</param>
    public JsonObject Capture(string name, string firm, bool includeSignatures,
        IEnumerable<JsonObject>? documentColumns = null, bool includeStandards = true)
        => ProfileFile.Capture(this.Store.Load(), name, firm, includeSignatures, documentColumns,
            this.clock(), this.app, includeStandards ? this.ExportStandards?.Invoke() : null);

    /// <summary>Keep the current settings as a profile before something replaces them.</summary>
    public void BackUpCurrent() {
        ProfileSetup current = this.Store.Load();
        try {
            this.Library.Save(ProfileFile.Capture(current, "Previous Settings", current.FirmName ?? "",
                false, null, this.clock(), this.app, this.ExportStandards?.Invoke()));
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // The library folder is unwritable: the file in hand still imports,
            // the back-up just cannot land there.
        }
    }

    /// <returns>What was applied, with a friendly summary.</returns>
    public ProfileResult Import(JsonObject profile, ProfileOptions options) {
        this.BackUpCurrent();
        ProfileResult result = this.Apply(profile, options);
        try {
            this.Library.Save(profile);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // Unwritable library: the profile is applied anyway.
        }
        Applied("personal", "import");
        return result;
    }

    /// <summary>Switch to a saved profile by value: back up the current settings as "Previous
    /// Settings" (unless the profile is the back-up itself) and replace everything.</summary>
    public ProfileResult SwitchTo(JsonObject profile) {
        if (ProfileFile.Name(profile) != "Previous Settings") this.BackUpCurrent();
        ProfileResult result = this.Apply(profile,
            new ProfileOptions(ProfileFile.AllGroups(profile), ToolMode.Replace, false, false, false));
        Applied("personal", "switch");
        return result;
    }

    static void Applied(string kind, string how)
        => AppSettings.ReportUsage("profile_applied", new() { ["kind"] = kind, ["how"] = how });

    ProfileResult Apply(JsonObject profile, ProfileOptions options) {
        // Quietly: one write at the end instead of one per field.
        using (AppSettings.Quietly()) {
            ProfileResult result = ProfileFile.Apply(this.Store.Load(), profile, options);
            this.Store.Save(result.Setup, result.SettingsGroups);
            // Standards are installed only when the profile carries them and the group was taken.
            if (options.Groups.Contains(ProfileGroup.Standards)
                && profile["standards"] is JsonObject std && this.InstallStandards is { } installStandards)
                result = result with { Report = [.. result.Report, .. installStandards(
                    std, ProfileFile.Name(profile), profile)] };
            return result;
        }
    }

    /// <summary>Save the current settings under <paramref name="name"/> and make it the active profile.</summary>
    public string NewFromCurrent(string name, IEnumerable<JsonObject>? documentColumns = null) {
        ProfileSetup current = this.Store.Load();
        this.Library.Save(ProfileFile.Capture(current, name, current.FirmName ?? "", false, documentColumns,
            this.clock(), this.app, this.ExportStandards?.Invoke()));
        current.ActiveName = name;
        this.Store.Save(current, []);
        return name;
    }

    public void SetActiveName(string? name) {
        ProfileSetup setup = this.Store.Load();
        setup.ActiveName = name;
        this.Store.Save(setup, []);
    }

    /// <summary>Rename one profile; if it is the active one, follow. <c>false</c> means the
    /// new name was taken by another profile.</summary>
    public bool Rename(string from, string to) {
        to = to.Trim();
        if (!this.Library.Rename(from, to)) return false;
        if (this.ActiveName == from) this.SetActiveName(to);
        return true;
    }

    public bool Rename(ProfileEntry entry, string to) {
        to = to.Trim();
        if (!this.Library.Rename(entry, to)) return false;
        if (this.ActiveName == entry.Name && this.Library.Entries().All(e => e.Name != entry.Name))
            this.SetActiveName(to);
        return true;
    }

    /// <summary>Remove one profile; if it is the active one, no profile is active any more.</summary>
    public void Delete(string name, Action<string>? trash = null) {
        this.Library.Delete(name, trash);
        if (this.ActiveName == name) this.SetActiveName(null);
    }

    public void Delete(ProfileEntry entry, Action<string>? trash = null) {
        this.Library.Delete(entry, trash);
        if (this.ActiveName == entry.Name && this.Library.Entries().All(e => e.Name != entry.Name))
            this.SetActiveName(null);
    }

    /// <summary>The document's columns merged with the profile's, and how many the merge added.</summary>
    public (List<JsonObject> Columns, int Added) ColumnsForDocument(IEnumerable<JsonObject> documentColumns) {
        List<JsonObject> incoming = [.. documentColumns];
        List<JsonObject> merged = ProfileFile.MergedColumns(incoming, this.Store.Load().Columns);
        return (merged, merged.Count - incoming.Count);
    }

    /// <summary>Point at a firm profile file and apply it now.</summary>
    public FirmResult UseFirmProfile(string path) {
        this.Store.FirmProfilePath = path;
        this.Store.FirmProfileApplied = 0;
        return this.LaunchCheck("import");
    }

    public void ClearFirmProfile() {
        this.Store.FirmProfilePath = null;
        this.Store.FirmProfileApplied = 0;
    }

    /// <summary>At every launch and activation. A firm profile that vanished or failed to
    /// open is reported through <c>Outcome</c>.</summary>
    public FirmResult LaunchCheck(string how = "auto") {
        string? raw = this.Store.FirmProfilePath;
        if (raw is not { Length: > 0 }) return new(FirmOutcome.None);
        string path = ExpandPath(raw);
        if (!File.Exists(path)) return new(FirmOutcome.Missing, path);
        double touched = (File.GetLastWriteTimeUtc(path) - DateTime.UnixEpoch).TotalSeconds;
        if (touched <= this.Store.FirmProfileApplied + 0.0005) return new(FirmOutcome.UpToDate);
        JsonObject profile;
        try {
            profile = ProfileFile.Read(path);
        } catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException) {
            return new(FirmOutcome.Unreadable, exception.Message);
        }
        this.BackUpCurrent();
        this.Apply(profile, ProfileFile.FirmOptions(profile));
        this.Store.FirmProfileApplied = touched;
        try {
            this.Library.Save(Markup.Text(profile, "name").Length > 0 ? profile : WithName(profile, "Firm"));
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
        }
        Applied("firm", how);
        return new(FirmOutcome.Applied, ProfileFile.Name(profile));
    }

    static JsonObject WithName(JsonObject profile, string name) {
        JsonObject copy = (JsonObject)profile.DeepClone();
        copy["name"] = name;
        return copy;
    }

    /// <summary>Expands a leading <c>~</c> to the user's home folder.</summary>
    public static string ExpandPath(string path) {
        if (path == "~" || path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path.Length <= 2 ? "" : path[2..].Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));
        return path;
    }
}
