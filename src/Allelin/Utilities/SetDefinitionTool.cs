using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// The .allelin/set.json reader/writer and its set-arranging tools, kept free of any browser so
// they can be proved without one.
//
// A set that is a folder keeps a .allelin directory beside its files. set.json holds what the PDFs
// cannot say about the set, such as the intended order and the drawing index. Keys this program
// doesn't change are kept as they arrived and written back. A key with a null value is deleted,
// which is how a caller removes an answer.
internal static class SetDefinition
{
    public const string FileName = "set.json";

    public static string PathIn(string setFolder)
    {
        return Path.Combine(setFolder, ".allelin", FileName);
    }

    public static JsonObject Read(string setFolder)
    {
        try
        {
            return Parse(File.ReadAllText(PathIn(setFolder), Encoding.UTF8));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return [];
        }
    }

    // If the text is empty, not JSON or not an object, treat it as an empty object and let the
    // next write put it right.
    public static JsonObject Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    // Fold my changes into what the file has. A key with a null value is deleted. version and
    // updated belong to the format and are always rewritten.
    public static string Merge(JsonObject current, IEnumerable<KeyValuePair<string, JsonNode?>> changes, DateTimeOffset now)
    {
        var merged = (JsonObject)current.DeepClone();
        foreach (var (key, value) in changes)
        {
            if (value is null) merged.Remove(key);
            else merged[key] = value.DeepClone();
        }
        merged["version"] = 1;
        merged["updated"] = Markup.Iso(now);
        return Sorted(merged).ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The same structure with every object's keys in ordinal order, recursively.
    /// Makes the file's key order a property of the file rather than of the program that wrote it.
    /// Members without keys (arrays, scalars) are cloned in their own order.
    /// </summary>
    public static JsonNode? Sorted(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            var entries = obj.OrderBy(kv => kv.Key, StringComparer.Ordinal);
            return new JsonObject(entries.Select(kv => new KeyValuePair<string, JsonNode?>(
                kv.Key, kv.Value is null ? null : Sorted(kv.Value))));
        }
        if (node is JsonArray arr)
        {
            return new JsonArray(arr.Select(n => n is null ? null : Sorted(n)).ToArray());
        }
        return node.DeepClone();
    }

    /// <summary>Apply changes to the file in the set folder, creating the folder (and hiding it on
    /// Windows), and writing atomically. Returns false if it couldn't — a locked folder can't wedge a save.</summary>
    public static bool Update(string setFolder, IEnumerable<KeyValuePair<string, JsonNode?>> changes)
    {
        var target = PathIn(setFolder);
        try
        {
            var merged = Merge(Read(setFolder), changes, DateTimeOffset.UtcNow);
            var folder = Path.GetDirectoryName(target)!;
            if (!Directory.Exists(folder))
            {
                var info = Directory.CreateDirectory(folder);
                if (OperatingSystem.IsWindows()) info.Attributes |= FileAttributes.Hidden;
            }
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, merged, new UTF8Encoding(false));
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    // -- the set's arranged order -----------------------------------------------------------

    /// <summary>The files in their arranged order: those named in <c>order</c> come first, in that
    /// order; the rest follow as they were offered, and entries that name no offered file are
    /// skipped. With no order, the files come back as they were offered.</summary>
    public static List<SetFile> Ordered(IReadOnlyList<SetFile> files, string setFolder)
    {
        return Ordered(files, setFolder, Read(setFolder));
    }

    /// <summary>The arranged order read from a definition the caller already parsed.</summary>
    public static List<SetFile> Ordered(IReadOnlyList<SetFile> files, string setFolder, JsonObject definition)
    {
        if (definition["order"] is not JsonArray { Count: > 0 } order) return [.. files];
        var byRelative = new Dictionary<string, SetFile>(StringComparer.Ordinal);
        foreach (var f in files) byRelative.TryAdd(SetPaths.Relative(setFolder, f.Path), f);
        var result = new List<SetFile>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in order)
        {
            if (node is JsonValue value && value.TryGetValue<string>(out var rel)
                && byRelative.TryGetValue(rel, out var hit) && placed.Add(rel))
            {
                result.Add(hit);
            }
        }
        foreach (var f in files)
        {
            if (!placed.Contains(SetPaths.Relative(setFolder, f.Path))) result.Add(f);
        }
        return result;
    }

    /// <summary>The given paths as set-relative entries, the form <c>order</c> uses.</summary>
    public static JsonArray OrderJson(string setFolder, IEnumerable<string> paths)
    {
        return new JsonArray(paths.Select(p => (JsonNode?)SetPaths.Relative(setFolder, p)).ToArray());
    }

    // The drawing index stored in set.json, as a copy, or null when the set has none.
    public static JsonArray? StoredIndex(string? setFolder)
    {
        if (setFolder is null) return null;
        return Read(setFolder)["index"] is JsonArray { Count: > 0 } saved
            ? (JsonArray)saved.DeepClone() : null;
    }

    public static bool HasIndex(string? setFolder) => StoredIndex(setFolder) is not null;
}
