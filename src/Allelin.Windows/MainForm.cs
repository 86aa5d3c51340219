/*
 * Adds Pro context-menu items and the Send to Client flow, and connects this form to cloud
 * storage. The menu items and the client copy act through the page script: small calls go through
 * ExecAsync once `_ready`, and results come back through PageAsync. StartCloud configures the
 * shared accounts and cache that every cloud flow reads through CloudReady. The open, open-set and
 * recent-restore flows download through CloudFlows and then open the local copy with OpenPath or
 * OpenSetAsync. Saves reach UploadToCloudAsync through CloudAfterSave; it runs one upload at a
 * time using `_cloudUploading`, `_cloudUploadAgain` and `_cloudUpload`, while `_cloudOrigin` and
 * `_cloudNote` feed the title badge and the status bar.
 */
using System.Drawing.Printing;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Must run before any cloud flow, since CloudReady fails until both shared objects exist. The
    /// timer fires once after CloudPruneDelay. It builds the set of open documents on the UI
    /// thread, where form state is read, and hands only that finished set to a thread-pool task for
    /// the cache prune.
    /// </summary>
    public static void StartCloud(MultiWindowContext context)
    {
        CloudAccounts.Configure(new WindowsCloudTokenStore());
        CloudCache.Configure(WindowsCloudCache.Root);
        var prune = new System.Windows.Forms.Timer { Interval = (int)CloudPruneDelay.TotalMilliseconds };
        prune.Tick += (_, _) =>
        {
            // Stopping and disposing on the first tick makes this a one-shot timer, so the prune
            // happens once per start.
            prune.Stop();
            prune.Dispose();
            // Windows of the context and any other open MainForm may overlap; the set removes
            // duplicates. OfType<string> drops documents with no path, and
            // CloudOrigins.PathComparer decides when two full paths count as the same file.
            var paths = context.Windows.Where(w => !w.IsDisposed).Select(w => w.DocumentPath)
                .Concat(Application.OpenForms.OfType<MainForm>().Select(w => w.DocumentPath))
                .OfType<string>()
                .Select(Path.GetFullPath).ToHashSet(CloudOrigins.PathComparer);
            Task.Run(() =>
            {
                // The predicate is true exactly for cache paths an open window shows. Prune is
                // skipped when no cache is configured, and IO or permission errors are swallowed
                // so a locked file doesn't surface on the background thread.
                try { CloudCache.Shared?.Prune(p => paths.Contains(Path.GetFullPath(p))); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            });
        };
        prune.Start();
    }

    /// <summary>
    /// Adds nothing unless the context request carries a callout and the edition is Pro. The click
    /// handlers capture this request's callout, so they act on the callout under the pointer when
    /// the menu opened.
    /// </summary>
    private void AddCalloutItems(ContextMenuStrip menu, ContextRequest request)
    {
        var callout = request.Callout;
        if (callout is null || !Edition.IsPro) return;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Add Lea&der", null,
            (_, _) => AddLeader(callout.Id))
        {
            Enabled = callout.CanAdd, ToolTipText =
            "Add another leader to the selected callout: its tip follows the pointer, click what it points at (Esc cancels)",
        });
        // Passes the callout's Leader index with its id, so the page removes the leader the menu
        // was opened over. The item is disabled when CanDelete is false.
        menu.Items.Add(new ToolStripMenuItem("Delete Lead&er", null,
            (_, _) => DeleteLeader(callout.Id, callout.Leader))
        {
            Enabled = callout.CanDelete, ToolTipText =
            "Remove the leader under the pointer (a callout keeps at least one)",
        });
    }

    private void AddLeader(string? id)
    {
        // Ignored until the page is ready. The trailing "; 0" makes the script's completion value
        // the number 0 instead of whatever the page call returns.
        if (_ready) ExecAsync("window.allelin." + CalloutLeaders.AddCall(id) + "; 0");
    }

    /// <summary>
    /// Passes no id, leaving the choice of callout to the call that CalloutLeaders.AddCall builds.
    /// </summary>
    internal void PaletteAddLeader() => AddLeader(null);

    private void DeleteLeader(string? id, int index)
    {
        if (_ready) ExecAsync("window.allelin." + CalloutLeaders.DeleteCall(id, index) + "; 0");
    }

    private void AddCountItems(ContextMenuStrip menu, ContextRequest request)
    {
        var count = request.Count;
        // Same gating as the callout items: only a Pro edition, and only when the request carries
        // a count.
        if (count is null || !Edition.IsPro) return;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Add to Cou&nt", null,
            (_, _) => AddToCount(count.Id))
        {
            Enabled = count.CanAdd, ToolTipText =
            "Click more points onto this count with the Count tool (choose another tool to stop)",
        });
    }

    private void AddLabelItems(ContextMenuStrip menu, ContextRequest request)
    {
        // Also needs the "reset-label" edit operation to exist. The item is enabled only when the
        // label can reset and the page defines that operation's function.
        if (request.Label is not { } label || !Edition.IsPro
            || EditOps.Find("reset-label") is not { } reset) return;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Reset &Label Position", null,
            (_, _) => RunEditCommand(reset))
        {
            Enabled = label.CanReset && HasPageFunction(reset.Function),
            ToolTipText = "Put the measurement's value back in its usual place (drag the value, or its round grip, to move it)",
        });
    }

    private void AddToCount(string? id)
    {
        // Builds the page call with Counts.ResumeCall, using the same ready guard and "; 0" result
        // as the leader calls.
        if (_ready) ExecAsync("window.allelin." + Counts.ResumeCall(id) + "; 0");
    }

    /// <summary>
    /// Keeps the item in `_clientCopyItem`. The click discards the task from SendToClientAsync, so
    /// errors are reported inside that method.
    /// </summary>
    private void AddClientCopyFileItem(ToolStripMenuItem file) =>
        file.DropDownItems.Add(_clientCopyItem = Gate(
            Doc(Feature(Item("Send to &Client…", Keys.None,
                (_, _) => _ = SendToClientAsync()), "clientCopy.export")), Command.SendToClient));

    /// <summary>
    /// File → Send to Client… ⊕: flatten this document into a PDF copy for a client, with
    /// the options chosen in the dialog. The original stays here, unflattened and still editable.
    /// </summary>
    private async Task SendToClientAsync()
    {
        // Captures `_path` once so every later step uses the same document, even across the
        // awaits.
        var path = _path;
        if (path is null || _docId is null || !Allowed(Command.SendToClient)
            || !HasPageFunction("clientCopy.export")) return;

        // Asks the page for a summary of the document. When the page has no clientCopy object or
        // the call fails, the dialog gets ClientCopySummary.Empty instead.
        var probe = await PageAsync(
            "return window.allelin.clientCopy ? JSON.parse(window.allelin.clientCopy.summary()) : null;",
            new JsonObject(), null);
        // The form can close while the page call is pending; nothing touches it afterwards.
        if (IsDisposed) return;

        ClientCopyOptions options;
        using (var dialog = new ClientCopyDialog(
            probe.Ok ? ClientCopySummary.Parse(probe.Value) : ClientCopySummary.Empty,
            DocToolsSettings.Shared.ClientCopy))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            options = dialog.Options;
        }
        // The chosen options are stored before the save dialog, so they persist even if the user
        // then cancels the file choice.
        DocToolsSettings.Shared.ClientCopy = options;

        using var save = new SaveFileDialog
        {
            Title = "Send to Client", Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = ClientCopyText.FileName(path),
            InitialDirectory = Path.GetDirectoryName(path),
            OverwritePrompt = true,
        };
        // `_docId` is checked again because the modal dialog gives the document time to close.
        if (save.ShowDialog(this) != DialogResult.OK || IsDisposed || _docId is null) return;
        // The copy may not overwrite this document or any file open in another window. The user is
        // told and must choose another name.
        if (AppSettings.SamePath(save.FileName, path)
            || _context.WindowFor(save.FileName) is not null)
        {
            Alert.Show(this,
                $"\"{Path.GetFileName(save.FileName)}\" is open. Choose another name for the copy.",
                Edition.DisplayName);
            return;
        }

        // The export target is registered and the previous export's result fields are cleared
        // before the page starts, so only this run's outcome lands in them.
        _docs.SetExportTarget(_docId, save.FileName, density: false);
        _exportedPath = null;
        _copyError = null;
        var exporting = PageAsync("return await window.allelin.clientCopy.export(options);",
            ClientCopyPage.ExportArgs(options), ClientCopyPage.Timeout);
        // The busy dialog is shown only when the export hasn't already finished by the time it is
        // checked.
        if (!exporting.IsCompleted) BusyDialog.Run(this, "Making the client copy…", exporting);
        var result = await exporting;
        if (IsDisposed) return;
        // Only failures are handled here; the success alert comes from OnClientCopyExported.
        if (!result.Ok)
        {
            ReportFailureMessage("export", result.Error);
            Alert.Show(this, "Couldn't make the client copy\n\n" + result.Error,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Reads the kept, left and flattened counts from the page's report. No alert is shown when the
    /// target has no file name. BeginInvoke puts the alert on the UI thread, and disposal is
    /// checked there, at the time the alert would show.
    /// </summary>
    private void OnClientCopyExported(JsonElement m, string? target)
    {
        var (kept, left, flattened) = ClientCopyPage.Report(m);
        var file = Path.GetFileName(target ?? "");
        if (file.Length == 0) return;
        BeginInvoke(() =>
        {
            if (!IsDisposed)
                Alert.Show(this, "Saved for the client\n\n" + ClientCopyText.DoneBody(
                    file, kept, left, flattened), Edition.DisplayName);
        });
    }

    // File → Open from Cloud… and Open Set from Cloud….
    private void AddCloudOpenItems(ToolStripMenuItem file)
    {
        _cloudOpenItem = Item("Open from Cloud…", Keys.None, (_, _) => _ = OpenFromCloudAsync());
        _cloudOpenSetItem = Item("Open Set from Cloud…", Keys.None,
            (_, _) => _ = OpenSetFromCloudAsync());
        file.DropDownItems.Add(_cloudOpenItem);
        file.DropDownItems.Add(_cloudOpenSetItem);
    }

    // File → Save to Cloud…: an explicit upload beside the quiet ones saving already makes.
    private void AddCloudSaveItem(ToolStripMenuItem file) => file.DropDownItems.Add(
        _cloudSaveItem = Gate(Doc(Item("Save to Cloud…", Keys.None, (_, _) => _ = SaveToCloudAsync())),
            Command.SaveToCloud));

    /// <summary>
    /// The null-forgiving reads let callers use the out values directly once this returns true.
    /// When it returns false, either value may be null and must not be used.
    /// </summary>
    private static bool CloudReady(out CloudAccounts accounts, out CloudCache cache)
    {
        accounts = CloudAccounts.Shared!;
        cache = CloudCache.Shared!;
        return accounts is not null && cache is not null;
    }

    // Re-reads the open document's cloud origin; when it was just opened, records the time too.
    private void RefreshCloudOrigin(bool opened = false)
    {
        var path = _path;
        // Null for a document with no path or when no cache is configured. With opened set, Update
        // stamps OpenedAt in UTC and returns the updated origin; otherwise the stored origin is
        // only read.
        _cloudOrigin = path is null || CloudCache.Shared is not { } cache
            ? null
            : opened
                ? cache.Origins.Update(path, o => o with { OpenedAt = DateTimeOffset.UtcNow })
                : cache.Origins.Origin(path);
    }

    /// <summary>
    /// The title's badge while an upload of the cloud document is still pending.
    /// </summary>
    private string CloudTitleBadge => _cloudOrigin?.PendingUpload == true ? " · not uploaded" : "";

    /// <summary>
    /// The tab's tooltip: where a cloud document comes from, otherwise the local file's place.
    /// </summary>
    public string TabTooltip => _cloudOrigin is { } origin
        ? origin.Where
        : TabText.Tooltip(DocumentPath);

    private void ShowCloudNote(string? note)
    {
        // The form may already be gone when a background flow finishes. The flows pass "" to clear
        // the note once they are done.
        if (IsDisposed) return;
        _cloudNote = note;
        UpdateStatusBar();
    }

    /// <summary>
    /// Returns quietly when the cloud isn't configured or the picker yields no file.
    /// </summary>
    private async Task OpenFromCloudAsync()
    {
        if (!CloudReady(out var accounts, out var cache)) return;
        if (CloudPickerForm.Run(this, CloudPickerMode.Open) is not { } pick
            || pick.File is not { } item) return;
        var local = CloudFlows.LocalPath(cache, pick.Account, item);
        // Computes the file's local cache path first; if a window already shows that path, that
        // window is brought forward instead of downloading again.
        if (_context.WindowFor(local) is { } already)
        {
            already.Activate();
            return;
        }

        // The provider's name, for the notes and the failure alert.
        var name = pick.Account.ProviderName;

        using var cts = new CancellationTokenSource();
        // A progress sheet appears only above 20,000,000 bytes. A 25 MB file gets the sheet with
        // its Cancel; a 5 MB file shows only the status note.
        var sheet = item.Size > 20_000_000
            ? new CloudProgressDialog("Open from Cloud", CloudWords.DownloadingFile(item.Name, 1, 1), cts)
            : null;
        var reporter = new Progress<CloudProgress>(p =>
        {
            // The fraction is Done/Total, so 5,000,000 of 20,000,000 bytes gives 0.25. It is null
            // when the total is unknown or zero, which avoids a division by zero.
            var fraction = p.Bytes.Total is { } total && total > 0
                ? (double)p.Bytes.Done / total
                : (double?)null;
            sheet?.Show(CloudWords.DownloadingFile(item.Name, 1, 1), fraction);
            ShowCloudNote(CloudWords.Downloading(name, fraction));
        });
        Task<string> open;
        ShowCloudNote(CloudWords.Downloading(name));
        open = CloudFlows.OpenFileAsync(accounts, cache, pick.Account, item, reporter, cts.Token);
        // Run is given the download task, and the using disposes the sheet as soon as Run returns.
        if (sheet is not null) using (sheet) sheet.Run(this, open);
        try
        {
            // Awaiting rethrows any download failure. The catch turns it into a CloudException and
            // stays silent for a cancellation.
            var opened = await open;
            ShowCloudNote("");
            Telemetry.Count("cloud", "opened_" + pick.Account.ProviderId);
            OpenPath(opened);
        }
        catch (Exception ex)
        {
            var error = CloudException.From(ex);
            ShowCloudNote("");
            if (error.Kind != CloudErrorKind.Cancelled)
                ShowAlert(CloudWords.CouldNotOpen(item.Name, name), error.Message,
                    TaskDialogIcon.Warning);
        }
    }

    private async Task OpenSetFromCloudAsync()
    {
        if (!CloudReady(out var accounts, out var cache)) return;
        // Returns when the picker is dismissed. No folder-level check is made before the save
        // prompt.
        if (CloudPickerForm.Run(this, CloudPickerMode.OpenSet) is not { } pick) return;
        // The current document is replaced, so the switch is asked for and saved first.
        if (!await SaveBeforeSwitchingAsync()) return;
        var name = pick.Account.ProviderName;

        using var cts = new CancellationTokenSource();
        using var sheet = new CloudProgressDialog("Open Set from Cloud",
            CloudWords.Downloading(name), cts);
        // Overall progress counts finished files plus the current file's share. File 3 of 4, half
        // downloaded, gives ((3−1)+0.5)/4 = 0.625. The fraction is null when Count is zero or
        // less.
        var reporter = new Progress<CloudSetProgress>(p => sheet.Show(
            CloudWords.DownloadingFile(p.Name, p.Index, p.Count),
            p.Count <= 0 ? null
                : ((p.Index - 1) + (p.Bytes.Total is { } total && total > 0
                    ? (double)p.Bytes.Done / total : 0)) / p.Count));
        var import = CloudFlows.OpenSetAsync(accounts, cache, pick.Account, pick.Folder,
            pick.Listing, reporter, cts.Token);
        // Unlike a single file, a set always shows the sheet, whatever its size.
        sheet.Run(this, import);
        CloudSetResult result;
        try { result = await import; }
        catch (Exception ex)
        {
            var error = CloudException.From(ex);
            if (error.Kind != CloudErrorKind.Cancelled)
                ShowAlert(CloudWords.CouldNotOpenSet(name), error.Message, TaskDialogIcon.Warning);
            return;
        }
        // Zero files after a cancelled download produces no alert; only a completed listing with
        // no PDFs gets the information message.
        if (result.Files == 0)
        {
            // A cancelled download is not an empty folder.
            if (!result.Cancelled)
                ShowAlert("No PDFs in this folder", pick.Folder.Name, TaskDialogIcon.Information);
            return;
        }
        Telemetry.Count("cloud", "set_opened_" + pick.Account.ProviderId);
        // Opens the downloaded set by its local folder.
        await OpenSetAsync(result.Folder);
    }

    /// <summary>
    /// A recent entry held in the cloud cache reopens from its cached copy, downloaded again
    /// first when that copy is gone.
    /// </summary>
    private bool RestoreCloudRecent(string path)
    {
        // Returns false for paths with no cloud origin, so the caller can treat the entry as a
        // plain recent file. True means a restore has started, not that it has finished. The task
        // isn't awaited, so its outcome shows only through the note, OpenPath or an alert.
        if (!CloudReady(out var accounts, out var cache)
            || cache.Origins.Origin(path) is not { } origin) return false;
        RestoreCloudRecentAsync(accounts, cache, path, origin);
        return true;
    }

    private async Task RestoreCloudRecentAsync(CloudAccounts accounts, CloudCache cache,
        string path, CloudOrigin origin)
    {
        ShowCloudNote(CloudWords.Downloading(origin.ProviderName));
        try
        {
            // No progress bar here; the note carries the wait.
            var restored = await CloudFlows.RestoreAsync(accounts, cache, path, CancellationToken.None);
            ShowCloudNote("");
            // RestoreAsync returning false is treated as signed out: the cached copy is gone and
            // can't be fetched, so the user is asked to sign in.
            if (restored)
            {
                OpenPath(path);
                return;
            }
            ShowAlert(CloudWords.SignInToOpen(origin.ProviderName),
                "The copy on this computer was removed. It downloads again once you sign in.",
                TaskDialogIcon.Information);
        }
        catch (Exception ex)
        {
            ShowCloudNote("");
            ShowAlert(CloudWords.CouldNotOpen(Path.GetFileName(path), origin.ProviderName),
                CloudException.From(ex).Message, TaskDialogIcon.Warning);
        }
    }

    /// <summary>
    /// After a cloud-origin document's save: the upload beside the local write, announced by
    /// the notice.
    /// </summary>
    private void CloudAfterSave()
    {
        // The origin and title are refreshed before the upload starts, so the title reflects the
        // saved state at once. Only cloud-origin documents with the command allowed upload. The
        // upload runs unawaited.
        RefreshCloudOrigin();
        UpdateTitle();
        if (_cloudOrigin is null || !Allowed(Command.SaveToCloud)) return;
        _ = UploadToCloudAsync(force: false);
    }

    /// <summary>
    /// Whether the open cloud document is, once this returns, exactly the copy the provider
    /// holds. At most one upload runs; a save made while it runs announces the document
    /// changed again, and the worker takes one more pass then.
    /// </summary>
    private async Task<bool> UploadToCloudAsync(bool force)
    {
        if (!CloudReady(out var accounts, out var cache)) return false;
        if (_path is not { } path) return false;
        // While a pass runs, a second caller only sets the again flag and waits on the shared
        // completion source. Saves B and C, made during upload A, both set the flag; one extra
        // pass then covers both, and each of them receives that last pass's result.
        if (_cloudUploading)
        {
            _cloudUploadAgain = true;
            return _cloudUpload is not null && await _cloudUpload.Task;
        }

        _cloudUploading = true;
        // RunContinuationsAsynchronously keeps waiting callers from resuming inline inside
        // TrySetResult in the finally block.
        var done = _cloudUpload = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var ok = false;
        try
        {
            ok = await UploadOnceAsync(accounts, cache, path, force);
            // Extra passes stop once the form is disposed or a different document is open. Only
            // the first pass can be forced.
            while (_cloudUploadAgain && !IsDisposed && _path == path)
            {
                _cloudUploadAgain = false;
                ok = await UploadOnceAsync(accounts, cache, path, force: false);
            }
        }
        finally
        {
            // The state is reset and the waiters are completed even when a pass throws, so later
            // saves can start a new upload and no waiter hangs.
            _cloudUploading = false;
            _cloudUploadAgain = false;
            _cloudUpload = null;
            done.TrySetResult(ok);
        }
        return ok;
    }

    // One pass: upload the open cloud document once. Every failure leaves a notice and the
    // document still saved on this device.
    private async Task<bool> UploadOnceAsync(CloudAccounts accounts, CloudCache cache,
        string path, bool force)
    {
        // A document that no longer has an origin isn't uploaded.
        if (cache.Origins.Origin(path) is not { } origin) return false;
        var name = origin.ProviderName;
        long size = 0;
        // The size is read only to choose the sheet and the first note. An unreadable file leaves
        // 0, so no sheet appears.
        try { size = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        using var cts = new CancellationTokenSource();
        // Uses the same 20,000,000-byte threshold for a progress sheet as opening.
        var sheet = size > 20_000_000
            ? new CloudProgressDialog("Save to Cloud", CloudWords.Uploading(name, 0, size), cts)
            : null;
        var reporter = new Progress<CloudProgress>(p =>
        {
            var fraction = p.Bytes.Total is { } total && total > 0
                ? (double)p.Bytes.Done / total : (double?)null;
            sheet?.Show(CloudWords.Uploading(name, p.Bytes.Done, p.Bytes.Total), fraction);
            ShowCloudNote(CloudWords.Uploading(name, p.Bytes.Done, p.Bytes.Total));
        });
        ShowCloudNote(CloudWords.Uploading(name, 0, size));
        var upload = CloudFlows.UploadAsync(accounts, cache, path, force, reporter, cts.Token);
        RefreshCloudOrigin();
        UpdateTitle();            // the badge appears with the upload
        if (sheet is not null) using (sheet) sheet.Run(this, upload);
        CloudUploadResult result;
        try { result = await upload; }
        catch (Exception ex) { result = new CloudUploadResult(CloudUploadOutcome.Failed, origin, CloudException.From(ex).Message); }
        // After disposal no UI is shown; the caller learns only whether the file was uploaded.
        if (IsDisposed) return result.Outcome == CloudUploadOutcome.Uploaded;
        RefreshCloudOrigin();
        UpdateTitle();
        // The origin is re-read before branching so the badge matches the result. Retries below
        // call this method recursively while `_cloudUploading` is still set, so saves made during
        // these dialogs still queue one more pass.
        switch (result.Outcome)
        {
            case CloudUploadOutcome.Uploaded:
                ShowCloudNote(CloudWords.Saved(name, DateTimeOffset.Now));
                Telemetry.Count("cloud", "uploaded_" + CloudProviders.Id(origin.Provider));
                return true;
            case CloudUploadOutcome.Conflict:
            {
                ShowCloudNote(CloudWords.NotUploaded(name, CloudWords.Error(CloudErrorKind.Conflict, "", 0, 0)));
                var overwrite = new TaskDialogButton("Upload Anyway", allowCloseDialog: true);
                var keepCopy = new TaskDialogButton("Save a Copy Locally…", allowCloseDialog: true);
                var pick = Alert.ShowDialog(this, new TaskDialogPage
                {
                    Caption = Edition.DisplayName,
                    Heading = CloudWords.Conflict(origin.Name, name),
                    Text = "Upload Anyway adds yours as a new version; theirs stays in the version history.",
                    Icon = TaskDialogIcon.Warning,
                    Buttons = { TaskDialogButton.Cancel, keepCopy, overwrite },
                    DefaultButton = overwrite,
                });
                // Upload Anyway retries with force true. Cancel and Save a Copy Locally both
                // return false.
                if (pick == overwrite) return await UploadOnceAsync(accounts, cache, path, force: true);
                if (pick == keepCopy) SaveCloudCopyLocally();
                return false;
            }
            case CloudUploadOutcome.SignedOut:
            {
                ShowCloudNote(CloudWords.NotUploaded(name, CloudWords.SignInToUpload(name)));
                var signIn = new TaskDialogButton("Sign In…", allowCloseDialog: true);
                var saveCopy = new TaskDialogButton("Save a Copy Locally…", allowCloseDialog: true);
                var pick = Alert.ShowDialog(this, new TaskDialogPage
                {
                    Caption = Edition.DisplayName,
                    Heading = CloudWords.SignInToUpload(name),
                    Text = "The document is saved on this computer. It uploads once you sign in again.",
                    Icon = TaskDialogIcon.Information,
                    Buttons = { TaskDialogButton.Cancel, saveCopy, signIn },
                    DefaultButton = signIn,
                });
                if (pick == signIn)
                {
                    bool added = false;
                    // The callback sets added only when an account is added, and the upload is
                    // retried only in that case. The retry keeps this pass's force value.
                    CloudAccountsForm.ShowFor(this, _ => added = true, origin.Provider);
                    if (added) return await UploadOnceAsync(accounts, cache, path, force);
                }
                else if (pick == saveCopy) SaveCloudCopyLocally();
                return false;
            }
            case CloudUploadOutcome.Failed:
            {
                ShowCloudNote(CloudWords.NotUploaded(name, result.Reason!));
                // A cancellation is recognised by its message text; it updates the note but shows
                // no dialog.
                if (result.Reason == CloudWords.Error(CloudErrorKind.Cancelled, "", 0, 0)) return false;
                var retry = new TaskDialogButton("Try Again", allowCloseDialog: true);
                var saveLocal = new TaskDialogButton("Save a Copy Locally…", allowCloseDialog: true);
                var pick = Alert.ShowDialog(this, new TaskDialogPage
                {
                    Caption = Edition.DisplayName,
                    Heading = CloudWords.UploadFailed(name),
                    Text = result.Reason + "\n\nYour changes are saved on this device. The next Save tries the upload again.",
                    Icon = TaskDialogIcon.Warning,
                    Buttons = { TaskDialogButton.OK, saveLocal, retry },
                    DefaultButton = retry,
                });
                // Try Again retries recursively and returns that attempt's result.
                if (pick == retry) return await UploadOnceAsync(accounts, cache, path, force);
                if (pick == saveLocal) SaveCloudCopyLocally();
                return false;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// "Save a Copy Locally…": a plain copy of the cached document that leaves it a cloud
    /// document.
    /// </summary>
    private void SaveCloudCopyLocally()
    {
        // Copies the cached file to a place the user picks. `_path` and the origin stay as they
        // are, so the open document is still the cloud one. Overwrite is allowed because the
        // dialog has already asked, and IO or permission errors become an alert described by
        // SafeWriter.
        if (_path is not { } path) return;
        using var save = new SaveFileDialog
        {
            Title = "Save a Copy Locally…".TrimEnd('…'),
            Filter = "PDF drawings (*.pdf)|*.pdf",
            FileName = DisplayName,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        try { File.Copy(path, save.FileName, overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowAlert(SaveTexts.CouldntSave(Path.GetFileName(save.FileName)),
                SafeWriter.Describe(ex, save.FileName), TaskDialogIcon.Warning);
        }
    }
}
