namespace Allelin;

/// <summary>The titles, the enabling rule and the refusal of the Document ▸ Page Tools submenu's
/// items.</summary>
internal static class PageToolsMenu
{
    public const string SplitTitle = "Split Document…";
    public const string ImagesTitle = "Sheets as Images…";
    public const string ImagesFullTitle = "Export Sheets as Images…";
    public const string BlankTitle = "Insert Blank Page…";
    public const string CropTitle = "Crop Pages…";
    public const string DrawCropTitle = "Draw Crop Box";
    public const string ResizeTitle = "Resize Pages…";
    public const string StampAllTitle = "Apply Stamp to Every Sheet…";
    public const string ImagePagesTitle = "Insert Image Pages…";

    /// <summary>The title of each item.</summary>
    public static string Title(PageToolsItem item) => item switch
    {
        PageToolsItem.InsertImagePages => ImagePagesTitle,
        PageToolsItem.SplitDocument => SplitTitle,
        PageToolsItem.ExportImages => ImagesTitle,
        PageToolsItem.InsertBlankPage => BlankTitle,
        PageToolsItem.CropPages => CropTitle,
        PageToolsItem.DrawCropBox => DrawCropTitle,
        PageToolsItem.ResizePages => ResizeTitle,
        _ => StampAllTitle,
    };

    /// <summary>Every one of these needs a licence, a ready page, an open document saved on disk, and
    /// at least one page.</summary>
    public static bool Enabled(bool pro, bool pageReady, bool hasDocument, bool hasFile, int pageCount)
        => pro && pageReady && hasDocument && hasFile && pageCount > 0;

    /// <summary>True when an item that changes the pages must be turned away because the document is
    /// synced live on a server that does not take page operations.</summary>
    public static bool RefusedWhileSynced(PageToolsItem item, bool synced, bool live = true, bool serverTakesSheets = false)
        => synced && live && !serverTakesSheets && item is PageToolsItem.InsertBlankPage or PageToolsItem.CropPages or PageToolsItem.DrawCropBox or PageToolsItem.ResizePages;

    public static bool RefusedWhileSynced(PageToolsItem item, SyncLink? link, SyncStatus? status)
        => RefusedWhileSynced(item, link is not null, status?.State == "live", status?.PageOps ?? false);

    /// <summary>The tooltip that tells an author without a licence why the items are unavailable.</summary>
    public static string Tooltip(bool pro) => pro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
}
