/*
 * Bridges the shell and the WebView2 page: three upload handlers write bodies the page sends to
 * targets looked up in _docs, OnWebMessageReceived parses each JSON message from the page's origin
 * and dispatches it by type, and ExecAsync runs scripts in the page. A "ready" message runs
 * OnPageReady, which sets _ready, probes which page functions exist into _pageFunctions, pushes
 * settings, and only then asks the page to open the document. The document model is kept current
 * either from deltas the page pushes or by reading it back. _modelVersion and _pushedVersion let a
 * read that a push overtook be dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

/// <summary>The page's window.allelin calls into the shell and pushes messages back.</summary>
internal sealed partial class MainForm
{
    /// <summary>Writes a document the page uploads to its save target; a save to a new
    /// path makes that path the open document.</summary>
    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse SaveFromPage(
        CoreWebView2Environment env, string id, Stream body)
    {
        // An id with no save target gets a 404 and leaves _saveError untouched.
        string SaveTarget = _docs.SaveTargetOf(id);
        if (SaveTarget is null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body is null)
        {
            // The reason is kept in _saveError and also returned as the 400 response text.
            _saveError = "The drawing view sent no data to save.";
            return Failure(env, 400, "Bad Request", _saveError);
        }
        try
        {
            // The using disposes the upload stream whether Save returns or throws.
            using (body) DocumentStore.Save(SaveTarget, body);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidDataException or NotSupportedException)
        {
            // Only the four exception types above are caught; any other escapes the handler. An
            // InvalidDataException's own message replaces the described one.
            _saveError = SafeWriter.Describe(error, SaveTarget);
            if (error is InvalidDataException)
                _saveError = error.Message;
            return Failure(env, 500, "Not Saved", _saveError);
        }
        // Clears any error from an earlier attempt, so a successful save leaves no stale failure.
        _saveError = null;
        NoteDocumentSaved(id, SaveTarget);
        // A save to a path other than the open one, or a first save when no path is set, makes the
        // target the open document. For example, saving a.pdf to b.pdf commits b.pdf, clears the
        // picture state, adds it to recents and retitles the window.
        if (_path is null || !AppSettings.SamePath(SaveTarget, _path))
        {
            _docs.CommitTarget(id);
            _path = SaveTarget;
            _picturePath = null;
            _pictureOpen = null;
            AppSettings.AddRecent(SaveTarget);
            UpdateTitle();
        }
        // Success returns an empty 200 with the same cross-origin headers the other uploads use.
        return env.CreateWebResourceResponse(null, 200, "OK",
            "Access-Control-Allow-Origin: *\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges\r\nContent-Length: 0");
    }

    /// <summary>An export or a print copy the page uploads.</summary>
    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse CopyFromPage(
        CoreWebView2Environment env, string id, Stream body, PutKind kind)
    {
        // The target depends on both the id and the kind, so one id can have different export and
        // print targets.
        string target = _docs.PutTargetOf(id, kind);
        if (target is null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body is null)
        {
            _copyError = "The drawing view sent no data.";
            return Failure(env, 400, "Bad Request", _copyError);
        }
        try
        {
            using (body)
            {
                // Only an export the document list marks raw goes through WriteFile; every other
                // copy is written with WriteCopy and may replace an existing file.
                if (kind == PutKind.Export && _docs.ExportIsRaw(id))
                    DocumentStore.WriteFile(target, body);
                else DocumentStore.WriteCopy(target, body, overwrite: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidDataException or NotSupportedException)
        {
            _copyError = error is InvalidDataException ? error.Message
                : SafeWriter.Describe(error, target);
            return Failure(env, 500, "Not Written", _copyError);
        }
        _copyError = null;
        // A print copy is handed to OnPrintCopy through BeginInvoke. An export instead records
        // _exportedPath, which the later "exported" message passes to OnClientCopyExported.
        if (kind == PutKind.Print) BeginInvoke(() => OnPrintCopy(target));
        else _exportedPath = target;
        return env.CreateWebResourceResponse(null, 200, "OK",
            "Access-Control-Allow-Origin: *\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges\r\nContent-Length: 0");
    }

    /// <summary>One file of a batch the page uploads; a written file drops its
    /// autosave.</summary>
    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse BatchFromPage(
        CoreWebView2Environment env, string id, Stream body)
    {
        // Follows the same steps as SaveFromPage, but never changes the open document or the
        // title.
        string target = _docs.PutTargetOf(id, PutKind.Batch);
        if (target is null)
            return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body is null)
        {
            _copyError = "The drawing view sent no data.";
            return Failure(env, 400, "Bad Request", _copyError);
        }
        try
        {
            using (body) DocumentStore.Save(target, body);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or InvalidDataException or NotSupportedException)
        {
            // The file name is prefixed so each batch error names its file, for example "plan.pdf:
            // " followed by the reason.
            _copyError = Path.GetFileName(target) + ": "
                + (error is InvalidDataException ? error.Message : SafeWriter.Describe(error, target));
            return Failure(env, 500, "Not Saved", _copyError);
        }
        // The autosave for the target is dropped only after the file is written; a failed write
        // keeps it.
        AutosaveStore.Shared.Remove(target);
        return env.CreateWebResourceResponse(null, 200, "OK",
            "Access-Control-Allow-Origin: *\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges\r\nContent-Length: 0");
    }

    /// <summary>Runs a script in the page; null when the page is gone or the script
    /// could not run.</summary>
    private async Task<string> ExecAsync(string script)
    {
        // C# null means the page could not be reached: no WebView core yet, or the form is
        // disposed.
        CoreWebView2 core = _webView.CoreWebView2;
        if (core is null || IsDisposed)
            return null;
        // A script that RouteToSecond takes returns the text "null" rather than C# null.
        if (RouteToSecond(script))
            return "null";
        try
        {
            // Only InvalidOperationException and COMException are turned into null; other errors
            // reach the awaiting caller.
            return await PageScripts.Resume(core.ExecuteScriptAsync(script));
        }
        catch (Exception error) when (
            error is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return null;
        }
    }

    /// <summary>A page call that arrives before the drawing view has finished
    /// loading simply isn't done.</summary>
    private void Call(string fn, params object[] args)
    {
        // Runs without awaiting and discards the result. Calls made before _ready are dropped, not
        // queued.
        if (_ready) _ = ExecAsync(Js.Call(fn, args));
    }

    /// <summary>Asks the page to open the current document once it is ready and no
    /// recovery is pending.</summary>
    private void SendOpen()
    {
        // Opening waits for all three conditions; OnPageReady calls this again once the page is
        // ready.
        if (!_ready || _docId is null || _awaitingRecovery) return;
        _awaitingFirstPage = true;
        // Clearing _openError re-arms OnOpenFailed, which reports only the first failure of each
        // open.
        _openError = null;
        // The OCR preload script and the open script run as a single script, with the document
        // addressed as DocumentBase plus _docId.
        _ = ExecAsync(OcrPreloadScript()
            + ShellScripts.Open(DocumentBase + _docId, DisplayName, _recoveredOpen, _pictureOpen));
    }

    /// <summary>Probes which window.allelin functions this build of the page exposes.</summary>
    private async Task DetectPageFunctionsAsync()
    {
        // The script returns a JSON array of names: the top-level functions of window.allelin,
        // plus dotted names such as "compare.x" or "model.reorder" for functions on the listed
        // sub-objects.
        var probe = Js.DecodeString(await ExecAsync(
            "JSON.stringify(Object.keys(window.allelin || {}).filter(function (k) { return typeof window.allelin[k] === 'function'; })\n"
            + "  .concat(window.allelin && window.allelin.model && typeof window.allelin.model.reorder === 'function' ? ['model.reorder'] : [])\n"
            + "  .concat((window.allelin && window.allelin.compare ? Object.keys(window.allelin.compare).filter(function (k) { return typeof window.allelin.compare[k] === 'function'; }).map(function (k) { return 'compare.' + k; }) : []))\n"
            + "  .concat((window.allelin && window.allelin.overlayPages ? Object.keys(window.allelin.overlayPages).filter(function (k) { return typeof window.allelin.overlayPages[k] === 'function'; }).map(function (k) { return 'overlayPages.' + k; }) : []))\n"
            + "  .concat((window.allelin && window.allelin.placed ? Object.keys(window.allelin.placed).filter(function (k) { return typeof window.allelin.placed[k] === 'function'; }).map(function (k) { return 'placed.' + k; }) : []))\n"
            + "  .concat(['clientCopy', 'presentation'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; }) : []); }, []))\n"
            + "  .concat(['photos', 'siteItem', 'siteReport'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; }) : []); }, [])))"));
        try
        {
            // A missing probe or a JSON null gives an empty set, and malformed JSON is caught
            // below. Names are matched case-sensitively.
            _pageFunctions = new HashSet<string>(
                JsonSerializer.Deserialize<string[]>(probe ?? "[]") ?? [],
                StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            _pageFunctions = new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>Pushes the saved author name to the drawing view, then the
    /// standards.</summary>
    private async Task ApplyAuthorAsync()
    {
        if (!_ready) return;
        // Pages without setAuthor get the author assigned to the model directly. The trailing ";
        // 0" makes the script's value a plain number.
        await ExecAsync(HasPageFunction("setAuthor")
            ? Js.Call("setAuthor", AppSettings.Author)
            : $"if (window.allelin && window.allelin.model) window.allelin.model.author = "
              + $"{Js.Arg(AppSettings.Author)}; 0");
        // Standards are pushed only after the author script has finished.
        PushStandards();
    }

    /// <summary>Pushes the saved scale default for new pages.</summary>
    private void ApplyDefaultScale()
    {
        if (!HasPageFunction("setDefaultScale")) return;
        Call("setDefaultScale", AppSettings.DefaultScaleValue.ToJson());
    }

    /// <summary>Pushes the saved depth default when one is set.</summary>
    private void ApplyDefaultDepth()
    {
        // A depth of zero or less counts as unset, so nothing is sent.
        if (AppSettings.VolumeDepth > 0 && HasPageFunction("setDefaultDepth"))
            Call("setDefaultDepth", AppSettings.VolumeDepth, AppSettings.VolumeDepthUnit);
    }

    /// <summary>Tells the page whether this edition may edit.</summary>
    private void ApplyReadOnly()
    {
        if (HasPageFunction("setReadOnly"))
            Call("setReadOnly", EditionRules.ReadOnly(Edition.IsPro));
    }

    /// <summary>True for a usage message, whose counts are recorded; a failure the
    /// message reports is passed on without consuming the message.</summary>
    private static bool OnUsageMessage(JsonElement m)
    {
        // Usage messages are recorded and consumed, so the dispatcher stops there.
        if (PageMessage.Type(m) == "usage")
        {
            foreach (var (operation, name, value) in UsageStats.Counts(m))
                Telemetry.Count(operation, name, value, true);
            return true;
        }
        // Any other message may carry a failure, which is reported to telemetry. The method still
        // returns false, so the same message continues to its normal handler.
        if (UsageStats.Failure(m) is { } failure)
            ReportFailure(failure.Item1, failure.Item2);
        return false;
    }

    /// <summary>An operation the person asked for failed; allow-listed operation and
    /// reason only, never names, words, paths or any error text.</summary>
    internal static void ReportFailure(string operation, string reason)
    {
        // Nothing is captured when UsageStats.Properties yields null, which keeps any text outside
        // its allowed set out of telemetry.
        if (UsageStats.Properties(operation, reason) is { } properties)
            Telemetry.Capture("operation_failed", properties);
    }

    /// <summary>
    /// Reduces an exception to a reason through UsageStats.Reason before the allow-list check.
    /// </summary>
    internal static void ReportFailure(string operation, Exception error)
    {
        ReportFailure(operation, UsageStats.Reason(error));
    }

    /// <summary>
    /// Reduces message text to a reason the same way, so raw text is never captured.
    /// </summary>
    internal static void ReportFailureMessage(string operation, string message)
    {
        ReportFailure(operation, UsageStats.Reason(message));
    }

    void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any source not starting with ResourceBase, compared case-insensitively,
        // are ignored.
        if (!e.Source.StartsWith(ResourceBase, StringComparison.OrdinalIgnoreCase)) return;
        JsonDocument parsed;
        try
        {
            // Text that isn't valid JSON is dropped without a reply.
            parsed = JsonDocument.Parse(e.WebMessageAsJson);
        }
        catch (JsonException)
        {
            return;
        }
        // The JsonDocument is disposed when dispatch returns. Handlers queued with BeginInvoke
        // therefore get values parsed out beforehand, never the JsonElement itself.
        using (parsed)
        {
            var message = parsed.RootElement;
            // Usage, Alt-wheel and split-intercepted messages are handled before the crash log
            // notes the type and before the switch.
            if (OnUsageMessage(message)) return;
            if (PageMessage.Type(message) == "wheelWithAlt")
            {
                OnWheelWithAlt();
                return;
            }
            if (SplitIntercept(sender, message)) return;
            CrashLog.NotePageMessage(PageMessage.Type(message));
            // Types the switch doesn't list are ignored.
            switch (PageMessage.Type(message))
            {
                case "ready": OnPageReady(); break;
                case "tipWanted":
                case "tourEvent":
                case "tipDone": OnTipMessage(PageMessage.Type(message), message); break;
                case "stencil":
                    // Parsed now, while the document is alive; the stamp library reloads on the UI
                    // queue after Stencils.Mine is set.
                    var stencil = Stencils.Parse(message);
                    BeginInvoke(() =>
                    {
                        Stencils.Mine = stencil;
                        LoadStampLibraryAsync();
                    });
                    break;
                case "stencilNote":
                    var stencilNote = Stencils.ParseNote(message);
                    BeginInvoke(() => ShowStencilNote(stencilNote));
                    break;
                case "page": OnPageShown(PageMessage.Page(message)); break;
                case "siteItemAt":
                    var at = SiteItemAt.Parse(message);
                    BeginInvoke(() => InsertSiteItem(at));
                    break;
                case "photosDropped":
                    var dropped = PhotosDropped.Parse(message);
                    BeginInvoke(() => PlacePhotos(dropped));
                    break;
                // Bench messages do nothing unless benchmarking is enabled.
                case "benchSheet": if (Bench.Enabled) OnBenchSheet(message); break;
                case "bench": if (Bench.Enabled) OnBenchDone(); break;
                case "view": OnView(PageMessage.Num(message, "zoom")); break;
                case "selection": OnSelection(PageMessage.Selection(message)); break;
                case "markups": OnMarkups(PageMessage.Markups(message)); break;
                case "sequenceGap": OnSequenceGap(SequenceGap.Parse(message)); break;
                // Both handlers get the tool name, the ortho-pick handler first.
                case "tool":
                    OnOrthoPickTool(PageMessage.Str(message, "name"));
                    OnToolChanged(PageMessage.Str(message, "name"));
                    break;
                case "editing": OnPageEditing(message); break;
                case "typedLength": OnTypedLength(PageMessage.TypedLength(message)); break;
                case "form": OnFormMessage(FormMessage.Parse(message)); break;
                case "formField": OnFormFieldMessage(FormFieldMessage.Parse(message)); break;
                case "formAlert":
                    var formAlert = FormAlertMessage.Parse(message);
                    // The alert is queued so it isn't shown inside the message handler.
                    BeginInvoke(() => Alert.Show(this, formAlert.Message,
                        Edition.DisplayName, MessageBoxButtons.OK,
                        MessageBoxIcon.Information));
                    break;
                case "textSelection": OnTextSelection(PageMessage.TextSelection(message)); break;
                case "calibrate":
                    var calibrate = PageMessage.Calibrate(message);
                    BeginInvoke(() => OnCalibrate(calibrate));
                    break;
                case "measure": ScheduleModelRefresh(); break;
                case "cutout":
                    var cutout = Cutouts.Parse(message);
                    BeginInvoke(() => OnCutout(cutout));
                    break;
                case "offset":
                    var offset = OffsetResult.Parse(message);
                    // An offset result is acted on only when it carries refused text.
                    if (offset.RefusedText.Length > 0)
                        BeginInvoke(() => OnOffsetResult(offset));
                    break;
                case "trace": OnTraceMessage(TraceState.Parse(message)); break;
                case "traceClip": OnTraceClip(TraceClipResult.Parse(message)); break;
                case "ruler": OnRulerMessage(message); break;
                case "drafting": OnDraftingMessage(message); break;
                case "copyText": OnCopyTextMessage(message); break;
                case "context": OnContext(SplitContextRequest(PageMessage.Context(message))); break;
                case "openLink": OnOpenLink(message); break;
                case "saved":
                    var saved = SaveMessages.Saved(message);
                    OnSaved(saved.Dirty, saved.Compacted);
                    break;
                case "autosaveFailed": OnAutosaveFailed(SaveMessages.AutosaveFailed(message)); break;
                case "protected": OnProtected(SaveMessages.Protected(message)); break;
                case "saveFailed":
                    var exportFailed = PageMessage.SaveFailed(message);
                    // "export", "extract" and site-report failures go to OnExportFailed;
                    // markup-exchange export failures go to no handler here. Other failures are a
                    // signed-save refusal when SignedSave recognises one, otherwise an ordinary
                    // save failure.
                    if (exportFailed.Message == "export" || exportFailed.Message == "extract"
                        || SitePhotos.IsReportFailure(exportFailed.Message))
                        OnExportFailed(exportFailed.Status, null);
                    else if (!MarkupExchange.IsExportFailure(exportFailed.Message))
                    {
                        if (SignedSave.FromFailure(message) is { } refused)
                            OnSignedRefusal(refused);
                        else
                            OnSaveFailed(exportFailed.Status, exportFailed.Message);
                    }
                    break;
                case "textStyle": OnTextStyle(message); break;
                case "editText": OnEditText(message); break;
                case "ortho":
                    if (PenRules.OrthoFrom(message) is { } ortho)
                    {
                        // The flag is set only while AppSettings.Ortho is assigned, and the
                        // finally clears it even if the setter throws.
                        _orthoFromPage = true;
                        try { AppSettings.Ortho = ortho; } finally { _orthoFromPage = false; }
                    }
                    break;
                case "orthoAngle": OnOrthoAngle(message); break;
                case "orthoPick": OnOrthoPick(message); break;
                case "dynamicFill": OnDynamicFill(DynamicFillRules.Parse(message)); break;
                case "presentation": OnPresentation(message); break;
                case "exported":
                    // A client export uses the path CopyFromPage recorded for the most recent
                    // export.
                    if (ClientCopyPage.IsClientExport(message))
                        OnClientCopyExported(message, _exportedPath);
                    if (SitePhotos.IsReportExport(message))
                        OnSiteReportExported(SitePhotos.Report(message));
                    OnExported(PageMessage.Int(message, "bytes"));
                    // The completion event is sent only when the message names a non-empty kind,
                    // always with a file count of 1.
                    if (PageMessage.Str(message, "kind") is { Length: > 0 } exportKind)
                        Telemetry.Capture("export_completed", new Dictionary<string, object>
                        {
                            ["export_kind"] = exportKind,
                            ["file_count"] = 1,
                        });
                    break;
                case "markupsImported":
                    var imported = ImportReport.FromMessage(message);
                    BeginInvoke(() => OnMarkupImport(imported));
                    break;
                case "batchProgress": OnBatchProgress(BatchProgressMessage.Parse(message)); break;
                case "docToolsProgress":
                    OnDocToolsProgress(DocToolsProgressMessage.Parse(message));
                    break;
                case "cropDrawn": OnCropDrawn(message); break;
                case "snapshotCopied":
                    var snapshot = MarkupClipboard.ReadSnapshot(message);
                    BeginInvoke(() => CopyOutMarkupSnapshot(snapshot));
                    break;
                case "rasterizeRegion": OnRasterizeRegion(message); break;
                case "slowSheet": OnSlowSheet(message); break;
                case "ocrWanted": OnOcrWanted(OcrWanted.Parse(message)); break;
                case "ocrEdited": StoreOcrSidecarAsync(); break;
                case "printFailed":
                    OnPrintFailed(PageMessage.Int(message, "status"),
                        PageMessage.Str(message, "message"));
                    break;
                case "viewport":
                    var viewport = PageMessage.Viewport(message);
                    BeginInvoke(() => _region.Report(viewport));
                    break;
                case "autoLinked":
                    // An auto-link marks the document dirty and schedules a model read, as a
                    // measure does.
                    SetDirty(true);
                    ScheduleModelRefresh();
                    break;
                case "openFailed": OnOpenFailed(PageMessage.OpenFailed(message)); break;
                case "layers": OnLayers(PageMessage.Layers(message)); break;
                case "draftReview":
                    var draftLayer = PageMessage.Str(message, "layer");
                    BeginInvoke(() => OnDraftReview(draftLayer));
                    break;
                case "searchResults": OnSearchResults(PageMessage.SearchResults(message)); break;
                case "searchProgress":
                    OnSearchProgress(SearchProgressMessage.Parse(message));
                    break;
                case "visualSearchPicked":
                case "visualSearchProgress":
                    OnVisualSearchProgress(PageMessage.Type(message), message);
                    break;
                case "searchIndex": OnSearchIndex(SearchIndexMessage.Parse(message)); break;
                case "sheetLabels": OnSheetLabels(SheetNaming.ParseLabels(message)); break;
                case "thumbnail": OnThumbnail(PageMessage.Thumbnail(message)); break;
                case "compare":
                    OnCompare(CompareState.Parse(message));
                    break;
                case "compareProgress":
                    OnCompareProgress(CompareProgressMessage.Parse(message));
                    break;
                case "overlayProgress":
                    OnOverlayProgress(OverlayProgressMessage.Parse(message));
                    break;
                case "slipSheet": OnSlipSheeted(); break;
                case "pages": OnPagesChanged(PageOps.Parse(message)); break;
                case "outline": OnOutlineChanged(OutlineChanged.Parse(message)); break;
                case "syncStatus": OnSyncStatus(SyncMessages.Status(message)); break;
                case "syncPersist": OnSyncPersist(message); break;
                case "syncVersion": OnSyncVersion(SyncMessages.Version(message)); break;
                case "syncNotice": OnSyncNotice(SyncMessages.Notice(message)); break;
                case "projectTools": OnProjectTools(ProjectTools.Parse(message)); break;
                case "presence": OnPresence(message); break;
                // All link and space messages go to one handler along with their type.
                case "links": case "linkHover": case "linkDrawn": case "linkTarget":
                case "spaceAdded": case "linkSelection": case "spaces":
                case "linkEdit":
                    OnLinkMessage(PageMessage.Type(message), message);
                    break;
                case "shellAsync":
                    // Completes the shell call the page is answering.
                    _pageCalls.Complete(message);
                    break;
                case "mcpProgress": case "mcpLog":
                    // MCP messages are dropped when there is no host.
                    McpApp.Host?.PageMessage(PageMessage.Type(message), message);
                    break;
                case "log":
                    if (Bench.Enabled) Bench.Page(PageMessage.Str(message, "text"));
                    CrashLog.NotePageLog(PageMessage.Str(message, "text"));
                    break;
                case "shellToolKey": OnToolKey(PageMessage.Str(message, "tool")); break;
                case "shellDigitKey":
                    OnDigitKey(PageMessage.Int(message, "digit"),
                        PageMessage.Str(message, "tool"));
                    break;
                case "shellOpenFailed": OnOpenFailed(PageMessage.Str(message, "text")); break;
                case "shellSaveFailed":
                    OnSaveFailed(0, PageMessage.Str(message, "text"));
                    break;
                case "shellCopyFailed":
                    // A failed print copy is reported as a print failure. Any other failed copy is
                    // counted as an export failure, reduced to a reason, and shown with status 0.
                    if (PageMessage.Str(message, "fn") == "exportForPrint")
                        OnPrintFailed(0, PageMessage.Str(message, "text"));
                    else
                    {
                        ReportFailureMessage("export", PageMessage.Str(message, "text"));
                        OnExportFailed(0, PageMessage.Str(message, "text"));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Async void because the dispatcher calls it without awaiting. _ready is set first, because
    /// Call, ApplyAuthorAsync and SendOpen do nothing while it is false.
    /// </summary>
    async void OnPageReady()
    {
        _ready = true;
        _selectedText = "";
        ResetSetOpsForNewPage();
        // Runs first, since later steps check HasPageFunction, which depends on the set this
        // fills.
        await DetectPageFunctionsAsync();
        await AnnounceModelDeltasAsync();
        await DetectRedactionFeaturesAsync();
        await DetectSequenceFeaturesAsync();
        await DetectLinkFeaturesAsync();
        await DetectTraceFeaturesAsync();
        ResetScaleRuler();
        ResetDraftingAids();
        await DetectLayersFeaturesAsync();
        await DetectSheetIndexFeaturesAsync();
        await DetectSetCheckFeaturesAsync();
        ApplyReadOnly();
        PushAutosave();
        PushStageInsets();
        await ApplyAuthorAsync();
        ApplyDefaultScale();
        ApplyDefaultDepth();
        ApplySnap();
        ApplyFillGap();
        ApplyPenOptions();
        PushEditingOptions();
        PushWheelMode();
        PushTouchPlacing();
        PushOcrAuto();
        ApplyPresenceVisibility();
        ApplyInvertDrawing();
        PushStencils();
        LoadStampLibraryAsync();
        // Compare state, the form and the tool are reset for the freshly loaded page before the
        // open is sent.
        _compare = null;
        ResetForm();
        UpdateCommands();
        _tool = "select";
        UpdateToolButtons();
        // SendOpen comes after every setting has been pushed, so the document opens with them in
        // place.
        SendOpen();
        RunPendingJoin();
    }

    void OnOpenFailed(string reason)
    {
        // Only the first failure per open is reported, and only while a document is set; SendOpen
        // clears _openError for the next open.
        if (_openError is not null || _docId is null) return;
        // An empty reason falls back to a generic message.
        _openError = reason.Length > 0 ? reason
            : "The file isn't a PDF JalneTro can read.";
        _awaitingFirstPage = false;
        FinishLoadWait(false);
        UpdateStatusBar();
        // The message and name are copied now, so the queued alert shows them as they were at the
        // failure.
        var message = _openError;
        var name = DisplayName;
        BeginInvoke(() =>
        {
            if (IsDisposed) return;
            Alert.Show(this, $"\"{name}\" couldn't be opened.\n\n{message}",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    /// <summary>A link to a file opens that file at its page; otherwise the link's
    /// address is opened.</summary>
    void OnOpenLink(JsonElement m)
    {
        var link = PageMessage.Link(m);
        // A file link wins over an address; a link with neither does nothing.
        if (link.File.Length > 0)
            BeginInvoke(() => OpenLinkedFileAsync(link.File, link.FilePage));
        else if (link.Href.Length > 0)
            BeginInvoke(() => OpenLinkAddress(link.Href));
    }

    /// <summary>Offers the page to push model deltas; whether it took the offer decides
    /// how the model is read.</summary>
    private async Task AnnounceModelDeltasAsync()
    {
        // Deltas are offered only to a page with getModelDelta. If setShellCapabilities is absent,
        // the script yields an empty string for ModelPush.Took to judge.
        var took = HasPageFunction("getModelDelta");
        if (took)
            took = ModelPush.Took(Js.DecodeString(await ExecAsync(
                "(window.allelin && typeof window.allelin.setShellCapabilities === 'function') ? window.allelin.setShellCapabilities({ modelDeltas: true, chunkedLoad: true }) : ''")));
        _pushedDeltas = took;
        // Any delta queued for the previous page is discarded.
        _pendingPush = null;
    }

    /// <summary>Applies a delta the page pushed with a markup change; false when it
    /// can't be applied and the model has to be read instead.</summary>
    private bool TryApplyPushedDelta(MarkupsChanged change)
    {
        // Returning false tells the caller to read the model instead: deltas not agreed, an empty
        // delta, page not ready, or no document.
        if (!_pushedDeltas || change.Delta.Length == 0 || !_ready || _docId is null)
            return false;
        ModelDelta delta;
        try
        {
            // Push may replace _model through the ref. A malformed or inapplicable delta returns
            // false instead of throwing.
            delta = DocumentModel.Push(ref _model, change.Delta);
        }
        catch (Exception error) when (error is FormatException or InvalidOperationException)
        {
            return false;
        }
        if (delta is null) return false;
        // The model is now current, so a scheduled read is cancelled.
        _modelTimer.Stop();
        // Bumping the version makes a read already in flight see a mismatch; OvertakenByPush then
        // returns true for it.
        _pushedVersion = ++_modelVersion;
        var first = _pendingPush is null;
        // Deltas arriving before the queued callback runs are chained with Then. For example,
        // three pushes in one burst give one OnModelChanged with their combined delta.
        _pendingPush = _pendingPush?.Then(delta) ?? delta;
        if (first)
            BeginInvoke(() =>
            {
                // The pending delta is taken and cleared before handling, so a push during
                // OnModelChanged queues a new callback.
                var pending = _pendingPush;
                _pendingPush = null;
                if (pending is not null && !IsDisposed)
                    OnModelChanged(pending);
            });
        return true;
    }

    private void ScheduleModelRefresh()
    {
        _modelTimer.Stop();
        // Each call restarts the timer, so a burst of changes gives one read. The wait is 60 ms
        // when a delta read is possible, otherwise 300 ms.
        _modelTimer.Interval = _model.Rev.HasValue && HasPageFunction("getModelDelta") ? 60 : 300;
        _modelTimer.Start();
    }

    /// <summary>Reads the model from the page, as a delta where it can; false when the
    /// read failed or was overtaken by a newer one.</summary>
    private async Task<bool> RefreshModelAsync()
    {
        if (!_ready || _docId is null) return false;
        // The version taken here is compared after each await to detect newer reads or pushes.
        var version = ++_modelVersion;
        var rev = _model.Rev;
        var delta = rev.HasValue && HasPageFunction("getModelDelta");
        // A delta from the model's revision is read when one is known and supported; otherwise the
        // whole model is read.
        var json = Js.DecodeString(await ExecAsync(ModelRead(delta ? rev : null)));
        if (json is null || IsDisposed) return false;
        // A push that landed meanwhile already updated the model, so the result is true. A newer
        // read gives false, and this result is thrown away.
        if (version != _modelVersion) return OvertakenByPush();
        ModelDelta change = null;
        try
        {
            if (delta)
            {
                change = _model.ApplyDelta(json);
                // A delta that can't be applied falls back to a full read, with the same overtaken
                // check. The change stays null after a full read.
                if (change is null)
                {
                    json = Js.DecodeString(await ExecAsync(ModelRead(null)));
                    if (json is null || IsDisposed) return false;
                    if (version != _modelVersion) return OvertakenByPush();
                    _model = DocumentModel.Parse(json);
                }
            }
            else _model = DocumentModel.Parse(json);
        }
        catch (FormatException)
        {
            // Only FormatException is caught here; the model is left as it was.
            return false;
        }
        OnModelChanged(change);
        return true;
    }

    /// <summary>
    /// True when the latest version number came from a pushed delta rather than another read.
    /// </summary>
    private bool OvertakenByPush() => _pushedVersion == _modelVersion;

    private string ModelRead(long? rev)
    {
        var hasDelta = HasPageFunction("getModelDelta");
        // With a revision and support, a delta since that revision is read. Without support, or
        // when deltas weren't agreed, the whole model is read. Otherwise getModelDelta is called
        // with -1.
        if (hasDelta && rev.HasValue)
            return Js.Value("getModelDelta", rev);
        if (!hasDelta || !_pushedDeltas)
            return Js.Value("getModel");
        return Js.Value("getModelDelta", -1L);
    }

    private void OnModelChanged(ModelDelta change = null)
    {
        // Sheets, thumbnails, lists, inspector, commands, status, search and compare are refreshed
        // in this order; FinishChunkedLoad runs last.
        RebuildSheets(true);
        RequestThumbnailsOnce();
        NoteRecentModel();
        RefreshList(false, change);
        UpdateInspector();
        UpdateEditOpsCommands();
        UpdateStatusBar();
        RefreshModelSearch();
        UpdateCompareCommands();
        FinishChunkedLoad();
    }

    /// <summary>Edits copies of the given markups and sends them to the page.</summary>
    private async Task EditMarkupsAsync(IEnumerable<string> ids, Action<JsonObject> edit)
    {
        // The ids are listed once, so a lazy sequence is enumerated only here. Nothing is sent for
        // an empty list, a page that isn't ready, or an edition that isn't Pro.
        var wanted = ids.ToList();
        if (!_ready || wanted.Count == 0 || !Edition.IsPro) return;
        var current = false;
        // Up to three reads are tried, stopping at the first success.
        for (var attempt = 0; attempt < 3 && !current; attempt++)
            current = await RefreshModelAsync();
        // If every read failed, editing goes ahead only when pushed deltas are keeping the model
        // current.
        if (!current && !_pushedDeltas) return;
        var now = DateTimeOffset.UtcNow;
        var edits = new JsonArray();
        foreach (var id in wanted)
        {
            // Ids missing from the model are skipped. Each markup is deep-cloned so the edit never
            // changes _model, and every edit gets the same timestamp.
            if (_model.Find(id) is not { } markup) continue;
            var copy = (JsonObject)markup.DeepClone();
            edit(copy);
            edits.Add(Markup.Put(copy, now));
        }
        // The page is called only when at least one markup was found.
        if (edits.Count > 0)
            await ExecAsync(Js.Call(EditsFunction, edits));
    }

    /// <summary>
    /// Pages without applyEdits fall back to applyOps.
    /// </summary>
    private string EditsFunction => HasPageFunction("applyEdits") ? "applyEdits" : "applyOps";
}
