using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The scripts behind the batch commands, run by the page's batch runner, and the
/// argument objects they take.</summary>
internal static class SetBatch
{
    public const int ModelsChunk = 25;

    /// <summary>The markups script: the set-wide listing, one entry per file.</summary>
    public const string ModelsBody = "return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })";

    /// <summary>The summary export: one section per file; a cancel writes nothing.</summary>
    public const string SummaryBody = "window.allelin.batch.beginSummary();\nconst results = JSON.parse(await window.allelin.batch.runAll(files, \"summary\", args, { save: \"never\" }));\nif (results.some(function (r) { return r.cancelled; })) return JSON.stringify({ results: results, bytes: 0 });\nconst bytes = await window.allelin.batch.finishSummary(args.target, { title: args.setName });\nreturn JSON.stringify({ results: results, bytes: bytes });";

    /// <summary>The flatten job: each file is flattened to a COPY in the chosen folder; the
    /// set's own files are not touched.</summary>
    public const string FlattenBody = "return await window.allelin.batch.runAll(files, 'flatten', args, { save: 'never' })";

    /// <summary>The status job: the selection's markups in each file have their status set,
    /// and each changed file is saved.</summary>
    public const string SetStatusBody = "return await window.allelin.batch.runAll(files, 'setStatus', args, { save: 'changed' })";

    /// <summary>The columns job: every file gets the given columns (definitions and formulas),
    /// matched by name; each changed file is saved.</summary>
    public const string SetColumnsBody = "return await window.allelin.batch.runAll(files, 'setColumns', args, { save: 'changed' })";

    /// <summary>The compare job: every file is compared with its counterpart in the other
    /// folder, and the changes are clouded in each file, saved in place.</summary>
    public const string CompareBody = "return await window.allelin.batch.runAll(files, 'compare', args, { save: 'changed' })";

    public const string EntriesBody = "return JSON.stringify(keys.map(function (k) { return window.allelin.batch.entry(k); }))";
    public const string ForgetAllScript = "window.allelin.batch.forget(); 0";
    public const string CancelScript = "window.allelin.batch.cancel(); 0";

    public static JsonObject FileArg(string url, string path)
        => new JsonObject { ["url"] = url, ["key"] = path, ["name"] = Path.GetFileName(path) };

    public static JsonArray FilesArg(IEnumerable<JsonObject> files)
        => new JsonArray(files.Select(f => (JsonNode?)f).ToArray());

    public static JsonObject SummaryArgs(string targetUrl, string setName)
        => new JsonObject { ["target"] = targetUrl, ["setName"] = setName };

    public static JsonObject FlattenFile(JsonObject file, string copyUrl)
    {
        file["args"] = new JsonObject { ["to"] = copyUrl };
        return file;
    }

    public static JsonObject StatusFile(JsonObject file, IEnumerable<string> ids)
    {
        file["args"] = new JsonObject { ["ids"] = new JsonArray(ids.Select(i => (JsonNode?)i).ToArray()) };
        return file;
    }

    /// <summary>"None" or an empty status clears it.</summary>
    public static JsonObject StatusArgs(string status)
        => new JsonObject { ["status"] = status == "None" || status.Length == 0 ? null : status };

    /// <summary>The column definitions without their per-file keys.</summary>
    public static JsonObject ColumnsArgs(IEnumerable<ColumnDef> defs)
    {
        var a = CustomColumns.ToJson(defs);
        foreach (var e in a.OfType<JsonObject>())
            e.Remove("key");
        return new JsonObject { ["columns"] = a };
    }

    public static JsonObject CompareFile(JsonObject file, string otherUrl, string otherName)
    {
        file["args"] = new JsonObject { ["url"] = otherUrl, ["file"] = otherName };
        return file;
    }

    public static JsonObject CompareArgs(string newer, string sensitivity)
        => new JsonObject
        {
            ["newer"] = newer,
            ["options"] = new JsonObject { ["sensitivity"] = sensitivity },
            ["cloud"] = true
        };

    public static string ForgetScript(IEnumerable<string> keys)
        => string.Concat(keys.Select(k => "window.allelin.batch.forget(" + JsonSerializer.Serialize(k) + ");")) + " 0";

    /// <summary>The longest a whole-set command may run before it gives up.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromHours(6);
}
