using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Allelin;

/// <summary>Compare whole sets: this issue against the previous one, sheet pair by sheet pair.</summary>
internal static class BatchCompare
{
    public const string MenuItem = "Compare Sets…";
    public const string MenuTip = "Compare this issue with the previous one, sheet by sheet by sheet number";
    public const string OptionsTitle = "Compare Sets";
    public const string ReportTitle = "Compare Report";
    public const string CompareButton = "Compare";
    public const string FolderPrompt = "Choose the folder with the previous issue. Sheets are paired by sheet number (the title block's, else the file name).";
    public const string NewerLabel = "This issue is";
    public const string ResolutionLabel = "Resolution";
    public const string OffsetLabel = "Plot offset";
    public const string ReportLabel = "Save a Compare Report (PDF)";
    public const string ResolutionTip = "Higher finds smaller changes and takes longer";
    public const string OffsetTip = "How far a re-plotted sheet may have moved and still line up";

    /// <summary>Shown where Compare Sets needs two sets to read.</summary>
    public const string NeedsTip = "Open a folder set, or a file of several sheets";

    /// <summary>Shown when the sets can't be compared.</summary>
    public const string FailedTitle = "Couldn't compare the sets";

    /// <summary>Shown when the user cancels a compare.</summary>
    public const string StoppedTitle = "Compare Sets stopped";
    public const string StoppedBody = "Nothing was changed: no clouds were added and no report was written.";

    /// <summary>The progress verb while sheet numbers are read.</summary>
    public const string ReadingVerb = "Reading sheet numbers:";

    public const string CloudingVerb = "Clouding";
    public const string ReportPrompt = "The Compare Report: every sheet pair with its changes, new and removed sheets, and pictures of the clouded regions.";

    /// <summary>The host bridge function that compares the sets.</summary>
    public const string Function = "batch.compareSets";

    public const string Body = "return await window.allelin.batch.compareSets(files, args.previous, args)";

    /// <summary>Clouds the changed regions and returns how many were drawn.</summary>
    public const string OpenCloudsBody =
        "return window.allelin.compare.cloud(regions, style).length";

    /// <summary>The text shown when a compare was stopped: what was already saved, and the report if written.</summary>
    public static string StoppedText(BatchCompareResult r, string? reportName = null)
    {
        if (r.Stage != "clouds")
            return StoppedBody;
        var saved = r.SavedNames ?? Array.Empty<string>();
        string outcome = saved.Count == 0
            ? "No file was changed: no clouds were added."
            : "Already saved with their clouds: " + string.Join(", ", saved.Take(12))
              + (saved.Count > 12 ? ", …" : "") + ". Markups ▸ Remove Compare Clouds takes them off.";
        outcome += " The other files and this one were left as they were.";
        return reportName is not null && r.ReportBytes > 0
            ? outcome + "\nCompare Report: “" + reportName + "” (written before the clouds)."
            : outcome;
    }

    /// <summary>The options the user picked last, for the next compare.</summary>
    public static BatchCompareSettings Last
    {
        get => AppSettings.BatchCompareOptions;
        set => AppSettings.BatchCompareOptions = value;
    }

    /// <summary>The compare's choices laid out as dialog fields.</summary>
    public static List<BatchCompareField> Fields(BatchCompareSettings settings)
    {
        return
        [
            new(NewerLabel, CompareDocs.NewerChoices.Select(c => c.Title).ToArray(), settings.NewerIndex),
            new("Sensitivity", CompareDocs.Sensitivities.Select(c => c.Title).ToArray(), settings.SensitivityIndex,
                "Higher finds fainter changes (and more noise)"),
            new("Smallest change", CompareDocs.Sizes.Select(c => c.Title).ToArray(), settings.SizeIndex),
            new(ResolutionLabel, Resolutions.Select(r => r.Title).ToArray(), settings.DpiIndex, ResolutionTip),
            new(OffsetLabel, Offsets.Select(r => r.Title).ToArray(), settings.OffsetIndex, OffsetTip),
            new("Cloud colour", CompareDocs.Colours.Select(c => c.Title).ToArray(), settings.ColourIndex),
        ];
    }

    /// <summary>The starting settings from a dialog's picks: index order matches <see cref="Fields"/>.</summary>
    public static BatchCompareSettings FromForm(IReadOnlyList<int> picks, bool cloud, bool report)
    {
        return BatchCompareSettings.FromDialog(
            PickAt(picks, 0), PickAt(picks, 1), PickAt(picks, 2), PickAt(picks, 3), PickAt(picks, 4), PickAt(picks, 5),
            cloud, report);
    }

    private static int PickAt(IReadOnlyList<int> picks, int i) => i < picks.Count ? picks[i] : 0;

    public static string OptionsBody(string previousName)
    {
        return $"Compare this issue with “{previousName}”. Sheets are paired by sheet number; each pair is aligned and its changes clouded on layer {CompareButton}. New and removed sheets are listed.";
    }

    /// <summary>Two or more sheets to pair — the set's open files, or one file's pages.</summary>
    public static bool Available(bool folderSet, int setFiles, bool hasFile, int sheetCount)
    {
        return folderSet ? setFiles > 0 : hasFile && sheetCount > 1;
    }

    /// <summary>The pixel search window that covers a plot offset in points at the given render dpi;
    /// at least one pixel.</summary>
    public static int SearchPx(double offsetPt, double dpi)
    {
        return Math.Max(1, (int)Math.Round(offsetPt * dpi / 72, MidpointRounding.AwayFromZero));
    }

    /// <summary>A file's sheet label: its name with any revision tag stripped (rev 1, R2, Rev-3 — the
    /// title block's sheet number is the match, not the file). Empty when nothing remains.</summary>
    public static string FileStem(string name)
    {
        string stem = System.Text.RegularExpressions.Regex.Replace(name ?? "", @"\.pdf$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        stem = System.Text.RegularExpressions.Regex.Replace(stem, @"[\s_-]*(rev(ision)?|r)[\s_-]*\d+[a-z]?$", "",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return stem.Trim(' ', '_', '-', '\t');
    }

    /// <summary>The pairing key for a sheet number: trimmed, inner spaces collapsed, case folded.</summary>
    public static string NumberKey(string number)
    {
        return System.Text.RegularExpressions.Regex.Replace(number ?? "", @"\s+", " ").Trim().ToUpperInvariant();
    }

    /// <summary>The sheet's display number: its title-block number, else its file name (with the page
    /// number when the file has several sheets).</summary>
    public static string SheetNumber(string label, string fileName, int page, int sheets)
    {
        string number = System.Text.RegularExpressions.Regex.Replace(label ?? "", @"\s+", " ").Trim();
        if (number.Length > 0)
            return number;
        string stem = FileStem(fileName);
        string name = stem.Length > 0 ? stem : fileName;
        return sheets <= 1 ? name : string.Create(CultureInfo.InvariantCulture, $"{name} #{page + 1}");
    }

    /// <summary>Pairs current sheets with the previous issue by sheet number. The first sheet with a number is
    /// its pair; sheets the other set lacks are reported as new or removed, in order.</summary>
    public static BatchPairing Pair(IReadOnlyList<BatchSheet> current, IReadOnlyList<BatchSheet> previous)
    {
        // First wins for a number the previous set repeats: the later copy reports as removed.
        var byNumber = new Dictionary<string, BatchSheet>(StringComparer.Ordinal);
        foreach (var sheet in previous)
        {
            string key = NumberKey(sheet.Number);
            if (key.Length > 0)
                byNumber.TryAdd(key, sheet);
        }

        var used = new HashSet<BatchSheet>(ReferenceEqualityComparer.Instance);
        var currentKeys = new HashSet<string>(StringComparer.Ordinal);
        var pairs = new List<BatchPair>();
        var added = new List<BatchSheet>();
        foreach (var sheet in current)
        {
            string key = NumberKey(sheet.Number);
            BatchSheet? match = null;
            // Only the first sheet with a number pairs: a repeated number must not consume the previous
            // set's sheet a second time; the copy reports as new.
            if (key.Length > 0 && !currentKeys.Contains(key))
                byNumber.TryGetValue(key, out match);
            if (key.Length > 0)
                currentKeys.Add(key);

            if (match is not null && used.Add(match))
                pairs.Add(new BatchPair(sheet.Number, sheet, match));
            else
                added.Add(sheet);
        }

        var removed = previous.Where(s => !used.Contains(s)).ToList();
        return new BatchPairing(pairs, added, removed);
    }

    /// <summary>The report's rows: one per pair with its change count, then one per new and removed sheet.</summary>
    public static List<BatchCompareRow> Rows(BatchPairing pairing, IReadOnlyDictionary<string, BatchCounts> counts)
    {
        var rows = new List<BatchCompareRow>();
        foreach (var pair in pairing.Pairs)
        {
            counts.TryGetValue(SheetId(pair.Current.Key, pair.Current.Page), out var count);
            rows.Add(new BatchCompareRow(pair.Number, "compared", pair.Current.Name, pair.Current.Page,
                pair.Previous.Name, pair.Previous.Page, count));
        }

        rows.AddRange(pairing.Added.Select(s => new BatchCompareRow(s.Number, "new", s.Name, s.Page)));
        rows.AddRange(pairing.Removed.Select(s => new BatchCompareRow(s.Number, "removed", "", null, s.Name, s.Page)));
        return rows;
    }

    /// <summary>The counts dictionary's key for a sheet: the file's key plus its page.</summary>
    public static string SheetId(string key, int page)
    {
        return key + "#" + page.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The report's text for a row's status.</summary>
    public static string StatusText(string status) => status switch
    {
        "new" => "New in this issue",
        "removed" => "Removed",
        "duplicate" => "Duplicate number",
        _ => "Compared",
    };

    private static string Plural(int n, string noun) =>
        string.Create(CultureInfo.InvariantCulture, $"{n} {noun}{(n == 1 ? "" : "s")}");

    /// <summary>The button's text while the background compare runs: the sheet and file being read, or
    /// what's being done when no count is known yet.</summary>
    public static string ProgressText(BatchProgressMessage p)
    {
        if (p.Done is { } done && p.Total is { } total && total > 0)
            return done < total
                ? string.Create(CultureInfo.InvariantCulture,
                    $"{(p.Op == "sheets" ? ReadingVerb : p.Op == "clouds" ? CloudingVerb : "Comparing")} file {done + 1} of {total}…")
                : "Finishing…";
        return p.Step is { } step && p.Steps is { } steps && p.File.Length > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Comparing {p.File}, sheet {step} of {steps}…")
            : "Comparing the sets…";
    }

    /// <summary>The dialog's heading once the compare is done.</summary>
    public static string ResultTitle(BatchCompareResult r)
    {
        if (r.Totals.Compared == 0)
            return "No sheets matched";
        return r.Totals.Changes != 0
            ? $"{Plural(r.Totals.Changes, "change")} on {r.Totals.ChangedSheets} of {Plural(r.Totals.Compared, "sheet")}"
            : "No changes found";
    }

    /// <summary>The result dialog's body.</summary>
    public static string ResultBody(BatchCompareResult r, string previousName, string reportName)
    {
        var t = r.Totals;
        var text = new System.Text.StringBuilder(
            $"{Plural(t.Compared, "sheet")} compared with “{previousName}” by sheet number · {t.New} new in this issue · {t.Removed} removed.");
        var changed = r.Rows.Where(x => x.Changes > 0).ToList();
        if (changed.Count > 0)
            text.Append("\n\n").Append(string.Join("\n",
                changed.Take(10).Select(x => x.Number + " — " + Plural(x.Changes, "change"))))
                .Append(changed.Count > 10 ? "\n…" : "");
        var added = r.Rows.Where(x => x.Status == "new").Select(x => x.Number).ToList();
        var removed = r.Rows.Where(x => x.Status == "removed").Select(x => x.Number).ToList();
        if (added.Count > 0)
            text.Append("\n\nNew in this issue: ").Append(string.Join(", ", added.Take(12)))
                .Append(added.Count > 12 ? ", …" : "");
        if (removed.Count > 0)
            text.Append("\nRemoved: ").Append(string.Join(", ", removed.Take(12)))
                .Append(removed.Count > 12 ? ", …" : "");
        if (t.Changes > 0 && (r.Clouds > 0 || r.OpenRegions.Count > 0))
            text.Append("\n\nThe clouds are on layer " + CompareButton
                + " (the other files of this issue were saved); Markups ▸ Remove Compare Clouds takes them off.");
        if (reportName is not null && r.ReportBytes > 0)
            text.Append($"\nCompare Report: “{reportName}”.");
        return text.ToString();
    }

    /// <summary>The Compare Report's file name: the previous issue's.</summary>
    public static string ReportFileName(string setName)
    {
        return (setName.Length > 0 ? setName : "Set") + " Compare Report.pdf";
    }

    /// <summary>The previous issue's PDFs: a folder's PDFs (sorted case-insensitively, subfolders after),
    /// or one given PDF — minus the issue's own files. <paramref name="same"/> decides identity.</summary>
    public static List<string> PreviousFiles(string path, IEnumerable<string> current, Func<string, string, bool> same)
    {
        var found = new List<string>();
        var order = StringComparer.OrdinalIgnoreCase;
        if (File.Exists(path))
        {
            found.Add(path);
        }
        else if (Directory.Exists(path))
        {
            try
            {
                found.AddRange(Directory.GetFiles(path).Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).OrderBy(f => Path.GetFileName(f), order));
                foreach (var dir in Directory.GetDirectories(path).Where(d => !Path.GetFileName(d).StartsWith('.')).OrderBy(d => d, order))
                    found.AddRange(Directory.GetFiles(dir).Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).OrderBy(f => Path.GetFileName(f), order));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // an unreadable folder reads as no previous set — caller says so
            }
        }

        var mine = current.ToList();
        return found.Where(p => !mine.Any(c => same(c, p))).ToList();
    }

    /// <summary>The comparison resolutions: (menu title, dpi), default first.</summary>
    public static readonly IReadOnlyList<(string Title, double Dpi)> Resolutions =
    [
        ("72 dpi", 72),
        ("100 dpi", 100),
        ("150 dpi", 150),
    ];

    /// <summary>Plot-offset windows: how far a sheet may sit from where the other issue put its twin and
    /// still line up. (menu title, points), default first.</summary>
    public static readonly IReadOnlyList<(string Title, double Points)> Offsets =
    [
        ("2 pt", 2),
        ("6 pt", 6),
        ("12 pt", 12),
    ];
}
