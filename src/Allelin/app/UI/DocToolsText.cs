/*
 * Collects the fixed English texts of three document-tool dialogs as constants and read-only
 * lists: combining PDFs, reducing file size, and adding headers and footers. The dialogs read
 * their captions, tooltips, error titles and choice lists from this one class. Nothing here is
 * computed or localised, and each value is used as written.
 */
namespace Allelin;

// The fixed texts of the document tools' dialogs, in one place.
internal static class DocToolsText
{
    // The combine panel
    public const string CombineDialogTitle = "Combine Files", CombineNote =
        "The files are joined in this order into one PDF. Drag to reorder; drop PDFs from the file manager to add them, or add the documents already open. Markups, page labels, bookmarks, layers and form fields come along.";
    /// <summary>
    /// Column headings and the caption of the ordered file list in the combine panel.
    /// </summary>
    public const string FileColumn = "File", FolderColumn = "Folder", FilesListLabel = "Files to combine, in order";
    public const string AddFiles = "Add Files…", RemoveFiles = "Remove", CombineTheSet = "Combine the Set", MoveUp = "Move Up", MoveDown = "Move Down";
    /// <summary>
    /// Tooltip for the Combine the Set button, saying it takes the whole folder set in the set's
    /// own order.
    /// </summary>
    public const string CombineTheSetTip = "Every file of the folder set open in this window, in the set's order";
    public const string AddDialogTitle = "Add PDFs to combine";
    public const string MarkupsLabel = "Markups:", LabelsLabel = "Page labels:";
    public const string BookmarksBox = "A bookmark per file (its sheets under it)", OpenBox = "Open the combined file";
    public const string CombineButton = "Combine…", CancelButton = "Cancel";
    /// <summary>
    /// Title of the save dialog. It repeats the panel title's text as a separate constant, so
    /// changing one does not change the other.
    /// </summary>
    public const string SaveDialogTitle = "Combine Files";
    public const string CombineFailedTitle = "Couldn't combine the files";
    public const string ChooseAnotherTitle = "Choose another name";
    /// <summary>
    /// Each of these two lists holds exactly two options: how markups travel into the combined
    /// file, and how its page labels are named.
    /// </summary>
    public static readonly IReadOnlyList<string> MarkupChoices = ["Keep markups (editable)", "Flatten markups into the sheets"];
    public static readonly IReadOnlyList<string> LabelChoices = ["Each file's own sheet names", "Names made from the file names"];

    // The reduce panel
    public const string ReduceDialogTitle = "Reduce File Size",
        ReduceNote = "Markups, links, bookmarks, page labels and measurements stay exactly as they are. Check the size first; nothing is written until you save.",
        PicturesLabel = "Pictures:", CleanUpLabel = "Clean up:", DiscardCaption = "Discard";

    public const string PicturesName = "Pictures", CustomDpiName = "Custom resolution", CustomQualityName = "Custom JPEG quality";
    /// <summary>
    /// Captions of the clean-up and discard check boxes, followed by the tooltips that spell out
    /// the picture and private-data rules.
    /// </summary>
    public const string DedupeBox = "Remove unused objects, duplicate fonts and images",
        FlattenBox = "Flatten markups into the sheets",
        ThumbnailsBox = "Page thumbnails",
        EmbeddedBox = "Embedded files (attachments)",
        PrivateBox = "Other applications' private data",
        PicturesTip = "Scans and photos drawn finer than this are averaged down and stored as JPEG; gray stays gray. Black-and-white scans are stored as fax (CCITT G4), never under 200 dpi. Line work, pictures with transparency and pictures under 150 KB are left as they are",
        PrivateTip = "Data other programs keep for themselves (Illustrator's /PieceInfo); JalneTro's own data stays";
    public const string CheckSize = "Check Size", SaveAs = "Save As…", ReplaceButton = "Replace";
    /// <summary>
    /// One failure title for each step of reducing that can fail: making the smaller file, writing
    /// it, and replacing the original.
    /// </summary>
    public const string ReduceFailedTitle = "Couldn't reduce this file", WriteFailedTitle = "Couldn't write the reduced file", ReplaceFailedTitle = "Couldn't replace the file";
    public const string Checking = "Checking…", ReduceSaveTitle = "Save the reduced file";

    // The headers panel
    public const string HeadersDialogTitle = "Headers & Footers",
        MacrosLabel = "Macros:", TextLabel = "Text:", MarginLabel = "Margin:", BatesLabel = "Bates:", ApplyToLabel = "Apply to:", PutLabel = "Put them:",
        InsertCaption = "Insert", AllSheets = "All sheets", SheetsRange = "Sheets", PreviewCaption = "Preview", PreviewLabel = "Preview of the first sheet", ApplyButton = "Apply";

    /// <summary>
    /// The two placement options for headers and footers; the tooltip below explains the trade-off
    /// between them.
    /// </summary>
    public static readonly IReadOnlyList<string> ModeChoices = ["As markups (editable)", "Into the page content"];
    /// <summary>
    /// Lists the placeholders a header or footer text may contain, and shows that {bates} can also
    /// take a pattern after a colon.
    /// </summary>
    public const string MacroHint =
        "{page} {pages} {label} {title} {date} {file}, and {bates} or {bates:000123} for Bates numbers counted over the sheets they go on.";
    public const string ModeTip = "Markups go on layer Header/Footer and can be edited or removed; drawn into the page they print everywhere and are removed only by JalneTro";

    /// <summary>
    /// Error titles for adding and for removing, plus the title and body shown when a document has
    /// no added headers or footers to remove.
    /// </summary>
    public const string HeadersFailedTitle = "Couldn't add the headers and footers",
        RemoveFailedTitle = "Couldn't remove the headers and footers",
        NoneTitle = "No headers or footers",
        NoneBody = "This document has no headers or footers that JalneTro added.";

    // How long a preview may take.
    public static readonly TimeSpan PreviewTimeout = TimeSpan.FromSeconds(60);
}
