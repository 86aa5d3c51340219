namespace Allelin;

/// <summary>When File ▸ Rasterize Sheets… (and the slow-sheet hint's row) is enabled, and the tooltip that
/// tells a reader without a licence why it is not.</summary>
internal static class RasterizeMenu
{
    /// <summary>It needs a licence, a ready page, an open document saved on disk with at least one sheet, and
    /// no other document tool running.</summary>
    public static bool Enabled(bool pro, bool pageReady, bool hasDocument, bool hasFile, int pageCount, bool busy)
        => pro && pageReady && hasDocument && hasFile && pageCount > 0 && !busy;

    public static string Tooltip(bool pro) => pro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
}
