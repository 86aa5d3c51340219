using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Markup sets, out as one Excel workbook, built by the page from the rows a caller passes as plain data.</summary>
internal static class ExcelExport
{
    /// <summary>The page call: build the workbook.</summary>
    public const string Body = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportXlsx(o)";

    /// <summary>The page call: build the take-off.</summary>
    public const string TakeoffBody = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportTakeoff(o)";

    /// <summary>One document's workbook's name, from its own name.</summary>
    public static string FileName(string path) => (string.IsNullOrEmpty(path) ? "markups" : Path.GetFileNameWithoutExtension(path)) + " markups.xlsx";

    /// <summary>A set's workbook's name, from its folder's.</summary>
    public static string SetFileName(string setFolder) =>
        Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " set markups.xlsx";

    /// <summary>The workbook's title: the set folder's name, or the file's.</summary>
    public static string Title(string? path, string? setFolder) => setFolder != null
        ? Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " markups"
        : (string.IsNullOrEmpty(path) ? "Markups" : Path.GetFileNameWithoutExtension(path));

    /// <summary>A column key, as the page's column id. Custom columns keep their "col:" key; null for a key the workbook
    /// has no column for.</summary>
    public static string? ColumnId(string key) => key switch
    {
        "file" => "file",
        "subject" => "subject",
        "sheet" => "page",
        "author" => "author",
        "date" => "modified",
        "status" => "status",
        "comments" => "contents",
        "replies" => "replies",
        "measurement" => "measureText",
        "length3d" => "length3dText",
        "slope" => "slopeText",
        "space" => "space",
        "label" => "label",
        "layer" => "layer",
        "revision" => "revision",
        "modifiedBy" => "modifiedBy",
        "photos" => "photos",
        _ => key.StartsWith("col:", StringComparison.Ordinal) && key.Length > "col:".Length ? key : null,
    };

    /// <summary>The column a workbook groups its rows by, for a sort: a sheet sort groups by page, or by file in a set's
    /// workbook; subject, author, status, revision and space group by themselves; any other sort by none.</summary>
    public static string? GroupBy(string sort, bool set) => sort switch
    {
        "sheet" => set ? "file" : "page",
        "subject" or "author" or "status" or "revision" or "space" => sort,
        _ => null,
    };

    /// <summary>Each page's sheet name, by page number. Only the pages with one.</summary>
    public static JsonObject SheetNames(IEnumerable<MarkupRow> rows)
    {
        var names = new JsonObject();
        foreach (var markup in rows)
        {
            var page = markup.Page.ToString(CultureInfo.InvariantCulture);
            if (markup.Sheet.Length > 0 && !names.ContainsKey(page)) names[page] = markup.Sheet;
        }
        return names;
    }

    /// <summary>The workbook request, with its summary when one is asked for.</summary>
    public static JsonObject Request(
        IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupGroup> groups, string sort,
        IReadOnlyList<MarkupColumn> columns, bool sheetPerGroup, string title,
        ExcelSet? set = null, string? summary = null)
    {
        var request = BaseRequest(rows, groups, sort, columns, sheetPerGroup, title, set);
        if (summary is { Length: >0 } and not "none") request["summary"] = summary;
        return request;
    }

    /// <summary>The take-off request: the workbook's fields without groups, plus the unit the take-off groups by.</summary>
    public static JsonObject TakeoffRequest(
        IReadOnlyList<MarkupRow> rows, string sort, IReadOnlyList<MarkupColumn> columns, string title,
        string groupBy, ExcelSet? set = null)
    {
        var request = BaseRequest(rows, [], sort, columns, false, title, set);
        request["groupBy"] = groupBy;
        return request;
    }

    /// <summary>A take-off's file name, from the set folder or the document it is for.</summary>
    public static string TakeoffFileName(string? path, string? setFolder = null) => (setFolder != null
        ? Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " set"
        : string.IsNullOrEmpty(path) ? "markups" : Path.GetFileNameWithoutExtension(path))
        + " take-off.xlsx";

    /// <summary>Whether a save dialog's file name is a CSV.</summary>
    public static bool IsCsv(string file) => string.Equals(Path.GetExtension(file), ".csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>The page's take-off answer as the bytes to write: CSV text with a byte-order mark, or the base64'd workbook.
    /// Null, and why, when the answer holds none.</summary>
    public static byte[]? TakeoffBytes(JsonElement value, bool csv, out string error)
    {
        error = "The page gave no take-off.";
        try
        {
            var text = value.ValueKind == JsonValueKind.String ? value.GetString()
                     : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.String)
            {
                error = errorElement.GetString() ?? error;
                return null;
            }
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(csv ? "csv" : "data", out var dataElement) || dataElement.ValueKind != JsonValueKind.String) return null;
            var bytes = csv ? Encoding.UTF8.GetBytes('\uFEFF' + dataElement.GetString()!) : Convert.FromBase64String(dataElement.GetString() ?? "");
            return bytes.Length == 0 ? null : bytes;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            error = "The page's take-off couldn't be read: " + exception.Message;
            return null;
        }
    }

    /// <summary>Write a file's bytes. Overwrite wins - the save dialog confirms it already.</summary>
    public static bool WriteBytes(string file, byte[] bytes, out string error)
    {
        try
        {
            File.WriteAllBytes(file, bytes);
            error = "";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>The fields every workbook request shares: columns, custom column names, the groups, and the rows.</summary>
    private static JsonObject BaseRequest(
        IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupGroup> groups, string sort,
        IReadOnlyList<MarkupColumn> columns, bool sheetPerGroup, string title, ExcelSet? set)
    {
        var columnArray = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var columnNames = new JsonObject();
        foreach (var column in columns)
        {
            var id = ColumnId(column.Key);
            if (id is null) continue;
            if (seen.Add(id)) columnArray.Add(id);
            if (column.Custom && column.Key.StartsWith("col:", StringComparison.Ordinal)) columnNames[column.Key["col:".Length..]] = column.Title;
        }

        var sectioned = groups.Count > 0;
        var request = new JsonObject
        {
            ["columns"] = columnArray,
            ["columnNames"] = columnNames,
            ["sheetPerGroup"] = sheetPerGroup && sectioned,
            ["title"] = title,
        };
        if (sectioned)
        {
            if (GroupBy(sort, set is not null) is { } groupBy) request["groupBy"] = groupBy;
            request["groups"] = new JsonArray(groups.Select(g => (JsonNode)new JsonObject { ["title"] = g.Title, ["n"] = g.Members.Count }).ToArray());
        }

        if (set is not null)
        {
            request["rows"] = new JsonArray(rows.Select(r => (JsonNode)new JsonArray(r.File.Length > 0 ? r.File : set.OpenKey, r.Id)).ToArray());
            request["keys"] = new JsonArray(set.Files.Select(f => (JsonNode?)JsonValue.Create(f.Item1)).ToArray());
            request["openKey"] = set.OpenKey;
            var names = new JsonObject();
            foreach (var (key, name) in set.Files) names[key] = name;
            request["names"] = names;
        }
        else
        {
            request["ids"] = new JsonArray(rows.Select(r => (JsonNode?)JsonValue.Create(r.Id)).ToArray());
            request["sheetNames"] = SheetNames(rows);
        }
        return request;
    }

    /// <summary>The page's answer, turned into a workbook. Null, and why, when the answer holds none.</summary>
    public static ExcelResult? Parse(JsonElement value, out string error)
    {
        error = "The page gave no workbook.";
        try
        {
            var text = value.ValueKind == JsonValueKind.String ? value.GetString()
                     : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            if (string.IsNullOrWhiteSpace(text)) return null;
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var errorElement) && errorElement.ValueKind == JsonValueKind.String)
            {
                error = errorElement.GetString() ?? error;
                return null;
            }
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.String) return null;
            var bytes = Convert.FromBase64String(data.GetString() ?? "");
            if (bytes.Length == 0) return null;
            var rows = root.TryGetProperty("rows", out var rowsElement) && rowsElement.TryGetInt32(out var rowCount) ? rowCount : 0;
            var missing = root.TryGetProperty("missing", out var missingElement) && missingElement.TryGetInt32(out var missingCount) ? missingCount : 0;
            var sheets = root.TryGetProperty("sheets", out var sheetsElement) && sheetsElement.ValueKind == JsonValueKind.Array
                ? sheetsElement.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : [];
            return new ExcelResult(bytes, rows, sheets, missing);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            error = "The page's workbook couldn't be read: " + exception.Message;
            return null;
        }
    }

    /// <summary>Write the workbook. Overwrite wins - the save dialog confirms it already.</summary>
    public static bool Write(string file, ExcelResult result, out string error)
    {
        try
        {
            File.WriteAllBytes(file, result.Bytes);
            error = "";
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>A note for the markups a workbook left out because the set hadn't read their files.</summary>
    public static string MissingNote(int missing) => missing switch
    {
        <= 0 => "",
        1 => "1 markup of a file the set hasn't read yet was left out.",
        _ => $"{missing} markups of files the set hasn't read yet were left out.",
    };

    /// <summary>How long an export's page call may take.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
}
