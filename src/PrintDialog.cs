namespace Allelin;

/// <summary>
/// A paper the print dialog offers, whether it can be chosen, and its tip.
/// </summary>
internal sealed record PaperChoice(string Key, string Title, bool Enabled, string Tip);

/// <summary>What the print dialog ended with.</summary>
internal sealed record PrintDialogResult(PrintDialogAction Action, string Path);

/// <summary>
/// What the print dialog is shown with.
/// </summary>
internal sealed class PrintContext
{
    /// <summary>How many pages the document has.</summary>
    public int SheetCount { get; init; }

    /// <summary>The index of the page shown.</summary>
    public int CurrentIndex { get; init; }

    /// <summary>Page labels, for the sheets that carry one.</summary>
    public IReadOnlyDictionary<int, string> Labels { get; init; } = new Dictionary<int, string>();

    /// <summary>The current sheet as a page number.</summary>
    public string CurrentName
        => Labels.TryGetValue(CurrentIndex, out var name) && name.Length > 0
            ? name
            : (CurrentIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The sheets ticked in the thumbnails, when any are, otherwise none.</summary>
    public IReadOnlyList<int> SelectedSheets { get; init; } = Array.Empty<int>();

    /// <summary>How many form fields the file has.</summary>
    public int FormFields { get; init; }

    /// <summary>The installed printers.</summary>
    public IReadOnlyList<string> Printers { get; init; } = Array.Empty<string>();

    /// <summary>The default printer.</summary>
    public string? DefaultPrinter { get; init; }

    /// <summary>What a printer offers, or nothing when there is no such printer.</summary>
    public Func<string, PrinterInfo?> PrinterDetails { get; init; } = _ => null;

    public bool SetJobPerFileDialog { get; init; }

    /// <summary>The set of files being printed, if any.</summary>
    public PrintSetInfo? Set { get; init; }

    public string FileTitle { get; init; } = "";

    /// <summary>What is shown when no printer is installed.</summary>
    public string NoPrinterText { get; init; } = "No printer installed (Save as PDF in the next dialog)";

    public bool CopiesCarried { get; init; } = true;

    public string DeliveryNote { get; init; } = "";

    public bool DialogFollows { get; init; } = true;

    /// <summary>The paper size used when no other is known, in points.</summary>
    public (double, double) FallbackPaper { get; init; } = (612, 792);
}

/// <summary>Which of a set's files are printed.</summary>
internal sealed record PrintSetInfo(string FolderName, int FileCount, int SelectedFiles, bool HasIndex);
