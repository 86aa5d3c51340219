using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Markups in and out as a file - Bluebeam's .bax and JalneTro's own JSON - through the page's export and
/// import scripts.</summary>
internal static class MarkupExchange
{
    public const string ExportMenu = "Export Markups…";
    public const string ImportMenu = "Import Markups…";
    public const string ManageMenu = "Manage Tool Chest…";
    public const string ExportFunction = "exportMarkups";
    public const string ImportFunction = "importMarkups";
    public const string ToolSetFunction = "exportToolSet";

    public const string ExportTitle = "Export Markups";

    public static readonly string[] ImportExtensions = [".bax", ".xml", ".json"];

    /// <summary>The save dialog's label above its format choices.</summary>
    public const string FormatLabel = "Format:";

    /// <summary>The dialog's label above its markup selection.</summary>
    public const string MarkupsLabel = "Markups:";

    public const string ExportNote = "A .bax goes to any app that imports .bax markups. The JalneTro file keeps everything, for another JalneTro user.";
    public const string ExportFailedTitle = "Couldn't export the markups";
    public const string ExportFailedFallback = "The file could not be written.";
    public const string ImportMessage = "Choose a markups file (.bax) or markups exported from JalneTro (.json).";
    public const string ImportButton = "Import";
    public const string NothingImportedTitle = "Nothing imported";
    public const string ImportFailedFallback = "JalneTro couldn't read the file.";
    public const string ImportFilter = "Markups (*.bax;*.xml;*.json)|*.bax;*.xml;*.json|Bluebeam markups (*.bax;*.xml)|*.bax;*.xml|JalneTro markups (*.json)|*.json|All files|*.*";
    public const string ExportFilter = "Bluebeam Markups (*.bax)|*.bax|JalneTro Markups (*.json)|*.json";
    public const string ExportBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.exportMarkups(ids, { format });";
    public const string ImportBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.importMarkups(text, options);";

    /// <summary>The save dialog's names of the two formats.</summary>
    public static string FormatName(MarkupFormat format) => format == MarkupFormat.Bax
        ? "Bluebeam Markups (.bax)" : "JalneTro Markups (.json)";

    /// <summary>The format's key, as the export script's "format" argument.</summary>
    public static string Key(MarkupFormat format) => format == MarkupFormat.Bax ? "bax" : "json";

    /// <summary>Each format's extension. The JSON one is qualified, since a bare .json could be anything.</summary>
    public static string Extension(MarkupFormat format) => format == MarkupFormat.Bax ? ".bax" : ".allelin-markups.json";

    /// <summary>The first suggested file name, from the document's own name.</summary>
    public static string SaveName(string document, MarkupFormat format) => Path.GetFileNameWithoutExtension(document) + " markups" + Extension(format);

    /// <summary>A save's file name for a format: the current name's stem, with any .allelin-markups part taken off, and the
    /// format's extension; the document's suggested name when no stem is left.</summary>
    public static string Rename(string current, string document, MarkupFormat format)
    {
        var stem = Path.GetFileNameWithoutExtension(current).Replace(".allelin-markups", "", StringComparison.OrdinalIgnoreCase);
        return stem.Length > 0 ? stem + Extension(format) : SaveName(document, format);
    }

    /// <summary>The format a picked file's name says.</summary>
    public static MarkupFormat FormatOf(string path) =>
        path.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? MarkupFormat.Json : MarkupFormat.Bax;

    /// <summary>The file's path with its format's extension, unless it already has one the format reads.</summary>
    public static string WithExtension(string path, MarkupFormat format)
    {
        var current = Path.GetExtension(path);
        return format == MarkupFormat.Json
            ? current.Equals(".json", StringComparison.OrdinalIgnoreCase) ? path : path + Extension(format)
            : current.Equals(".bax", StringComparison.OrdinalIgnoreCase) || current.Equals(".xml", StringComparison.OrdinalIgnoreCase)
                ? path : path + Extension(format);
    }

    /// <summary>The format a save dialog's file name decides: .json writes JSON, .bax or .xml writes .bax. Any other
    /// name gets the chosen format and its extension.</summary>
    public static (MarkupFormat Format, string Path) Resolve(string path, MarkupFormat chosen)
    {
        var current = Path.GetExtension(path);
        if (current.Equals(".json", StringComparison.OrdinalIgnoreCase)) return (MarkupFormat.Json, path);
        if (current.Equals(".bax", StringComparison.OrdinalIgnoreCase)
            || current.Equals(".xml", StringComparison.OrdinalIgnoreCase)) return (MarkupFormat.Bax, path);
        return (chosen, path + Extension(chosen));
    }

    /// <summary>Whether a name's extension is one the import reads.</summary>
    public static bool IsImportable(string path) => ImportExtensions.Contains(
        Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The markups that count: those of a known type, or with a subject.</summary>
    public static int Countable(IEnumerable<JsonObject> markups) => markups.Count(m =>
        Markup.Type(m) != "unknown" || Markup.Subject(m).Length > 0);

    /// <summary>Both export labels, with their counts: "All Markups (47)" / "Selected Markups (2)".</summary>
    public static string AllLabel(int count) => $"All Markups ({count})";
    public static string SelectedLabel(int count) => $"Selected Markups ({count})";

    /// <summary>The export page call's arguments: the ids sent (null for all), and the format asked for.</summary>
    public static JsonObject ExportArgs(IReadOnlyList<string>? ids, MarkupFormat format) => new()
    {
        ["ids"] = ids is null ? null : new JsonArray(ids.Select(id => (JsonNode)JsonValue.Create(id)!).ToArray()),
        ["format"] = Key(format),
    };

    /// <summary>The import page call's arguments, with empty options.</summary>
    public static JsonObject ImportArgs(string text) => new()
    {
        ["text"] = text,
        ["options"] = new JsonObject(),
    };

    /// <summary>The error to show for an export's answer; null when the page answered with a count.</summary>
    public static string? ExportError(PageCallResult answer, string hostError) =>
        !answer.Ok ? answer.Error.Length > 0 ? answer.Error : ExportFailedFallback
        : answer.Value.ValueKind == JsonValueKind.Number ? null
        : !string.IsNullOrEmpty(hostError) ? hostError : ExportFailedFallback;

    /// <summary>Whether a message is one of export's own failures.</summary>
    public static bool IsExportFailure(string message) => message.StartsWith("markups", StringComparison.Ordinal);

    /// <summary>A file's text for the import script; null, and why, when it can't be read.</summary>
    public static (string? Text, string? Error) ReadImportFile(string path)
    {
        try { return (ToolSetFiles.DecodeText(File.ReadAllBytes(path)), null); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        { return (null, "Couldn't read " + Path.GetFileName(path) + "."); }
    }
}
