namespace Allelin;

// The document tools' menu titles, and when each of their rows is enabled.
internal static class DocToolsMenu
{
    // The tools' rows go on the Document menu, after this row.
    public const string FileSeparatorAfter = "Extract Sheets…";
    public const string CombineTitle = "Combine Files…", ReduceTitle = "Reduce File Size…";
    public const string DocumentMenu = "Document";
    public const string HeadersTitle = "Headers & Footers…", RemoveHeadersTitle = "Remove Headers & Footers";
    public const string PdfATitle = "PDF/A-2b Copy…";

    public static string Title(DocToolsItem item) => item switch
    {
        DocToolsItem.Combine => CombineTitle,
        DocToolsItem.Reduce => ReduceTitle,
        DocToolsItem.Headers => HeadersTitle,
        DocToolsItem.PdfA => PdfATitle,
        _ => RemoveHeadersTitle,
    };

    // Every row needs a license and a ready page; removing headers needs a
    // document, combining nothing more, the rest a document with a file.
    public static bool Enabled(DocToolsItem item, bool pro, bool pageReady, bool hasDocument, bool hasFile) =>
        pro && pageReady && (item == DocToolsItem.RemoveHeaders ? hasDocument : item == DocToolsItem.Combine || (hasDocument && hasFile));

    public static string Tooltip(bool pro) => pro ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
}
