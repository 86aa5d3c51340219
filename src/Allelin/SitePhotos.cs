/*
 * Holds the user-facing wording for the Site Item tool, the photo controls on a markup and the
 * site report, some of it built from counts, names and dates. PhotoSizes turns a stored photo-size
 * setting into one of two canonical values and falls back to the smaller size. SiteItemAt and
 * PhotosDropped read incoming JSON messages into records, taking each field through the
 * SitePhotos.Str and SitePhotos.Int helpers, with fallbacks for a missing position or label.
 */
namespace Allelin;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The wording of the Site Item tool's dialog, the photo controls and the site report.
/// </summary>
static class SitePhotosText
{
    public const string ToolTitle   = "Site Item";
    public const string AddPhotoMenu  = "Add Photo…";
    public const string SiteReportMenu = "Site Report…";

    public const string AddPhotoTip   = "Attach photos to the selected markup";
    public const string SiteReportTip = "A PDF report of the site items with their photos, locations and a summary, for the contractor";

    public const string ItemPhotosBody = "Choose the photos of this item, or go on without any. Next you add a note and its status.";

    public const string ChoosePhotos = "Choose Photos…";
    public const string NoPhotos  = "No Photos";
    public const string Cancel        = "Cancel";

    public const string NoteLabel    = "Note:";
    public const string StatusLabel  = "Status:";
    public const string AddItem      = "Add Item";
    public const string NoteName     = "Note";
    public const string StatusName   = "Status";
    public const string ItemFailedTitle = "Couldn't add the site item";

    /// <summary>The heading of a site item: its label, and the sheet it is on when there is one.</summary>
    public static string ItemHeading(string label, string sheet) =>
        sheet.Trim().Length > 0 ? "Site Item " + label + " on " + sheet.Trim() : "Site Item " + label;

    public const string SizeAskTitle = "Add photos at a smaller size?";

    /// <summary>
    /// The constant arms are matched exactly, so 1 gives "1 photo", 0 gives "No photos", and any
    /// other value, including a negative one such as -2, gives "-2 photos".
    /// </summary>
    public static string PhotosCount(int n) => n switch
    {
        1 => "1 photo",
        0 => "No photos",
        _ => $"{n} photos",
    };

    public const string Smaller        = "Smaller";
    public const string KeepFullSize   = "Keep Full Size";

    /// <summary>
    /// The 2,000-pixel figure is written out here and again in the first SizeChoices label, so the
    /// two texts need changing together.
    /// </summary>
    public static string SizeAskBody(string settingsName) =>
        $"Photos are made smaller (2,000 pixels on the long side) so the drawing stays a sensible size to send. You can change this in {settingsName}.";

    public const string SettingLabel = "Photos on markups:";
    public const string SettingHelp  =
        "Photos added to markups are made smaller unless you keep them at full size. "
        + "A photo's location and camera details are never kept.";

    public const string Section    = "Photos";
    public const string AddButton  = "Add…";
    public const string PasteButton = "Paste";
    public const string RemoveButton = "Remove";
    public const string EarlierButton = "Move Earlier";
    public const string LaterButton   = "Move Later";
    public const string AddTip     = "Choose pictures to attach to this markup";
    public const string PasteTip   = "Attach the picture on the clipboard";
    public const string OpenTip    = "Open full size";
    public const string CaptionPlaceholder = "Caption";
    public const string Empty      = "No photos. Add pictures, paste one, or drop them here.";
    public const string Missing    = "This photo isn't in this copy yet.";
    public const string NoPictureOnClipboard = "The clipboard has no picture.";

    public const string NoteRow = "Note";

    public const string AddFailedTitle = "Couldn't add the photos";

    /// <summary>The Markups panel's column and filter for photos.</summary>
    public const string PhotosColumn    = "Photos";
    public const string HasPhotosFilter = "Has Photos";

    /// <summary>
    /// The limit is passed in, so the message shows whatever maximum the caller uses.
    /// </summary>
    public static string Limited(int max) => $"A markup carries at most {max} photos.";

    // ---- The report ----

    public const string ReportTitle = "Site Report";
    public const string ReportNote  = "A PDF for the contractor: a cover, one block per item with its location on the sheet and its photos, and a summary. The drawing is not changed.";

    public const string ItemsLabel    = "Items:";
    public const string TitleLabel    = "Title:";
    public const string ProjectLabel  = "Project:";
    public const string WeatherLabel  = "Weather:";
    public const string AttendeesLabel = "Attendees:";
    public const string NotesLabel    = "Notes:";
    public const string GroupLabel    = "Group by:";
    public const string ResolvedBox   = "Include resolved items";
    public const string PageLabel     = "Page size:";
    public const string PhotoSizeLabel = "Photos:";

    public const string ResolvedTip = "Completed, accepted, cancelled and closed items";

    public const string SaveButton = "Save Report…";
    public const string SavePanelTitle = "Save Site Report";

    public const string DoneTitle = "Site report saved";
    public const string FailedTitle = "Couldn't make the site report";

    /// <summary>
    /// Path.GetFileNameWithoutExtension drops the folder and the last extension, so "Plans/Level
    /// 1.pdf" becomes "Level 1". The invariant culture keeps the date as digits and hyphens in
    /// year-month-day order whatever the user's locale.
    /// </summary>
    public static string FileName(string document, DateTime date) =>
        Path.GetFileNameWithoutExtension(document) + " Site Report " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".pdf";

    public const string NoItems = "There are no items to report. Place site items with the Site Item tool, or choose the list or the selection.";

    /// <summary>
    /// Each Id is paired with a label that shows its count from SiteReportCounts. With 4 site
    /// items, the first entry reads "Site Items (4)" while its Id stays "siteItems".
    /// </summary>
    public static IReadOnlyList<(string Id, string Label)> ScopeChoices(SiteReportCounts c) =>
    [
        ("siteItems", $"Site Items ({c.SiteItems})"),
        ("ids",       $"Markups List filter ({c.List})"),
        ("selection", $"Selection ({c.Selection})"),
    ];

    /// <summary>
    /// These Ids are the same strings as PhotoSizes.Smaller and PhotoSizes.Full, so a choice from
    /// this list parses back through PhotoSizes.Parse, and PhotoSizes.IndexOf gives the matching
    /// position.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Label)> SizeChoices = [("smaller", "Smaller (2,000 pixels)"), ("full", "Keep full size")];
    public static readonly IReadOnlyList<(string Id, string Label)> GroupChoices = [("sheet", "Sheet"), ("status", "Status")];
    public static readonly IReadOnlyList<(string Id, string Label)> PageChoices = [("letter", "Letter"), ("a4", "A4")];
    public static readonly IReadOnlyList<(string Id, string Label)> PhotoChoices = [("small", "Small (3 to a row)"), ("medium", "Medium (2 to a row)"), ("large", "Large (full size)")];

    public const string Making = "Making the site report…";
    /// <summary>
    /// With items 1, photos 3 and pages 2, this reads "“file”: 1 item, 3 photos, 2 pages."
    /// </summary>
    public static string DoneBody(string file, int items, int photos, int pages) =>
        $"“{file}”: {Plural(items, "item")}, {Plural(photos, "photo")}, {Plural(pages, "page")}.";

    /// <summary>
    /// Zero takes the plural form here, as "0 photos", whereas PhotosCount says "No photos". Only a
    /// plain "s" is added, so the words passed in must form their plural that way.
    /// </summary>
    static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

    // ---- The file dialog ----

    public const string PictureFilter =
        "Pictures (*.jpg; *.png; *.heic; *.tif)" + "|*.jpg;*.jpeg;*.jpe;*.png;*.gif;*.webp;*.heic;*.heif;*.tif;*.tiff;*.bmp"
        + "|All files (*.*)|*.*";

    /// <summary>
    /// These are the same extensions as the first pattern list in PictureFilter, kept as separate
    /// entries.
    /// </summary>
    public static readonly IReadOnlyList<string> Patterns =
    [
        "*.jpg", "*.jpeg", "*.jpe", "*.png", "*.gif", "*.webp", "*.heic", "*.heif", "*.tif", "*.tiff", "*.bmp",
    ];

    public const string ChooseTitle = "Choose Photos";
}

/// <summary>
/// Whether the photos of a site item are made smaller or kept at full size. The default is smaller.
/// </summary>
static class PhotoSizes
{
    /// <summary>
    /// The name under which the photo-size setting is stored.
    /// </summary>
    public const string Key = "photoSize";

    public const string Smaller = "smaller";
    public const string Full    = "full";

    /// <summary>
    /// The input is trimmed and lowercased with the invariant culture, so " FULL " gives "full".
    /// Null, an empty string and any other word all give null, and a match returns the constant
    /// itself.
    /// </summary>
    public static string? Parse(string? stored) => stored?.Trim().ToLowerInvariant() switch
    {
        Smaller => Smaller,
        Full    => Full,
        _       => null,
    };

    /// <summary>
    /// Unknown or absent values become Smaller, which is what makes smaller the default.
    /// </summary>
    public static string OrDefault(string? stored) => Parse(stored) ?? Smaller;

    /// <summary>
    /// Smaller maps to 0 and Full maps to 1. This matches the order of SizeChoices, so an
    /// unrecognised stored value selects the first entry.
    /// </summary>
    public static int IndexOf(string? stored) => OrDefault(stored) == Full ? 1 : 0;

    /// <summary>The size setting as a JSON object.</summary>
    public static JsonObject Options(string size) => new() { ["size"] = Parse(size) ?? Smaller };
}

/// <summary>Where a site item pin is: its page, position, label and sheet.</summary>
sealed record SiteItemAt(int Page, double X, double Y, string Label, string Sheet)
{
    /// <summary>
    /// The message name this record is read from.
    /// </summary>
    public const string Message = "siteItemAt";

    public static SiteItemAt Parse(JsonElement m)
    {
        // Both coordinates stay 0 unless "at" is an array whose first two elements are numbers.
        // Any further elements are ignored. With "at": [12.5, "3"] the check fails as a whole, so
        // x stays 0 as well, not just y.
        double x = 0, y = 0;
        if (m.TryGetProperty("at", out var at) && at.ValueKind == JsonValueKind.Array && at.GetArrayLength() >= 2
            && at[0].ValueKind == JsonValueKind.Number && at[1].ValueKind == JsonValueKind.Number)
        {
            x = at[0].GetDouble();
            y = at[1].GetDouble();
        }

        // The pattern "is { Length: > 0 }" is false for null as well as for an empty string, so
        // either case falls back to label "1".
        var label = SitePhotos.Str(m, "label");
        // Page comes from SitePhotos.Int and Sheet from SitePhotos.Str. ItemHeading later trims
        // Sheet, and it leaves out the "on" part when Sheet is blank.
        return new SiteItemAt(SitePhotos.Int(m, "page"), x, y, label is { Length: > 0 } ? label : "1", SitePhotos.Str(m, "sheet"));
    }
}

/// <summary>Photos dropped on a markup: its id, a token for them, and how many there are.</summary>
sealed record PhotosDropped(string Id, string Token, int Count)
{
    /// <summary>
    /// The message name this record is read from.
    /// </summary>
    public const string Message = "photosDropped";

    /// <summary>
    /// Each field is read independently through the helpers. Nothing checks that Count agrees with
    /// the photos behind the token.
    /// </summary>
    public static PhotosDropped Parse(JsonElement m) =>
        new(SitePhotos.Str(m, "id"), SitePhotos.Str(m, "token"), SitePhotos.Int(m, "count"));
}

/// <summary>One photo of a markup, as a row in the photos panel.</summary>
sealed record PhotoRow(int Index, string Ref, string Caption, int Width, int Height, string Name, bool Missing);
