namespace Allelin;

/// <summary>The document tools' rows: File ▸ Combine Files… and Reduce File Size…, Document ▸ Headers &amp;
/// Footers… and Remove Headers &amp; Footers, and Export ▸ PDF/A-2b Copy….</summary>
internal enum DocToolsItem
{
    Combine,
    Reduce,
    Headers,
    RemoveHeaders,
    PdfA,
}
