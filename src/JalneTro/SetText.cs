/*
 * Holds the words the set commands show and builds the counted sentences used by confirmations,
 * loading captions, progress labels and end-of-run reports. Fixed menu, prompt and button words
 * are constants, and counts go through Plural or Caption. Title and Verb map a SetOp to a running
 * title and a progress verb, and SetProgressModel reads both. The report builders reduce a run's
 * BatchResult list to a header and a body. Most of them switch their header when any result is
 * cancelled and append the Failures tail.
 */
using System.Globalization;

namespace Allelin;

/// <summary>The words set commands show (menu, prompts, progress, report), in their own
/// file so a UI edit never shifts the run behaviour.</summary>
internal static class SetText
{
    public const string MenuTitle = "Set";
    public const string PrintSet = "Print Set…";
    public const string ExportTransmittal = "Export Transmittal…";
    public const string ExportSummary = "Export Set Summary PDF…";
    public const string ExportCsv = "Export Set CSV…";
    public const string Flatten = "Flatten Set…";
    public const string SetStatus = "Set Status for Selection…";
    public const string ApplyColumns = "Apply Columns to Set…";
    public const string Compare = "Compare Set with Folder…";
    public const string ProTip = "Buy JalneTro to use this";
    public const string NoSetTip = "Open a folder as a set first (File ▸ Open Folder as Set…).";
    // The Markups tab's set-scope dropdown.
    public const string ThisFile = "This File";
    public const string WholeSet = "Whole Set";
    public const string BySheetInSet = "By Sheet (By File)";
    public const string ScopeTip = "List the open file's markups, or every file of the set's";
    public const string SummaryPrompt = "One report for every file of the set: a section "
        + "per file with a picture and the details of each markup.";
    public const string FlattenPrompt = "Choose an empty folder for the flattened copies "
        + "(every markup drawn into the sheets). The set's own files are not changed.";
    public const string FlattenButton = "Flatten Into";
    public const string FlattenInsideTitle = "Choose another folder";
    public const string FlattenInsideBody = "The flattened copies can't go into the set's own folder: "
        + "they would replace the files you are working on.";
    public const string SelectFirstTitle = "Select markups first";
    public const string SelectFirstBody = "Select the markups in the Markups List. "
        + "Choose Whole Set in its ⋯ menu to list every file's markups, then select across files (filter, or click a group's count).";
    public const string StatusBody = "Each file is changed and saved; the markups not selected and every other annotation stay exactly as they are.";
    public const string StatusButton = "Set Status";
    public const string ColumnsButton = "Apply";
    public const string ComparePrompt = "Choose the folder with the other issue. "
        + "Files are paired by name as Slip-Sheet Set does (revision suffixes ignored).";
    public const string CompareButton = "Compare";
    public const string CompareBody = "Each file is compared with its counterpart, sheet by sheet "
        + "(paired by sheet number), and the changes are clouded on layer Compare in this set's files, "
        + "which are saved.";
    public const string StoppingText = "Stopping after this file…";
    public const string CancelTip = "Cancel the set operation";
    /// <summary>What the progress bar shows once every file has been processed.</summary>
    public const string FinishingText = "Finishing…";

    /// <summary>The status vocabulary: the active profile's, so the prompt and the job agree.</summary>
    public static IReadOnlyList<string> Statuses => ProfileStatuses.Current;

    /// <summary>
    /// Adds "s" unless n is exactly 1, so 0 gives "0 files". The invariant culture means no
    /// thousands separator: 1200 gives "1200 markups".
    /// </summary>
    public static string Plural(int n, string word)
        => string.Create(CultureInfo.InvariantCulture, $"{n} {word}{(n == 1 ? "" : "s")}");

    /// <summary>The window title while markups are being gathered: X of Y while loading,
    /// then the total.</summary>
    public static string Caption(int shown, int total, int files, CultureInfo culture)
    {
        // A single file is spelled "1 file" directly. Other counts use the caller's culture with
        // N0, so 1234 under en-US reads "1,234 files" and 0 reads "0 files".
        var unit = files == 1 ? "1 file" : files.ToString("N0", culture) + " files";
        // The X of Y form is used whenever shown differs from total. For example, shown 40, total
        // 120 and files 3 give "Markups · 40 of 120 in 3 files"; when shown equals total, only the
        // total is given.
        return shown != total
            ? $"Markups · {shown.ToString("N0", culture)} of {total.ToString("N0", culture)} in {unit}"
            : $"Markups · {total.ToString("N0", culture)} in {unit}";
    }

    /// <summary>
    /// done counts finished files, so the caption names the file in progress as done + 1. It is
    /// capped at total so that 15 done of 15 reads "15 of 15", not "16 of 15". A total of 0 means
    /// no file count yet and gives the generic loading text.
    /// </summary>
    public static string LoadingCaption(int done, int total) => total > 0
        ? string.Create(CultureInfo.InvariantCulture, $"Markups · Whole set · loading {Math.Min(done + 1, total)} of {total}")
        : "Markups · Whole set · loading the set…";

    /// <summary>The name the summary export suggests: the set folder's own, plus " set summary.pdf",
    /// so exports from different sets never collide.</summary>
    public static string SummaryName(string setFolder) =>
        Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " set summary.pdf";

    /// <summary>The Set Status confirmation: the counts of markups and files.</summary>
    public static string StatusTitle(int markups, int files)
        => $"Set the status of {Plural(markups, "markup")} in {Plural(files, "file")}?";

    /// <summary>The Apply Columns confirmation: the counts of columns and other files.</summary>
    public static string ColumnsTitle(int columns, int others)
        => $"Apply {Plural(columns, "column")} to the other {Plural(others, "file")}?";

    /// <summary>The Apply Columns confirmation: the columns taken and what each file keeps.</summary>
    public static string ColumnsBody(IEnumerable<string> names, string fileName)
        => $"“{string.Join("”, “", names)}” from {fileName}, with their types and formulas. "
           + "Columns are matched by name, so values a file already has stay with their column; "
           + "a file's other columns stay after these. Changed files are saved.";

    /// <summary>The Compare Set confirmation's title and options.</summary>
    public static string CompareTitle(string folderName) => "Compare Set with “" + folderName + "”";
    public static string CompareSensitivity(string title) => "Sensitivity: " + title;

    /// <summary>The title of a running set operation.</summary>
    public static string Title(SetOp op) => op switch
    {
        SetOp.Summary => "Exporting the set summary",
        SetOp.Flatten => "Flattening the set",
        SetOp.Status => "Setting the status",
        SetOp.Columns => "Applying columns",
        SetOp.Index => "Applying the sheet index",
        SetOp.Print => "Printing the set",
        SetOp.Revisions => "Applying revisions",
        SetOp.Check => "Checking the set",
        SetOp.Seal => "Sealing the set",
        _ => "Comparing the set"
    };

    /// <summary>Progress ("Summarising file 3 of 15…").</summary>
    public static string Verb(SetOp op) => op switch
    {
        SetOp.Summary => "Summarising",
        SetOp.Flatten => "Flattening",
        SetOp.Compare => "Comparing",
        SetOp.Print => "Composing",
        SetOp.Check => "Checking",
        SetOp.Seal => "Sealing",
        _ => "Updating"
    };

    /// <summary>
    /// Reuses Title, so SetOp.Compare, like any op that Title does not list, gives "Comparing the
    /// set failed".
    /// </summary>
    public static string FailedTitle(SetOp op) => Title(op) + " failed";

    /// <summary>The shared report tail: which files could not be processed.</summary>
    public static string Failures(IReadOnlyList<BatchResult> results)
    {
        // A failure is a result that is neither Ok nor Cancelled, so files skipped by a cancel are
        // not reported as failures.
        var failed = results.Where(r => !r.Ok && !r.Cancelled).ToList();
        // Returning an empty string lets every report append the tail without checking first.
        if (failed.Count == 0) return "";
        // At most five files are named, each with its error or "error", and "?" stands for a
        // nameless result. With seven failures the text says "7 files", lists five and ends with "
        // …".
        return "\n\nCouldn't process " + Plural(failed.Count, "file") + ": "
            + string.Join("; ", failed.Take(5).Select(r => $"{(r.Name.Length > 0 ? r.Name : "?")} ({r.Error ?? "error"})"))
            + (failed.Count > 5 ? " …" : "");
    }

    /// <summary>A cancelled run says so plainly.</summary>
    public static bool Cancelled(IReadOnlyList<BatchResult> results) => results.Any(r => r.Cancelled);

    /// <summary>The close line: how many files and markups, and what was written.</summary>
    public static (string Header, string Body) SummaryReport(IReadOnlyList<BatchResult> results,
        string targetName, long bytes, int ms)
    {
        // Checked first because the summary script returns zero bytes and writes nothing once any
        // file reports cancelled. Counts after a cancel would describe a report that does not
        // exist, so this path also skips the Failures tail.
        if (Cancelled(results))
            return ("Set summary cancelled", "Nothing was written.");
        // Only Ok results count as exported files, while markups sums each result's "markups"
        // value read through Int.
        var files = results.Count(r => r.Ok);
        var markups = results.Sum(r => r.Int("markups"));
        return ("Set summary exported",
            $"{Plural(files, "file")} and {Plural(markups, "markup")} in “{targetName}”, " +
            $"one section per file ({DocToolsSize.Format(bytes)})." + Failures(results));
    }

    /// <summary>
    /// Unlike the summary, a stopped flatten still reports what was done, because copies made
    /// before the cancel remain in the destination folder.
    /// </summary>
    public static (string Header, string Body) FlattenReport(IReadOnlyList<BatchResult> results, string destName, int ms)
    {
        // Copies are the Ok results, and drawn sums their "flattened" values. "copy"/"copies" is
        // chosen by hand because Plural would only add an "s".
        var done = results.Where(r => r.Ok).ToList();
        var drawn = done.Sum(r => r.Int("flattened"));
        var header = Cancelled(results) ? "Flatten Set stopped" : "Set flattened";
        return (header, $"{done.Count} flattened {(done.Count == 1 ? "copy" : "copies")} with " +
            $"{Plural(drawn, "markup")} drawn in, in “{destName}”. The set's own files are unchanged." + Failures(results));
    }

    public static (string Header, string Body) StatusReport(IReadOnlyList<BatchResult> results, string status, int ms)
    {
        // The markup count sums "changed" over every result, not only Ok ones. The file count is
        // the results with Saved set, and the body says "each saved" of those.
        var moved = results.Sum(r => r.Int("changed"));
        var saved = results.Count(r => r.Saved);
        var header = Cancelled(results) ? "Set Status stopped" : "Status set";
        return (header, $"{status} on {Plural(moved, "markup")} in {Plural(saved, "file")}, each saved." + Failures(results));
    }

    public static (string Header, string Body) ColumnsReport(IReadOnlyList<BatchResult> results, int ms)
    {
        // A result that is Ok but not saved needed no change, so it lands in the "already had"
        // clause. That clause is left out at zero. For example, 7 saved and 2 unsaved Ok give "7
        // files updated and saved, 2 already had these columns."
        var saved = results.Count(r => r.Saved);
        var already = results.Count(r => r.Ok && !r.Saved);
        var header = Cancelled(results) ? "Apply Columns stopped" : "Columns applied";
        return (header, Plural(saved, "file") + " updated and saved" +
            (already > 0 ? $", {already} already had these columns" : "") +
            ". Columns are matched by name; each file's own other columns stay after them." + Failures(results));
    }

    /// <summary>The Compare Set close line: how many files were compared, which ones changed,
    /// and how many files had no counterpart at all.</summary>
    public static (string Header, string Body) CompareReport(IReadOnlyList<BatchResult> results,
        string folderName, int setFiles, int pairs, int ms)
    {
        // Compared files are those with a non-null Result rather than those marked Ok, so the
        // tallies below read only results that carry data.
        var done = results.Where(r => r.Result != null).ToList();
        var regions = done.Sum(r => r.Int("regions"));
        // sheets sums each file's "pairs", the sheet pairs matched inside it. This is separate
        // from the pairs parameter, which counts files that found a counterpart folder file.
        var sheets = done.Sum(r => r.Int("pairs"));
        // A changed file has at least one clouded region. The detail lists the first eight with
        // their region counts, such as "A-101.pdf (4)", and adds ", …" when more changed.
        var changed = done.Where(r => r.Int("regions") > 0).ToList();
        var detail = string.Join(", ", changed.Take(8).Select(r => $"{r.Name} ({r.Int("regions")})"));
        // For example, 20 set files with 17 pairs give "3 files had no counterpart." The clause is
        // dropped when the difference is zero or below.
        var unmatched = setFiles - pairs;
        return (Cancelled(results) ? "Compare Set stopped" : "Set compared",
            $"{Plural(done.Count, "file")} compared with “{folderName}” ({Plural(sheets, "sheet")}): " +
            $"{Plural(regions, "change")} clouded on layer Compare in {Plural(changed.Count, "file")}" +
            (detail.Length == 0 ? "" : ": " + detail + (changed.Count > 8 ? ", …" : "")) + ". " +
            (unmatched > 0 ? $"{Plural(unmatched, "file")} had no counterpart. " : "") + "Changed files were saved." + Failures(results));
    }

    /// <summary>Which issue is the newer one, across two folders (compare).</summary>
    public static readonly IReadOnlyList<CompareChoice> CompareNewer =
    [
        new("open", "This set is the newer issue"),
        new("other", "This set is the older issue")
    ];
}
