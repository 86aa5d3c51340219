using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// Remembers, per local file, the cloud item it came from, in one JSON file
internal sealed class CloudOrigins {
    /// The origins file's version, written into every file
    public const int Format = 1;

    private readonly string _path;
    private readonly object _gate = new();

    public CloudOrigins(string path) => _path = path;
    public string FilePath => _path;

    /// Windows paths are case-insensitive; comparing ordinally there would miss a path typed
    /// in one case when it is reported in another
    public static StringComparer PathComparer =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// UTC, whole seconds, invariant culture
    internal static string Time(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
            System.Globalization.CultureInfo.InvariantCulture);

    private static string Key(string localPath) => Path.GetFullPath(localPath);

    /// The on-disk text into the map. A file that doesn't parse is "empty", same as a missing
    /// one; malformed records inside it are skipped
    public static Dictionary<string, CloudOrigin> Parse(string json) {
        var origins = new Dictionary<string, CloudOrigin>(PathComparer);
        try {
            if (JsonNode.Parse(json) is not JsonObject root || root["origins"] is not JsonObject store) return origins;
            foreach (var (path, node) in store) {
                if (path.Length == 0) continue;
                if (CloudOrigin.Parse(node) is { } origin) origins[path] = origin;
            }
        } catch (JsonException) { }
        return origins;
    }
    /// deterministic (sorted paths) so the file diffs cleanly
    public static string Serialize(IReadOnlyDictionary<string, CloudOrigin> origins) {
        var store = new JsonObject();
        foreach (var (path, origin) in origins.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            store[path] = origin.ToJson();
        return new JsonObject { ["format"] = Format, ["origins"] = store }
                   .ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// Never throws: a corrupt or unreadable file reads as "empty"
    public Dictionary<string, CloudOrigin> All { get { lock (_gate) return Read() ?? new(PathComparer); } }
    /// The message of the last read failure, or null once a read succeeds
    public string? LastError { get; private set; }
    private Dictionary<string, CloudOrigin>? Read() {
        try {
            var map = File.Exists(_path) ? Parse(File.ReadAllText(_path)) : new(PathComparer);
            LastError = null;
            return map;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // reported, not thrown: null tells Change the file couldn't be read, so it won't be rewritten
            Report("read", ex);
            return null;
        }
    }
    private void Report(string what, Exception e) {
        LastError = e.Message;
        System.Diagnostics.Trace.TraceWarning($"Cloud origins: couldn't {what} {_path}: {e.Message}");
    }
    public CloudOrigin? Origin(string localPath) { lock (_gate) return Read()?.GetValueOrDefault(Key(localPath)); }
    public void Set(string localPath, CloudOrigin origin) => Change(all => all[Key(localPath)] = origin);
    public CloudOrigin? Update(string localPath, Func<CloudOrigin, CloudOrigin> change) {
        CloudOrigin? result = null;
        Change(all => { if (all.TryGetValue(Key(localPath), out var o)) all[Key(localPath)] = result = change(o); });
        return result;
    }
    public void Forget(string localPath) => Change(all => all.Remove(Key(localPath)));
    public void ForgetWhere(Func<string, CloudOrigin, bool> drop)
        => Change(all => { foreach (var k in all.Where(kv => drop(kv.Key, kv.Value)).Select(kv => kv.Key).ToList()) all.Remove(k); });

    private void Change(Action<Dictionary<string, CloudOrigin>> change) {
        lock (_gate) {
            // A rewrite is only safe from a map that was read completely: Read returns null on an
            // unreadable file, and rewriting from that as if it were empty would delete every other
            // record. Throwing leaves the file as it is
            var all = Read() ?? throw new IOException("The cloud origins file couldn't be read (" + LastError + "); nothing was changed.");
            change(all);
            // atomic publish: a crash can't truncate the file and read as empty
            CloudFiles.WriteAtomically(_path, System.Text.Encoding.UTF8.GetBytes(Serialize(all)));
        }
    }
}
