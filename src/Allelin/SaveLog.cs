using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The append-only change log kept in a hidden folder beside a document: what each save changed,
/// markup by markup and page by page.
/// </summary>
internal sealed class SaveLog
{
    private Dictionary<string, string> _markups = new(StringComparer.Ordinal);
    private Dictionary<int, string> _scales = new();

    /// <summary>Remember the document as it is now, so the next diff starts from here.</summary>
    public void SetBaseline(DocumentModel doc)
    {
        _markups = doc.Markups.ToDictionary(Markup.Id, m => m.ToJsonString(), StringComparer.Ordinal);
        _scales = Enumerable.Range(0, doc.PageCount).ToDictionary(i => i, doc.ScalesJson);
    }

    /// <summary>The changes since the last baseline or diff (puts, deletes and page scales), which
    /// then become the new baseline.</summary>
    public List<JsonObject> Diff(DocumentModel doc, string by, DateTimeOffset at)
    {
        var ops = new List<JsonObject>();
        var when = Markup.Iso(at);
        var now = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var markup in doc.Markups)
        {
            var id = Markup.Id(markup);
            var json = markup.ToJsonString();
            now[id] = json;
            if (!_markups.TryGetValue(id, out var before) || before != json)
                ops.Add(new JsonObject { ["op"] = "put", ["id"] = id, ["rev"] = null, ["by"] = by, ["at"] = when, ["markup"] = markup.DeepClone() });
        }
        foreach (var gone in _markups.Keys.Where(key => !now.ContainsKey(key)))
            ops.Add(new JsonObject { ["op"] = "delete", ["id"] = gone, ["rev"] = null, ["by"] = by, ["at"] = when });

        var scales = new Dictionary<int, string>();
        for (var page = 0; page < doc.PageCount; page++)
        {
            var json = doc.ScalesJson(page);
            scales[page] = json;
            if (!_scales.TryGetValue(page, out var before) || before != json)
                ops.Add(new JsonObject { ["op"] = "page", ["index"] = page, ["rev"] = null, ["by"] = by, ["at"] = when, ["scales"] = JsonNode.Parse(json) });
        }
        _markups = now;
        _scales = scales;
        return ops;
    }

    public static string LogPath(string document)
        => Path.Combine(Path.GetDirectoryName(document) ?? ".", ".allelin", Path.GetFileName(document) + ".log.jsonl");

    /// <summary>Append the changes as JSON lines; the log's folder is created hidden.</summary>
    public static void Append(string document, IReadOnlyList<JsonObject> ops)
    {
        if (ops.Count == 0) return;
        var path = LogPath(document);
        var folder = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(folder))
        {
            var created = Directory.CreateDirectory(folder);
            if (OperatingSystem.IsWindows()) created.Attributes |= FileAttributes.Hidden;
        }
        var lines = new StringBuilder();
        foreach (var op in ops) lines.Append(op.ToJsonString()).Append('\n');
        File.AppendAllText(path, lines.ToString(), new UTF8Encoding(false));
    }
}
