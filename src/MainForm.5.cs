/*
 * Builds a resubmittal report that compares the open sheet or sheet set against an earlier
 * submission the user picks. Dialogs collect the previous location, the report settings and the
 * output path. The output and reviewer paths are registered with _docs so the page script can
 * reach them as DocumentBase URLs. Everything then goes to RunSetOpAsync, which runs
 * window.allelin.batch.resubmittalReport in the page. The registrations are dropped once the run
 * returns, and ShowSetReport presents the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;
using Timer = System.Windows.Forms.Timer;

namespace Allelin;

/// <summary>
/// The adaptive shell around the measuring engine.
/// </summary>
internal sealed partial class MainForm : Form

{
    private async Task ResubmittalReportAsync()
    {
        // Returns without a message when a comparison isn't available for what is open, a set
        // operation is busy or showing progress, or the view isn't ready. RequirePro comes last in
        // the chain, so it runs only after every other check has passed.
        if (!BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, SheetCount) || _setBusy || _setProgress != null || !_ready || !RequirePro()) return;
        string? previous;
        // Separators are trimmed first so that a folder path like "C:\Sheets\" gives "C:\" (its
        // parent) rather than "C:\Sheets" itself.
        var start = Path.GetDirectoryName((_setFolder ?? _path)!.TrimEnd('\\', '/')) ?? "";
        // A sheet set is compared against a previous folder, and a single document against one
        // previous PDF.
        if (_setFolder != null)
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder with the previous submission. Sheets are paired by sheet number (the title block's, else the file name).",
                UseDescriptionForTitle = true,
                InitialDirectory = start
            }) previous = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }
        else
        {
            using (var dialog = new OpenFileDialog
            {
                Title = "Choose the previous submission. Sheets are paired by sheet number.",
                Filter = "PDF documents (*.pdf)|*.pdf",
                InitialDirectory = start
            }) previous = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }
        // Cancelling the picker ends the command.
        if (previous is null) return;
        var previousName = Path.GetFileName(previous.TrimEnd('\\', '/'));
        // The current side is either the one open document or every file of the loaded set, in set
        // order.
        var current = _setFolder == null
            ? new List<string> { _path! }
            : _setFiles.Select(f => f.Path).ToList();
        var previousFiles = BatchCompare.PreviousFiles(previous, current, AppSettings.SamePath);
        // An empty pairing means nothing in the previous selection lines up with the current
        // files, so the user is told and no further dialog appears.
        if (previousFiles.Count == 0)
        {
            Alert.Show(this, ResubmittalReport.NothingToCompare(previousName), Edition.DisplayName);
            return;
        }
        // The settings dialog starts from the last accepted settings and opens in the previous
        // submission's folder. Storing the result back means the next run starts from these
        // choices.
        var settings = ResubmittalDialog.Ask(this, previousName, Path.GetDirectoryName(previous.TrimEnd('\\', '/')) ?? start, ResubmittalReport.Last);
        if (settings is null) return;
        ResubmittalReport.Last = settings;
        // The set folder's name, or the open file's name, titles the report and seeds its default
        // file name.
        var name = _setFolder != null ? Path.GetFileName(_setFolder.TrimEnd('\\', '/'))! : Path.GetFileName(_path)!;
        using var save = new SaveFileDialog
        {
            Title = "Resubmittal Report",
            Filter = "PDF documents (*.pdf)|*.pdf",
            OverwritePrompt = true,
            FileName = ResubmittalReport.ReportFileName(Path.GetFileNameWithoutExtension(name)),
            InitialDirectory = start
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        var report = save.FileName;
        // The report path is registered so the script can write to it through DocumentBase +
        // reportId.
        var reportId = _docs.Register(report);
        _docs.SetExportTarget(reportId, report, false);
        // The .xlsx sits next to the PDF; one left from an earlier run is cleared first.
        var xlsx = settings.Xlsx ? ResubmittalReport.XlsxPathFor(report) : null;
        string? xlsxId = null;
        if (xlsx != null)
        {
            // A stale .xlsx that is locked or protected is left in place rather than stopping the
            // run.
            try { File.Delete(xlsx); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            xlsxId = _docs.Register(xlsx);
        }
        var currentArg = current.Select(p => SetBatch.FileArg(DocUrl(p), p)).ToList();
        var previousArg = SetBatch.FilesArg(previousFiles.Select(p => SetBatch.FileArg(DocUrl(p), p)));
        JsonObject? reviewer = null;
        string? reviewerId = null;
        var reviewerPath = settings.ReviewerPath;
        // A reviewer file is passed only if it still exists on disk; otherwise the script receives
        // null.
        if (reviewerPath != null && File.Exists(reviewerPath))
        {
            reviewerId = _docs.Register(reviewerPath);
            reviewer = SetBatch.FileArg(DocumentBase + reviewerId, reviewerPath);
        }
        var run = await RunSetOpAsync(SetOp.Compare,
            "return await window.allelin.batch.resubmittalReport(files, args.previous, args)",
            currentArg, settings.ToArgs(previousArg, reviewer, DocumentBase + reportId, xlsxId is null ? null : DocumentBase + xlsxId, name, previousName));
        // Every registration is released before the result is examined, so none of the return
        // paths below leaves one behind.
        _docs.Unregister(reportId);
        if (xlsxId != null) _docs.Unregister(xlsxId);
        if (reviewerId != null) _docs.Unregister(reviewerId);
        // A null run ends the command here with no message.
        if (run is null) return;
        if (run.Error is { } failure)
        {
            ShowSetReport("Couldn't prepare the resubmittal report", failure, true);
            return;
        }
        var result = ResubmittalResult.From(run.Results, run.Extra);
        // A cancelled run reports that nothing was written, even if an export target was
        // registered.
        if (result.Cancelled) { ShowSetReport("Resubmittal Report stopped", "Nothing was written.", false); return; }
        ShowSetReport("Resubmittal Report saved", ResubmittalReport.ResultBody(result, previousName,
            Path.GetFileName(report), xlsx == null ? null : Path.GetFileName(xlsx)),
            false);
        // Explorer is opened only when the result reports bytes written and the PDF is actually on
        // disk.
        if (result.ReportBytes > 0 && File.Exists(report)) RevealInExplorer(report);
    }
}
