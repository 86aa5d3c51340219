/*
 * Moves a ProfileSetup between its in-memory JSON form and AppSettings values. Load builds the
 * setup from stored strings, the settings map, shortcuts and list views. It then fills in any keys
 * the settings map lacks from a separate extras blob. Save writes back only the requested settings
 * groups and puts each group's unmapped values into that blob, so the next Load can restore them.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The profile store backed by AppSettings.</summary>
sealed class AppSettingsProfileStore : IProfileStore {
    public ProfileSetup Load() {
        ProfileSetup setup = new() {
            ToolChest = ParseObjects(AppSettings.ToolChestEntries),
            Columns = ParseObjects(AppSettings.ProfileColumns),
            Statuses = AppSettings.ProfileStatuses.ToList(),
            Settings = ProfileSettingsMap.Read(),
            Shortcuts = ProfileShortcuts.FromSettings(AppSettings.ShortcutOverrides, AppSettings.ShortcutsForeign),
            Views = ListViews.Stored.Select(ListViews.ToJson).ToList(),
            ActiveName = AppSettings.ActiveProfile.Length > 0 ? AppSettings.ActiveProfile : null,
            FirmName = AppSettings.ProfileFirm.Length > 0 ? AppSettings.ProfileFirm : null,
        };
        JsonObject? extras = ParseExtras();
        if (extras is not null)
            foreach (ProfileGroup group in ProfileGroups.SettingsGroups) {
                // Only keys missing from the target are copied, so mapped settings take priority
                // over extras. A group absent from either side is skipped.
                if (extras[ProfileGroups.Key(group)] is not JsonObject e
                    || setup.Settings[ProfileGroups.Key(group)] is not JsonObject target) continue;
                // DeepClone is needed because a JsonNode can belong to only one parent, and the
                // extras object still owns the originals.
                foreach (var (name, value) in e)
                    if (!target.ContainsKey(name)) target[name] = value?.DeepClone();
            }
        return setup;
    }

    public void Save(ProfileSetup setup, IEnumerable<ProfileGroup> groups) {
        AppSettings.SetToolChestEntries(setup.ToolChest.Select(e => e.ToJsonString()));
        SaveShortcuts(setup);
        System.Collections.Generic.List<SavedListView> incomingViews = ListViews.FromJsonArray(
            new JsonArray(setup.Views.Select(v => (JsonNode?)v.DeepClone()).ToArray()));
        // Comparing serialized forms means ListViews.Stored is assigned only when the views really
        // changed.
        if (ListViews.Serialize(incomingViews) != ListViews.Serialize(ListViews.Stored))
            ListViews.Stored = incomingViews;
        // Starting from the stored extras keeps the entries of groups that are not saved this
        // time.
        JsonObject extras = ParseExtras() ?? [];
        foreach (ProfileGroup group in groups.Where(ProfileGroups.IsSettings).Distinct()) {
            JsonObject values = setup.Group(group);
            ProfileSettingsMap.Write(group, values);
            extras[ProfileGroups.Key(group)] = ProfileSettingsMap.Unmapped(group, values);
        }
        AppSettings.SetProfileLists(setup.Columns.Select(c => c.ToJsonString()), setup.Statuses,
            extras.Count == 0 ? "" : extras.ToJsonString());
        AppSettings.ProfileFirm = setup.FirmName ?? "";
        AppSettings.ActiveProfile = setup.ActiveName ?? "";
    }

    static void SaveShortcuts(ProfileSetup setup) {
        var (overrides, foreign) = ProfileShortcuts.ToSettings(setup.Shortcuts, KeyCatalog.Shared);
        var now = AppSettings.ShortcutOverrides;
        // The early return skips the write when the foreign value matches and every override key
        // has the same stored value with equal counts.
        if (foreign == AppSettings.ShortcutsForeign
            && overrides.Count == now.Count
            && overrides.All(kv => now.TryGetValue(kv.Key, out var v) && v == kv.Value)) return;
        AppSettings.SetShortcuts(overrides, foreign);
    }

    public string? FirmProfilePath {
        get => AppSettings.FirmProfilePath.Length > 0 ? AppSettings.FirmProfilePath : null;
        set => AppSettings.FirmProfilePath = value ?? "";
    }

    public double FirmProfileApplied {
        get => AppSettings.FirmProfileApplied;
        set => AppSettings.FirmProfileApplied = value;
    }

    static List<JsonObject> ParseObjects(IEnumerable<string> json) {
        List<JsonObject> result = [];
        foreach (string text in json) {
            try {
                // Malformed JSON and non-object values are dropped silently.
                if (JsonNode.Parse(text) is JsonObject o) result.Add(o);
            } catch (System.Text.Json.JsonException) { }
        }
        return result;
    }

    static JsonObject? ParseExtras() {
        try {
            // Unparsable extras are treated the same as none.
            return AppSettings.ProfileExtras.Length > 0 ? JsonNode.Parse(AppSettings.ProfileExtras) as JsonObject : null;
        } catch (System.Text.Json.JsonException) {
            return null;
        }
    }
}
