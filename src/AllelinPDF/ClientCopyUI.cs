using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

/// Knobs for what "Copy Client Bundle" carries. The string values are the
/// wire contract, consumed by both dialogs on reload.
internal sealed record ClientCopyOptions(
    bool Editable, bool Comments, bool Status, bool Authors, bool Dates,
    IReadOnlyList<string> ExcludeStatuses,
    IReadOnlyList<string> ExcludeLayers,
    IReadOnlyList<string> ExcludeSubjects,
    bool LayersRemembered)
{
    public static readonly ClientCopyOptions Default = new(
        Editable: false, Comments: false, Status: false, Authors: false, Dates: false,
        ExcludeStatuses: new[] { "Rejected" }, ExcludeLayers: Array.Empty<string>(),
        ExcludeSubjects: Array.Empty<string>(), LayersRemembered: false);

    public int MarkupsIndex => Editable ? 1 : 0;

    /// The options to send: the wire shape (camelCase, markups as a mode
    /// string). ExcludeLayers always goes out, even empty.
    public JsonObject ToJson() => new()
    {
        ["markups"] = Editable ? "editable" : "flatten",
        ["comments"] = Comments,
        ["status"] = Status,
        ["authors"] = Authors,
        ["dates"] = Dates,
        ["excludeStatuses"] = Names(ExcludeStatuses),
        ["excludeLayers"] = Names(ExcludeLayers),
        ["excludeSubjects"] = Names(ExcludeSubjects),
        ["hiddenLayers"] = false,
    };

    /// The form persisted into the bundle marker's `copyOptions`: the
    /// same wire shape but without hiddenLayers.
    public JsonObject ToStored()
    {
        var o = ToJson();
        o.Remove("hiddenLayers");
        return o;
    }

    /// The persisted form, tolerant of missing or partial objects.
    /// Flags default to off and statuses to `Default`; a missing layer
    /// list resolves to no excluded layers and leaves LayersRemembered off.
    public static ClientCopyOptions FromStored(JsonObject? o)
    {
        if (o == null) return Default;
        var layers = o["excludeLayers"] is JsonArray la
            ? StrNames(la) : Array.Empty<string>();
        return new ClientCopyOptions(
            Styles.Text(o["markups"]) == "editable",
            Flag(o, "comments", false), Flag(o, "status", false),
            Flag(o, "authors", false), Flag(o, "dates", false),
            StrNames(o["excludeStatuses"] as JsonArray) ?? Default.ExcludeStatuses,
            layers ?? Array.Empty<string>(), StrNames(o["excludeSubjects"] as JsonArray) ?? Array.Empty<string>(),
            o["excludeLayers"] is JsonArray);
    }

    private static bool Flag(JsonObject o, string key, bool fallback) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

    private static IReadOnlyList<string>? StrNames(JsonArray? a) =>
        a == null
            ? null
            : a.Select(n => n?.GetValue<string>() ?? "")
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToArray();

    private static JsonArray Names(IEnumerable<string> names) =>
        new(names.Select(n => (JsonNode?)JsonValue.Create(n)).ToArray());
}

/// One row of the client-copy dialogs: a name with its count, optionally
/// flagged hidden.
internal sealed record ClientCopyRow(string Name, int Count, bool Hidden = false);
