using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Overlay Pages: View ▸ Overlay Pages… together with the sidebar's "Overlay These Sheets". It puts
/// pages of one document — and optionally pages of another — on top of each other, each sheet in its
/// own colour. Ink the sheets share multiplies towards black; ink only one sheet has keeps that
/// sheet's colour, so the differences stand out.
///
/// This class holds the feature's texts, the scripts it runs in the page and its pure decisions.
/// </summary>
static class OverlayPages
{
    /// <summary>The function that renders the overlay — window.allelin.overlayPages.render.</summary>
    internal const string RenderFunction = "overlayPages.render";

    /// <summary>Awaits a call; a string result is parsed as JSON, any other result is returned as it is.</summary>
    private const string Parsed = "const r = await {0}; return typeof r === 'string' ? JSON.parse(r) : r;";

    /// <summary>The script that runs the render.</summary>
    internal static readonly string RenderBody =
        string.Format(CultureInfo.InvariantCulture, Parsed, "window.allelin.overlayPages.render(spec)");

    /// <summary>The function behind the preview — window.allelin.overlayPages.preview, and
    /// .overlayPages.sourceImage for one sheet's picture.</summary>
    internal const string PreviewFunction = "overlayPages.preview";
    internal const string SourceImageFunction = "overlayPages.sourceImage";
    internal static readonly string PreviewBody =
        string.Format(CultureInfo.InvariantCulture, Parsed, "window.allelin.overlayPages.preview(spec)");
    internal static readonly string SourceImageBody =
        string.Format(CultureInfo.InvariantCulture, Parsed, "window.allelin.overlayPages.sourceImage(source, maxPx)");

    /// <summary>Lists the names of the page's overlayPages functions, each prefixed with
    /// "overlayPages.", or none when the page has no such object.</summary>
    internal const string FunctionNamesScript =
        "(window.allelin && window.allelin.overlayPages ? Object.keys(window.allelin.overlayPages)" +
        ".filter(function (k) { return typeof window.allelin.overlayPages[k] === 'function'; })" +
        ".map(function (k) { return 'overlayPages.' + k; }) : [])";

    /// <summary>Cancels a running preview or render, when the page has the function.</summary>
    internal const string CancelFunction = "overlayPages.cancel";
    internal const string CancelScript =
        "if (window.allelin && window.allelin.overlayPages && window.allelin.overlayPages.cancel) " +
        "window.allelin.overlayPages.cancel(); 0";

    /// <summary>The same cancel, plus release() of what the overlay holds.</summary>
    internal const string ReleaseScript =
        "if (window.allelin && window.allelin.overlayPages) { window.allelin.overlayPages.cancel(); " +
        "window.allelin.overlayPages.release(); } 0";

    /// <summary>The longest side, in pixels, of the image a sheet's picture asks for.</summary>
    internal const int PickImagePx = 2400;

    /// <summary>The menu, sidebar, dialog and progress texts.</summary>
    internal const string MenuItem = "Overlay Pages…", SidebarItem = "Overlay These Sheets",
        DialogTitle = "Overlay Pages", SaveTitle = "Save Overlay as PDF", OverlayButton = "Overlay",
        FailedTitle = "Couldn't make the overlay", ProgressText = "Making the overlay…",
        StoppingText = "Stopping…", CancelTip = "Cancel the overlay";

    /// <summary>The sidebar item's tip.</summary>
    internal const string SidebarTip =
        "Draw the two sheets on top of each other in blue and red (View ▸ Overlay Pages…)";

    /// <summary>How long a render runs before the progress row shows.</summary>
    internal static readonly TimeSpan ProgressDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>How long the preview waits after the last change before it starts.</summary>
    internal static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>The longest a render is waited for.</summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    /// <summary>The longest a preview is waited for.</summary>
    internal static readonly TimeSpan PreviewTimeout = TimeSpan.FromMinutes(2);

    /// <summary>The dialog's description of the feature.</summary>
    internal const string Blurb = "Draws the sheets on top of each other, each in its own colour. " +
        "Ink that only one sheet has keeps its colour; where the sheets agree the colours multiply " +
        "to black.";

    /// <summary>The captions of the dialog's sections.</summary>
    internal const string SheetsCaption = "Sheets", AlignmentCaption = "Alignment",
        OutputCaption = "Output", PreviewCaption = "Preview";

    /// <summary>The first choice of a sheet's File menu: the document on screen.</summary>
    internal const string ThisDocument = "This Document";

    /// <summary>The last choice of every File menu: open a PDF to overlay.</summary>
    internal const string ChooseFile = "Choose File…";

    /// <summary>The button that adds a sheet row, and its tooltip.</summary>
    internal const string AddSheet = "Add Sheet", AddSheetTip = "Add a sheet to the overlay (up to four)";

    /// <summary>The output choices, and the insert choice's tip.</summary>
    internal const string InsertOutput = "Insert as New Sheet", SaveOutput = "Save as PDF…";
    internal const string InsertTip = "A new sheet right after the first sheet, named “Overlay of …”; " +
        "Edit ▸ Undo takes it out";

    /// <summary>The point-picking buttons, and the tips of the picking and the Alignment choices.</summary>
    internal const string PickPointsButton = "Pick Points…", EditPointsButton = "Edit Points…",
        PickTip = "Pick matching points on each sheet",
        AlignTip = "Automatic finds the offset between the sheets (plot shifts up to 48 pt); " +
            "None lays the top left corners together; " +
            "Pick Points lines up points you click on each sheet (two: move, turn and scale; " +
            "three: also skew)";

    /// <summary>The banner of the point-picking dialog.</summary>
    internal const string ClickSamePointsText = "Click the same points on each sheet";

    /// <summary>The dialog's messages when the sheets or points don't suffice.</summary>
    internal const string NeedTwoText = "Overlay Pages needs two sheets or more.",
        AtMostFourText = "Overlay Pages takes at most four sheets.",
        NeedPointsText = "Pick the same two or three points on each sheet.";

    /// <summary>The file chooser's text.</summary>
    internal const string OpenMessage = "Choose the PDF that has the sheet to overlay.";

    /// <summary>
    /// Whether the page offers the feature: render, preview, sourceImage and cancel must all be there.
    /// </summary>
    internal static bool CanOverlay(Func<string, bool> has) =>
        has(RenderFunction) && has(PreviewFunction) && has(SourceImageFunction) && has(CancelFunction);

    /// <summary>The render's and preview's argument object: the spec.</summary>
    internal static JsonObject RunArgs(JsonObject spec) => new() { ["spec"] = spec };

    /// <summary>
    /// A sheet picture request's arguments: one sheet and the longest side to ask for.
    /// </summary>
    internal static JsonObject SourceImageArgs(JsonObject source, int maxPx) =>
        new() { ["source"] = source, ["maxPx"] = maxPx };

    /// <summary>Whether an overlay error is a user's own Cancel rather than a failure.</summary>
    internal static bool IsCancelled(string error) =>
        error != null && error.Contains("cancelled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The colours the four sheet slots start with, in order: blue, red, green, magenta.
    /// </summary>
    internal static readonly IReadOnlyList<(string Name, string Hex)> Colors = new[]
    {
        ("Blue", "#1F4FD8"), ("Red", "#D8231F"), ("Green", "#1E9E3A"), ("Magenta", "#C8199B"),
    };

    /// <summary>The colour sheet <paramref name="k"/> gets; the last slot for any further k.</summary>
    internal static string ColorFor(int k) => Colors[Math.Clamp(k, 0, Colors.Count - 1)].Hex;

    /// <summary>
    /// A sheet's colour as '#' and six hex digits, upper-cased; anything else is the sheet's slot
    /// colour.
    /// </summary>
    internal static string NormaliseColor(string color, int k) =>
        color is { Length: 7 } rgb && rgb[0] == '#' && rgb.Skip(1).All(Uri.IsHexDigit) ? rgb.ToUpperInvariant() : ColorFor(k);

    /// <summary>The name of one of the preset colours, otherwise the colour itself, upper-cased.</summary>
    internal static string ColorName(string hex)
    {
        foreach (var (name, value) in Colors)
            if (string.Equals(value, hex, StringComparison.OrdinalIgnoreCase)) return name;
        return hex.ToUpperInvariant();
    }

    /// <summary>The alignment choices the dialog offers, in its order.</summary>
    internal static readonly IReadOnlyList<OverlayAlignChoice> Alignments = new[]
    {
        new OverlayAlignChoice(OverlayAlign.Automatic, "auto", "Automatic"),
        new OverlayAlignChoice(OverlayAlign.None, "none", "None"),
        new OverlayAlignChoice(OverlayAlign.Points, "points", "Pick Points")
    };

    /// <summary>The Alignment choice for an OverlayAlign value; the first choice for one
    /// Alignments doesn't offer.</summary>
    internal static int AlignIndex(OverlayAlign align)
    {
        for (var i = 0; i < Alignments.Count; i++)
            if (Alignments[i].Align == align) return i;
        return 0;
    }

    /// <summary>The OverlayAlign a popup choice names, clamped into Alignments.</summary>
    internal static OverlayAlign AlignAt(int index) =>
        Alignments[Math.Clamp(index, 0, Alignments.Count - 1)].Align;

    /// <summary>The accessible name of a sheet's colour menu.</summary>
    internal static string ColorLabel(int k) => string.Create(CultureInfo.InvariantCulture, $"Colour of sheet {k + 1}");

    /// <summary>The accessible name of a sheet's file menu.</summary>
    internal static string FileLabel(int k) => string.Create(CultureInfo.InvariantCulture, $"File of sheet {k + 1}");

    /// <summary>The fallback name of a sheet.</summary>
    internal static string SheetLabel(int k) => string.Create(CultureInfo.InvariantCulture, $"Sheet {k + 1}");

    /// <summary>A sheet row's accessible name for its remove button.</summary>
    internal static string RemoveLabel(int k) =>
        string.Create(CultureInfo.InvariantCulture, $"Remove sheet {k + 1} from the overlay");

    /// <summary>
    /// Whether the menu's Overlay Pages… is enabled: a Pro document with a file and sheets, and
    /// neither an overlay running nor the dialog open.
    /// </summary>
    internal static bool MenuEnabled(bool pro, bool hasFile, int sheetCount, bool running, bool dialogOpen) =>
        pro && hasFile && sheetCount > 0 && !running && !dialogOpen;

    /// <summary>
    /// Whether the sidebar's Overlay These Sheets item is revealed: exactly when two sheets are selected.
    /// </summary>
    internal static bool SidebarItemVisible(int selectedSheets) => selectedSheets == 2;

    /// <summary>
    /// The sheets the dialog opens with: the two selected sheets when there are exactly two,
    /// otherwise the page itself first and, second, the first page of the last other file, or —
    /// without one — this document's next page (the page itself on the last page).
    /// </summary>
    internal static IReadOnlyList<OverlaySource> MenuSources(IReadOnlyList<int> selected, int pageIndex,
        int pageCount, string lastOtherFile) =>
        SidebarSources(selected)
        ?? new[]
        {
            new OverlaySource(null, pageIndex, ColorFor(0)),
            new OverlaySource(lastOtherFile, lastOtherFile == null
                ? (pageIndex + 1 < pageCount ? pageIndex + 1 : pageIndex) : 0, ColorFor(1))
        };

    /// <summary>A selection's sheets of this document in palette order when it is exactly two;
    /// null for any other count.</summary>
    internal static IReadOnlyList<OverlaySource> SidebarSources(IReadOnlyList<int> selected)
    {
        return selected.Count == 2
            ? selected.Select((p, k) => new OverlaySource(null, p, ColorFor(k))).ToList() : null;
    }

    /// <summary>Titles of this document's sheets: the label, or "Sheet {n}" without one, joined
    /// with the title by " — " when there is one.</summary>
    internal static IReadOnlyList<string> ThisSheetTitles(int count, Func<int, string> label, Func<int, string> title)
    {
        return Enumerable.Range(0, count).Select(i =>
        {
            var shortLabel = label(i);
            if (shortLabel.Length <= 0) shortLabel = SheetLabel(i);
            var longTitle = title(i);
            return longTitle.Length > 0 ? shortLabel + " — " + longTitle : shortLabel;
        }).ToList();
    }

    /// <summary>The other files' sheet titles: "Page {n}".</summary>
    internal static IReadOnlyList<string> OtherSheetTitles(int count) =>
        Enumerable.Range(0, Math.Max(0, count))
            .Select(i => string.Create(CultureInfo.InvariantCulture, $"Page {i + 1}")).ToList();

    /// <summary>A sheet row's text: the order number and the title ("1. Q3 Report").</summary>
    internal static string SheetItem(int index, string title) =>
        string.Format(CultureInfo.InvariantCulture, "{0}. {1}", index + 1, title);

    /// <summary>A sheet row's File popup's choices, in order:
    /// this document, the other open documents by name, then Choose File….</summary>
    internal static IReadOnlyList<string> FileItems(IReadOnlyList<string> others) =>
        new[] { ThisDocument }.Concat(others.Select(Path.GetFileName)).Concat(new[] { ChooseFile }).ToList();

    /// <summary>
    /// The popup index of a sheet's document: 0 is this document, i+1 the other open file i;
    /// a file not among them is this document too.
    /// </summary>
    internal static int FileIndex(string file, IReadOnlyList<string> others)
    {
        if (file != null)
            for (var i = 0; i < others.Count; i++)
                if (AppSettings.SamePath(others[i], file)) return i + 1;
        return 0;
    }

    /// <summary>
    /// A sheet's name: the label, or — without one — "Sheet {n}" for this document and
    /// "p. {n}" for another file, which is followed by " ({file})".
    /// </summary>
    internal static string SourceName(OverlaySource source, string sheetLabel)
    {
        if (source.File == null)
            return string.IsNullOrEmpty(sheetLabel) ? "Sheet " + (source.Page + 1) : sheetLabel;
        var file = Path.GetFileNameWithoutExtension(source.File);
        var page = string.IsNullOrEmpty(sheetLabel)
            ? string.Format(CultureInfo.InvariantCulture, "p. {0}", source.Page + 1) : sheetLabel;
        return page + " (" + file + ")";
    }

    /// <summary>
    /// Names joined the way English joins a run: two or fewer with "and", more with
    /// commas and a final "and" — "A and B" / "A, B and C".
    /// </summary>
    internal static string JoinNames(IReadOnlyList<string> names) =>
        names.Count > 2
            ? string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
            : string.Join(" and ", names);

    /// <summary>
    /// The overlay page's title: "Overlay of A and C", with runs of white space made single
    /// spaces and cut to 120 characters.
    /// </summary>
    internal static string Label(IReadOnlyList<string> names)
    {
        var label = string.Join(" ", ("Overlay of " + JoinNames(names)).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        return label.Length <= 120 ? label : label.Substring(0, 120);
    }

    /// <summary>
    /// A save dialog's suggested file name: the label with the characters a file name refuses
    /// replaced by '-', capped at 120 characters, never empty, always ".pdf".
    /// </summary>
    internal static string SaveFileName(string label)
    {
        var safe = string.IsNullOrWhiteSpace(label) ? OverlayButton : label.Trim();
        var sb = new StringBuilder();
        foreach (var c in safe) sb.Append(c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|' || c < ' ' ? '-' : c);
        var base_ = sb.ToString();
        if (base_.Length > 120) base_ = base_.Substring(0, 120);
        base_ = base_.TrimEnd(' ', '.');
        return (base_.Length == 0 ? OverlayButton : base_) + ".pdf";
    }

    /// <summary>
    /// A data URL's raw bytes: null for anything that isn't a data URL or carries no decodable base64.
    /// </summary>
    internal static byte[] DataUrlBytes(string url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        var comma = url.IndexOf(',');
        if (comma < 0 || !url.StartsWith("data:", StringComparison.Ordinal)) return null;
        try { return Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>The preview's line: the error when there is one, otherwise the preview's label, or empty.</summary>
    internal static string PreviewLine(OverlayPreview preview, string error) =>
        error ?? preview?.Label ?? "";
}
