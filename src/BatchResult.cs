using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// One row of the batch result JSON.
internal sealed record BatchResult(string Key, string Name, bool Ok, bool Saved, bool Cancelled, string Error, JsonObject Result, int Ms)
{
    /// 0 when missing, non-numeric or not finite.
    public int Int(string name)
    {
        var n = Result?[name];
        return n is null || Styles.Number(n) is not { } v || !double.IsFinite(v) ? 0 : (int)v;
    }

    /// A JS string is parsed again; any other value is parsed from its raw text.
    /// An object yields its "results" array and copies every other key into extra.
    /// Unparseable JSON gives an empty list.
    public static List<BatchResult> Parse(JsonElement value, out JsonObject extra)
    {
        extra = [];
        JsonNode? node;
        try
        {
            node = value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString() ?? "null") : JsonNode.Parse(value.GetRawText());
        }
        catch (JsonException) { return []; }

        JsonArray? arr = node as JsonArray;
        if (node is JsonObject obj)
        {
            arr = obj["results"] as JsonArray;
            foreach (var (k, v) in obj)
                if (k != "results") extra[k] = v?.DeepClone();
        }

        var rs = new List<BatchResult>();
        foreach (var r in (arr ?? []).OfType<JsonObject>())
        {
            bool Flag(string key) => r[key] is JsonValue v && v.TryGetValue(out bool f) && f;
            rs.Add(new BatchResult(
                Markup.Text(r, "key"), Markup.Text(r, "name"),
                Flag("ok"), Flag("saved"), Flag("cancelled"),
                r["error"] is JsonValue ev && ev.TryGetValue(out string? e) && e.Length > 0 ? e : null,
                r["result"] as JsonObject,
                Styles.Number(r["ms"]) is { } m ? (int)m : 0));
        }

        return rs;
    }
}
