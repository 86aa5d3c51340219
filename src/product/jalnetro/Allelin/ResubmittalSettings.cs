/*
 * Holds the options for a resubmittal report, stores the lasting ones as JSON in AppSettings, and
 * turns them into the argument object for a script call. Sensitivity and resolution come from the
 * same lists as the compare dialogues, so saved values, form positions and list entries are
 * matched against CompareDocs.Sensitivities and BatchCompare.Resolutions. ResubmittalResult reads
 * the counts back from the object the script returns. ResubmittalReport holds the dialogue's
 * words, the last-used settings, the closing message and the output file names.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Resubmittal Report's options.</summary>
internal sealed record ResubmittalSettings
{
    public string Project { get; init; }
    public string Submission { get; init; }
    /// <summary>
    /// Empty means ToArgs sends ResubmittalReport.Today instead.
    /// </summary>
    public string Date { get; init; }
    public string Firm { get; init; }
    public string Sensitivity { get; init; }
    /// <summary>
    /// Parse and FromForm only produce values taken from BatchCompare.Resolutions; any other value
    /// leaves DpiIndex at 0.
    /// </summary>
    public double Dpi { get; init; }
    public string Comments { get; init; }
    /// <summary>The reviewer's marked-up PDF, or null: its comments go into the report too.</summary>
    public string ReviewerPath { get; init; }
    public bool Xlsx { get; init; }

    public ResubmittalSettings(string Project, string Submission, string Date, string Firm, string Sensitivity, double Dpi, string Comments, string ReviewerPath, bool Xlsx)
    {
        this.Project = Project;
        this.Submission = Submission;
        this.Date = Date;
        this.Firm = Firm;
        this.Sensitivity = Sensitivity;
        this.Dpi = Dpi;
        this.Comments = Comments;
        this.ReviewerPath = ReviewerPath;
        this.Xlsx = Xlsx;
    }

    /// <summary>
    /// Parse falls back to these values one field at a time, so one bad entry does not discard the
    /// other saved fields.
    /// </summary>
    public static ResubmittalSettings Default { get; } = new("", "", "", "", "medium", 100, "", null, false);

    /// <summary>Unknown keys and out-of-range values fall back to defaults: an options object a build wrote before a choice existed still opens the dialogue.</summary>
    public static ResubmittalSettings Parse(string json)
    {
        // Null, empty or blank text gives Default without trying to parse.
        if (string.IsNullOrWhiteSpace(json)) return Default;
        try
        {
            // Valid JSON that is not an object, such as an array or a bare number, also gives
            // Default.
            if (JsonNode.Parse(json) is not JsonObject o) return Default;
            var sens = Markup.Text(o, "sensitivity");
            // The key must match a sensitivity key exactly; an unknown or missing key becomes
            // Default.Sensitivity.
            if (!CompareDocs.Sensitivities.Any(c => c.Key == sens)) sens = Default.Sensitivity;
            var dpi = Styles.Number(o["dpi"]);
            // Exact double equality: a stored dpi not listed among the resolutions, or one that is
            // not a number, becomes Default.Dpi.
            var res = dpi is double d && BatchCompare.Resolutions.Any(r => r.Item2 == d)
                ? d : Default.Dpi;
            // Only a JSON true turns this on; a missing key or any other value reads as false.
            var xlsx = o["xlsx"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            // Date, comments and reviewer path are never read back, so each report starts with
            // them empty.
            return new ResubmittalSettings(
                Markup.Text(o, "project"), Markup.Text(o, "submission"), "",
                Markup.Text(o, "firm"), sens, res, "", null, xlsx);
        }
        catch (JsonException) { return Default; }
    }

    /// <summary>
    /// Writes the same six keys Parse reads; date, comments and reviewer path are left out on
    /// purpose of the round trip, matching Parse.
    /// </summary>
    public string ToJson() => new JsonObject
    {
        ["project"] = Project,
        ["submission"] = Submission,
        ["firm"] = Firm,
        ["sensitivity"] = Sensitivity,
        ["dpi"] = Dpi,
        ["xlsx"] = Xlsx,
    }.ToJsonString();

    /// <summary>The dialogue's lists are the compare's, so its positions are too.</summary>
    public int SensitivityIndex =>
        Math.Max(0, CompareDocs.Sensitivities.ToList().FindIndex(c => c.Key == Sensitivity));
    /// <summary>
    /// FindIndex gives -1 for a value not in the list, and Math.Max turns that into the first
    /// position.
    /// </summary>
    public int DpiIndex =>
        Math.Max(0, BatchCompare.Resolutions.ToList().FindIndex(r => r.Item2 == Dpi));

    /// <summary>The form's values; out-of-range list positions are clamped.</summary>
    public static ResubmittalSettings FromForm(string project, string submission, string date, string firm,
        int sensitivity, int dpi, string comments, string reviewer, bool xlsx) => new(
            project.Trim(), submission.Trim(), date.Trim(), firm.Trim(),
            CompareDocs.Sensitivities[Math.Clamp(sensitivity, 0, CompareDocs.Sensitivities.Count - 1)].Key,
            BatchCompare.Resolutions[Math.Clamp(dpi, 0, BatchCompare.Resolutions.Count - 1)].Item2,
            comments ?? "", string.IsNullOrWhiteSpace(reviewer) ? null : reviewer, xlsx);

    /// <summary>sensitivity, minArea, dpi, search: the diff options, with Batch Compare's last minimum size and offset.</summary>
    public JsonObject ToDiffOptions()
    {
        // The minimum area is the square of Batch Compare's last minimum side, so a side of 8
        // gives a minArea of 64; the search distance is converted at this report's dpi.
        var o = BatchCompare.Last;
        return new JsonObject
        {
            ["sensitivity"] = Sensitivity,
            ["minArea"] = o.MinSide * o.MinSide,
            ["dpi"] = Dpi,
            ["search"] = BatchCompare.SearchPx(o.Offset, Dpi),
        };
    }

    /// <summary>The script's argument object.</summary>
    public JsonObject ToArgs(JsonArray previous, JsonObject? reviewerFile, string reportUrl, string? xlsxUrl, string currentName, string previousName)
    {
        // A JsonNode can belong to only one parent, so the caller's array is deep-cloned rather
        // than attached as it is.
        var args = new JsonObject
        {
            ["previous"] = previous.DeepClone(),
            ["options"] = ToDiffOptions(),
            ["newer"] = "open",
            ["project"] = Project,
            ["submission"] = Submission,
            ["date"] = Date.Length > 0 ? Date : ResubmittalReport.Today,
            ["firm"] = Firm,
            ["comments"] = Comments,
            ["title"] = ResubmittalReport.CoverTitle,
            ["current"] = currentName,
            ["previousName"] = previousName,
            ["report"] = reportUrl,
        };
        // The reviewer file is cloned for the same reason and sent as a one-item array; without a
        // marked-up PDF the key is absent.
        if (reviewerFile != null) args["reviewerFiles"] = new JsonArray(reviewerFile.DeepClone());
        // The workbook URL is sent only when one is given, so the script sees no xlsx key
        // otherwise.
        if (xlsxUrl != null) args["xlsx"] = xlsxUrl;
        return args;
    }
}

/// <summary>What the report returns: its counts and the batch results.</summary>
internal sealed record ResubmittalResult(
    bool Cancelled,
    BatchCompareTotals Totals,
    int Comments,
    int Answered,
    int Drafted,
    int NoSheet,
    int UnknownSheet,
    int ReportBytes,
    int XlsxBytes,
    List<BatchResult> Results)
{
    /// <summary>
    /// Totals are computed from the rows BatchCompareResult builds out of the same results and
    /// object; a missing commentTotals object makes all five comment counts 0.
    /// </summary>
    public static ResubmittalResult From(List<BatchResult> results, JsonObject o)
    {
        // Like Parse's xlsx flag, only a JSON true counts.
        bool Flag(string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        var rows = BatchCompareResult.From(results, o).Rows;
        var c = o["commentTotals"] as JsonObject;
        return new ResubmittalResult(Flag("cancelled"), BatchCompareTotals.Of(rows),
            N(c, "comments"), N(c, "answered"), N(c, "drafted"), N(c, "noSheet"), N(c, "unknownSheet"),
            N(o, "report"), N(o, "xlsx"), results);
    }

    /// <summary>
    /// A null object, a missing key, a non-number or an infinite or NaN value gives 0; finite
    /// values are truncated, so 3.9 becomes 3.
    /// </summary>
    internal static int N(JsonObject? x, string key) =>
        x?[key] is { } v && Styles.Number(v) is double d && double.IsFinite(d) ? (int)d : 0;
}

/// <summary>
/// The strings shown on buttons, tips and messages, and the helpers that build the report's file
/// names and result text.
/// </summary>
internal static class ResubmittalReport
{
    // The words on the buttons and in the messages.
    public const string MenuItem = "Resubmittal Report…";
    public const string MenuTip = "A plan reviewer's report: what changed on each sheet since the last submission, with before-and-after pictures, and the review comments answered";
    public const string SheetTitle = "Resubmittal Report";
    public const string CoverTitle = "Resubmittal Response";
    public const string SaveButton = "Save Report…";
    public const string ChooseButton = "Choose";
    public const string FolderPrompt = "Choose the folder with the previous submission. Sheets are paired by sheet number (the title block's, else the file name).";
    public const string FilePrompt = "Choose the previous submission. Sheets are paired by sheet number.";
    public const string ProjectLabel = "Project";
    public const string SubmissionLabel = "Submission";
    public const string DateLabel = "Date";
    public const string FirmLabel = "Prepared by";
    public const string CommentsLabel = "Reviewer comments";
    public const string ProjectHint = "Project name and address";
    public const string SubmissionHint = "Resubmittal 2 · Permit B-2026-0412";
    public const string FirmHint = "Your firm";
    public const string CommentsHelp = "One comment per line, numbered as the reviewer numbered them (1. … / 2) … / #3 …). A line starting with > is your response to the comment above. Name the sheet in the comment (A-201) and the report links it to that sheet's changes.";
    public const string ReadPdfButton = "Read Comments from PDF…";
    public const string ChangePdfButton = "Change PDF…";
    public const string ReadPdfTip = "Choose the reviewer's marked-up PDF: every markup with words is read as a comment, numbered as its words start, on the sheet it sits on";
    public const string ReadPdfPrompt = "Choose the reviewer's marked-up PDF. Its markups with words become numbered comments.";
    public const string NoPdfNote = "No marked-up PDF chosen.";
    public static string PdfNote(string name) => $"Comments will also be read from “{name}”.";
    public const string XlsxLabel = "Also save the responses as an Excel workbook";
    public const string XlsxTip = "Writes the comment-response table as an .xlsx beside the report";
    public const string SensitivityTip = "Higher finds fainter changes (and more noise)";
    public const string ResolutionTip = "Higher finds smaller changes and takes longer";
    public const string ReportPrompt = "The Resubmittal Report: a cover, the changes on each sheet with before-and-after pictures, and the responses to the review comments.";
    public const string ReportPromptXlsx = " The responses workbook is saved beside it.";
    public static string NothingToCompare(string previousName) =>
        $"“{previousName}” has no PDFs other than this submission's.";
    public const string ProgressTitle = "Preparing the resubmittal report";
    public const string FailedTitle = "Couldn't prepare the resubmittal report";
    public const string StoppedTitle = "Resubmittal Report stopped";
    public const string StoppedBody = "Nothing was written.";
    public const string SavedTitle = "Resubmittal Report saved";
    public const string NeedsTip = "Open a folder set, or a file of several sheets";
    /// <summary>Today's date as the report's default date.</summary>
    public static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>The last values typed, kept in AppSettings: a built form remembers them, like Batch Compare's options.</summary>
    public static ResubmittalSettings Last
    {
        // Reads and writes AppSettings on every access, so a new value is stored as soon as it is
        // set.
        get => AppSettings.ResubmittalOptions;
        set => AppSettings.ResubmittalOptions = value;
    }

    public static string SheetBody(string previousName) =>
        $"A report for the plan reviewer: what changed on each sheet since “{previousName}”, with a picture of each change before and after, and each review comment answered. Nothing in the set is changed.";

    /// <summary>
    /// Adds "s" for every count but 1, so 0 gives "0 sheets"; invariant culture keeps the number
    /// formatting fixed.
    /// </summary>
    private static string Plural(int n, string noun) =>
        string.Create(CultureInfo.InvariantCulture, $"{n} {noun}{(n == 1 ? "" : "s")}");

    public static string ResultBody(ResubmittalResult r, string previousName, string reportName, string? xlsxName)
    {
        var t = r.Totals;
        // The first paragraph always appears, even when nothing was compared or changed.
        var message = new StringBuilder($"{Plural(t.Compared, "sheet")} compared with “{previousName}” by sheet number: {Plural(t.Changes, "change")} on {t.ChangedSheets} · {t.New} new in this submission · {t.Removed} removed.");
        // The comment paragraph is added only when the report counted at least one review comment.
        if (r.Comments > 0)
        {
            message.Append($"\n{Plural(r.Comments, "review comment")}, {r.Answered} with a response");
            if (r.Drafted > 0) message.Append($" ({r.Drafted} drafted from the changes; edit them in the report before it goes out)");
            message.Append('.');
            // Here the "s" goes on the verb, so 1 reads "1 names no sheet" and 2 reads "2 name no
            // sheet".
            if (r.NoSheet > 0) message.Append($" {r.NoSheet} name{(r.NoSheet == 1 ? "s" : "")} no sheet.");
            if (r.UnknownSheet > 0) message.Append($" {r.UnknownSheet} name{(r.UnknownSheet == 1 ? "s" : "")} a sheet that is in neither submission.");
        }
        message.Append($"\n\nResubmittal Report: “{reportName}”.");
        // The workbook is named only when a name is given and the script reports a non-zero size
        // for it.
        if (xlsxName != null && r.XlsxBytes > 0) message.Append($"\nResponses workbook: “{xlsxName}”.");
        message.Append(" Nothing in the set was changed.");
        // Any failures from the batch results are appended last, after the lines about what was
        // saved.
        message.Append(SetText.Failures(r.Results));
        return message.ToString();
    }

    /// <summary>
    /// An empty set name gives "Set Resubmittal Report.pdf".
    /// </summary>
    public static string ReportFileName(string setName) =>
        (setName.Length > 0 ? setName : "Set") + " Resubmittal Report.pdf";
    /// <summary>The responses table's path beside the report: the report's name without its tail, so the two sort together.</summary>
    public static string XlsxPathFor(string reportPath)
    {
        // Every occurrence of " Resubmittal Report" is removed from the name, so "North
        // Resubmittal Report.pdf" becomes "North Resubmittal Responses.xlsx".
        var stem = System.IO.Path.GetFileNameWithoutExtension(reportPath).Replace(" " + ResubmittalReport.SheetTitle, "");
        // When the report path has no directory part, the workbook name stands alone as a relative
        // path.
        return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(reportPath) ?? "", stem + " Resubmittal Responses.xlsx");
    }

    public const string Function = "batch.resubmittalReport";
    /// <summary>
    /// The second argument is the array ToArgs stores under "previous"; the whole argument object
    /// follows as the third.
    /// </summary>
    public const string Body =
        "return await window.allelin.batch.resubmittalReport(files, args.previous, args)";
}
