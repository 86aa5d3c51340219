namespace Allelin;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Profile portability for keyboard shortcuts — pure JSON transforms,
/// no UI, so the logic is unit-testable without a WebView2.
///
/// A profile stores shortcuts under a reserved sibling of <c>workspace</c>:
/// <code>
/// "shortcuts": { "win": { "sub.panel.commit": "CommandOrControl+Shift+K", "undeclared.command": "F9" } }
/// </code>
/// The key is <c>win</c> because the value is the key string registered with Windows'
/// <c>RegisterHotKey</c>, which parses that vocabulary. Groups stored under any other
/// name belong to other platforms and are carried along verbatim.</summary>
internal static class ProfileShortcuts
{
    public const string Key = "win";

    private static readonly JsonSerializerOptions Plain = new()
    {
        // Raw "+" stays readable inside an exported profile instead of "\u002B".
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The reserved group inside a parsed profile root, or null when absent.</summary>
    public static JsonObject? Group(JsonObject profile) =>
        profile["shortcuts"] as JsonObject;

    /// <summary>True when the profile carries a shortcuts section at all — a profile that
    /// lacks it must leave the machine's own keys untouched (no accidental reset).</summary>
    public static bool Has(JsonObject profile) => Group(profile)?[Key] is JsonObject;

    /// <summary>The platform group as a plain map of <c>id → combo string</c>, skipping any
    /// entry that is not a string (a foreign keymap, a hand edit, …).</summary>
    public static Dictionary<string, string> Map(JsonObject? group)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (group?[Key] is JsonObject overrides)
        {
            foreach (var (id, node) in overrides)
            {
                if (node is JsonValue value && value.TryGetValue<string>(out var combo))
                    map[id] = combo;
            }
        }
        return map;
    }

    /// <summary>How many shortcuts a profile changes, for the picker's proof line — filtered
    /// through the catalog first, so a count never claims a key the app will ignore.</summary>
    public static string Detail(JsonObject profile, KeyCatalog catalog)
    {
        if (!Has(profile))
            return "none";

        int count = catalog.Clean(Map(Group(profile))).Count;
        return count switch { 1 => "1 changed key", 0 => "the standard keys", _ => $"{count} changed keys" };
    }

    /// <summary>Build the profile section from current settings, preserving any group stored
    /// for <b>other platforms</b> verbatim so a Windows export never deletes a cross-platform
    /// profile's mac or linux bindings.</summary>
    public static JsonObject FromSettings(IReadOnlyDictionary<string, string> overrides, string foreignJson)
    {
        JsonObject result = new();
        if (foreignJson.Length > 0)
        {
            try
            {
                if (JsonNode.Parse(foreignJson) is JsonObject foreignGroups)
                {
                    foreach (var (name, node) in foreignGroups)
                    {
                        if (name != Key && node is JsonObject group)
                            result[name] = group.DeepClone();
                    }
                }
            }
            catch (JsonException) { }  // malformed stored groups are simply not preserved
        }

        JsonObject own = new();
        foreach (var (id, combo) in overrides.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            own[id] = combo;
        result[Key] = own;
        return result;
    }

    /// <summary>What an import will set, and the verbatim foreign groups to keep alongside,
    /// so the caller can show a report and persist without re-walking the document.</summary>
    public static (Dictionary<string, string> Overrides, string ForeignJson) ToSettings(
        JsonObject group, KeyCatalog catalog)
    {
        JsonObject foreign = new();
        foreach (var (name, node) in group)
        {
            if (name != Key && node is JsonObject sibling)
                foreign[name] = sibling.DeepClone();
        }
        return (catalog.Clean(Map(group)), foreign.Count == 0 ? "" : foreign.ToJsonString(Plain));
    }

    /// <summary>Merge (or fully replace) the current shortcut-override map with a profile's
    /// platform group, returning the whole shortcuts section ready to persist. Every
    /// combination those overrides produce is run through the catalog's validation, so
    /// an import that came from a newer build — or a hand-edited file — can never make the
    /// running one worse: anything the app cannot use is dropped.</summary>
    public static JsonObject Apply(JsonObject current, JsonObject profile, bool merge, KeyCatalog catalog)
    {
        JsonObject? group = Group(profile);
        if (group is null || group[Key] is not JsonObject)
            return (JsonObject)current.DeepClone();      // this platform gets nothing to change

        JsonObject result = new();
        foreach (var (name, node) in group)
        {
            if (name != Key && node is JsonObject sibling)
                result[name] = sibling.DeepClone();      // never touch another platform's keys
        }

        Dictionary<string, string> map = merge ? Map(current) : new(StringComparer.Ordinal);
        foreach (var (id, combo) in Map(group))
            map[id] = combo;

        JsonObject platform = new();
        foreach (var (id, combo) in catalog.Clean(map).OrderBy(kv => kv.Key, StringComparer.Ordinal))
            platform[id] = combo;
        result[Key] = platform;
        return result;
    }

    /// <summary>One line for the Settings result, unit-testable here instead of inside a
    /// bridge handler. Names the shared-combination count so the user is pointed at the
    /// Shortcuts dialog.</summary>
    public static string Report(JsonObject setupGroup, bool merge, KeyCatalog catalog)
    {
        Dictionary<string, string> map = catalog.Clean(Map(setupGroup));
        int conflicts = catalog.Conflicts(map).Count;
        return $"Keyboard shortcuts {(merge ? "merged" : "replaced")}: {map.Count} changed"
             + (conflicts > 0 ? $", {conflicts} sharing a key (see Settings ▸ Shortcuts…)." : ".");
    }
}
