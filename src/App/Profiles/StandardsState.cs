/*
 * Holds a profile's installed standards object with its source name, applied marker and author
 * rule, and round-trips them through a small JSON record on disk. ToJson omits absent fields and
 * an empty standards object, and FromJson reads them back. Load falls back to an empty state when
 * the file is missing or unreadable, and Save writes through a temporary file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed class StandardsState
{
    // Null or empty means no standard: an empty object and an absent one are
    // treated the same way.
    public JsonObject? Installed { get; set; }
    public string? SourceName { get; set; }
    public string? Applied { get; set; }
    public string? AuthorRule { get; set; }

    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Installed is { Count: > 0 })
            o["standards"] = Installed.DeepClone();
        if (SourceName is not null) o["name"] = SourceName;
        if (Applied is not null) o["applied"] = Applied;
        if (AuthorRule is not null) o["authorRule"] = AuthorRule;
        return o;
    }

    /// <summary>
    /// A null object gives an all-null state, and a non-string value such as "name": 5 fails
    /// TryGetValue&lt;string&gt; and reads as absent.
    /// </summary>
    public static StandardsState FromJson(JsonObject? o) => new()
    {
        Installed = o?["standards"] is JsonObject c && c.Count > 0
            ? (JsonObject)c.DeepClone() : null,
        SourceName = (o?["name"] as JsonValue)?.TryGetValue<string>(out string? n) == true ? n : null,
        Applied = (o?["applied"] as JsonValue)?.TryGetValue<string>(out string? a) == true ? a : null,
        AuthorRule = (o?["authorRule"] as JsonValue)?.TryGetValue<string>(out string? r) == true ? r : null,
    };

    public static StandardsState Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? FromJson(JsonNode.Parse(File.ReadAllText(path)) as JsonObject)
                : new StandardsState();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these failures are turned into an empty state; any other exception still
            // propagates to the caller.
            return new StandardsState();
        }
    }

    // Written to a temporary file first, then moved over the record.
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJson().ToJsonString());
        // A failed write touches only the .tmp file, so the existing record stays intact until the
        // move replaces it.
        File.Move(tmp, path, true);
    }
}
