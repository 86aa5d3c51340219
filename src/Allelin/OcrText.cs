namespace Allelin;

/// <summary>Allelin's reading of recognized words.</summary>
/// <remarks>
/// None of this is OCR: the engine is Windows' own recognizer (OcrWindows)
/// or a tesseract that is already on the computer (OcrTesseract). What lives
/// here is what a drawing means – which sheets the words belong to, how the
/// words are kept beside the file, and the words that go onto the screen.
/// </remarks>
internal static class OcrText
{
    public const string MenuTitle = "Recognize Text (OCR)…";
    public const string MenuTooltip = "Make scanned sheets searchable and selectable";

    public const string AskTitle = "Recognize text on scanned sheets?";
    public const string EmbedBox = "Also write an invisible text layer into the file";
    public const string EmbedTip = "Other apps can then search and select the text too. " +
                                   "The file is rewritten when it is saved.";
    public const string KeepBox = "Keep my corrections";
    public const string KeepTip = "A word you corrected or removed stays so when the new run " +
                                  "finds a word in the same place.";
    public const string ShowMenu = "Show Recognized Text";
    public static string ShowTip(bool pro) => pro
        ? "Each recognized word's box; double-click a word to correct it"
        : "Each recognized word's box (buy JalneTro to correct them)";
    public static string AskBody(string where) =>
        "JalneTro reads the words on each sheet's picture " + where +
        ", so search, Find Next, text selection and sheet numbers work on scanned sheets. " +
        "The words are kept beside the file in its .allelin folder; the PDF itself doesn't " +
        "change unless you choose to write the text into it.";

    public static string ThisSheet(string label) => "This sheet (" + label + ")";
    public static string AllSheets(int count) => "All " + count + (count == 1 ? " sheet" : " sheets");
    public static string Untexted(int count) => "Sheets without text (" +
        (count == 0 ? "none" : count.ToString()) + ")";

    public const string OkButton = "Recognize Text";
    public const string Starting = "Reading the sheets…";
    public const string Stopping = "Stopping after this part of the sheet…";
    public static string Reading(string name, int n, int total) =>
        "Reading " + name + " (" + n + " of " + total + ")…";

    public static (string Title, string Text) Summary(OcrReport r, bool embedded)
    {
        string sheets = r.Pages.Count == 1 ? "1 sheet" : r.Pages.Count + " sheets";
        var text = r.Pages.Count == 0 ? "No words were found."
            : "Found " + r.Words + " word" + (r.Words == 1 ? "" : "s") + " on " + sheets +
              ". Search and text selection use them now.";
        if (embedded) text += " The words were written into the file as invisible text, and it was saved.";
        if (r.Cancelled) text += "\n\nStopped before the last sheets; run it again for those.";
        if (r.Failed is { Length: > 0 }) text += "\n\nSome sheets couldn't be read: " + r.Failed;
        return (r.Cancelled ? "Text recognition stopped" : "Text recognized", text);
    }

    public const string Writing = "Writing the text layer into the file…";
    public const string ReadFailedTitle = "Couldn't read the sheets";
    public const string NoSheetsTitle = "No sheets to read";
    public const string NoSheetsBody = "Every sheet already has text of its own.";
    public const string NoneUntextedWhy = "Every sheet already has text";
    public const string UntextedHelp = "Sheets that are pictures only, with no text to search";
    public const string SaveFirstTitle = "Save the document first";
    public const string SaveFirstBody = "The sheets were changed (moved, turned, cropped or replaced) since the " +
                                        "file was saved. Save it, then recognize the text.";
    public const string EmbedFailedTitle = "Couldn't write the text layer";
    public const string UnavailableTitle = "Text recognition isn't available";

    public const string AutoSetting = "Recognize text on scanned sheets automatically";
    public const string AutoHelp = "JalneTro reads the title block of a scanned sheet that " +
                                   "has no text, to find its sheet number.";

    public const string WindowsNoLanguage = "Windows has no text recognition language installed. " +
                                            "Add a language in Settings ▸ Time & language ▸ Language & region (its optional features include " +
                                            "Optical character recognition), then try again.";
    public const string WindowsStub = "OCR needs Windows 10 19041 or later.";
    public const string LinuxNoTesseract =
        "Text recognition on Linux uses Tesseract, which isn't bundled with JalneTro. " +
        "Install it (for example: sudo apt install tesseract-ocr, or sudo pacman -S tesseract tesseract-data-eng), " +
        "then open this again.";
    public const string LinuxTesseractNote =
        "JalneTro uses the Tesseract installed on this computer; its results are best-effort.";

    public static Dictionary<string, object> CompletedProperties(OcrReport r, bool embedded) => new()
    {
        ["sheet_count"] = r.Pages.Count,
        ["word_count"] = r.Words,
        ["embedded"] = embedded,
        ["cancelled"] = r.Cancelled,
        ["had_failures"] = r.Failed is { Length: > 0 }
    };
}

/// <summary>What to read and where the words end up.</summary>
/// <param name="Scope">Which sheets to read.</param>
/// <param name="Embed">Write the invisible text layer into the PDF, so that other apps can search and select it and the sheet numbers show in them.</param>
/// <param name="Keep">Re-reading a sheet normally replaces its recognition; keep the corrections you have made instead, when its old word is in the same place.</param>
internal sealed record OcrChoice(OcrScope Scope, bool Embed, bool Keep = true);

internal static class OcrScopes
{
    public static string Name(OcrScope s) => s switch
    {
        OcrScope.Current => "current",
        OcrScope.All => "all",
        _ => "untexted"
    };

    public static OcrScope Default(int untexted) => untexted > 0 ? OcrScope.Untexted : OcrScope.Current;
}
