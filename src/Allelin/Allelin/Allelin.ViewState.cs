using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// A named redaction colour and its hex value.
internal sealed record RedactionColour(string Name, string Hex);

/// A committed choice for the pre-save redaction prompt. Replace:
/// write the redacted output over the original.
internal sealed record RedactionChoice(bool Replace, bool RemoveMetadata,
    bool RemoveEmbeddedFiles = false)
{
    public static readonly RedactionChoice Default =
        new(false, false, false);

    /// The field for embedded-file removal is only sent when set.
    public JsonObject Options()
    {
        var o = new JsonObject
        {
            ["removeMetadata"] = RemoveMetadata,
            ["replace"] = Replace
        };
        if (RemoveEmbeddedFiles) o["removeEmbeddedFiles"] = true;
        return o;
    }
}

/// One document-level embedded attachment, for the prompt's summary
/// and its hover detail.
internal sealed record EmbeddedFile(string Name, long Size, string Where)
{
    public string Line =>
        (Name.Length > 0 ? Name : "attachment") +
        " (" + (Where.Length > 0 ? Where : "document") + ")";
}

/// What the pre-save prompt shows beside the choices: the document's
/// embedded attachments (removed along with them when asked) and its
/// bookmark titles (dropped when their text has just been replaced).
internal sealed record RedactionExtras(
    IReadOnlyList<EmbeddedFile> Files, IReadOnlyList<string> Searches)
{
    public static readonly RedactionExtras None =
        new(Array.Empty<EmbeddedFile>(), Array.Empty<string>());

    /// Script returning the document's embedded files and searches as
    /// one JSON text.
    public const string Body =
        "return JSON.stringify({ " +
        "files: JSON.parse(window.allelin.redact.embeddedFiles()), " +
        "searches: JSON.parse(window.allelin.redact.searches()) });";

    /// Reads the extra's payload argument, returning None when the
    /// document reported nothing usable. The payload is the same JSON
    /// object whether it arrived as JSON text or as a JSON string.
    public static RedactionExtras Parse(JsonElement value)
    {
        JsonNode? root;
        try
        {
            root = value.ValueKind == JsonValueKind.String
                ? JsonNode.Parse(value.GetString() ?? "null")
                : JsonNode.Parse(value.GetRawText());
        }
        catch (JsonException) { return None; }
        if (root is not JsonObject o) return None;

        var files = new List<EmbeddedFile>();
        if (o["files"] is not JsonArray fileNodes) fileNodes = new JsonArray();
        foreach (JsonNode? node in fileNodes)
        {
            if (node is not JsonObject f) continue;
            string Str(string key) =>
                f[key] is JsonValue v && v.TryGetValue<string>(out string? s)
                    ? s : "";
            double size = Styles.Number(f["size"]) is double d && double.IsFinite(d)
                ? Math.Max(0, d) : 0;
            files.Add(new EmbeddedFile(Str("name"), (long)size, Str("where")));
        }

        if (o["searches"] is not JsonArray searchNodes) searchNodes = new JsonArray();
        var searches = searchNodes
            .Select(q => q is JsonValue v && v.TryGetValue<string>(out string? s)
                ? s : "")
            .Where(s => s.Length > 0)
            .ToList();
        return new RedactionExtras(files, searches);
    }

    /// The sentence under the choices, or "" when there is nothing to
    /// say.
    public string FilesLabel
    {
        get
        {
            if (Files.Count == 0) return "";
            var names = Files
                .Select(f => f.Name.Length > 0 ? f.Name : "attachment")
                .ToList();
            string shown =
                string.Join(", ", names.Take(3)) +
                (names.Count > 3 ? $" and {names.Count - 3} more" : "");
            return names.Count == 1
                ? $"Also remove the embedded file ({shown})"
                : $"Also remove the {names.Count} embedded files ({shown})";
        }
    }

    public string FilesTip => string.Join("\n", Files.Select(f => f.Line));

    public string BookmarksNote => Searches.Count == 0 ? "" :
        " Bookmarks that mention " +
        string.Join(", ",
            Searches.Take(3).Select(q => $"“{q}”")) +
        " are removed too.";
}

/// The "Replace the original" note and summary text, computed from
/// the backup state: DocumentPath is the original resolved to its
/// full path, BackupPath its `<name>.bak` sibling, and
/// BackupKeptNow whether this save is the one that creates it.
internal sealed record ReplacePlan(
    string DocumentPath, string BackupPath, bool BackupKeptNow)
{
    /// The plan for replacing `documentPath`, whose backup already
    /// exists when alreadyBackedUp is true.
    public static ReplacePlan For(
        string documentPath, bool alreadyBackedUp) =>
        new(Path.GetFullPath(documentPath),
            Path.GetFullPath(documentPath) + ".bak", !alreadyBackedUp);

    /// The backup's file name.
    public string BackupName => Path.GetFileName(BackupPath);

    public string Label => BackupKeptNow
        ? $"Replace the original (a backup stays beside it as " +
            $"“{BackupName}”)"
        : $"Replace the original (“{BackupName}” keeps the version " +
            $"from before this session)";

    public string SummaryNote => BackupKeptNow
        ? $"The original is kept as “{BackupName}” beside the file " +
            $"until the next session's first save."
        : $"“{BackupName}” still holds the version from before this " +
            $"session's first save; the version from before the " +
            $"redactions is not kept.";
}
