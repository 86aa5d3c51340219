namespace Allelin;

using System.IO;
using System.Text.Json.Nodes;

/// <summary>
/// The strings and script payloads behind <c>ExportPdfADialog</c> and <c>PdfAController</c>, kept out
/// of the control so the exact JSON the run sends and the output name the copy takes are
/// tested rather than read back from the running app.
/// </summary>
internal static class PdfAText
{
    public const string DialogTitle = "Export PDF/A-2b Copy";

    public const string Note =
        "An archive copy for record sets: markups flattened into the sheets, every font embedded, an " +
        "sRGB colour profile and archive metadata. The open document is not changed.";

    /// <summary>
    /// The one decision that changes what the file is: unticked the copy is PDF/A-2b with the
    /// attachments dropped; ticked it is PDF/A-3b with them kept as associated files.
    /// </summary>
    public const string KeepAttachments = "Keep attachments as PDF/A-3";

    public const string KeepAttachmentsTip =
        "Attached files stay in the copy as associated files; the copy is then PDF/A-3b rather than PDF/A-2b";

    public const string SaveAs = "Save As…";
    public const string SaveTitle = "Save the PDF/A copy";

    public const string FailedTitle = "Couldn't make a PDF/A copy";

    public const string RefusedTitle = "Can't make a PDF/A copy";

    public const string WriteFailedTitle = "Couldn't write the PDF/A copy";

    public const string NotOverDocument =
        "The PDF/A copy can't replace the open document. Choose another name.";

    public const string RunBody = "return await window.allelin.pdfa.run(options);";

    public const string WriteBody = "return await window.allelin.pdfa.write(url);";

    public const string CancelScript = "window.allelin.pdfa.cancel(); 0";

    /// <summary>
    /// The run's arguments: an <c>options</c> object whose <c>attachments</c> flag carries the box state
    /// as a JSON boolean.
    /// </summary>
    public static JsonObject RunArgs(bool keepAttachments) =>
        new() { ["options"] = new JsonObject { ["attachments"] = keepAttachments } };

    public static JsonObject WriteArgs(string url) => new() { ["url"] = url };

    /// <summary>
    /// The suggested file name: the document's own name with " PDF-A" added, always a .pdf, so the
    /// save box never offers the document's own file name.
    /// </summary>
    public static string SaveAsName(string documentPath) =>
        Path.GetFileNameWithoutExtension(documentPath) + " PDF-A.pdf";
}
