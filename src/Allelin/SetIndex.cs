using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The folder-level index behind a Set: one JSON file under <c>.allelin/</c> at
/// the set folder. For each plan file it caches the status counts, the sheet
/// and markup totals and the per-status summary rows. The list can then show
/// counts from the index instead of opening every PDF. The writing app
/// rewrites the whole file at once.
/// </summary>
internal sealed record SetIndex(
    string Folder,
    string Updated,
    int Markups,
    IReadOnlyList<SetIndexEntry> Files)
{
    /// <summary>The index schema version; readers built for another version treat the file as absent.</summary>
    public const int Version = 1;

    /// <summary>The settings folder the index lives in, at the set folder.</summary>
    public const string FolderName = ".allelin";

    /// <summary>The index file inside that folder.</summary>
    public const string FileName = "set-index.json";

    /// <summary>The index file's full path inside a set folder.</summary>
    public static string PathIn(string setFolder) => Path.Combine(setFolder, FolderName, FileName);

    /// <summary>A fresh index over a complete set of file entries, under the schema stamp.</summary>
    public static SetIndex Create(
        string setFolder, IReadOnlyList<SetIndexEntry> files, DateTimeOffset now)
        => new(Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')),
            Markup.Iso(now), files.Sum(f => f.Markups), files);

    /// <summary>The index as the JSON the file holds: indented, entries in the given order.</summary>
    public string ToJson()
    {
        var arr = new JsonArray();
        foreach (var f in Files)
        {
            var status = new JsonObject();
            foreach (var (id, count) in f.Status.OrderBy(x => x.Key, StringComparer.Ordinal))
                status[id] = count;
            var totals = new JsonArray(f.Totals.Select(t => (JsonNode)new JsonObject
            {
                ["kind"] = t.Kind,
                ["n"] = t.N,
                ["text"] = t.Text
            }).ToArray());
            var obj = new JsonObject
            {
                ["path"] = f.Path,
                ["name"] = f.Name,
                ["modified"] = f.Modified,
                ["mtime"] = f.Mtime,
                ["size"] = f.Size,
                ["sheets"] = f.Sheets,
                ["markups"] = f.Markups,
                ["status"] = status,
                ["totals"] = totals
            };
            if (f.Error is not null) obj["error"] = f.Error;
            arr.Add(obj);
        }
        return new JsonObject
        {
            ["version"] = Version,
            ["folder"] = Folder,
            ["updated"] = Updated,
            ["markups"] = Markups,
            ["files"] = arr
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Parses an index file; null when the text is not a version-1 index.</summary>
    public static SetIndex? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return null;
            if (root["version"] is JsonValue v && v.TryGetValue<double>(out var ver)
                && (int)ver != Version) return null;
            var files = new List<SetIndexEntry>();
            foreach (var e in (root["files"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var path = Markup.Text(e, "path");
                if (path.Length == 0) continue;
                var status = new Dictionary<string, int>(StringComparer.Ordinal);
                if (e["status"] is JsonObject so)
                    foreach (var (id, node) in so) status[id] = Whole(node);
                var totals = new List<SetIndexTotal>();
                if (e["totals"] is JsonArray ta)
                    foreach (var o in ta.OfType<JsonObject>())
                        totals.Add(new SetIndexTotal(
                            Markup.Text(o, "kind"), Whole(o["n"]), Markup.Text(o, "text")));
                files.Add(new SetIndexEntry(
                    path, Markup.Text(e, "name"), Markup.Text(e, "modified"),
                    Styles.Number(e["mtime"]) ?? -1d,
                    (long)(Styles.Number(e["size"]) ?? -1d),
                    Whole(e["sheets"]), Whole(e["markups"]), status, totals,
                    e["error"] is JsonValue et && et.TryGetValue<string>(out var err) ? err : null));
            }
            return new SetIndex(Markup.Text(root, "folder"), Markup.Text(root, "updated"),
                Whole(root["markups"]), files);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    static int Whole(JsonNode? n)
    {
        var d = Styles.Number(n);
        return d is { } v && double.IsFinite(v) && v >= 0 && v < int.MaxValue ? (int)v : 0;
    }

    /// <summary>
    /// The folder's index, or null when the file is absent, unreadable, or
    /// from another schema version.
    /// </summary>
    public static SetIndex? Read(string setFolder)
    {
        try { return Parse(File.ReadAllText(PathIn(setFolder), Encoding.UTF8)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        { return null; }
    }

    /// <summary>
    /// Writes the index: a temporary file in the folder, renamed over the
    /// target, creating the folder if needed and hiding it on Windows. The
    /// rename keeps a concurrent reader on a whole index, old or new. Returns
    /// false when the folder will not take the file (read-only, denied).
    /// </summary>
    public bool Write(string setFolder)
    {
        var target = PathIn(setFolder);
        try
        {
            var dir = Path.GetDirectoryName(target)!;
            if (!Directory.Exists(dir))
            {
                var info = Directory.CreateDirectory(dir);
                if (OperatingSystem.IsWindows()) info.Attributes |= FileAttributes.Hidden;
            }
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, ToJson(), new UTF8Encoding(false));
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// The index after a scan: every fresh entry, plus every remembered entry
    /// whose stamp still holds right now, so a file the scan did not produce
    /// an entry for keeps what was known about it. Remembered entries for
    /// files no longer in the set drop.
    /// </summary>
    public static SetIndex Merge(string setFolder, SetIndex? previous,
        IReadOnlyList<SetIndexEntry> fresh, IEnumerable<SetFile> setFiles,
        Func<string, FileStamp> stampOf, DateTimeOffset now)
    {
        var byPath = fresh.ToDictionary(e => e.Path, StringComparer.Ordinal);
        var remembered = (previous?.Files ?? []).GroupBy(e => e.Path, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var entries = new List<SetIndexEntry>();
        foreach (var file in setFiles)
        {
            var rel = SetPaths.Relative(setFolder, file.Path);
            if (byPath.TryGetValue(rel, out var e)) { entries.Add(e); continue; }
            if (remembered.TryGetValue(rel, out var old)
                && old.Stamp == stampOf(file.Path))
                entries.Add(old);
        }
        return Create(setFolder, entries, now);
    }

    /// <summary>
    /// The list's prepaint counts: per file in the set, the cached markup
    /// count when the index entry's stamp still holds for it, the sum of
    /// those counts, and whether every file is covered.
    /// </summary>
    public SetIndexCounts Counts(
        string setFolder, IEnumerable<SetFile> setFiles, Func<string, FileStamp> stampOf)
    {
        var byRel = Files.GroupBy(e => e.Path, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var byPath = new Dictionary<string, int>(SetPaths.Comparer);
        var total = 0;
        var files = 0;
        foreach (var file in setFiles)
        {
            files++;
            if (!byRel.TryGetValue(SetPaths.Relative(setFolder, file.Path), out var e)
                || e.Stamp != stampOf(file.Path)) continue;
            byPath[file.Path] = e.Markups;
            total += e.Markups;
        }
        return new SetIndexCounts(byPath, total, files > 0 && byPath.Count == files);
    }
}

/// <summary>
/// The set's prepaint answer from the folder index: each file's cached markup
/// count where the index is fresh for it, the sum over those counts, and
/// whether every file present is among them.
/// </summary>
internal sealed record SetIndexCounts(
    IReadOnlyDictionary<string, int> ByPath, int Total, bool All)
{
    /// <summary>The sidebar count text for cached markups; empty for none.</summary>
    public static string Text(int? n)
    {
        if (n is not { } count) return "";
        return count.ToString(System.Globalization.CultureInfo.CurrentCulture)
            + (count == 1 ? " markup" : " markups");
    }
}
