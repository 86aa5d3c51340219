/*
 * Handles the main window's recent-documents menu, its reactions to page and markup events from
 * the viewer, saving and reverting, markup copy, cut and paste, and sheet scales. A save is
 * tracked through the single `_saving` completion source: SaveAsync creates it, and FinishSave
 * (reached from OnSaved or OnSaveFailed) or TimeOutSaveAsync resolves and clears it. A markup load
 * either runs OnLoadedAsync at once or sets `_loadPending` and leaves the work to
 * FinishChunkedLoad, which also releases callers of WhenModelLoadedAsync. Most commands check
 * Allowed first and send their script through ExecAsync or Call.
 */
using System.Drawing.Printing;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Allelin;
internal sealed partial class MainForm : Form {
    /// <summary>
    /// Static, so it can be called without a window; it empties both the shared recents store and
    /// the list kept in AppSettings.
    /// </summary>
    internal static void ClearRecents() {
        RecentsStore.Shared.Clear();
        AppSettings.ClearRecent();
    }

    private ToolStripMenuItem BuildRecentMenu() {
        var recent = new ToolStripMenuItem("Open &Recent");
        ((ToolStripDropDown)recent.DropDown).ShowItemToolTips = true;
        // A placeholder shown until the first opening, when the handler disposes it along with
        // every other item and rebuilds the list.
        recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
        // Rebuilt each time the drop-down opens.
        recent.DropDownOpening += (_, _) => {
            // Copies the items to a list first, because disposing an item removes it from
            // DropDownItems, and the collection would otherwise change while it is being
            // enumerated.
            foreach (var old in recent.DropDownItems.Cast<ToolStripItem>().ToList()) old.Dispose();
            var items = RecentsStore.Shared.ShownItems;
            for (var i = 0; i < items.Count; i++) {
                var entry = items[i];
                // & marks Alt+digit, cycling 1…9,0 over the visible cards only.
                var card = new ToolStripMenuItem($"&{(i + 1) % 10} {RecentCard.MenuText(entry).Replace("&", "&&")}") {
                    ToolTipText = RecentCard.MenuTooltip(entry),
                };
                // `entry` is declared inside the loop body, so each click handler captures its own
                // item.
                card.Click += (_, _) => OpenRecent(entry);
                recent.DropDownItems.Add(card);
            }
            if (items.Count == 0) recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
            recent.DropDownItems.Add(new ToolStripSeparator());
            // Clear Menu stays in the list but is disabled when there is nothing to clear.
            recent.DropDownItems.Add(new ToolStripMenuItem("&Clear Menu", null, (_, _) => ClearRecents()) { Enabled = items.Count > 0 });
        };
        return recent;
    }

    private void OpenRecent(RecentItem item) {
        // An item that isn't set goes through the path-only overload. A missing item is removed
        // before the alert; any other item is opened through the context, with this window as the
        // owner.
        if (!item.IsSet) { OpenRecent(item.Path); return; }
        if (!item.Exists) {
            RecentsStore.Shared.Remove(item);      // the list refreshes, then the message shows
            Alert.Show(this, RecentCard.MissingTitle(item) + ". " + RecentCard.MissingBody(item), Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }
        Telemetry.Count("recent", "opened", 1, true);
        _context.OpenFromWelcome(new[] { item.Path }, this);
    }

    private void OpenRecent(string path) {
        // The order of fallbacks: an existing file opens in this window; otherwise a cloud restore
        // is tried; only when both fail is the path dropped from AppSettings and the store, and
        // the user told.
        if (File.Exists(path)) { Telemetry.Count("recent", "opened", 1, true); OpenPath(path); return; }
        if (RestoreCloudRecent(path)) return;
        AppSettings.RemoveRecent(path);
        // The RecentItem is built only to carry the path into Remove. Its other fields are left at
        // defaults or null.
        RecentsStore.Shared.Remove(new RecentItem(path, false, default, null, null, null));
        Alert.Show(this, $"\"{Path.GetFileName(path)}\" can't be found. It may have been moved or deleted.", Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
    }

    private void OnPageShown(PageShown p) {
        bool countChanged = p.Count != _pageCount;
        _pageIndex = p.Index;
        _pageCount = p.Count;
        _pageLabel = p.Label;
        // The flag is cleared before the setup calls, so this block runs once per load and not on
        // later page changes.
        if (_awaitingFirstPage) {
            _awaitingFirstPage = false;
            Telemetry.DocumentOpened(p.Count, _path);
            RestoreFileState();
            FinishLoadWait(true);
            if (Bench.Enabled) BenchFirstSheet();
            RestoreSessionSplit();
            OnTourFirstPage();
        }
        // A change in page count needs the sheet list rebuilt; otherwise only the current sheet is
        // shown.
        if (countChanged) RebuildSheets(false); else ShowCurrentSheet();
        UpdateCommands(); UpdateStatusBar(); UpdateInspector();
    }

    private void OnMarkups(MarkupsChanged change) {
        SetDirty(change.Dirty);
        NotifyPanesShowingThis();
        // On "load", a delta that was applied means the rest arrives in chunks, so OnLoadedAsync
        // is left to FinishChunkedLoad; with no usable delta, it runs now. For other reasons, a
        // failed delta falls back to a full refresh.
        if (change.Reason == "load") {
            if (TryApplyPushedDelta(change)) _loadPending = true;  // finished once the chunked load ends
            else OnLoadedAsync();
        } else if (!TryApplyPushedDelta(change)) {
            // No usable push: fetch.
            ScheduleModelRefresh();
        }
        // This runs whatever path the delta took.
        if (change.Reason == "sequences") RefreshSequencesAsync();
    }

    private Task WhenModelLoadedAsync() {
        // Completes at once when no load is in progress; otherwise the task waits until
        // FinishChunkedLoad releases it.
        if (!_model.Loading.HasValue) return Task.CompletedTask;
        var waiter = new TaskCompletionSource();
        _modelLoadedWaiters.Add(waiter);
        return waiter.Task;
    }

    private void FinishChunkedLoad() {
        // Does nothing while `_model.Loading` still has a value, so the deferred work and the
        // waiters run only once the last chunk is in.
        if (_model.Loading.HasValue) return;
        if (_loadPending) {
            _loadPending = false;
            RefreshTotalsAsync();
            OnLoadedAsync();
        }
        if (_modelLoadedWaiters.Count == 0) return;
        // The list is copied and cleared before any result is set. The completion sources weren't
        // created with RunContinuationsAsynchronously, so a continuation may run inside
        // TrySetResult. A waiter it adds then stays for the next load and doesn't change the list
        // being iterated.
        var waiters = _modelLoadedWaiters.ToList();
        _modelLoadedWaiters.Clear();
        foreach (var waiter in waiters) waiter.TrySetResult();
    }

    private async Task OnLoadedAsync() {
        // The model is refreshed before the save log's baseline is set, so a later diff counts
        // only changes made after loading. The outline loads before the search is rerun. The calls
        // that aren't awaited run alongside the rest.
        await RefreshModelAsync();
        _saveLog.SetBaseline(_model);
        RefreshCompactPlanAsync();
        await LoadOutlineAsync();
        RerunSearchAfterLoad();
        await RefreshLayersAsync();
        SyncAutoConnect();
        RunAfterOpen();
    }

    private void RestoreFileState() {
        // Returns unless there is a path and a stored (page, zoom) pair.
        if (_path == null || AppSettings.FileState(_path) is not var (page, zoom)) return;
        var init = new StringBuilder();
        // A page or zoom of zero or less is skipped. When neither is set, nothing is executed.
        if (page > 0) init.Append(Js.Statement("goTo", page));
        if (zoom > 0) init.Append(Js.Statement("zoomTo", zoom));
        if (init.Length > 0) ExecAsync(init.Append(" 0").ToString());
    }

    private void RememberFileState() {
        // Saves only once a zoom is known. RestoreFileState reads the pair back when a document
        // shows its first page.
        if (_path != null && _zoom > 0) AppSettings.SetFileState(_path, _pageIndex, _zoom);
    }

    private Task<bool> SaveAsync(string? target = null) {
        if (!_ready || _docId == null || !Allowed(Command.Save)) return Task.FromResult(false);
        // A second call during a save shares the first save's task, even if it names a different
        // target.
        if (_saving != null) return _saving.Task;                // one save at a time
        // A picture opened directly has no PDF to write over: the first Save goes
        // through Save As.
        if (target == null && _picturePath != null) {
            target = PickSaveAsPath();
            if (target == null) return Task.FromResult(false);
        }
        // RunContinuationsAsynchronously keeps awaiting code from running inside FinishSave's or
        // TimeOutSaveAsync's TrySetResult. The same instance goes to the field and the local, and
        // TimeOutSaveAsync compares against it.
        var saving = _saving = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        BeginSaveAsync(saving, target);
        return saving.Task;
    }

    // If the save never comes back, unblock callers. A completed
    // TCS ignores the late resolution.
    private async Task TimeOutSaveAsync(TaskCompletionSource<bool> saving) {
        // If FinishSave has already run, `_saving` no longer refers to this instance, and the
        // check below returns.
        await Task.Delay(SaveTimeout);
        // A different TCS: a newer save owns the slot now.
        if (!ReferenceEquals(_saving, saving)) return;
        _saving = null;                                          // so a new Save isn't refused
        saving.TrySetResult(false);
    }

    private void FinishSave(bool saved) {
        // The slot is cleared before the result is set, so a new Save is accepted from then on. If
        // the slot is already empty, for example after a timeout, this does nothing.
        var waiter = _saving;
        _saving = null;
        waiter?.TrySetResult(saved);
    }

    private void SaveAs() {
        if (_docId == null || !Allowed(Command.SaveAs)) return;
        var target = PickSaveAsPath();
        // The returned task isn't awaited; the outcome reaches the user through OnSaved or
        // OnSaveFailed.
        if (target != null) SaveAsync(target);
    }

    // Null when the user cancels or picks a file another window has open.
    private string? PickSaveAsPath() {
        using var dialog = new SaveFileDialog {
            Title = "Save As",
            Filter = "PDF drawings (*.pdf)|*.pdf",
            FileName = DisplayName,                  // name only; the folder comes from InitialDirectory
            InitialDirectory = (_picturePath ?? _path) is { } name ? Path.GetDirectoryName(name) : null,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return null;
        var other = _context.WindowFor(dialog.FileName);
        // Picking the file this same window has open is allowed.
        if (other != null && !ReferenceEquals(other, this)) {
            Alert.Show(this, $"\"{Path.GetFileName(dialog.FileName)}\" is open in another window. Close it first.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return null;
        }
        return dialog.FileName;
    }

    private bool SaveAndWait() {
        var task = SaveAsync();
        // The task goes to BusyDialog.Run only when it hasn't already finished.
        if (!task.IsCompleted) BusyDialog.Run(this, "Saving…", task);
        // Only a task that completed successfully with true counts; a faulted, cancelled or
        // still-running task reports false.
        return task.IsCompletedSuccessfully && task.Result;
    }

    private void OnSaved(bool dirty = false, bool compacted = false) {
        SetDirty(dirty);
        OnSavedCompaction(compacted);
        if (_docId != null) _docs.ReleaseSource(_docId);    // the host may have re-read this file
        _recoveredOpen = false;                             // the drawing is now the user's real work
        // Waiters on SaveAsync are resolved only after the dirty flag, the compaction state and
        // the source release are updated. The follow-up steps after it aren't awaited.
        FinishSave(true);
        AppendSaveLogAsync();
        NoteSetFileSaved();
        StoreOcrSidecarAsync();
        CloudAfterSave();
    }

    private void OnSaveFailed(int status, string? text = null) {
        // A stored `_saveError` wins over the passed text, and it is consumed here so it can't
        // leak into the next failure.
        var reason = _saveError ?? text ?? "";
        _saveError = null;
        FinishSave(false);
        if (_docId != null) _docs.SetTarget(_docId, null);
        // One save alert at a time.
        var name = DisplayName;
        // The name is read before BeginInvoke, so the alert names the document as it was when the
        // save failed.
        BeginInvoke(() => {
            if (IsDisposed || _saveAlertOpen) return;
            _saveAlertOpen = true;
            // `_saveAlertOpen` drops any failure alert that arrives while one is showing. The
            // finally resets it even if ShowAlert throws.
            try { ShowAlert(SaveTexts.CouldntSave(name), SaveTexts.FailureBody(status, reason), TaskDialogIcon.Warning); }
            finally { _saveAlertOpen = false; }
        });
    }

    private async Task AppendSaveLogAsync() {
        // The model is refreshed first, so the diff against the baseline includes the markups just
        // saved.
        await RefreshModelAsync();
        if (_path == null) return;
        // IO and access errors are ignored, so a log that can't be written doesn't undo a
        // successful save.
        try { SaveLog.Append(_path, _saveLog.Diff(_model, AppSettings.Author, DateTimeOffset.UtcNow)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void Revert() {
        if (_path == null || !Allowed(Command.Revert)) return;
        // The confirmation is asked only when there are unsaved changes. Cancel leaves everything
        // as it is.
        if (_dirty && Alert.Show(this, $"Discard the markup changes made since \"{DisplayName}\" was last saved?", Edition.DisplayName,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) !=
            DialogResult.OK) return;
        // The page and zoom are stored before reloading, so RestoreFileState can put them back.
        RememberFileState();
        DiscardAutosave(_path);                          // don't let a pending write resurrect them at quit
        LoadDocument(_picturePath ?? _path, force: true);
    }

    // Copy/Cut go to the second viewer when it's the focused pane.
    private async Task<string> ClipboardCallAsync(string script) {
        // All three conditions must hold. Otherwise the script runs in the main viewer.
        var raw = _split.IsOpen && _split.SecondReady && _split.FocusedSecond
            ? await ExecOn(SecondCore!, script) : await ExecAsync(script);
        // A null decode becomes "", which PutMarkupsOnClipboard treats as nothing copied.
        return Js.DecodeString(raw) ?? "";
    }

    private async Task CopyAsync() => PutMarkupsOnClipboard(await ClipboardCallAsync(MarkupClipboard.CopyScript));

    private async Task CutAsync() {
        if (!Allowed(Command.Cut)) return;
        var text = await ClipboardCallAsync(MarkupClipboard.CutScript);
        PutMarkupsOnClipboard(text);
    }

    private static void PutMarkupsOnClipboard(string? text) {
        // Null or empty text only beeps, and the clipboard keeps whatever it held.
        if (text is not { Length: > 0 } clip) { System.Media.SystemSounds.Beep.Play(); return; }
        var data = new DataObject();
        data.SetData("Allelin.Markups", clip);
        // Passing true keeps the data on the clipboard after the app exits. A clipboard that can't
        // be opened throws ExternalException, which is ignored.
        try { Clipboard.SetDataObject(data, true); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    // The snapshot copy finished; the clipboard gets the markups JSON and, when
    // there is one, the picture.
    private void OnSnapshotCopied(SnapshotCopy copy) {
        if (IsDisposed) return;
        if (copy.Failed) {
            System.Media.SystemSounds.Beep.Play();
            ShowToolDefaultsNote("The snapshot couldn't be made. Try a smaller area.");
            return;
        }
        // No selection returns silently, unlike a failed snapshot, which beeps and shows a note.
        if (copy.Clip.Length == 0) return;  // no selection
        var data = new DataObject();
        // The markups for pasting here, the picture for anywhere else
        data.SetData("Allelin.Markups", copy.Clip);
        Bitmap? bitmap = null;
        if (copy.Png is { } png) {
            data.SetData("PNG", new MemoryStream(png));  // GDI+ reads a stream, not a byte[]
            try {
                using var stream = new MemoryStream(png);
                using var image = Image.FromStream(stream);
                // The decoded image is copied into a new Bitmap, because an image from
                // Image.FromStream needs its stream open, and that stream is disposed at the end
                // of this block.
                data.SetData(DataFormats.Bitmap, bitmap = new Bitmap(image));
            } catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException
                or System.Runtime.InteropServices.ExternalException) { }  // decode miss: the PNG+JSON still paste
        }
        // With copy set to true the data is handed to the system clipboard during this call, which
        // is why the bitmap can be disposed in the finally.
        try { Clipboard.SetDataObject(data, true); }
        catch (System.Runtime.InteropServices.ExternalException) { }  // Clipboard busy: the capture is lost, not the app
        finally { bitmap?.Dispose(); }
    }

    private static string? MarkupsOnClipboard() {
        try {
            var data = Clipboard.GetDataObject();
            // The private format is tried first, then plain Unicode text. Either way the text must
            // pass IsMarkups, or null is returned.
            var text = data?.GetData("Allelin.Markups") as string
                ?? (data?.GetDataPresent(DataFormats.UnicodeText) == true ? data.GetData(DataFormats.UnicodeText) as string : null);
            return MarkupClipboard.IsMarkups(text) ? text : null;
        } catch (System.Runtime.InteropServices.ExternalException) {
            // another app holds the Clipboard open
            return null;
        }
    }

    private async Task PasteAsync(PasteAt at = PasteAt.Pointer) {
        if (!_ready || _docId == null || !Allowed(Command.Paste)) return;
        var json = MarkupsOnClipboard();
        if (json == null) { System.Media.SystemSounds.Beep.Play(); return; }
        // The paste runs in whichever pane ClipboardCallAsync picks. A failed result beeps, but
        // its note may still be shown.
        var result = MarkupClipboard.ReadResult(await ClipboardCallAsync(MarkupClipboard.PasteScript(json, at)));
        if (!result.Ok) System.Media.SystemSounds.Beep.Play();
        var note = MarkupClipboard.Note(result);
        if (note != null) ShowToolDefaultsNote(note);
    }

    private Task DuplicateAsync() {
        if (Allowed(Command.Duplicate)) Call("duplicateSelection");
        return Task.CompletedTask;
    }

    private void SelectAllOnSheet() {
        // Selects, by id, every markup on the current sheet.
        Call("select", new JsonArray(_model.OnPage(_pageIndex).Select(m => (JsonNode)Markup.Id(m)).ToArray()));
    }

    private Task SetLockedAsync(bool locked) {
        if (!Allowed(locked ? Command.Lock : Command.Unlock)) return Task.CompletedTask;
        // Sets each selected markup's "locked" flag to the requested value.
        return EditMarkupsAsync(_selection, m => m["locked"] = locked);
    }

    // Reply … thread a comment onto the single selected markup.
    private async Task ReplyAsync() {
        if (_selection.Count == 0 || !Allowed(Command.Reply)) return;
        // Only the first selected markup receives the reply.
        var id = _selection[0];
        var subject = _model.Find(id) is { } m ? Markup.Subject(m) : "markup";
        // A cancelled or blank reply adds nothing.
        var text = InputDialog.Ask(this, "Reply", $"Reply to \"{subject}\":", "", true); if (string.IsNullOrWhiteSpace(text)) return;
        await AddReplyAsync(id, text);
    }

    private void FlattenSelected() {
        if (_selection.Count == 0 || !HasPageFunction("flatten") || !Allowed(Command.FlattenSelected)) return;
        Call("flatten", new JsonArray(_selection.Select(id => (JsonNode)id).ToArray()));
    }

    private void FlattenAll() {
        if (!HasPageFunction("flatten") || !Allowed(Command.FlattenAll)) return;
        if (Alert.Show(this, "Flatten all markups?\n\nMarkups become part of the drawing and lock. Markups ▸ Unflatten brings them back.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK) return;
        Call("flatten");
    }

    private void OnCalibrate(CalibrateRequest request) {
        // Needs a positive picked length and at least two points. Only the first two points are
        // used.
        if (IsDisposed || request.PointsLength <= 0 || request.Points.Count < 2 || !Allowed(Command.Calibrate)) return;
        var current = _model.ScaleFor(request.PageIndex);
        if (CalibrateDialog.Ask(this, current.WorldUnit, ScopeChoices(request.PageIndex))
            is not var (length, unit, scope)) return;
        // The store's calibrateFrom is preferred. With only setScale available, the scale is
        // worked out here and applied to the picked sheet alone.
        if (HasPageFunction("calibrateFrom")) {
            // One store invocation: the picked points, the distance and the scope
            ExecAsync(ScaleScopes.CalibrateFrom(request.PageIndex, request.Points.Take(2), length, unit, scope) + " 0");
        } else if (HasPageFunction("setScale")) {
            // When the chosen unit differs from the sheet's current one, calibration starts from
            // the default scale instead.
            var inNew = current.WorldUnit == unit ? current : AppSettings.DefaultScaleValue;
            var measure = Measure.ForUnit(unit, inNew);
            ApplyScale(new[] { request.PageIndex }, Measure.Calibrate(request.PointsLength, length, unit, measure));
        }
    }

    // Where a scale in this viewer reaches.
    private IReadOnlyList<ScaleScopeChoice> ScopeChoices(int page) => ScaleScopes.Choices(
        ScaleScopes.SameSizeSheets(_model.Pages, page).Count, SheetCount);

    // Set Scale… — a sheet with no scale yet opens on the drawing's defaults.
    private void SetScaleDialog() {
        if (!HasPageFunction("setScale") || _docId == null || !Allowed(Command.SetScale)) return;
        var page = _pageIndex;   // the sheet the caller aimed at, read once
        SetScaleChosen(page, SetScaleForm.Ask(
            this, _model.ScaleOrDefault(page, AppSettings.DefaultScaleValue),
            AppSettings.DefaultScaleValue, ScopeChoices(page)));
    }

    // A Measure tool on a sheet with no scale: the same dialog as Set Scale….
    // True when the user asked to calibrate instead.
    private bool AskScaleBeforeMeasuring(string tool) {
        if (!HasPageFunction("setScale") || _docId == null || !Allowed(Command.SetScale)
            || !_scalePrompt.ShouldAsk(tool, _pageIndex, _model, Edition.IsPro)) return false;
        var page = _pageIndex;
        var chosen = SetScaleForm.AskForMeasuring(
            this, _model.ScaleOrDefault(page, AppSettings.DefaultScaleValue),
            AppSettings.DefaultScaleValue, ScopeChoices(page), out var wantCalibrate);
        if (IsDisposed) return false;          // the dialog outlived its window
        SetScaleChosen(page, chosen);
        // The chosen scale is applied before returning. A request to calibrate counts only when
        // Calibrate is allowed.
        return wantCalibrate && Allowed(Command.Calibrate);
    }

    private void SetScaleChosen(int page, (Scale Scale, ScaleScope Scope)? chosen) {
        // A cancelled dialog returns null and changes nothing.
        if (chosen is not var (scale, scope)) return;
        // A supported, non-default scope runs as one call in the store. Otherwise the pages are
        // listed here: SameSize expands to the sheets matching this one's size, All to every index
        // from 0 to SheetCount - 1, and any other scope to just this page.
        if (scope != default && ScaleScopes.Supports(scope, HasPageFunction)) {
            ExecAsync(ScaleScopes.SetScale(scope, page, scale) + " 0");  // one invocation; geometry lives in the store
        } else {
            var pages = scope != ScaleScope.All
                ? scope == ScaleScope.SameSize ? ScaleScopes.SameSizeSheets(_model.Pages, page) : [page]
                : Enumerable.Range(0, SheetCount);
            ApplyScale(pages, scale);
        }
    }

    private void ApplyScale(IEnumerable<int> pages, Scale scale) {
        var stored = scale.ToJson();                         // one object, every page the same instance
        var statements = new StringBuilder();
        // One setScale statement per page, sent as a single ExecAsync.
        foreach (var index in pages) statements.Append(Js.Statement("setScale", index, stored));
        ExecAsync(statements.Append(" 0").ToString());
    }

    private async Task ReorderAsync(bool toTop) {
        if (!HasPageFunction("model.reorder") || _selection.Count == 0) return;
        await RefreshModelAsync();                            // the stacking order lives in the page
        var picked = new HashSet<string>(_selection, StringComparer.Ordinal);
        // Ids are taken in the model's stacking order, not the selection order, so the moved
        // markups keep their order among themselves.
        var chosen = _model.Markups.Select(Markup.Id).Where(picked.Contains).ToList();
        await ExecAsync(ShellScripts.Reorder(chosen, toTop));
    }
}
