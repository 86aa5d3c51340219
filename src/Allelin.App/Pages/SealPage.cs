using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using static Allelin.Markup;
using static Allelin.PageTools;
using static Allelin.SealText;

namespace Allelin;

/// <summary>
/// The window.allelin.seal surface's JS and args. Every body is evaluated inside an async arrow and returns
/// its value for ExecuteScriptAsync. Args travel as <c>args</c>, never spliced into the code.
/// </summary>
internal static class SealPage
{
    public const string TemplatesBody = "const s = window.allelin.seal; return s ? s.templates() : null;";

    public const string ResolveStatementBody =
        "return window.allelin.seal.resolveStatement(text, fields);";

    public const string ApplyBody = "return await window.allelin.seal.apply(spec);";

    public const string AppendVerificationBody = "return await window.allelin.seal.appendVerification(info);";

    public const string CanSignBody = "return window.allelin.digitalSignatures.canSign();";

    public const string PictureFromPdfBody = "return await window.allelin.seal.pictureFromPdf(b64);";

    /// Runs the seal op over the files, saving the changed ones, then writes the verification page unless
    /// a file was cancelled; both come back as one JSON string.
    public const string SetBody = "const results = JSON.parse(await window.allelin.batch.runAll(files, 'seal', args.op, { save: 'changed' }));\n" +
        "let verification = null;\n" +
        "if (args.verification && !results.some(function (r) { return r.cancelled; })) {\n" +
        "  try { verification = await window.allelin.batch.sealVerification(Object.assign({}, args.verification, { results: results })); }\n" +
        "  catch (e) { verification = { error: String(e && e.message || e) }; }\n" +
        "}\n" +
        "return JSON.stringify({ results: results, verification: verification });";

    public static JsonObject ApplyArgs(JsonObject resolved, SealSheets sheets) =>
        new() { ["spec"] = new JsonObject { ["preset"] = resolved, ["sheets"] = sheets.ToPage() } };

    public static JsonObject ResolveArgs(string text, SealPreset p, string file) => new()
    {
        ["text"] = text,
        ["fields"] = new JsonObject
        {
            ["name"] = p.LicenseeName, ["license"] = p.License, ["state"] = p.State, ["firm"] = p.Firm,
            ["sheet"] = "A-101", // a placeholder the preview has to show
            ["file"] = file,
        },
    };

    /// The verification page record: the info with one file and its sheets' labels.
    public static JsonObject VerificationArgs(JsonObject info, string file, IEnumerable<string> sheets)
    {
        var clone = (info.DeepClone() as JsonObject) ?? new();
        clone["files"] = new JsonArray
        {
            new JsonObject { ["name"] = file, ["sheets"] = new JsonArray(sheets.Select(s => (JsonNode)new JsonObject { ["label"] = s }).ToArray()) },
        };
        return new() { ["info"] = clone };
    }

    public static JsonObject SetArgs(JsonObject resolved, SealSheets sheets, JsonObject? sign, string? verificationUrl, JsonObject? verificationInfo)
    {
        var op = new JsonObject { ["preset"] = resolved, ["sheets"] = sheets.ToPage() };
        if (sign is not null) op["sign"] = sign.DeepClone();
        var args = new JsonObject { ["op"] = op };
        if (verificationUrl is not null && verificationInfo is not null)
        {
            var verification = new JsonObject { ["to"] = verificationUrl, ["info"] = verificationInfo };
            if (sign is not null) verification["sign"] = sign.DeepClone();
            args["verification"] = verification;
        }
        return args;
    }

    /// A file argument with its destination swapped: clone, and set <c>args.to</c>.
    public static JsonObject CopyFile(JsonObject fileArg, string toUrl)
    {
        var file = (fileArg.DeepClone() as JsonObject) ?? new();
        file["args"] = new JsonObject { ["to"] = toUrl };
        return file;
    }

    /// [{key,title,text}] of the seal statement texts; empty (never null) off an unrecognized reading.
    public static List<(string Key, string Title, string Text)> ParseTemplates(JsonElement value) =>
        (Node(value) as JsonObject)?["templates"] is JsonArray items
            ? items.OfType<JsonObject>().Select(t => (Text(t, "key"), Text(t, "title"), Text(t, "text"))).ToList()
            : [];

    /// (added, sheets) off seal.apply's {added,sheets}.
    public static (int Added, List<string> Sheets) ParseApply(JsonElement value)
    {
        var r = Node(value) as JsonObject;
        return (Int(r?["added"], 0), r?["sheets"] is JsonArray a ? a.Select(s => s?.ToString() ?? "").ToList() : []);
    }

    /// (image, aspect) of PictureFromPdfBody's {image,aspect}: the image is nulled unless it is a picture
    /// data URL.
    public static (string? Image, double Aspect) ParsePicture(JsonElement value)
    {
        var r = Node(value) as JsonObject;
        var image = r is not null ? Text(r, "image") : "";
        return (image.StartsWith("data:image/", StringComparison.Ordinal) ? image : null, r is not null ? Num(r["aspect"], 1) : 1);
    }

    /// The set result's (title, body). A cancelled run counts the files sealed before the stop; otherwise
    /// the totals, the verification page's outcome and the failures.
    public static (string Title, string Body) SetReport(IReadOnlyList<BatchResult> results, JsonObject extra, string? signer, string where)
    {
        var done = results.Where(r => r.Ok).ToList();
        var sheets = done.Sum(r => (r.Result?["sheets"] as JsonArray)?.Count ?? 0);
        var signed = done.Count(r => r.Result?["signed"] is JsonObject);
        if (SetText.Cancelled(results))
            return ("Seal Set cancelled", SetCancelledBody(done.Count));
        var body = SetDone(sheets, done.Count, signer, signed, where);
        if (extra["verification"] is JsonObject v)
            body += Text(v, "error") is { Length: > 0 } error ? VerificationFailed(error) : VerificationWritten(v["signed"] is JsonObject);
        return (SetDoneTitle, body + SetText.Failures(results));
    }
}
