using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The set check's rules, kept free of the form and the page so they can be tested: the
/// headline it reports about itself, the documents it assembles for its two commands, the
/// report it reads back, the rows it lists, the remembered ignores, the files it writes and
/// the names of its panel.
/// </summary>
internal static class SetCheck
{
    public const string MenuTitle = "Check Set…";
    public const string MenuTip =
        "Check the sheets before issue: references to sheets not in the set, duplicate and "
        + "missing numbers, the drawing index, revision tags and unresolved markups";
    public const string PanelTitle = "Check Set";

    /// <summary>The severity, sheet, finding and count columns of the panel.</summary>
    public const string SeverityColumn = "Severity";
    public const string SheetColumn = "Sheet";
    public const string FindingColumn = "Finding";
    public const string RowsLabel = "Findings";

    /// <summary>The filter box, the two per-row commands, and the export menu's tooltip.</summary>
    public const string ShowLabel = "Show";
    public const string GoButton = "Go To";
    public const string GoTip = "Show the finding on its sheet (a double-click does too)";
    public const string IgnoreButton = "Ignore";
    public const string UnignoreButton = "Show Again";
    public const string IgnoreTip =
        "Leave this finding out of the report; it is remembered with the document (a set: "
        + "in .allelin/set.json)";
    public const string ExportMenu = "Export";
    public const string ExportTip = "Write the report as a PDF, an Excel workbook or a CSV file";

    /// <summary>The panel's buttons.</summary>
    public const string RunButton = "Run Again";
    public const string RunTip = "Read the sheets again";
    public const string DoneButton = "Done";

    /// <summary>The panel's opening messages.</summary>
    public const string Looking = "Reading the sheets…";

    /// <summary>The panel's title for a check of the whole set.</summary>
    public const string SetTitle = "Checking the set";
    public const string SetVerb = "Checking";

    /// <summary>The note the summary carries when the check was stopped early.</summary>
    public const string CancelledNote = "(Stopped early: the files after the one in hand were not read.)";

    /// <summary>The export's titles: its error message and its save dialog.</summary>
    public const string ExportFailedTitle = "Couldn't write the report";
    public const string ExportSaveTitle = "Export the set check";

    /// <summary>
    /// What the page calls. <c>setCheck.run</c> checks the open document; <c>batch.checkSet</c>
    /// reads the set's own files. <see cref="DetectScript"/> reports both as one array.
    /// </summary>
    public const string Function = "setCheck.run";
    public const string SetFunction = "batch.checkSet";
    public const string DetectScript =
        "JSON.stringify(["
        + "!!(window.allelin && window.allelin.setCheck && typeof window.allelin.setCheck.run === 'function'), "
        + "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.checkSet === 'function')])";
    public const string RunBodyScript = "return await window.allelin.setCheck.run(o);";
    public const string SetBodyScript = "return await window.allelin.batch.checkSet(files, args);";
    public const string ShowBodyScript = "return await window.allelin.setCheck.show(f);";
    public const string IgnoreBodyScript = "return window.allelin.setCheck.setIgnored(keys, on);";
    public const string ExportBodyScript = "return await window.allelin.setCheck.export(o);";

    /// <summary>
    /// The key the set.json file's remembered ignores travel under.
    /// </summary>
    public const string IgnoredKey = "checkIgnored";

    /// <summary>
    /// The progress message for a check of the whole set.
    /// </summary>
    /// <param name="files">How many files there are.</param>
    /// <returns>The message.</returns>
    public static string LookingSet(int files) => $"Reading the sheets of {SetText.Plural(files, "file")}…";

    /// <summary>
    /// The message for a check that could not be read.
    /// </summary>
    /// <param name="error">What the page reported, or "" when it did not say.</param>
    /// <returns>The message.</returns>
    public static string Failed(string error) => $"Couldn't check the sheets: {error}";

    /// <summary>
    /// The title a report's file prints in its head and its workbook names its sheets by.
    /// </summary>
    /// <param name="name">The set's folder name, or the document's stem.</param>
    /// <returns>"Set check — &lt;name&gt;", or just "Set check" when there is no name.</returns>
    public static string ReportTitle(string name) => name.Length == 0 ? "Set check" : "Set check — " + name;

    /// <summary>
    /// The suggested name of an exported report's file.
    /// </summary>
    /// <param name="stem">The set's folder name, or the document's stem.</param>
    /// <param name="format">The file's format — pdf, xlsx or csv.</param>
    /// <returns>The name.</returns>
    public static string ExportName(string stem, string format) => $"{stem} set check.{format}";

    /// <summary>
    /// The page's answer on which commands it has: the open document's one and the set's one.
    /// </summary>
    /// <param name="json">The page's answer to <see cref="DetectScript"/>.</param>
    /// <returns>Whether each is installed; both false when the answer is missing or malformed.</returns>
    public static (bool Document, bool Set) ParseDetect(string? json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json)
                && JsonNode.Parse(json) is JsonArray a && a.Count >= 2)
            {
                bool Flag(int i) => a[i] is JsonValue v && v.TryGetValue(out bool on) && on;
                return (Flag(0), Flag(1));
            }
        }
        catch (JsonException)
        {
            // Fall through to "not installed".
        }
        return (false, false);
    }

    /// <summary>
    /// The argument the document command takes. <c>index</c> is who the set's sheets are, for
    /// naming them in their findings.
    /// </summary>
    /// <param name="index">The set's sheets the index was written as, or null.</param>
    /// <returns>The arguments object.</returns>
    public static JsonObject RunArgs(JsonArray? index) =>
        new() { ["o"] = new JsonObject { ["index"] = index?.DeepClone() } };

    /// <summary>
    /// The arguments the set command takes: the ignores remembered for this set, and the same
    /// index the document command takes.
    /// </summary>
    /// <param name="ignored">The keys left out of the report, in any order.</param>
    /// <param name="index">The set's sheets the index was written as, or null.</param>
    /// <returns>The arguments object.</returns>
    public static JsonObject SetArgs(IEnumerable<string> ignored, JsonArray? index) => new()
    {
        ["ignored"] = new JsonArray(ignored.Select(k => (JsonNode)k).ToArray()),
        ["index"] = index?.DeepClone(),
    };

    /// <summary>
    /// The argument the page's show command takes — the finding itself, which is what it needs
    /// to know which file and which sheet to switch to.
    /// </summary>
    /// <param name="f">The finding to show.</param>
    /// <returns>The arguments object.</returns>
    public static JsonObject ShowArgs(CheckFinding f) => new() { ["f"] = f.ToJson() };

    /// <summary>
    /// The arguments the page's setIgnored takes.
    /// </summary>
    /// <param name="keys">The findings' keys.</param>
    /// <param name="on">true to leave them out, false to put them back.</param>
    /// <returns>The arguments object.</returns>
    public static JsonObject IgnoreArgs(IEnumerable<string> keys, bool on) => new()
    {
        ["keys"] = new JsonArray(keys.Select(k => (JsonNode)k).ToArray()),
        ["on"] = on,
    };

    /// <summary>
    /// The argument the page's export takes — the format, the report with its findings, and the
    /// heading the file prints.
    /// </summary>
    /// <param name="format">The format the reviewer picked.</param>
    /// <param name="report">The findings and when they were run.</param>
    /// <param name="title">The title the report's head prints.</param>
    /// <param name="project">The project the report's head prints, or "" for none.</param>
    /// <param name="now">When the report was written, for the head and the workbook's property.</param>
    /// <returns>The arguments object.</returns>
    public static JsonObject ExportArgs(string format, CheckReport report, string title, string project,
        DateTimeOffset now) => new()
    {
        ["o"] = new JsonObject
        {
            ["format"] = format,
            ["report"] = report.ToJson(),
            ["title"] = title,
            ["project"] = project,
            ["date"] = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        },
    };

    /// <summary>
    /// Reads the report the page pushes back from a checked sheet. A message that is not a report
    /// is read as one with no findings.
    /// </summary>
    /// <param name="value">The message's value — the page's object, or an older page's JSON string.</param>
    /// <returns>The report there was.</returns>
    public static CheckReport Parse(JsonElement value)
    {
        try
        {
            return Parse(value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null);
        }
        catch (InvalidOperationException)
        {
            return CheckReport.Empty;
        }
    }

    /// <summary>
    /// Reads the report from the JSON text the page pushes back.
    /// </summary>
    /// <param name="json">The text.</param>
    /// <returns>The report there was; an empty one on bad JSON.</returns>
    public static CheckReport Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return CheckReport.Empty;
        }
        try
        {
            return JsonNode.Parse(json) is JsonObject o ? Parse(o) : CheckReport.Empty;
        }
        catch (JsonException)
        {
            return CheckReport.Empty;
        }
    }

    /// <summary>
    /// Reads the report from the parsed JSON the page pushes back. The whole object is kept, less
    /// its per-file <c>results</c>, so the report an export writes is the one the page pushed back.
    /// </summary>
    /// <param name="o">The pushed-back JSON.</param>
    /// <returns>The report there was.</returns>
    public static CheckReport Parse(JsonObject o)
    {
        var list = new List<CheckFinding>();
        var findings = o["findings"] as JsonArray ?? [];
        foreach (var jf in findings.OfType<JsonObject>())
        {
            var key = PageTools.Str(jf["key"]);
            if (key.Length == 0)
            {
                continue;
            }
            var sheet = PageTools.Str(jf["sheet"]);
            var page = PageTools.Int(jf["page"], 0);
            // With no name, the sheet goes by its number, or else by its place: "Sheet 4".
            var sheetName = PageTools.Str(jf["sheetName"]);
            if (sheetName.Length == 0)
            {
                sheetName = sheet.Length > 0 ? sheet : $"Sheet {page + 1}";
            }
            var markups = jf["markups"] as JsonArray ?? [];
            var refs = markups.Select(PageTools.Str).Where(s => s.Length > 0).ToList();
            list.Add(new CheckFinding(key,
                PageTools.Str(jf["check"]),
                PageTools.Str(jf["severity"]) == "error" ? "error" : "check",
                PageTools.Str(jf["file"]),
                PageTools.Str(jf["fileKey"]),
                page, sheet, sheetName,
                PageTools.Str(jf["message"]),
                refs,
                jf["ignored"] is JsonValue v && v.TryGetValue(out bool on) && on,
                jf));
        }
        var summary = o["summary"] as JsonObject ?? [];
        var cancelled = o["cancelled"] is JsonValue cv && cv.TryGetValue(out bool c) && c;
        var raw = (JsonObject)o.DeepClone();
        raw.Remove("results");
        return new CheckReport(list,
            Math.Max(1, PageTools.Int(summary["files"], 1)),
            PageTools.Int(summary["sheets"], 0),
            PageTools.Str(summary["index"]),
            cancelled,
            raw);
    }

    /// <summary>
    /// The findings a filter leaves on screen.
    /// </summary>
    /// <param name="report">The report.</param>
    /// <param name="filter">The reviewer's filter.</param>
    /// <returns>The shown findings, in sheet order.</returns>
    public static IReadOnlyList<CheckFinding> Shown(CheckReport report, CheckFilter filter) => filter switch
    {
        CheckFilter.Errors => report.Findings.Where(f => f.IsError && !f.Ignored).ToList(),
        CheckFilter.Checks => report.Findings.Where(f => !f.IsError && !f.Ignored).ToList(),
        CheckFilter.Ignored => report.Findings.Where(f => f.Ignored).ToList(),
        _ => report.Findings.Where(f => !f.Ignored).ToList(),
    };

    /// <summary>
    /// The headline: how many findings on how many sheets, how many of them are errors and how
    /// many to check, and how many are ignored.
    /// </summary>
    /// <param name="r">The report.</param>
    /// <returns>The line.</returns>
    public static string Summary(CheckReport r)
    {
        if (r.Findings.Count == 0)
        {
            return "No findings on " + SetText.Plural(r.Sheets, "sheet")
                + (r.Files > 1 ? " in " + SetText.Plural(r.Files, "file") : "") + ".";
        }
        var shown = r.Findings.Where(f => !f.Ignored).ToList();
        var errors = shown.Count(f => f.IsError);
        var warnings = shown.Count - errors;
        var ignored = r.Findings.Count - shown.Count;
        var sheets = r.Findings.Select(f => f.File + "|" + f.Page.ToString(System.Globalization.CultureInfo.InvariantCulture))
            .Distinct(StringComparer.Ordinal).Count();
        var parts = new List<string>();
        if (errors > 0)
        {
            parts.Add(SetText.Plural(errors, "error"));
        }
        if (warnings > 0)
        {
            parts.Add($"{warnings} to check");
        }
        var line = $"{SetText.Plural(r.Findings.Count, "finding")} on {SetText.Plural(sheets, "sheet")}"
            + (r.Files > 1 ? " in " + SetText.Plural(r.Files, "file") : "")
            + ": " + (parts.Count == 0 ? "all ignored" : string.Join(", ", parts))
            + (ignored > 0 ? $" · {ignored} ignored" : "");
        return r.Cancelled ? line + " " + CancelledNote : line;
    }

    /// <summary>
    /// The command's label: what acting on these findings will do.
    /// </summary>
    /// <param name="selected">The selected findings.</param>
    /// <returns>Ignore or Show Again.</returns>
    public static string IgnoreTitle(IReadOnlyList<CheckFinding> selected) =>
        selected.Count > 0 && selected[0].Ignored ? UnignoreButton : IgnoreButton;

    /// <summary>
    /// What a check kind is called in the Findings column.
    /// </summary>
    /// <param name="check">The kind: ref, detail, discipline, duplicate, gap, unnumbered, indexMissing, indexExtra, indexRev, revTag, revTitle, keynote or open.</param>
    /// <returns>Its name.</returns>
    public static string CheckName(string check) => check switch
    {
        "ref" => "Sheet reference",
        "detail" => "Detail reference",
        "discipline" => "Other discipline",
        "duplicate" => "Duplicate number",
        "gap" => "Numbering gap",
        "unnumbered" => "No sheet number",
        "indexMissing" => "Not in the index",
        "indexExtra" => "Index row with no sheet",
        "indexRev" => "Index revision",
        "revTag" => "Revision not in schedule",
        "revTitle" => "Revision not in title block",
        "keynote" => "Keynote not in legend",
        "open" => "Unresolved markups",
        _ => "",
    };

    /// <summary>
    /// The keys the set.json at setFolder remembers being told to leave out, as stored, without
    /// empty or repeated ones.
    /// </summary>
    /// <param name="setFolder">The set's folder, or null when the check is of one file.</param>
    /// <returns>The keys.</returns>
    public static IReadOnlyList<string> SetIgnored(string? setFolder)
    {
        if (setFolder is null)
        {
            return [];
        }
        return SetDefinition.Read(setFolder)[IgnoredKey] is JsonArray a
            ? [.. a.Select(PageTools.Str).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal)]
            : [];
    }

    /// <summary>
    /// The set's ignores with the given findings put in or taken out — including ones another
    /// process wrote since the panel last looked, which is the point: the merge happens here,
    /// not on whatever the panel remembered when it opened.
    /// </summary>
    /// <param name="current">The ignores the file has now.</param>
    /// <param name="keys">The findings to change.</param>
    /// <param name="on">true to leave them out, false to put them back.</param>
    /// <returns>The ignores, sorted.</returns>
    public static IReadOnlyList<string> Toggled(IReadOnlyList<string> current, IEnumerable<string> keys, bool on)
    {
        var s = new HashSet<string>(current, StringComparer.Ordinal);
        foreach (var k in keys)
        {
            if (on)
            {
                s.Add(k);
            }
            else
            {
                s.Remove(k);
            }
        }
        return s.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Stores the set's ignores in its set.json; no ignores take the key out.
    /// </summary>
    /// <param name="setFolder">The set's folder.</param>
    /// <param name="keys">The ignores to store.</param>
    /// <returns>True when the file was written.</returns>
    public static bool WriteSetIgnored(string setFolder, IReadOnlyList<string> keys) =>
        SetDefinition.Update(setFolder, new KeyValuePair<string, JsonNode?>[]
        {
            new(IgnoredKey, keys.Count == 0 ? null : new JsonArray(keys.Select(k => (JsonNode)k).ToArray())),
        });

    /// <summary>
    /// Writes an answer where the reviewer asked for it: a PDF needs nothing written here; an
    /// xlsx or a csv carries its bytes in an answer field and is written here.
    /// </summary>
    /// <param name="format">The format the page produced.</param>
    /// <param name="value">The page's answer.</param>
    /// <param name="path">Where to write the file.</param>
    /// <param name="error">What went wrong, when it failed.</param>
    /// <returns>True when the file was written.</returns>
    public static bool WriteExport(string format, JsonElement value, string path, out string error)
    {
        error = "";
        try
        {
            // The answer is an object, but an older page's JSON string is read as well.
            var raw = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText() : null;
            if (format == "pdf")
            {
                return true;
            }
            if (string.IsNullOrEmpty(raw) || JsonNode.Parse(raw) is not JsonObject o)
            {
                error = "The page returned no file.";
                return false;
            }
            if (format == "xlsx")
            {
                var data = PageTools.Str(o["data"]);
                if (data.Length == 0)
                {
                    var reason = PageTools.Str(o["error"]);
                    error = reason is { Length: > 0 } ? reason : "The page returned no file.";
                    return false;
                }
                System.IO.File.WriteAllBytes(path, Convert.FromBase64String(data));
                return true;
            }
            var text = PageTools.Str(o["text"]);
            if (text.Length == 0)
            {
                error = "The page returned no file.";
                return false;
            }
            // Written without a BOM.
            System.IO.File.WriteAllText(path, text, new System.Text.UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException
            or FormatException or JsonException)
        {
            error = e.Message;
            return false;
        }
    }

    /// <summary>
    /// An exported report's suggested name, by what it is a check of.
    /// </summary>
    /// <param name="setFolder">The set's folder, or null for a single document.</param>
    /// <param name="documentPath">The document's path.</param>
    /// <param name="format">The file's format — pdf, xlsx or csv.</param>
    /// <returns>The name.</returns>
    public static string ExportFileName(string? setFolder, string? documentPath, string format)
    {
        var stem = setFolder is { } folder
            ? System.IO.Path.GetFileName(System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/'))
            : documentPath is { } p ? System.IO.Path.GetFileNameWithoutExtension(p) : "document";
        return ExportName(stem, format);
    }

    /// <summary>
    /// An exported report's title and project, by what it is a check of.
    /// </summary>
    /// <param name="setFolder">The set's folder, or null for a single document.</param>
    /// <param name="documentPath">The document's path.</param>
    /// <returns>The title, and the project (the set's folder name, or "" for a single document).</returns>
    public static (string Title, string Project) ExportTitles(string? setFolder, string? documentPath)
    {
        if (setFolder is { } folder)
        {
            var name = System.IO.Path.GetFileName(System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/'));
            return (ReportTitle(name), name);
        }
        return (ReportTitle(documentPath is { } p ? System.IO.Path.GetFileNameWithoutExtension(p) : ""), "");
    }

    /// <summary>The filter box's entries, in the order of <see cref="CheckFilter"/>.</summary>
    public static readonly IReadOnlyList<string> FilterTitles = ["All findings", "Errors", "To check", "Ignored"];

    /// <summary>
    /// The export menu's entries and the file each one saves, in the page's word.
    /// </summary>
    public static readonly IReadOnlyList<(string Title, string Format)> Exports =
    [
        ("PDF Report…", "pdf"),
        ("Excel Workbook…", "xlsx"),
        ("CSV File…", "csv"),
    ];

    /// <summary>How long a check of a set may run.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
}
