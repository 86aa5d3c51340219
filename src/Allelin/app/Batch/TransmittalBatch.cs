using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The set's one-page front sheet – "Export Transmittal…": the project (the set's folder name), today's date and
/// the set's sheets in set order, each with its file, sheet number, title and revision, against the drawing index when the set has one.
/// </summary>
internal static class TransmittalBatch
{
    public const string MenuTitle = "Export Transmittal…";
    public const string Prompt =
        "A one-page transmittal: the project, today's date and the set's sheets (against the drawing index, when there is one) with their revisions.";
    public const string FailedTitle = "Couldn't export the transmittal";
    public const string DoneTitle = "Transmittal exported";

    /// <summary>Runs in <c>window.allelin.batch.transmittal</c>; <c>options</c> take the .NET-side <see cref="Options"/> shape.</summary>
    public const string Body =
        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.batch.transmittal(url, options)";

    /// <summary>The default name: the set folder's title.</summary>
    public static string FileName(string setFolder) =>
        Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " transmittal.pdf";

    /// <summary>The project line: the set's folder name.</summary>
    public static string Project(string setFolder) =>
        Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/'));

    /// <summary>Today's date, the way the cover prints it.</summary>
    public static string Today(DateTime now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The transmittal's options: the project, the date, the set's sheets and – when given – the drawing index.</summary>
    public static JsonObject Options(string setFolder, string date, IEnumerable<IndexSheet> sheets, JsonArray? index)
    {
        var options = new JsonObject
        {
            ["project"] = Project(setFolder),
            ["date"] = date,
            ["sheets"] = new JsonArray(sheets.Select(s => (JsonNode)s.ToJson()).ToArray()),
        };
        if (index is not null) options["index"] = index.DeepClone();
        return options;
    }

    /// <summary>The batch request's args: the set folder's URL and the options.</summary>
    public static JsonObject Args(string url, JsonObject options) => new()
    {
        ["url"] = url,
        ["options"] = options,
    };

    /// <summary>The confirmation: the sheets counted, against the rows read from the drawing index when it was listed.</summary>
    public static string ReportBody(string fileName, int sheets, int files, int? indexRows, long bytes)
        => $"“{fileName}”: {SetText.Plural(sheets, "sheet")} of {SetText.Plural(files, "file")}" +
           (indexRows is int rows ? $", listed against the drawing index ({SetText.Plural(rows, "row")})" : "") +
           ". (" + DocToolsSize.Format(bytes) + ")";

    /// <summary>
    /// The set's sheets in set order, each with its sheet number, title and revision – the revision read for the sheet itself,
    /// when there is one, else the file's revision.
    /// </summary>
    public static List<IndexSheet> SetSheets(IEnumerable<SetFileModel> models)
        => models.SelectMany(m => Enumerable.Range(0, m.Sheets).Select(i => new IndexSheet(
            m.Path, m.Name, i,
            (m.Model.PageInfo(i) is JsonObject p ? Markup.Text(p, "label") : "") is var label ? label : "",
            m.Model.TitleFor(i),
            SheetIndexBatch.SheetRev(m.Model, i) is { Length: > 0 } r ? r : m.Revision))).ToList();
}
