using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The pairing saved beside an open document. The document header carries the server and
/// project; this supplies credentials, queue, head, and path.
/// </summary>
internal sealed class SyncLink
{
    /// <summary>HTTP sync server. Normalized without a trailing slash.</summary>
    public string Server { get; init; } = "";

    /// <summary>Project id from the PDF header or pairing response.</summary>
    public string Project { get; init; } = "";

    /// <summary>Human-readable project name.</summary>
    public string ProjectName { get; init; } = "";

    /// <summary>Project-relative source document path.</summary>
    public string Path { get; init; } = "";

    /// <summary>Last committed project head.</summary>
    public long Head { get; set; }

    /// <summary>Pending queue in oldest-first form, using the wire operation/response JSON shape.</summary>
    public JsonArray Queue { get; set; } = new();

    /// <summary>Document ledger length after the post acknowledged by <see cref="Head"/>.</summary>
    public long? DocRev { get; set; }

    /// <summary>Server protocol, when known.</summary>
    public int? Protocol { get; set; }

    public string DisplayName => ProjectName.Trim() is { Length: > 0 } name
        ? name
        : Project.Length > 0 ? Project : "sync";

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["server"] = Server,
            ["project"] = Project,
            ["projectName"] = ProjectName,
            ["path"] = Path,
            ["head"] = Head,
            ["queue"] = Queue.DeepClone()
        };
        if (DocRev is { } rev) json["docRev"] = rev;
        if (Protocol is { } protocol) json["protocol"] = protocol;
        return json;
    }

    /// <summary>Parses the stored object, or returns null for an unrecognized or incomplete file.</summary>
    public static SyncLink? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var link = new SyncLink
            {
                Server = PageMessage.Str(root, "server"),
                Project = PageMessage.Str(root, "project"),
                ProjectName = PageMessage.Str(root, "projectName"),
                Path = PageMessage.Str(root, "path"),
                Head = SyncMessages.Long(root, "head"),
                Queue = SyncMessages.Array(root, "queue"),
                DocRev = SyncMessages.OptionalLong(root, "docRev"),
                Protocol = SyncMessages.OptionalLong(root, "protocol") is { } protocol ? (int)protocol : null
            };
            return link.Server.Length > 0 && link.Project.Length > 0 && link.Path.Length > 0 ? link : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Hidden local marker file beside the document. The cloud PDF itself remains untouched.</summary>
    public static string FilePath(string document) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(document) ?? ".", ".allelin",
            System.IO.Path.GetFileName(document) + ".sync.json");

    public static SyncLink? Load(string document)
    {
        try
        {
            var path = FilePath(document);
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string document)
    {
        var path = FilePath(document);
        var folder = System.IO.Path.GetDirectoryName(path)!;
        if (!Directory.Exists(folder))
        {
            var info = Directory.CreateDirectory(folder);
            if (OperatingSystem.IsWindows()) info.Attributes |= FileAttributes.Hidden;
        }
        var scratch = path + ".tmp";
        File.WriteAllText(scratch, ToJson().ToJsonString(), new UTF8Encoding(false));
        File.Move(scratch, path, true);
    }

    public static void Delete(string document)
    {
        var path = FilePath(document);
        if (File.Exists(path)) File.Delete(path);
        // Pending insert bytes share the link lifetime.
        SyncQueueFiles.Delete(document);
    }
}

/// <summary>
/// Pending-insert bytes beside a document, outside the PDF bytes. An index maps each
/// operation id to a byte file named after it.
/// </summary>
internal static class SyncQueueFiles
{
    public static string Folder(string document) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(document) ?? ".", ".allelin",
            System.IO.Path.GetFileName(document) + ".sync-queue");

    // The id becomes a filename: keep it readable but strip anything path-like.
    public static string FileName(string opId) =>
        "insert-" + new string(opId.Select(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_').ToArray()) + ".pdf";

    /// <summary>
    /// Stores the bytes carried by a packet's <c>inserts</c> object — base64, keyed by operation
    /// id — and rewrites the index. The index is written last, so a crash in between leaves the
    /// previous index rather than a pointer at a file that was never written.
    /// </summary>
    public static void Apply(string document, SyncLink link, JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("inserts", out var inserts) ||
            inserts.ValueKind != JsonValueKind.Object) return;
        string folder = Folder(document);
        if (!inserts.EnumerateObject().Any()) { Delete(document); return; }

        Directory.CreateDirectory(folder);
        var index = new JsonObject();
        foreach (var property in inserts.EnumerateObject())
        {
            string file = FileName(property.Name);
            string path = System.IO.Path.Combine(folder, file);
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(property.Value.GetString() ?? ""); }
                catch (FormatException) { continue; }
                string scratch = path + ".tmp";
                File.WriteAllBytes(scratch, bytes);
                File.Move(scratch, path, true);
            }
            if (File.Exists(path)) index[property.Name] = new JsonObject { ["file"] = file, ["size"] = new FileInfo(path).Length };
        }

        // Sweep bytes the index no longer names.
        var keep = new HashSet<string>(index.Select(e => (string)e.Value!["file"]!), StringComparer.Ordinal) { "index.json" };
        foreach (string path in Directory.GetFiles(folder))
            if (!keep.Contains(System.IO.Path.GetFileName(path))) File.Delete(path);

        var header = new JsonObject { ["server"] = link.Server, ["project"] = link.Project, ["path"] = link.Path, ["inserts"] = index };
        string indexPath = System.IO.Path.Combine(folder, "index.json");
        File.WriteAllText(indexPath + ".tmp", header.ToJsonString(), new UTF8Encoding(false));
        File.Move(indexPath + ".tmp", indexPath, true);
    }

    /// <summary>
    /// Reads the index back as the packet's <c>inserts</c> shape (id → base64 bytes). An index
    /// naming a different server, project or path is ignored.
    /// </summary>
    public static JsonObject? Load(string document, SyncLink link)
    {
        try
        {
            string folder = Folder(document);
            string indexPath = System.IO.Path.Combine(folder, "index.json");
            if (!File.Exists(indexPath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(indexPath));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                PageMessage.Str(root, "project") != link.Project || PageMessage.Str(root, "path") != link.Path ||
                SyncServers.Normalize(PageMessage.Str(root, "server")) != SyncServers.Normalize(link.Server) ||
                !root.TryGetProperty("inserts", out var entries) || entries.ValueKind != JsonValueKind.Object) return null;

            var inserts = new JsonObject();
            foreach (var entry in entries.EnumerateObject())
            {
                string file = PageMessage.Str(entry.Value, "file");
                if (file.Length == 0 || file != System.IO.Path.GetFileName(file)) continue;
                string path = System.IO.Path.Combine(folder, file);
                if (File.Exists(path)) inserts[entry.Name] = Convert.ToBase64String(File.ReadAllBytes(path));
            }
            return inserts.Count > 0 ? inserts : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Delete(string document)
    {
        string folder = Folder(document);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}

/// <summary>
/// Server addresses and client identities.
/// </summary>
internal static class SyncServers
{
    /// <summary>
    /// Canonical base URL: trimmed, scheme defaulted to https, no trailing slash, so
    /// "example.com/" and "https://example.com" meet.
    /// </summary>
    public static string Normalize(string? server)
    {
        string value = (server ?? "").Trim();
        if (value.Length == 0) return "";
        if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
        return value.TrimEnd('/');
    }

    /// <summary>
    /// Puts a server first in the remembered list. Deduplicated and normalized; returns a fresh
    /// list so the caller's setting is never mutated in place.
    /// </summary>
    public static List<string> Remember(IEnumerable<string> servers, string server)
    {
        string current = Normalize(server);
        var list = servers.Select(Normalize).Where(x => x.Length > 0 && x != current).Distinct().ToList();
        if (current.Length > 0) list.Insert(0, current);
        return list;
    }

    /// <summary>Removes a server from the remembered list.</summary>
    public static List<string> Forget(IEnumerable<string> servers, string server)
    {
        string current = Normalize(server);
        return servers.Select(Normalize).Where(x => x.Length > 0 && x != current).Distinct().ToList();
    }

    /// <summary>Platform + "-" + 8 upper-case hex chars.</summary>
    public static string NewClientId(string platform)
    {
        return platform + "-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
    }
}
