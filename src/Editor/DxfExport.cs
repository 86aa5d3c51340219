using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The DXF export of markups. The page builds each sheet's drawing text. This side names the command,
/// works out where to write, and writes. <see cref="Args"/>, <see cref="Parse"/> and <see cref="FileName"/>
/// are kept pure, so the logic can be tested without a form.
/// </summary>
internal static class DxfExport
{
    public const string Function = "exportDxf";
    public const string FileMenu = "Export Markups to DXF…";
    public const string SaveTitle = "Export Markups to DXF";
    public const string Prompt = "Markups in each sheet's model units from its scale (feet, inches, metres…), origin at the sheet's lower-left corner. A sheet without a scale is written in points.";
    public const string ThisSheet = "This Sheet…";
    public const string EverySheet = "Every Sheet…";
    public const string BySubjectBox = "One layer per subject (else one per JalneTro layer)";
    public const string FilterName = "DXF drawings";
    public const string FilterPattern = "*.dxf";
    public const string FailedTitle = "Couldn't export to DXF";
    public const string FailedFallback = "The drawing view couldn't write the DXF.";
    public const string NothingTitle = "Nothing to export";

    public const string Body =
        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
        "return window.allelin.exportDxf(o);";

    public static JsonObject Args(bool everySheet, bool bySubject, JsonObject? sheetNames = null)
    {
        var options = new JsonObject
        {
            ["sheets"] = everySheet ? "all" : "current",
            ["layerBy"] = bySubject ? "subject" : "layer",
        };
        // Only when there's a name to send.
        if (sheetNames is not null && sheetNames.Count > 0)
            options["sheetNames"] = sheetNames;
        return new JsonObject { ["o"] = options };
    }

    /// <summary>Every sheet's designation, keyed by its 0-based <b>page index</b> as a string. Sheets without a
    /// designation are left out.</summary>
    public static JsonObject SheetNames(DocumentModel model)
    {
        var names = new JsonObject();
        for (var i = 0; i < model.PageCount; i++)
        {
            var label = model.RawLabelFor(i).Trim();
            if (label is { Length: > 0 })
                names[i.ToString(System.Globalization.CultureInfo.InvariantCulture)] = label;
        }
        return names;
    }

    public sealed record DxfFile(int Page, string Sheet, string Text, string Units, string? Note);

    public static List<DxfFile>? Parse(PageCallResult answer, out string error)
    {
        error = answer.Ok ? "" : (answer.Error.Length > 0 ? answer.Error : FailedFallback);
        if (!answer.Ok) return null;

        JsonObject? result = null;
        try
        {
            result = answer.Value.ValueKind switch
            {
                JsonValueKind.Object => JsonNode.Parse(answer.Value.GetRawText()) as JsonObject,
                JsonValueKind.String => JsonNode.Parse(answer.Value.GetString() ?? "") as JsonObject,
                _ => null,
            };
        }
        catch (JsonException) { }

        if (result?["files"] is not JsonArray files)
        {
            error = FailedFallback;
            return null;
        }

        var output = new List<DxfFile>();
        foreach (var file in files.OfType<JsonObject>())
        {
            if (file["text"] is not JsonValue textValue || !textValue.TryGetValue(out string text)) continue;
            var page = file["page"] is JsonValue pv && pv.TryGetValue(out int p) ? p : 0;
            var sheet = file["sheet"] is JsonValue sv && sv.TryGetValue(out string s) && s.Length > 0
                ? s
                : (page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var units = file["units"] is JsonValue uv && uv.TryGetValue(out string u) ? u : "";
            string? note = file["note"] is JsonValue nv && nv.TryGetValue(out string n) && n.Length > 0 ? n : null;
            output.Add(new DxfFile(page, sheet, text, units, note));
        }
        return output;
    }

    /// <summary>A file-name–sized label: the characters Windows rejects turned into dashes, trimmed.</summary>
    public static string Safe(string s)
    {
        const string bad = "/\\:?*\"<>|";
        var cleaned = new string(s.Select(c => bad.Contains(c) || c < 32 ? '-' : c).ToArray()).Trim();
        return cleaned.Length == 0 ? "sheet" : cleaned;
    }

    /// <summary>The default name: the document's own, followed by the chosen sheet (
    /// "blueprint.pdf" → "blueprint A101 markups.dxf").</summary>
    public static string FileName(string? document, string sheet, bool everySheet)
    {
        var stem = document is null ? "markups" : Path.GetFileNameWithoutExtension(document);
        return everySheet || string.IsNullOrEmpty(sheet)
            ? $"{stem} markups.dxf"
            : $"{stem} {Safe(sheet)} markups.dxf";
    }

    /// <summary>Where each piece goes. One sheet → the chosen name itself. Every sheet → that name with each
    /// sheet's label before the extension, numbered when two sheets share one.</summary>
    public static List<string> Targets(string target, IReadOnlyList<DxfFile> files, bool everySheet)
    {
        if (!everySheet) return files.Count > 0 ? [target] : [];

        var folder = Path.GetDirectoryName(target) ?? "";
        var stem = Path.GetFileNameWithoutExtension(target);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<string>();
        foreach (var file in files)
        {
            var name = $"{stem} - {Safe(file.Sheet)}.dxf";
            for (var suffix = 2; !used.Add(name); suffix++)
                name = $"{stem} - {Safe(file.Sheet)} {suffix}.dxf";
            output.Add(Path.Combine(folder, name));
        }
        return output;
    }

    public static bool Write(
        string target, IReadOnlyList<DxfFile> files, bool everySheet,
        out List<string> written, out string error)
    {
        written = [];
        error = "";
        var utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        var targets = Targets(target, files, everySheet);
        for (var i = 0; i < targets.Count; i++)
        {
            try
            {
                File.WriteAllText(targets[i], files[i].Text, utf8);
                written.Add(targets[i]);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                error = ex.Message;
                return false;
            }
        }
        return true;
    }

    /// <summary>The notice: what was written, plus any notes the page returned. Null when a single sheet was
    /// written with no notes to show.</summary>
    public static (string Title, string Message)? Report(
        IReadOnlyList<DxfFile> files, IReadOnlyList<string> written, bool everySheet)
    {
        if (files.Count == 0)
            return (NothingTitle, everySheet
                ? "No sheet has markups to write."
                : "This sheet has no markups to write.");
        var unwritten = string.Join(" ", files.Select(f => f.Note).Where(n => n is not null));
        if (!everySheet && unwritten.Length == 0) return null;

        var title = everySheet
            ? $"Exported {written.Count} DXF file{(written.Count == 1 ? "" : "s")}"
            : $"Exported “{Path.GetFileName(written.FirstOrDefault() ?? "")}”";
        return (title, ((everySheet ? "One per sheet with markups. " : "") + unwritten).Trim());
    }
}
