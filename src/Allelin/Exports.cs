namespace Allelin;

/// <summary>
/// Printing and flattened export (#31) and the interception that carries Ctrl+P / Ctrl+Shift+E.
/// WebView2 dialogs the built-in print within a renderer's grasp of the input document, so the
/// native commands hand the WebView an export-only copy to print instead: the viewing WebView
/// overwrites it in place from the rendered canvases, the detached PDF.js reader paints it off
/// screen, and the OS print dialog owns the job from there. The original is never printed.
/// </summary>
internal static class Exports
{
    public const string FlattenedTitle = "Export Flattened Copy";
    public const string SummaryTitle = "Export Markups Summary PDF";

    public const string ExportFailedTitle = "Couldn't export";
    public const string PrintFailedTitle = "Couldn't print";
    public const string OpenedForPrintTitle = "Opened for printing";

    public static PutKind KindOf(string query)
    {
        if (string.IsNullOrEmpty(query)) return PutKind.Save;
        var params_ = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in params_)
        {
            var key = p.Split('=')[0];
            if (key == "autosave") return PutKind.Autosave;
            if (key == "print") return PutKind.Print;
            if (key == "export") return PutKind.Export;
            if (key == "batch") return PutKind.Batch;
            if (key == "file") return PutKind.File;
        }
        return PutKind.Save;
    }

    public static string QueryOf(string? url)
    {
        if (url is null) return "";
        var from = url.IndexOf('?');
        if (from < 0) return "";
        var end = url.IndexOf('#', from);
        return end < 0 ? url[from..] : url[from..end];
    }

    public static string FlattenedName(string document)
        => Path.GetFileNameWithoutExtension(document) + " flattened.pdf";

    public static string SummaryName(string document)
        => Path.GetFileNameWithoutExtension(document) + " markups summary.pdf";

    /// <summary>A fixed default beside the original: re-running it overwrites (never a
    /// numbered pile), and the Save dialog opens on an obviously-named target; the user
    /// can pick anywhere else or type any name.</summary>
    public static string DefaultExportPath(string document)
        => Path.Combine(Path.GetDirectoryName(document) ?? ".", FlattenedName(document));

    /// <summary>The copy that printing goes through: in the temp folder (or the one given),
    /// named after the original, and never written over it.</summary>
    public static string PrintCopyPath(string document, string? tempFolder = null)
        => Path.Combine(tempFolder ?? Path.GetTempPath(), "JalneTro print " + Path.GetFileName(document));

    /// <summary>Body of the dismissible notice behind a print with unsaved markups: the print
    /// itself continues, so say that (otherwise the user prints twice), and not that the viewer
    /// itself was opened — that second half is false whenever the viewer was already running.</summary>
    public static string OpenedForPrintBody(bool unsaved) =>
        (unsaved ? "A copy with your unsaved markups opened in your PDF viewer. " : "The drawing opened in your PDF viewer. ")
        + "Print it from there.";
}
