using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The set's "Print Set…": the open set's files composed into one print job or sent one job per file, optionally with a
/// transmittal cover first; or written out as a PDF instead of going to the printer.
/// </summary>
internal static class PrintSetBatch
{
    public const string MenuTitle = "Print Set…";
    public const string Title = "Print Set";
    public const string AllFilesFormat = "All {0} files";
    public const string CoverBox = "Transmittal cover listing the sheets";
    public const string CoverTip = "A first page listing every sheet printed (file, sheet number, title, revision), against the set's drawing index when it has one";
    public const string EachBox = "One job per file";
    public const string EachTip = "Send each file as its own print job instead of one job for the whole set";
    public const string SheetsOfEach = "Sheets of each file";
    public const string SheetsOfEachPlaceholder = "All, or 1-2";
    public const string BadSheets = "Sheets of each file: use sheet numbers (1, 1-3); leave empty for every sheet.";

    /// <summary>
    /// Runs in the batch with <c>files</c> and <c>args</c> (the <see cref="Args"/> shape). With <c>each</c> it only runs the files;
    /// otherwise it collects the results and, when no file was cancelled and some file had pages, hands the finish spec
    /// (<see cref="Finish"/>) to <c>finishPrint</c>.
    /// </summary>
    public const string Body =
        "const B = window.allelin.batch;\n" +
        "if (args.each) return await B.runAll(files, \"print\", args.options, { save: \"never\" });\n" +
        "B.beginPrint();\n" +
        "const results = JSON.parse(await B.runAll(files, \"print\", args.options, { save: \"never\" }));\n" +
        "if (results.some(r => r.cancelled) || !results.some(r => r.ok && r.result && r.result.pages > 0)) return JSON.stringify({ results, pages: 0 });\n" +
        "const fin = JSON.parse(await B.finishPrint(args.target, args.finish));\n" +
        "return JSON.stringify({ results, ...fin });";

    public const string StoppedTitle = "Print Set stopped";
    public const string StoppedBody = "Nothing was sent to the printer.";
    public const string NothingTitle = "Nothing to print";
    public const string NothingBody = "No file had the sheets asked for.";
    public const string SomeLeftOutTitle = "Some files were left out";
    public const string FailedTitle = "Couldn't print the set";
    public const string OpenedTitle = "Opened for printing";

    /// <summary>"Print the set “{name}”" – the dialog's heading.</summary>
    public static string DialogHeading(string folderName) => "Print the set “" + folderName + "”";

    /// <summary>"All {n} file(s)" – the dialog's default scope choice.</summary>
    public static string AllTitle(int files) => files == 1 ? "All 1 file" : $"All {files} files";

    /// <summary>"Selected in the Set list (n)" – the dialog's other scope choice.</summary>
    public static string SelectedTitle(int picked)
        => "Selected in the Set list" + (picked > 0 ? $" ({picked})" : "");

    /// <summary>"{folder} print.pdf" – the default output name.</summary>
    public static string PdfName(string setFolder) =>
        Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " print.pdf";

    /// <summary>
    /// The per-file sheet selection text, parsed: null for nothing/<c>all</c> ("every sheet"), else the parsed 1-based numbers,
    /// or none when the text doesn't parse.
    /// </summary>
    public static IReadOnlyList<int>? PerFileSheets(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t.Equals("all", StringComparison.OrdinalIgnoreCase)) return null;
        return PrintRange.Parse(t, 9999) ?? Array.Empty<int>();
    }

    /// <summary>The line describing how the run prints the files.</summary>
    public static string HowLine(bool each, bool cover, bool oneJobPerFileDialog) =>
        !each
            ? "The files are composed one by one into one job, with a bookmark per file" + (cover ? " and the transmittal first." : ".")
            : oneJobPerFileDialog
                ? "Each file is composed and opened in the print dialog on its own, one after another, with these settings."
                : "Each file is composed and sent as its own job with these settings.";

    /// <summary>How the switches read back: the file count, the sheets of each, the cover and the copies.</summary>
    public static string StatusLine(int files, string sheetsText, bool cover, bool each, int copies) =>
        $"{files} file{(files == 1 ? "" : "s")}, " + (PerFileSheets(sheetsText) is null ? "every sheet" : "sheets " + sheetsText) + " of each" +
        (cover && !each ? " + cover" : "") + (copies > 1 ? $" · {copies} copies" : "");

    /// <summary>
    /// The finish spec the batch hands <c>finishPrint</c>: <c>mode</c> (<c>print</c> or <c>pdf</c>), the title, and the transmittal
    /// cover's inputs (only with the cover box ticked).
    /// </summary>
    public static JsonObject Finish(bool pdf, string folderName, bool cover, string date, JsonArray? index)
    {
        var o = new JsonObject { ["mode"] = pdf ? "pdf" : "print", ["title"] = folderName };
        if (cover)
        {
            var c = new JsonObject { ["project"] = folderName, ["date"] = date };
            if (index is not null) c["index"] = index.DeepClone();
            o["cover"] = c;
        }
        return o;
    }

    /// <summary>The batch request's args: the compose options, the target window's URL, the finish spec and the one-job-per-file switch.</summary>
    public static JsonObject Args(JsonObject options, string targetUrl, JsonObject finish, bool each) => new()
    {
        ["options"] = options,
        ["target"] = targetUrl,
        ["finish"] = finish,
        ["each"] = each,
    };

    /// <summary>Sets the file's <c>args</c> for the one-job-per-file mode: <c>each</c> and the file's URL.</summary>
    public static JsonObject EachFile(JsonObject file)
    {
        file["args"] = new JsonObject { ["each"] = true, ["url"] = file["url"]?.DeepClone() };
        return file;
    }

    /// <summary>How the dialog's switches turn into the run's <see cref="Plan"/>: the cover and the PDF output only on the combined job.</summary>
    public static Plan For(bool each, bool coverBox, bool pdf) => new(each, coverBox && !each, pdf && !each);

    /// <summary>The "Print Set…" run's switches.</summary>
    /// <param name="Each">"One print job per file".</param>
    /// <param name="Cover">The composed job's transmittal cover (never on the per-file plan).</param>
    /// <param name="Pdf">Write the output as one PDF instead of going to the printer (combined plan only).</param>
    public sealed record Plan(bool Each, bool Cover, bool Pdf)
    {
        /// <summary>Whether the files go into one combined job.</summary>
        public bool Combined => !Each;

        /// <summary>The number of jobs: none for the written-out PDF, one per file, else one.</summary>
        public int Copies(int files) => Pdf && !Each ? 0 : (Each ? files : 1);
    }

    /// <summary>The confirmation for a written-out PDF run.</summary>
    public static (string title, string body) PdfReport(string fileName, int pages, int files, bool cover, int ms, IReadOnlyList<BatchResult> results)
    {
        if (pages <= 0) return (NothingTitle, NothingBody + SetText.Failures(results));
        var title = "Set printed to PDF";
        var body = $"“{fileName}”: {SetText.Plural(pages, "page")} from {SetText.Plural(files, "file")}, a bookmark per file" +
                   (cover ? ", the transmittal first" : "") + ". (" + ms + " ms)" + SetText.Failures(results);
        return (title, body);
    }
}

/// <summary>The sheet index choice: the index rows and whether to take titles, reorder and read revisions.</summary>
internal sealed record SheetIndexChoice(IReadOnlyList<IndexRow> Rows, bool Titles, bool Reorder, bool ReadRevisions = false);
