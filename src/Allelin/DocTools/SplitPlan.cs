using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What the 'Split into several files' panel last sent: one entry per file — its
/// name and which sheets it takes.
/// </summary>
internal sealed class SplitPlan
{
    public static readonly SplitPlan Empty =
        new(new JsonArray(), new List<SplitFile>(), 0);

    private readonly JsonArray _raw;

    private SplitPlan(JsonArray raw, List<SplitFile> files, int sheets)
    {
        _raw = raw;
        Files = files;
        Sheets = sheets;
    }

    public IReadOnlyList<SplitFile> Files { get; }

    /// <summary>The plan's own sheet count; 0 when it does not say.</summary>
    public int Sheets { get; }

    public static SplitPlan Parse(JsonElement value) =>
        From(PageTools.Node(value) as JsonObject);

    public static SplitPlan From(JsonObject? o)
    {
        if (o is null)
            return Empty;
        var raw = o["files"] as JsonArray ?? new JsonArray();
        var files = new List<SplitFile>();
        foreach (var node in raw)
        {
            if (node is not JsonObject file)
                continue;
            var pages = file["pages"] as JsonArray ?? new JsonArray();
            var labels = file["labels"] as JsonArray ?? new JsonArray();
            files.Add(new SplitFile(
                PageTools.Str(file["name"]),
                pages.Select(p => PageTools.Int(p, -1)).Where(p => p >= 0).ToList(),
                labels.Select(PageTools.Str).ToList()));
        }
        return new SplitPlan((JsonArray)raw.DeepClone(), files, PageTools.Int(o["sheets"], 0));
    }

    /// <summary>The plan again, each file naming the path Allelin would really write.</summary>
    public JsonArray RunFiles(string folder, Func<string, string> urlOf)
    {
        var files = new JsonArray();
        foreach (var node in _raw)
        {
            if (node is not JsonObject file)
                continue;
            var named = (JsonObject)file.DeepClone();
            var name = PageTools.Str(file["name"]);
            named["to"] = urlOf(Path.Combine(folder, name.Length > 0 ? name : "Part.pdf"));
            files.Add(named);
        }
        return files;
    }

    public IReadOnlyList<string> Paths(string folder) =>
        Files.Select(f => Path.Combine(folder, f.Name.Length > 0 ? f.Name : "Part.pdf")).ToList();

    /// <summary>What the panel says next to the button, and whether the button is off.</summary>
    public (string Help, bool Disabled) Summary(
        string? folder, string? documentPath, Func<string, bool> exists, int pageCount)
    {
        // Writing a result back over the document would destroy the very pages
        // Allelin was asked to part out — name that instead of overwriting.
        if (folder is not null && documentPath is not null
            && Paths(folder).Any(p => AppSettings.SamePath(Path.GetFullPath(p), Path.GetFullPath(documentPath))))
            return ("One of the names is this document's own file. Change “Names start”.", true);

        var count = Files.Count;
        var covered = Sheets > 0 ? Sheets : pageCount;
        var help = $"{count} file{(count == 1 ? "" : "s")} from {covered} sheet{(covered == 1 ? "" : "s")}.";
        var replacing = folder is null ? 0 : Paths(folder).Count(exists);
        return (replacing == 0
                ? help
                : help + $" {replacing} already exist{(replacing == 1 ? "s" : "")} in that folder and will be replaced (the old one kept in .allelin).",
            count == 0);
    }
}
