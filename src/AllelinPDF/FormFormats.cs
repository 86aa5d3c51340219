using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>A form data interchange format: its window function key, its title and its file extension.</summary>
sealed record FormFormat(string Key, string Title, string Extension) {
    /// <summary>Whether this is Acrobat's FDF.</summary>
    public bool IsFdf => Key == "fdf";
}

/// <summary>The interchange formats Allelin PDF reads and writes: JSON and Acrobat's FDF.</summary>
static class FormFiles {
    /// <summary>The largest form data file the open panel accepts.</summary>
    public const long MaxImportBytes = 16L << 20;

    /// <summary>The import panel's filter.</summary>
    public const string OpenFilter = "Form data (*.json;*.fdf)|*.json;*.fdf|All files (*.*)|*.*";

    public static readonly FormFormat Json = new("json", "JSON", ".json");
    public static readonly FormFormat Fdf = new("fdf", "FDF (Acrobat)", ".fdf");
    public static readonly IReadOnlyList<FormFormat> Formats = new[] { Json, Fdf };

    /// <summary>The glob patterns of the open panel, in both cases for panels that match case-sensitively.</summary>
    public static readonly IReadOnlyList<string> OpenPatterns =
        new[] { "*.json", "*.JSON", "*.fdf", "*.FDF" };

    /// <summary>The default export name: the document's stem, or "Form", followed by " data.json".</summary>
    public static string DefaultName(string? documentPath) {
        var stem = string.IsNullOrEmpty(documentPath) ? "" : Path.GetFileNameWithoutExtension(documentPath);
        return (stem.Length > 0 ? stem : "Form") + " data" + Json.Extension;
    }

    /// <summary>The format of a file from its extension; else the format at <paramref name="choiceIndex"/>, out of range JSON.</summary>
    public static FormFormat FormatFor(string path, int choiceIndex = 0) {
        var extension = Path.GetExtension(path);
        foreach (var format in Formats)
            if (string.Equals(extension, format.Extension, StringComparison.OrdinalIgnoreCase)) return format;
        return choiceIndex >= 0 && choiceIndex < Formats.Count ? Formats[choiceIndex] : Json;
    }

    /// <summary>
    /// The path as it is when it already carries a known extension, else with the chosen
    /// format's extension appended.
    /// </summary>
    public static string WithExtension(string path, FormFormat format) =>
        Formats.Any(f => string.Equals(Path.GetExtension(path), f.Extension, StringComparison.OrdinalIgnoreCase)) ? path : path + format.Extension;

    /// <summary>The name with the format's extension in place of its own, keeping its stem.</summary>
    public static string Renamed(string name, FormFormat format) => Path.GetFileNameWithoutExtension(name) + format.Extension;

    /// <summary>The bytes written to disk: JSON as UTF-8 without a BOM, FDF as Latin-1.</summary>
    public static byte[] Encode(string text, FormFormat format) =>
        format.IsFdf ? Encoding.Latin1.GetBytes(text) : new UTF8Encoding(false).GetBytes(text);

    /// <summary>The form data text of a file's bytes: UTF-8 when valid (a BOM is dropped), else Latin-1.</summary>
    public static string Decode(byte[] data) {
        try { return new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF'); }
        catch (ArgumentException) { return Encoding.Latin1.GetString(data); }
    }

    /// <summary>The save dialog's filter, "Title (*.ext)|*.ext", in the Formats order.</summary>
    public static string SaveFilter =>
        string.Join("|", Formats.Select(f => $"{f.Title} (*{f.Extension})|*{f.Extension}"));
}

/// <summary>The texts of the form commands, shared by the menus and their tooltips.</summary>
static class FormText {
    /// <summary>The menu title of the item.</summary>
    public static string Title(FormItem item) => item switch {
        FormItem.Highlight => Highlight,
        FormItem.Clear => Clear,
        FormItem.Flatten => Flatten,
        FormItem.Export => Export,
        _ => Import,
    };

    /// <summary>The menu-bar title of the Forms menu.</summary>
    public const string MenuTitle = "Forms";

    public const string Highlight = "Highlight Fields";
    public const string Clear = "Clear Form…";
    public const string Flatten = "Flatten Form…";
    public const string Export = "Export Form Data…";
    public const string Import = "Import Form Data…";

    /// <summary>Why the form items are off on a document without fields.</summary>
    public const string NoFormTip = "This document has no form fields.";

    /// <summary>Shown when a field doesn't take a value; the field keeps its value.</summary>
    public const string AlertKept = "The field keeps the value it had.";

    public const string ClearTitle = "Clear every field of this form?";
    public const string ClearBody = "Text fields are emptied, check boxes and choices turned off. Read-only fields keep their values. Save to keep the cleared form; until then Revert brings the values back.";
    public const string ClearButton = "Clear Form";

    public const string FlattenTitle = "Flatten the form?";
    public const string FlattenButton = "Flatten Form";

    public const string ExportTitle = "Export Form Data";
    public const string ExportBody = "JSON is { \"name\": value } for scripts and spreadsheets; FDF is what Acrobat imports.";
    /// <summary>The label of the export panel's format choice.</summary>
    public const string ExportFormatLabel = "Format";
    public const string ExportFailedTitle = "The form data couldn't be exported";

    public const string FlattenFailedTitle = "The form couldn't be flattened";

    public const string ImportTitle = "Import Form Data";
    public const string ImportMessage = "Choose form data exported from Allelin PDF (JSON) or Acrobat (FDF).";
    public const string ImportFailedTitle = "The form data couldn't be imported";

    /// <summary>The title of an import that changed nothing.</summary>
    public const string NothingTitle = "Nothing to fill in";

    /// <summary>How to fill in a field.</summary>
    public const string FillNote = "Type on the sheet. Tab moves to the next field, Return commits, Esc puts the value back.";

    /// <summary>Shown for a read-only field.</summary>
    public const string ReadOnlyNote = "This field is read-only in the PDF.";

    /// <summary>Shown without a license.</summary>
    public const string ReaderNote = "Allelin PDF shows form values. Buy Allelin PDF to fill forms.";

    /// <summary>The Field Properties window's caption.</summary>
    public const string PropertiesCaption = "Form field";

    /// <summary>The status-line field count ("3 fields"); n "1 field", below 1 nothing.</summary>
    public static string FieldCount(int n) => n > 0 ? $"{n} {(n == 1 ? "field" : "fields")}" : "";

    /// <summary>The status-line text: the field count, how many scripts didn't run; nothing on a document without a form.</summary>
    public static string StatusText(int fields, int notRun) =>
        fields > 0 ? FieldCount(fields) + (notRun > 0 ? $" ({notRun} script{(notRun == 1 ? "" : "s")} not run)" : "") : "";

    /// <summary>The title of the alert about a value a field doesn't take; a generic one without a name.</summary>
    public static string AlertTitle(string? name) => name is null ? "Some values weren't filled in" : $"“{name}” can't take that value";

    /// <summary>The flatten confirmation's message.</summary>
    public static string FlattenBody(int fields) =>
        $"{(fields == 1 ? "The field becomes" : $"The {fields} fields become")} part of the sheets as {(fields == 1 ? "it is" : "they are")} filled in now, and can no longer be edited in any app. Markups are not flattened. Save to keep it; until then Revert brings {(fields == 1 ? "the field" : "the fields")} back.";

    /// <summary>The message of an import that changed nothing.</summary>
    public static string NothingBody(string fileName) =>
        $"None of the values in “{fileName}” belongs to a field of this form, or they match what is already filled in.";

    /// <summary>The number of fields an import filled; 0 for any other answer.</summary>
    public static int ImportedCount(JsonElement answer) =>
        answer.ValueKind == JsonValueKind.Number && answer.TryGetInt32(out var n) ? Math.Max(0, n) : 0;

    /// <summary>The data text of an export answer; null when the answer isn't a string.</summary>
    public static string? ExportedText(JsonElement answer) =>
        answer.ValueKind == JsonValueKind.String ? answer.GetString() : null;
}

/// <summary>The drawing view's script calls behind the form commands, and their arguments.</summary>
static class FormScripts {
    /// <summary>Flattens the form.</summary>
    public const string Flatten = "return await window.allelin.flattenForm();";
    /// <summary>Answers the exported data text in the format named by its argument.</summary>
    public const string Export = "return window.allelin.exportFormData(format);";
    /// <summary>Answers the number of filled fields.</summary>
    public const string Import = "return window.allelin.importFormData(text);";

    public static JsonObject ExportArgs(FormFormat format) => new() { ["format"] = format.Key };

    public static JsonObject ImportArgs(string text) => new() { ["text"] = text };

    /// <summary>The argument object of an argument-less form call.</summary>
    public static JsonObject NoArgs() => new();
}
