using System.Text.Json.Nodes;

namespace Allelin;

/// What the settings and a policy say about how an assistant may work on the user's files.
internal interface IMcpSettings
{
    string Mode { get; }
    bool Pictures { get; }
    IReadOnlyList<string> Folders { get; }
    bool Licensed { get; }
    bool NoticeShown { get; set; }
    string AuthorName { get; }
    /// Whether changes are collected in a draft. No by default.
    bool ChangesToDraft { get; }
    /// What the tools will draw in. Empty by default.
    JsonObject ToolStyles();
    /// Quick-pick styles for the tools, in the order they are offered, empty by default.
    JsonArray ToolPresets();
}

internal static class McpSettingsRules
{
    public static readonly IReadOnlyList<string> Modes = ["off", Read, Write];
    public static readonly IReadOnlyList<string> ModeTitles = ["Off", "Read only", "Read and propose changes"];
    /// How a change is approved: asked each time, or collected in a draft to review.
    public static readonly IReadOnlyList<string> ChangesValues = [ChangesAsk, ChangesDraft];
    public static readonly IReadOnlyList<string> ChangesTitles = ["Ask each time", "Collect in a draft to review"];
    public const string Off = "off", Read = "read", Write = "write";
    public const string ChangesAsk = "ask", ChangesDraft = "draft";
    public const string LicenceTip = "AI assistants work with a licence or during the trial";
    public const string ChangesTip = "Ask each time: every change shows the approval dialog. Collect in a draft: the dialog starts ticked to collect an assistant's markups in a draft; nothing more is asked until you Accept All or Discard.";

    public static string NormalizeMode(string? v) => v is Read or Write ? v : Off;
    public static string ModeTitle(string mode) => ModeTitles[Math.Max(0, Modes.ToList().IndexOf(NormalizeMode(mode)))];

    public static string Signature(IMcpSettings s) => $"{s.Mode}|{s.Pictures}|{s.Licensed}";

    /// Read one tool's standard-config item. Absent or malformed means not locked.
    public static bool IsLocked(JsonObject item) => item?["locked"] is JsonValue v && v.TryGetValue<bool>(out var locked) && locked;

    /// The mode a standard sets, never the raw string from JSON: anything unknown falls back to off.
    public static string StandardMode(JsonObject item) => item["mode"] is JsonValue v && v.TryGetValue<string>(out var m) ? NormalizeMode(m) : Off;
    public static bool StandardPictures(JsonObject item) => item["pictures"] is JsonValue v && v.TryGetValue<bool>(out var p) && p;
    public static string NormalizeChanges(string? v) => v == ChangesDraft ? ChangesDraft : ChangesAsk;

    /// False when the item says nothing about it.
    public static bool StandardChangesToDraft(JsonObject item) => item["changes"] is JsonValue v && v.TryGetValue<string>(out var c) && c == ChangesDraft;

    /// The stored quick picks a standard carries. Entries that do not parse, have no name or type, are signatures or belong to a fixed-shape tool are skipped.
    public static JsonArray PresetsFrom(IEnumerable<string> stored)
    {
        // The tools whose quick pick is fixed by the shape itself.
        var locked = new HashSet<string>(StringComparer.Ordinal) { "stamp", "snapshot", "place", "placed", "signature", "legend", "trace" };
        var arr = new JsonArray();
        foreach (var s in stored.Take(500))
        {
            JsonNode? node;
            try { node = JsonNode.Parse(s); }
            catch (System.Text.Json.JsonException) { continue; }
            if (node is not JsonObject o || o["signature"] is not null || o["name"] is not JsonValue nv || !nv.TryGetValue<string>(out var name) || name.Length == 0) continue;
            if (o["type"] is not JsonValue tv || !tv.TryGetValue<string>(out var tool) || locked.Contains(tool)) continue;
            var kept = new JsonObject { ["name"] = name, ["type"] = tool, ["style"] = (o["style"] as JsonObject)?.DeepClone() ?? new JsonObject() };
            if (o["set"] is JsonValue sv && sv.TryGetValue<string>(out var set) && set.Length > 0) kept["set"] = set;
            // A note preset's subject.
            if (o["preset"]?["subject"] is JsonValue pv && pv.TryGetValue<string>(out var subj) && subj.Length > 0) kept["subject"] = subj;
            // A preset's fixed layer.
            if (o["preset"]?["layer"] is JsonValue lv && lv.TryGetValue<string>(out var lay) && lay.Length > 0) kept["layer"] = lay;
            arr.Add(kept);
        }
        return arr;
    }

    /// Each drawing tool's default style, read through the given lookup. Entries that are blank or do not parse are left out.
    public static JsonObject StylesFrom(Func<string, string> toolDefault)
    {
        var styles = new JsonObject();
        foreach (var key in new[] { "cloud", "revcloud", "callout", "cloudCallout", "text", "note", "highlight" })
        {
            var raw = toolDefault(key);
            if (string.IsNullOrWhiteSpace(raw)) continue;
            try { if (JsonNode.Parse(raw) is JsonObject o) styles[key] = (o["style"] as JsonObject)?.DeepClone() ?? o; }
            catch (System.Text.Json.JsonException) { }
        }
        return styles;
    }

    /// The folders a standard names, empty when the item does not say.
    public static IReadOnlyList<string> StandardFolders(JsonObject item) => item["folders"] is not JsonArray a ? [] : a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().Where(s => s.Length > 0).ToList();
}
