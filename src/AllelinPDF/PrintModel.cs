/*
 * Holds the state of a print dialog for one document or for a set of files, and turns it into the
 * JSON options a composing page receives. PrintModel picks a printer and takes its choices from a
 * preset, from the choices remembered for that printer, or from defaults. Load then brings those
 * choices within what the document, the selection and the printer allow. Both the constructor and
 * SwitchPrinter end in Load, and Load is public, so it can run again. From the normalized choices
 * the model derives the sheet list, enabled states, titles, notes, the preview caption and the
 * page options. PrintText holds the dialog's words and progress lines, PrintPreview the preview
 * resolution and script call, and PrintComposed the outcome of a compose.
 */
namespace Allelin;

internal sealed class PrintModel
{
    /// <summary>
    /// Looks up the choices remembered for a printer name, or null when there are none. The
    /// constructor and SwitchPrinter use it.
    /// </summary>
    private readonly Func<string, PrintChoices?> _remembered;
    /// <summary>
    /// Printer details cached by printer name. A null result is cached too, so PrinterDetails is
    /// asked at most once per name.
    /// </summary>
    private readonly Dictionary<string, PrinterInfo?> _info = new();

    /// <summary>
    /// Raw text of the per-file sheets field in set mode. SetSheets parses it again on every read,
    /// and Summary shows it trimmed.
    /// </summary>
    public string SetSheetsText { get; set; } = "";

    public PrintModel(PrintContext context, Func<string, PrintChoices?> remembered,
        PrintChoices? preset = null, string? lastPrinter = null)
    {
        Context = context;
        _remembered = remembered;
        // Example: with printers [A, B], last "C" and system default "B", this gives B. With no
        // printers at all, Printer is the empty string, which makes Info null.
        Printer = PickPrinter(context.Printers, lastPrinter, context.DefaultPrinter);
        // A preset wins over the remembered choices, which win over fresh defaults. Load then
        // normalizes whichever object was taken, in place.
        Choices = preset ?? remembered(Printer) ?? new PrintChoices();
        // In set mode the cover follows whether the set has an index. The selected files are used
        // by default only when more than one is selected.
        if (context.Set is { } set)
        {
            SetCover = set.HasIndex;
            SetUseSelected = set.SelectedFiles > 1;
        }

        Load();
    }

    public PrintContext Context { get; }
    public PrintChoices Choices { get; private set; }
    public string Printer { get; private set; }
    public bool IsSet => Context.Set != null;
    public bool SetCover { get; set; }
    public bool SetEach { get; set; }
    public bool SetUseSelected { get; set; }

    /// <summary>
    /// Files a set would print: the selected ones when that option is on and any are selected,
    /// otherwise every file, and 0 outside set mode. Example: 12 files with 3 selected and the
    /// option on gives 3.
    /// </summary>
    public int SetFilesChosen => Context.Set is { } set
        ? SetUseSelected && set.SelectedFiles > 0 ? set.SelectedFiles : set.FileCount
        : 0;

    /// <summary>
    /// Null leaves the per-file pages out of SetPageOptions. An empty list means the text named no
    /// sheet, which blocks CanPrint and adds a note.
    /// </summary>
    public IReadOnlyList<int>? SetSheets => PrintSetBatch.PerFileSheets(SetSheetsText);
    /// <summary>
    /// Printing each file on its own turns the cover off, even when SetCover is checked.
    /// </summary>
    public bool SetCoverActive => SetCover && !SetEach;

    /// <summary>
    /// Tries the last printer, then the system default, keeping a candidate only when it is in the
    /// installed list. Otherwise it takes the first listed printer, or the empty string when there
    /// is none.
    /// </summary>
    public static string PickPrinter(IReadOnlyList<string> names, string? last, string? systemDefault)
    {
        foreach (var candidate in new[] { last, systemDefault })
            if (candidate != null && names.Contains(candidate))
                return candidate;
        return names.Count > 0 ? names[0] : "";
    }

    /// <summary>
    /// An empty Printer yields null without asking the context. Otherwise the first read for each
    /// name fills the cache.
    /// </summary>
    public PrinterInfo? Info => Printer.Length == 0 ? null
        : _info.TryGetValue(Printer, out var info) ? info : _info[Printer] = Context.PrinterDetails(Printer);

    /// <summary>
    /// Moves to another printer while keeping the sheets choice, the range and the copies.
    /// Everything else comes from the new printer's remembered choices, or stays as it was when it
    /// has none.
    /// </summary>
    public void SwitchPrinter(string printer)
    {
        var preset = (Choices.Sheets, Choices.Range, Choices.Copies);
        Printer = printer;
        var remembered = _remembered(printer);
        if (remembered != null)
        {
            Choices = remembered;
            (Choices.Sheets, Choices.Range, Choices.Copies) = preset;
        }
        // Load runs again because paper availability depends on Info, which now reads the new
        // printer.
        Load();
    }

    /// <summary>
    /// Brings Choices within what can be printed now, editing the Choices object in place.
    /// </summary>
    public void Load()
    {
        var choices = Choices;
        var sheets = choices.Sheets;
        // A remembered Selected with no usable selection falls back to the current sheet.
        if (sheets == PrintSheets.Selected && !SelectedEnabled)
            sheets = PrintSheets.Current;
        // With a usable selection, any choice other than Range becomes Selected, so a remembered
        // All or Current is replaced by the selection.
        if (SelectedEnabled && sheets != PrintSheets.Range)
            sheets = PrintSheets.Selected;
        choices.Sheets = sheets;
        if (IsSet)
        {
            // A set prints every sheet of each file; the sheets of each file have a field of their own
            choices.Sheets = PrintSheets.All;
            choices.Summary = false;            // a markups summary is one composed PDF, not one per file
            // The selected-files option is cleared when the set has no selected files.
            if (SetUseSelected && !SelectedEnabled)
                SetUseSelected = false;
            // Percent stays within 1 to 1000 and copies within 1 to 999, so a remembered 0 copies
            // becomes 1.
            choices.Percent = Math.Clamp(choices.Percent, 1, 1000);
            choices.Copies = Math.Clamp(choices.Copies, 1, 999);
            // A paper size that the printer's list disables is replaced by "system", the same as
            // for a single document below.
            if (!PaperChoices().Any(p => p.Key == choices.Paper && p.Enabled))
                choices.Paper = "system";
            // Set mode returns before the forms rule. FormsEnabled is always true for a set, so
            // that rule could not apply there.
            return;
        }
        choices.Percent = Math.Clamp(choices.Percent, 1, 1000);
        choices.Copies = Math.Clamp(choices.Copies, 1, 999);
        // With no form fields the forms choice is forced on. PageOptions sends forms as true in
        // that case anyway.
        if (!FormsEnabled)
            choices.Forms = true;
        // A remembered size the printer doesn't offer falls back to its own paper
        if (!PaperChoices().Any(p => p.Key == choices.Paper && p.Enabled))
            choices.Paper = "system";
    }

    // What is printable on this printer right now
    public bool SelectedEnabled => IsSet ? Context.Set!.SelectedFiles > 0 : Context.SelectedSheets.Count > 1;
    /// <summary>
    /// A set always offers forms; a single document offers them only when it has form fields.
    /// </summary>
    public bool FormsEnabled => IsSet || Context.FormFields > 0;
    public bool RangeEnabled => Choices.Sheets == PrintSheets.Range;
    public bool PercentEnabled => Choices.Scale == PrintScale.Custom;
    public bool TileEnabled => Choices.Scale != PrintScale.Fit;
    /// <summary>
    /// Tiling needs a fixed scale, so the Fit scale never tiles even when Tile is checked.
    /// TileEnabled follows the same rule for the checkbox.
    /// </summary>
    public bool Tiled => Choices.Tile && Choices.Scale != PrintScale.Fit;
    public bool RasterDpiEnabled => Choices.Raster;
    public bool HasPrinters => Context.Printers.Count > 0;

    public string DialogTitle => Context.Set is { } set
        ? PrintSetBatch.DialogHeading(set.FolderName)
        : PrintText.Title(Context.FileTitle);
    public string CurrentTitle => "This sheet (" + Context.CurrentName + ")";
    public string AllTitle => Context.Set is { } set
        ? PrintSetBatch.AllTitle(set.FileCount)
        : $"All {Context.SheetCount} sheet{(Context.SheetCount == 1 ? "" : "s")}";
    /// <summary>
    /// Outside set mode the count is shown only when more than one sheet is selected, matching
    /// SelectedEnabled.
    /// </summary>
    public string SelectedTitle => Context.Set is { } set
        ? PrintSetBatch.SelectedTitle(set.SelectedFiles)
        : "Selected sheets" + (SelectedEnabled ? $" ({Context.SelectedSheets.Count})" : "");

    /// <summary>
    /// The paper list starts with "system", which is always enabled. Each known size follows,
    /// enabled only when PrintPaper finds a name for it in the printer's details. Disabled entries
    /// carry the reason to show.
    /// </summary>
    public IReadOnlyList<PaperChoice> PaperChoices()
    {
        // With no printers, or when the print dialog follows, the wording sends the user to the
        // print dialog for paper.
        var follows = Context.DialogFollows || !HasPrinters;
        var choices = new List<PaperChoice>
        {
            new("system", follows
                ? "Choose in the print dialog"
                : "The printer's default paper", true, null),
        };
        var info = Info;
        foreach (var paper in PrintPaper.All)
        {
            var offered = PrintPaper.OfferedName(paper, info) != null;
            choices.Add(new PaperChoice(paper.Key, paper.Title, offered,
                offered ? null : follows
                    ? Printer + " doesn't list this size; choose the paper in the print dialog"
                    : Printer + " doesn't list this size"));
        }
        return choices;
    }

    // Preview: the sheet the choices would compose for, and the options the composing page should run
    // over one such sheet at the preview resolution
    public int? PreviewSheet()
    {
        // A document with no sheets has nothing to preview.
        if (Context.SheetCount <= 0)
            return null;
        // In set mode the preview uses the first listed sheet, or sheet 0 when the field is empty,
        // clamped into this document's sheets. An empty list previews nothing. Example: the list
        // [7] in a 5-sheet document previews index 4.
        if (IsSet)
            return SetSheets is { Count: 0 } ? null
                : Math.Clamp(SetSheets is { Count: > 0 } s ? s[0] : 0, 0, Context.SheetCount - 1);
        // Sheets() can be null for a range, as Notes tests. A null or empty list previews nothing.
        var sheets = Sheets();
        return sheets is { Count: > 0 } ? sheets[0] : null;
    }

    public System.Text.Json.Nodes.JsonObject? PreviewOptions()
    {
        // Uses the same options as a real print of that one sheet. The summary is turned off, and
        // both the page resolution and the raster resolution drop to the preview's 60 dpi.
        if (PreviewSheet() is not { } sheet)
            return null;
        var options = PageOptions([sheet]);
        options["summary"] = false;
        options["dpi"] = PrintPreview.Dpi;
        if (options["raster"] is System.Text.Json.Nodes.JsonObject raster)
            raster["dpi"] = PrintPreview.Dpi;
        return options;
    }

    // The paper the imposed sheets are drawn on: the chosen size, or — when following the printer —
    // the printer's default paper or a fallback size
    public (double Width, double Height) PreviewPaper(double pageWidth, double pageHeight)
        => PrintLayout.Orient(TilePaper(), pageWidth, pageHeight, Choices.AutoRotate || Tiled);

    /// <summary>
    /// Falls back to generic words when Find knows no size for the chosen key.
    /// </summary>
    public string PaperName => PrintPaper.Find(Choices.Paper)?.ShortTitle ?? "the printer's paper";

    /// <summary>
    /// Builds the preview's caption and layout from a rendered page image. The margin is kept only
    /// under Fit, where the page is scaled to the paper less that margin.
    /// </summary>
    public PrintPreviewState Preview(PrintPageImage image)
    {
        var choices = Choices;
        var fit = choices.Scale == PrintScale.Fit;
        var paper = PreviewPaper(image.Width, image.Height);
        var margin = fit ? TileMargin() : 0;
        var index = PreviewSheet() ?? 0;
        // A missing or empty label falls back to a one-based name, so index 2 shows as "Sheet 3".
        var sheet = Context.Labels.TryGetValue(index, out var label) && label.Length > 0
            ? label : $"Sheet {index + 1}";
        string why;
        if (Tiled)
            why = PrintText.PreviewTiled(sheet, image.Pages, PaperName);
        else
        {
            // The page itself: 100% is its own size, the “zoom” a custom scale asks for, else the fitted scale
            var percent = choices.Scale == PrintScale.Custom ? (int)Math.Round(choices.Percent)
                : fit ? (int)Math.Round(PrintLayout.FitScale(image.Width, image.Height, paper.Width, paper.Height, margin) * 100)
                    : 100;
            // Dividing by the custom zoom gives the sheet's own size for the caption. At 200%, an
            // image 1224 wide is reported as 612 wide.
            var scale = choices.Scale == PrintScale.Custom && choices.Percent > 0 ? 100 / choices.Percent : 1;
            why = PrintText.PreviewLine(sheet, image.Width * scale, image.Height * scale, PaperName, percent);
        }
        return new(image, paper, margin, fit, why);
    }

    /// <summary>
    /// Zero-based sheet indices for the current choice. The current index is clamped into range (0
    /// when there are no sheets), an empty selection falls back to the current sheet, and a Range
    /// is parsed against the sheet count and labels.
    /// </summary>
    public IReadOnlyList<int> Sheets()
    {
        return Choices.Sheets switch
        {
            PrintSheets.Current => [Math.Clamp(Context.CurrentIndex, 0, Math.Max(0, Context.SheetCount - 1))],
            PrintSheets.All => Enumerable.Range(0, Context.SheetCount).ToList(),
            PrintSheets.Selected => Context.SelectedSheets.Count > 0
                ? Context.SelectedSheets
                : [Context.CurrentIndex],
            _ => PrintRange.Parse(Choices.Range, Context.SheetCount, Context.Labels),
        };
    }

    /// <summary>
    /// Properties describing the job: the scale name in lower case (for example "custom"), whether
    /// it tiles, and the sheet count outside set mode.
    /// </summary>
    public Dictionary<string, object?> PrintedProperties()
    {
        var properties = new Dictionary<string, object?>
        {
            ["scale"] = Choices.Scale.ToString().ToLowerInvariant(),
            ["tiled"] = Tiled,
        };
        // When a range makes Sheets() null, sheet_count is left out.
        if (!IsSet && Sheets() is { } sheets)
            properties["sheet_count"] = sheets.Count;
        return properties;
    }

    /// <summary>
    /// A set needs at least one chosen file and a per-file list that is not empty. A document needs
    /// sheets and a non-empty sheet list.
    /// </summary>
    public bool CanPrint => IsSet ? SetFilesChosen > 0 && SetSheets is not { Count: 0 }
        : Context.SheetCount > 0 && Sheets() is { Count: > 0 };

    /// <summary>
    /// Notes listed in a fixed order. Set mode replaces the range check with the per-file sheets
    /// note and the line saying how the set is sent.
    /// </summary>
    public IReadOnlyList<string> Notes()
    {
        var notes = new List<string>();
        if (IsSet)
        {
            if (SetSheets is { Count: 0 })
                notes.Add("Sheets of each file: use sheet numbers (1, 1-3); leave empty for every sheet.");
            notes.Add(PrintSetBatch.HowLine(SetEach, SetCoverActive, Context.SetJobPerFileDialog));
            if (Choices.Colour is PrintColour.Gray or PrintColour.GrayDrawing)
                notes.Add("Grayscale drawings are printed as images at up to 300 dpi; the composing takes a moment for large sets.");
            if (Choices.Raster)
                notes.Add(PrintText.RasterNote(Choices.RasterDpi));
            if (Tiled)
                notes.Add("Each sheet is cut onto pages of the paper with a ½ in overlap; trim at the crop marks and line up the ticks.");
            if (Context.DeliveryNote.Length > 0)
                notes.Add(Context.DeliveryNote);
            return notes;
        }
        if (Choices.Sheets == PrintSheets.Range && Sheets() == null)
            notes.Add("The range names no sheet: use sheet numbers (1-3, 7) or sheet names (A-101).");
        if (Choices.Colour is PrintColour.Gray or PrintColour.GrayDrawing)
            notes.Add("Grayscale drawings are printed as images at up to 300 dpi; the composing takes a moment for large sets.");
        if (Choices.Raster)
            notes.Add(PrintText.RasterNote(Choices.RasterDpi));
        if (Tiled)
            notes.Add("Each sheet is cut onto pages of the paper with a ½ in overlap; trim at the crop marks and line up the ticks.");
        if (Context.DeliveryNote.Length > 0)
            notes.Add(Context.DeliveryNote);
        return notes;
    }

    public string Summary()
    {
        // A set reports its files, the trimmed sheets text, the cover, the per-file choice and the
        // copies. A document counts its sheets, giving 0 when the range names none.
        if (IsSet)
            return PrintSetBatch.StatusLine(SetFilesChosen, SetSheetsText.Trim(), SetCover, SetEach,
                Choices.Copies);
        return PrintText.Summary(Sheets()?.Count ?? 0, Choices.Summary, Choices.Copies);
    }

    // Where a tiled sheet is cut: the chosen size, else the printer's default paper, else the fallback paper
    public (double Width, double Height) TilePaper()
    {
        // When Find knows no size, the printer's default paper is used, but only when both of its
        // sides are positive. Otherwise the context's fallback paper is used.
        if (PrintPaper.Find(Choices.Paper) is { } paper)
            return (paper.Width, paper.Height);
        if (Info is { DefaultWidth: > 0, DefaultHeight: > 0 } info)
            return (info.DefaultWidth, info.DefaultHeight);
        return Context.FallbackPaper;
    }

    // The margin the tiling keeps off each page edge: the printer's unprintable one when known,
    // between a quarter and a whole inch (a quarter inch when unknown)
    public double TileMargin() => Info is { } info ? Math.Clamp(info.Margin, 18, 72) : 18;

    /// <summary>
    /// Options shared by every file of a set. The per-file pages come from SetSheets and are left
    /// out when it is null, and the summary is dropped.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject SetPageOptions()
    {
        // PageOptions is built with no sheets so that its empty pages array can be removed and
        // replaced.
        var options = PageOptions([]);
        options.Remove("pages");
        options.Remove("summary");          // one composed markups summary is one PDF, not one per file
        if (SetSheets is { Count: > 0 } sheets)
            options["pages"] = new System.Text.Json.Nodes.JsonArray(
                sheets.Select(i => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(i)).ToArray());
        return options;
    }

    /// <summary>
    /// Only the keys for active options are written. Grayscale, scale, tile and raster appear only
    /// when chosen.
    /// </summary>
    public System.Text.Json.Nodes.JsonObject PageOptions(IReadOnlyList<int> sheets)
    {
        var choices = Choices;
        var options = new System.Text.Json.Nodes.JsonObject
        {
            ["pages"] = new System.Text.Json.Nodes.JsonArray(
                sheets.Select(i => (System.Text.Json.Nodes.JsonNode?)System.Text.Json.Nodes.JsonValue.Create(i)).ToArray()),
            ["markups"] = choices.Markups,
            ["forms"] = choices.Forms || !FormsEnabled,
            ["summary"] = choices.Summary,
        };
        // The two gray modes are separate flags; colour printing writes neither.
        if (choices.Colour == PrintColour.Gray)
            options["grayscale"] = true;
        else if (choices.Colour == PrintColour.GrayDrawing)
            options["grayscaleDrawing"] = true;
        // Custom 150% gives a factor of 1.5; every other scale uses 1.
        var factor = choices.Scale == PrintScale.Custom ? choices.Percent / 100 : 1.0;
        // When tiled, the factor and paper go inside tile and no top-level scale is written. The
        // Fit scale never reaches this branch because Tiled excludes it.
        if (Tiled)
        {
            var (width, height) = TilePaper();
            options["tile"] = new System.Text.Json.Nodes.JsonObject
            {
                ["paper"] = new System.Text.Json.Nodes.JsonArray(
                    System.Text.Json.Nodes.JsonValue.Create(width),
                    System.Text.Json.Nodes.JsonValue.Create(height)),
                ["scale"] = factor,
                ["margin"] = TileMargin(),
            };
        }
        else if (choices.Scale == PrintScale.Custom)
            options["scale"] = factor;
        // The raster resolution here is the chosen one; PreviewOptions overrides it.
        if (choices.Raster)
            options["raster"] = new System.Text.Json.Nodes.JsonObject
            {
                ["dpi"] = choices.RasterDpi,
            };
        return options;
    }
}

/// <summary>
/// Dialog words and the composing page's script bodies. Messages that take values are built by the
/// methods.
/// </summary>
internal static class PrintText
{
    public const string NoPrinter = "No printer installed (Save as PDF in the next dialog)";
    public const string NoPrinterLinux = "No printer installed (the PDF opens in your viewer)";
    public const string PrintButton = "Print…";
    public const string PdfButton = "Print as PDF…";
    public const string PdfTip =
        "Write the composed copy (these sheets, markups, colour, scale and tiles) to a PDF file instead of printing";
    public const string BadRange = "The range names no sheet: use sheet numbers (1-3, 7) or sheet names (A-101).";
    public const string GrayNote = "Grayscale drawings are printed as images at up to 300 dpi; the composing takes a moment for large sets.";
    public const string TileNote = "Each sheet is cut onto pages of the paper with a ½ in overlap; trim at the crop marks and line up the ticks.";
    public const string CouldntTitle = "Couldn't prepare the print copy";
    public const string NoForm = "This document has no form fields";
    public const string OpenedForPrintBody = "The print copy opened in your PDF viewer. Print it from there.";
    public const string TileTip = "Tiling prints at Actual size or a Custom %";
    public const string RangePlaceholder = "1-3, 7 or A-101";
    public const string Summarising = "Adding the markups summary…";
    public const string RasterBox = "Print as image";
    public const string RasterTip =
        "Send each page as one picture (JPEG; CCITT G4 for black-and-white pages in grayscale) for drivers and print shops that trip on transparency, unusual fonts or very large vector drawings";
    public const string RasterDpiLabel = "Resolution";
    public const string RasterDpiName = "Image resolution";
    public const string RasterDpiTip = "Turn on Print as image to choose its resolution.";
    public const string PrintersPaper = "the printer's paper";

    public static string DpiTitle(int dpi) => $"{dpi} dpi";

    /// <summary>
    /// Above 300 dpi a second sentence is added, so 600 dpi adds it and 300 does not.
    /// </summary>
    public static string RasterNote(int dpi) =>
        $"Each page is sent as one picture at {dpi} dpi (JPEG; CCITT G4 for black-and-white pages in grayscale)."
        + (dpi > 300 ? " A page over 400 megapixels (Arch E at 600 dpi) prints at 300 dpi." : "");

    /// <summary>
    /// The count is shown one-based: done 0 with total 8 reads "page 1 of 8".
    /// </summary>
    public static string Rasterising(int done, int total) => $"Rendering page {done + 1} of {total} as an image…";
    public const string NoPrinterLinuxNote =
        "No CUPS printer was found: Print… opens the composed PDF in your viewer, and Print as PDF… saves it.";
    public const string NoPreview = "No preview";
    public const string NoSheets = "No sheets";
    public const string PreviewName = "Print preview";
    public const string WindowsNoPrinterNote =
        "No printer is installed: Print… opens the copy in a print window, whose dialog can save it as a PDF.";
    public const string WindowsFallbackTitle = "Couldn't print directly to this printer";
    public static string WindowsFallbackBody(string printer, string why) =>
        $"Allelin PDF couldn't print to {printer} itself ({why}). The copy opens in a print window: choose the printer, copies and paper in its dialog.";
    public const string SentTitle = "Sent to the printer";

    /// <summary>
    /// lpMessage follows after a blank line only when it is not empty.
    /// </summary>
    public static string SentBody(string file, string printer, string summary, string lpMessage) =>
        $"“{file}” went to {printer}: {summary}."
        + (lpMessage.Length > 0 ? "\n\n" + lpMessage : "");

    public static string Title(string file) => $"Print “{file}”";

    /// <summary>
    /// Drops the folder and the extension, so "plans.pdf" becomes "plans print.pdf".
    /// </summary>
    public static string PdfName(string document) =>
        Path.GetFileNameWithoutExtension(document) + " print.pdf";

    public static string Composing(int sheets) =>
        $"Composing {sheets} sheet{(sheets == 1 ? "" : "s")}…";

    /// <summary>
    /// ComposeArgs wraps the options under the name this body reads.
    /// </summary>
    public const string ComposeBody = "return await window.allelin.exportForPrint(options);";
    public const string ProgressBody = "return window.allelin.printProgress();";
    public static readonly TimeSpan ComposeTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Example: 3 sheets, summary on and 2 copies give "3 sheets + markups summary · 2 copies"; a
    /// single copy adds nothing.
    /// </summary>
    public static string Summary(int sheets, bool summary, int copies) =>
        $"{sheets} sheet{(sheets == 1 ? "" : "s")}"
        + (summary ? " + markups summary" : "")
        + (copies > 1 ? $" · {copies} copies" : "");

    public static string Rendering(int done, int total) =>
        $"Rendering sheet {done + 1} of {total} in grayscale…";

    // The composing page's progress, as the status line's words (null when it is something else,
    // or nothing readable)
    public static string? ProgressText(System.Text.Json.JsonElement progress)
    {
        try
        {
            // A progress value that arrives as a JSON string is parsed and read again. A null
            // string parses as JSON null and ends as null.
            if (progress.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                using var nested = System.Text.Json.JsonDocument.Parse(progress.GetString() ?? "null");
                return ProgressText(nested.RootElement);
            }
            // Numbers, arrays and other kinds are not progress.
            if (progress.ValueKind != System.Text.Json.JsonValueKind.Object)
                return null;
            // Each known phase maps to its status words, and an unknown phase falls through to
            // null.
            var phase = PageMessage.Str(progress, "phase");
            if (phase == "grayscale")
                return Rendering(PageMessage.Int(progress, "done"), PageMessage.Int(progress, "total"));
            if (phase == "summary")
                return Summarising;
            if (phase == "raster")
                return Rasterising(PageMessage.Int(progress, "done"), PageMessage.Int(progress, "total"));
        }
        catch (System.Text.Json.JsonException) { }
        // Also reached when nested text is not valid JSON, since the JsonException is swallowed.
        return null;
    }

    public static System.Text.Json.Nodes.JsonObject ComposeArgs(System.Text.Json.Nodes.JsonObject options) =>
        new() { ["options"] = options };

    public static string PreviewLine(string sheet, double width, double height, string paper, int percent) =>
        $"{sheet} · {PrintLayout.Inches(width)} × {PrintLayout.Inches(height)} in on {paper} · {percent}%";

    public static string PreviewTiled(string sheet, int pages, string paper) =>
        $"{sheet} → {pages} {paper} page{(pages == 1 ? "" : "s")} (first shown)";
}

/// <summary>
/// Preview constants: the 60 dpi the preview composes at, the pixel cap and the script that renders
/// it.
/// </summary>
internal static class PrintPreview
{
    public const int Dpi = 60;
    public const int MaxPixels = 600;
    public const string Body = "return await window.allelin.printPreview(options, maxPx);";
    public static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan TypingDelay = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// The keys options and maxPx match the names the Body script passes on.
    /// </summary>
    public static System.Text.Json.Nodes.JsonObject Args(System.Text.Json.Nodes.JsonObject options,
        int maxPx = MaxPixels) =>
        new()
        {
            ["options"] = options,
            ["maxPx"] = maxPx,
        };
}

/// <summary>
/// Outcome of composing a print copy.
/// </summary>
internal sealed record PrintComposed(string? Path, string? Error)
{
    /// <summary>
    /// Success depends only on Path, so an Error alongside a Path does not make it fail.
    /// </summary>
    public bool Ok => Path != null;
}
