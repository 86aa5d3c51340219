/*
 * Runs the document commands for digital signing, listing signatures, combining files, reducing
 * file size and adding or removing headers and footers, and loads documents into this window. Each
 * command asks the page for its work through PageAsync and wraps the call in host dialogs, alerts
 * and settings. The _signing and _docToolsBusy flags are set before the page call and cleared in
 * finally blocks, then UpdateCommands refreshes the menus. File URLs handed to the page come from
 * _docs registrations, which are removed once the call ends. Commands that rewrite the file on
 * disk finish by reloading it through LoadDocument.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Asks the page whether it can sign and for the selected picture, lets the user choose an
    /// identity and options, then has the page sign while _signer supplies CMS signatures from the
    /// chosen certificate. On success the file is reloaded from disk.
    /// </summary>
    private async Task SignDigitallyAsync()
    {
        // The _signing check stops a second signing from starting while one is still running.
        if (!RequirePro() || !_ready || _docId is null || _path is null || _signing) return;
        var file = Path.GetFileName(_path);
        // The script always returns a two-item array of status JSON and picture. When the
        // signature helper is missing, it builds a not-ok status with its own reason, so
        // ParsePrepare sees the same shape either way.
        var prepare = await PageAsync(
            "const d = window.allelin.digitalSignatures; if (!d) return [JSON.stringify({ ok: false, reason: \"This drawing view can't sign documents.\" }), null]; return [d.canSign(), d.selectedPicture(ids)];",
            DigitalSignPage.PrepareArgs(_selection));
        // The form may have closed during the await, so the method stops here rather than showing
        // dialogs on a disposed window.
        if (IsDisposed) return;
        JsonObject status;
        JsonObject? picture;
        // A failed page call is turned into a status object that carries the error as its reason,
        // so the single check below handles both kinds of failure.
        if (!prepare.Ok)
        {
            status = new JsonObject { ["reason"] = prepare.Error };
            picture = null;
        }
        else (status, picture) = DigitalSignPage.ParsePrepare(prepare.Value);
        if (!DigitalSignPage.Ok(status))
        {
            Alert.Show(this, DigitalSignText.CantSignTitle(file) + "\n\n" + DigitalSignPage.Reason(status, "The document isn't ready."),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Each saved tool chest signature becomes a pair of its name and the text of its preset's
        // "image" markup, or null when it has no preset.
        var saved = Signatures.Saved(AppSettings.ToolChestEntries)
            .Select(e => (e.Item2.Name, e.Item2.Preset is { } preset ? Markup.Text(preset, "image") : null))
            .ToList();
        // This is true only when status holds a boolean "signed" that is true. A missing,
        // non-boolean or false value all give false.
        var signed = status["signed"] is JsonValue value && value.TryGetValue<bool>(out var isSigned) && isSigned;
        SigningIdentity identity;
        SignOptions options;
        using (var dialog = new SignDigitallyForm(DigitalSign.Identities(null), picture, signed,
            AppSettings.DigitalSignOptions, saved, _pageIndex))
        {
            // Cancelling, or closing the dialog without an identity, ends the command with nothing
            // changed.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Identity is not { } chosen) return;
            identity = chosen;
            options = dialog.Options;
            // The remembered options are stored before signing is attempted, so they are kept even
            // if the signing then fails.
            AppSettings.DigitalSignOptions = dialog.Remembered;
        }
        if (IsDisposed) return;
        _signing = true;
        UpdateCommands();
        (bool Ok, string Message) outcome;
        try
        {
            // The delegate lives only for this page call. The finally block clears it, so no later
            // call can sign with this certificate.
            _signer = data => DigitalSign.CreateCms(data, identity.Certificate);
            // The sign call uses DigitalSignPage.SignTimeout instead of the default timeout.
            outcome = DigitalSignPage.ParseSign(await PageAsync("return await window.allelin.digitalSignatures.sign(options);",
                DigitalSignPage.SignArgs(options, identity.Name), DigitalSignPage.SignTimeout));
        }
        finally
        {
            _signer = null;
            _signing = false;
            if (!IsDisposed) UpdateCommands();
        }
        if (IsDisposed) return;
        if (!outcome.Ok)
        {
            // A failed sign is reported and the user is told the file on disk is unchanged.
            ReportFailureMessage("sign", outcome.Message);
            Alert.Show(this, DigitalSignText.FailedTitle(file) + "\n\n" + outcome.Message + "\n\nThe file on disk has not been changed.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Only the chosen appearance and lock setting go into the telemetry event.
        Telemetry.Capture("digital_signature_created", new Dictionary<string, object>
        {
            ["appearance"] = options.Appearance,
            ["locked"] = options.Lock
        });
        if (_path is null) return;
        // Marking the document clean first lets LoadDocument treat the outgoing document as
        // closing clean before it reloads the signed file from the same path.
        SetDirty(false);
        RememberFileState();
        LoadDocument(_path);
    }
    /// <summary>
    /// Gets the signature list from the page, then verifies it against the bytes on disk and shows
    /// the report. Either failure is shown as a report with no signatures and an error message.
    /// </summary>
    private async Task ShowDigitalSignaturesAsync()
    {
        if (!_ready || _docId is null || _path is not { } path) return;
        var result = await PageAsync(
            "const d = window.allelin.digitalSignatures; return d ? d.list() : JSON.stringify({ signatures: [], docMDP: null });",
            new JsonObject());
        if (IsDisposed) return;
        JsonObject report;
        if (!result.Ok)
            report = new JsonObject { ["signatures"] = new JsonArray(), ["error"] = result.Error };
        else
        {
            var list = DigitalSign.Parse(result.Value);
            // The read and the verification run off the UI thread on the path captured at entry,
            // so later changes to _path don't affect them.
            report = await Task.Run<JsonObject>(() =>
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Only I/O and access errors become an error report; any other exception
                    // passes through.
                    return new JsonObject { ["signatures"] = new JsonArray(), ["error"] = e.Message };
                }
                return DigitalSign.VerifyAll(bytes, list, null);
            });
        }
        if (IsDisposed) return;
        using var dialog = new SignaturesForm(report);
        dialog.ShowDialog(this);
    }
    /// <summary>
    /// These items go into the File menu. UpdateDocToolsCommands reads the stored fields, so they
    /// must be built before it runs.
    /// </summary>
    private void AddDocToolsFileItems(ToolStripMenuItem file)
    {
        _combineItem = Item("Com&bine Files…", Keys.None, (_, _) => CombineFilesAsync());
        _reduceItem = Item("Reduce File Si&ze…", Keys.None, (_, _) => ReduceFileSizeAsync());
        file.DropDownItems.Add(_combineItem);
        file.DropDownItems.Add(_reduceItem);
        file.DropDownItems.Add(new ToolStripSeparator());
    }
    private ToolStripMenuItem BuildDocumentMenu()
    {
        var document = new ToolStripMenuItem("&Document");
        // The doubled ampersand shows a literal "&" in the menu text.
        _headersItem = Item("&Headers && Footers…", Keys.None, (_, _) => HeadersFootersAsync());
        _removeHeadersItem = Item("&Remove Headers && Footers", Keys.None, (_, _) => RemoveHeadersFootersAsync());
        document.DropDownItems.Add(_headersItem);
        document.DropDownItems.Add(_removeHeadersItem);
        document.DropDown.ShowItemToolTips = true;
        return document;
    }
    /// <summary>
    /// Each item's enabled state comes from DocToolsMenu for the current edition, readiness,
    /// document and path. Every item is also disabled while a document tool is running.
    /// </summary>
    private void UpdateDocToolsCommands()
    {
        var pro = Edition.IsPro;
        var doc = _docId is not null;
        void Set(ToolStripMenuItem item, DocToolsItem which)
        {
            item.Enabled = DocToolsMenu.Enabled(which, pro, _ready, doc, _path is not null) && !_docToolsBusy;
            item.ToolTipText = DocToolsMenu.Tooltip(pro);
        }
        Set(_combineItem, DocToolsItem.Combine);
        Set(_reduceItem, DocToolsItem.Reduce);
        Set(_headersItem, DocToolsItem.Headers);
        Set(_removeHeadersItem, DocToolsItem.RemoveHeaders);
        UpdatePdfACommand();
        UpdateRasterizeCommand();
    }
    private void OnDocToolsProgress(DocToolsProgressMessage p)
    {
        _docToolsProgress?.Update(PageToolsProgress.Adapt(p));
    }
    /// <summary>
    /// Opens a progress dialog whose cancel button runs cancelScript. _docToolsProgress is set so
    /// that OnDocToolsProgress forwards page updates to it.
    /// </summary>
    private async Task<PageCallResult> PageWithProgressAsync(string verb, string cancelScript, string body, JsonObject args, IWin32Window? owner = null)
    {
        using var progress = new DocToolsProgressDialog(verb, () => ExecAsync(cancelScript));
        try
        {
            _docToolsProgress = progress;
            var run = PageAsync(body, args, DocToolsPage.Timeout);
            // The dialog appears only if the call takes longer than 250 ms. A job that finishes in
            // 100 ms shows nothing, while a 3-second job shows the dialog from 250 ms until it
            // ends.
            await Task.WhenAny(run, Task.Delay(250));
            if (!run.IsCompleted && !IsDisposed) progress.Run(owner ?? this, run);
            // Awaiting the task again returns its result, or rethrows its exception once the modal
            // dialog has closed.
            return await run;
        }
        finally { _docToolsProgress = null; }
    }
    private async Task CombineFilesAsync()
    {
        if (!RequirePro() || !_ready || _docToolsBusy) return;
        // The current set folder's files are offered only while a set folder is open; otherwise
        // the list is empty.
        var folder = _setFolder is not null ? _setFiles.Select(f => f.Path).ToList() : [];
        string target;
        CombineOptions options;
        List<string> files;
        using (var dialog = new CombineDialog(CombineList.Initial(_path, folder), folder,
            DocToolsSettings.Shared.Combine, _path is not null ? Path.GetDirectoryName(_path) : null,
            CombineOpenDocs()))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Target is not { } chosen) return;
            target = chosen;
            options = dialog.Options;
            files = dialog.Files.ToList();
        }
        if (IsDisposed) return;
        _docToolsBusy = true;
        UpdateCommands();
        var ids = new List<string>();
        try
        {
            // The output is registered first so the page can write to its DocumentBase URL. Each
            // source is registered as CombineArgs maps it, and every collected id is unregistered
            // in finally.
            var output = _docs.Register(target);
            ids.Add(output);
            var args = DocToolsPage.CombineArgs(files, file =>
            {
                var id = _docs.Register(file);
                ids.Add(id);
                return DocumentBase + id;
            }, options.ForPage(DocumentBase + output));
            // _copyError is cleared so that only an error from this run is shown, and it takes
            // precedence over the page's error text.
            _copyError = null;
            var result = await PageWithProgressAsync("Combining", "window.allelin.combine.cancel(); 0",
                "return await window.allelin.combine.run(sources, options);", args);
            if (IsDisposed) return;
            if (!result.Ok)
            {
                Alert.Show(this, "Couldn't combine the files\n\n" + (_copyError ?? result.Error),
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var parsed = CombineResult.Parse(result.Value);
            // A cancelled combine ends quietly, with no message.
            if (parsed.Cancelled) return;
            if (options.OpenAfter) OpenPath(target);
            else Alert.Show(this, CombineResult.DoneTitle(files.Count) + "\n\n" + parsed.DoneBody(Path.GetFileName(target)),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            foreach (var id in ids) _docs.Unregister(id);
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }
    /// <summary>
    /// Gives the combine dialog callbacks that look across all windows on demand. Unsaved files are
    /// dirty windows that weren't opened from a picture.
    /// </summary>
    private CombineOpenDocs CombineOpenDocs() => new(
        OpenFiles: () => Windows().Select(f => f.DocumentPath).OfType<string>().ToList(),
        UnsavedFiles: () => Windows().Where(f => f._dirty && f._picturePath is null)
            .Select(f => f.DocumentPath).OfType<string>().ToList(),
        SaveIfUnsavedAsync: async files =>
        {
            foreach (var file in files)
                foreach (var f in Windows().Where(c => SamePath(c.DocumentPath, file) && c._dirty).ToList())
                    if (!await f.SaveAsync() || f._dirty) return false;
            return true;
        });
    private async Task ReduceFileSizeAsync()
    {
        if (!RequirePro() || !_ready || _docId is null || _path is not { } path || _docToolsBusy) return;
        // If the size can't be read, the model gets 0 bytes.
        long bytes = 0;
        try { bytes = new FileInfo(path).Length; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var model = new ReduceModel(DocToolsSettings.Shared.Reduce, bytes, true);
        // ReduceReplaceAsync sets this flag. The reload waits until the reduce dialog has closed,
        // and runs only if the replace succeeded.
        _reopenAfterReduce = false;
        using (var dialog = new ReduceDialog(model, path,
            (owner, options) => PageWithProgressAsync("Reducing", "window.allelin.optimize.cancel(); 0",
                "return await window.allelin.optimize.run(options);", DocToolsPage.ReduceRunArgs(options), owner),
            ReduceSaveAsAsync, ReduceReplaceAsync))
            dialog.ShowDialog(this);
        if (!_reopenAfterReduce || IsDisposed || _path is null) return;
        _reopenAfterReduce = false;
        SetDirty(false);
        RememberFileState();
        LoadDocument(_path);
    }
    /// <summary>
    /// Writes the reduced result to a file the user chooses, then selects it in Explorer. Returns
    /// whether the file was written.
    /// </summary>
    private async Task<bool> ReduceSaveAsAsync(IWin32Window owner)
    {
        if (_path is not { } original || _docId is null) return false;
        using var dialog = new SaveFileDialog
        {
            Title = "Save the reduced file",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = ReducePlan.SaveAsName(original),
            InitialDirectory = Path.GetDirectoryName(original) ?? "",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf"
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        // The extension is added here as well, since the chosen name may lack ".pdf".
        var target = CombineList.WithPdfExtension(dialog.FileName);
        // Choosing the open document itself switches to the replace flow, with its confirmation.
        if (ReducePlan.For(original, SafeWriter.WasBackedUp(original)).IsDocument(target))
            return await ReduceReplaceAsync(owner);
        // A target that is already open in a window is refused.
        if (_context.WindowFor(target) is not null)
        {
            Alert.Show(owner, "Choose another name\n\n" + Redaction.CopyNameProblem(target, original, _ => true),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        // The target is registered only for the duration of the write, so the page can reach it by
        // URL.
        var id = _docs.Register(target);
        _copyError = null;
        PageCallResult result;
        try
        {
            result = await PageAsync("return await window.allelin.optimize.write(url);",
                DocToolsPage.ReduceWriteArgs(DocumentBase + id), DocToolsPage.Timeout);
        }
        finally { _docs.Unregister(id); }
        if (IsDisposed) return false;
        if (!result.Ok)
        {
            Alert.Show(owner, "Couldn't write the reduced file\n\n" + (_copyError ?? result.Error),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // A failure to start Explorer is ignored; the file has already been written.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{target}\"") { UseShellExecute = true }); }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
        return true;
    }
    /// <summary>
    /// Confirms replacing the open file, then has the page write the reduced result with a null URL
    /// instead of a registered target.
    /// </summary>
    private async Task<bool> ReduceReplaceAsync(IWin32Window owner)
    {
        if (_path is not { } path || _docId is null) return false;
        var plan = ReducePlan.For(path, SafeWriter.WasBackedUp(path));
        var replace = new TaskDialogButton("Replace", true, true);
        var cancel = new TaskDialogButton("Cancel", true, true);
        // Cancel is the default button, so pressing Enter doesn't replace the file.
        var dialog = new TaskDialogPage
        {
            Caption = Edition.DisplayName, Heading = plan.Title, Text = plan.Body,
            Icon = TaskDialogIcon.Warning, Buttons = { replace, cancel }, DefaultButton = cancel,
            AllowCancel = true
        };
        if (Alert.ShowDialog(owner, dialog) != replace) return false;
        _copyError = null;
        var result = await PageAsync("return await window.allelin.optimize.write(url);",
            DocToolsPage.ReduceWriteArgs(null), DocToolsPage.Timeout);
        if (IsDisposed) return false;
        if (!result.Ok)
        {
            Alert.Show(owner, "Couldn't replace the file\n\n" + (_copyError ?? result.Error),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // The reload is left to ReduceFileSizeAsync, which runs it after the reduce dialog closes.
        _reopenAfterReduce = true;
        return true;
    }
    private async Task HeadersFootersAsync()
    {
        if (!RequirePro() || !_ready || _docId is null || _path is null || _docToolsBusy) return;
        var defaults = DocToolsSettings.Shared.Headers;
        // When the saved defaults are empty, they are filled with starter content before the
        // dialog opens.
        if (defaults.IsEmpty) defaults.FillStarter(onlyEmpty: false);
        // Each preview runs ensureLabels first when the page has it, and uses its own preview
        // timeout.
        using var dialog = new HeadersDialog(defaults, PageTotal, json =>
            PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.headers.preview(spec, width);",
                DocToolsPage.PreviewArgs(json), DocToolsText.PreviewTimeout));
        if (dialog.ShowDialog(this) != DialogResult.OK || IsDisposed) return;
        _docToolsBusy = true;
        UpdateCommands();
        try
        {
            var result = await PageAsync(
                "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.headers.apply(spec);",
                DocToolsPage.HeadersArgs(dialog.Spec.ToJson(PageTotal)), DocToolsPage.Timeout);
            if (IsDisposed) return;
            if (!result.Ok)
                Alert.Show(this, "Couldn't add the headers and footers\n\n" + result.Error,
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }
    /// <summary>
    /// Unlike the other tools, this one does not set _docToolsBusy while the page call runs.
    /// </summary>
    private async Task RemoveHeadersFootersAsync()
    {
        if (!RequirePro() || !_ready || _docId is null || _docToolsBusy) return;
        var result = await PageAsync("return await window.allelin.headers.remove();",
            new JsonObject(), DocToolsPage.Timeout);
        if (IsDisposed) return;
        if (!result.Ok)
        {
            Alert.Show(this, "Couldn't remove the headers and footers\n\n" + result.Error,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A successful call that removed nothing gets an information message instead of passing
        // silently.
        if (HeadersRemoved.Parse(result.Value).None)
            Alert.Show(this, "No headers or footers\n\nThis document has no headers or footers that Allelin PDF added.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    /// <summary>
    /// Resets all per-document state and registers the new path, then either offers autosave
    /// recovery or sends the open to the page. Pictures are first converted and opened under an
    /// untitled path.
    /// </summary>
    private void LoadDocument(string path, bool offerRecovery = true)
    {
        string? picturePath = null, pictureMime = null;
        JsonObject? pictureOpen = null;
        if (PictureDocs.IsPicture(path))
        {
            switch (PreparePicture(path))
            {
                // A readable picture keeps its full path and open JSON. The document takes an
                // untitled path and recovery is turned off.
                case (var mime, var json):
                    (picturePath, pictureMime, pictureOpen) = (Path.GetFullPath(path), mime, json);
                    path = PictureDocs.UntitledPath(picturePath, null);
                    offerRecovery = false;
                    break;
                default:
                    AppSettings.RemoveRecent(path);  // gone or broken: out of Recent
                    ReportFailure("open", "damaged");
                    ShowAlert(PictureDocs.UnreadableTitle(path),
                        "It can't be read as a picture (JPEG, PNG or TIFF).", TaskDialogIcon.Warning);
                    return;
            }
        }
        // The outgoing path and whether it was clean are captured before the state below is reset.
        var leaving = _path;
        var closingClean = !_dirty;
        SplitDocumentLoading();
        if (_docId is not null) _docs.Unregister(_docId);
        DropSources();
        ClearThumbnails();
        ClearOutline();
        SyncReset();
        _path = Path.GetFullPath(path);
        RefreshCloudOrigin(true);
        _cloudNote = "";
        // The previous file's autosave is discarded only when that file was clean and differs from
        // the new one, so reloading the same file keeps it.
        if (leaving is not null && closingClean && !AppSettings.SamePath(leaving, _path)) DiscardAutosave(leaving);
        ResetRecovery();
        // Pictures are registered with their MIME type; other files by path alone.
        _docId = pictureMime is not null
            ? _docs.RegisterPicture(_path, pictureMime)
            : _docs.Register(_path);
        _picturePath = picturePath;
        _pictureOpen = pictureOpen;
        _model = DocumentModel.Empty;
        _scalePrompt.Reset();
        // The version is bumped so that work tied to the old model can be told apart from new
        // work.
        _modelVersion++;
        _selection = [];
        _pageIndex = _pageCount = 0;
        _pageLabel = "";
        _layers = [];
        _openError = null;
        ResetSearchForNewDocument();
        SetDirty(false);             // a document just opened has nothing to save yet
        RebuildSheets(false);
        UpdateTitle();
        UpdateCommands();
        UpdateStatusBar();
        if (_setFolder is not null) ShowCurrentSetFile();
        // Recovery is offered only when saving is allowed and the store has a recoverable autosave
        // for this path. Otherwise the document opens directly.
        if (offerRecovery && Allowed(Command.Save) &&
            AutosaveStore.Shared.Recoverable(_path) is var (autosave, savedAt))
            BeginRecovery(autosave, savedAt);
        else
            SendOpen();
        NoteDocumentOpened();
    }
    private void OnOpen(object? sender, EventArgs e)
    {
        using var dialog = Program.MakeOpenDocumentDialog();
        if (_path is not null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Each chosen file goes through OpenPath, so a multi-select can open several windows.
        foreach (var path in dialog.FileNames) OpenPath(path);
    }
    /// <summary>
    /// Loads into this window only when it has no document and no other window already shows the
    /// file. Otherwise the context opens it in another window or finds the one that already shows
    /// it.
    /// </summary>
    private void OpenPath(string path)
    {
        if (_path is null && _context.WindowFor(path) is null)
        {
            // Only this branch adds the file to the recent list here.
            AppSettings.AddRecent(path);
            LoadDocument(path);
            return;
        }
        _context.OpenWindow(path);
    }
}
