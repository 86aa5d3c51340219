namespace Allelin;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>
/// An export's destination: <c>{name} {suffix}.{ext}</c> in the folder
/// of what it came from, numbered rather than ever overwriting.
/// </summary>
internal static class McpExports
{
    /// <summary>The suffix and extension for an export tool, or null
    /// when it isn't one. The suffixes let one folder hold all three of
    /// a sheet's exports.</summary>
    public static (string Suffix, string Ext)? Kind(string tool) => tool switch
    {
        "export_excel" => ("markups", "xlsx"),
        "export_summary" => ("summary", "pdf"),
        "make_transmittal" => ("transmittal", "pdf"),
        _ => null,
    };

    /// <summary>
    /// Characters a file name can't hold become spaces, runs of space
    /// collapse, and the name is cut to 80 characters without leading or
    /// trailing dots.
    /// </summary>
    public static string FileSafe(string s)
    {
        string safe = Regex.Replace(Regex.Replace(s, @"[\x00-\x1F\x7F/:\\*?""<>|]+", " "), @"\s+", " ")
            .Trim().TrimStart('.');
        if (safe.Length > 80) safe = safe[..80];
        return safe.Trim().TrimEnd('.');
    }

    /// <summary>The first unused name: plain, then 2, 3… — a name that
    /// exists refers to the file someone made it for.</summary>
    public static string Choose(string folder, string baseName, string suffix, string ext,
        Func<string, bool> exists)
    {
        string name = Path.Combine(folder, $"{baseName} {suffix}.{ext}");
        for (int n = 2; exists(name) && n < 1000; n++)
            name = Path.Combine(folder, $"{baseName} {suffix} {n}.{ext}");
        return name;
    }

    /// <summary>The export's path and how it reads relative to its set
    /// (or its bare file name outside one), or null when the tool isn't
    /// an export or names neither a set nor a document in scope.</summary>
    public static (string Path, string Message)? Place(string tool, JsonObject args,
        McpScope scope, McpRouter router, Func<string, bool> exists = null)
    {
        if (Kind(tool) is not { } kind) return null;
        var (suffix, ext) = kind;
        exists ??= File.Exists;

        // A set named by the tool comes first, then a document in scope.
        string folder, baseName, relPathSet;
        if (args["set"] is JsonValue sv && sv.TryGetValue<string>(out var sref)
            && router.PathForSet(sref) is { } setPath && scope.Set(setPath) is { } set)
        {
            folder = set.Path; relPathSet = set.Path;
            baseName = Path.GetFileName(set.Folder.TrimEnd('\\', '/'));
        }
        else if (args["document"] is JsonValue dv && dv.TryGetValue<string>(out var dref)
            && router.PathForDoc(dref) is { } docPath && scope.Contains(docPath))
        {
            folder = Path.GetDirectoryName(docPath) ?? ".";
            baseName = Path.GetFileNameWithoutExtension(docPath);
            relPathSet = scope.SetContaining(docPath)?.Path;
        }
        else return null;

        // A project label names the transmittal — the reference a receiving party files the letter
        // under, not the modelled sheets it happens to carry.
        if (tool == "make_transmittal" && args["project"] is JsonValue lv
            && lv.TryGetValue<string>(out var lbl) && FileSafe(lbl) is { Length: > 0 } safe)
            baseName = safe;

        string path = Choose(folder, baseName, suffix, ext, exists);
        string rel = relPathSet is null ? Path.GetFileName(path) : SetPaths.Relative(relPathSet, path);
        return (path, rel);
    }
}
