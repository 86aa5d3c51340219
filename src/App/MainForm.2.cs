/*
 * Runs the set features behind the drawing page: the set check (run, show, ignore, export), the
 * Set menu and its enabled state, the markup list's file or set scope, and opening another file of
 * the set and then acting in it. Most work goes to the page as scripts through PageAsync or
 * ExecAsync. Set jobs run one at a time through InSetQueueAsync, which raises _setBusy, and
 * UpdateSetOpsCommands greys commands while that flag is set. A cross-file action is parked in
 * _afterOpen as a (file, action) pair, and RunAfterOpen runs it only if that file is the one that
 * ended up open. SetOpened drops cached models and registered documents when the folder changes.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>Run the check: the opened folder's when one is open and the page can
    /// check a set, otherwise the open document's.</summary>
    private async Task<(CheckReport Report, string Error)> RunSetCheckAsync()
    {
        // With no open document or a closed window there is nothing to check, so it returns an
        // empty report and a null error, which means nothing to show rather than a failure.
        if (_docId == null || IsDisposed)
        {
            return (CheckReport.Empty, null);
        }
        // The stored ignore index is read first because both the single-file and the whole-set run
        // pass it to the page.
        var ignored = SetDefinition.StoredIndex(_setFolder);
        // Checks only the open document when the check isn't in set mode or the page lacks a
        // set-check function.
        if (!SetCheckIsSet || !_pageHasSetCheckSet)
        {
            var single = await PageAsync("return await window.allelin.setCheck.run(o);",
                SetCheck.RunArgs(ignored), SetCheck.Timeout);
            // A failed page call gives an empty report carrying the page's error. A successful one
            // gives the parsed report with a null error.
            return single.Ok ? (SetCheck.Parse(single.Value), null) : (CheckReport.Empty, single.Error);
        }

        // The opened folder's whole set.
        if (_setBusy || _setProgress != null)
        {
            // Refuses rather than waits when a set job is queued or showing progress.
            return (CheckReport.Empty, "A set operation is still running.");
        }
        // Each set file goes to the page as a registered document URL plus its path. The args join
        // the folder's ignored keys with the stored index.
        var run = await RunSetOpAsync(SetOp.Check, "return await window.allelin.batch.checkSet(files, args);",
            _setFiles.Select(FileArg).ToList(), SetCheck.SetArgs(SetCheck.SetIgnored(_setFolder), ignored));
        // A null run or a window closed meanwhile ends quietly with an empty report.
        if (run == null || IsDisposed)
        {
            return (CheckReport.Empty, null);
        }
        // The report is parsed from run.Extra. The per-file results are used only to detect
        // cancellation.
        var report = SetCheck.Parse(run.Extra);
        // One cancelled file marks the whole report Cancelled, so a partial report isn't shown as
        // complete.
        if (run.Results.Any(r => r.Cancelled))
        {
            report = report with { Cancelled = true };
        }
        return (report, run.Error);
    }

    /// <summary>Bring a finding's occurrence onto the page — switching to its file when
    /// it isn't the open one — then focus its drawing.</summary>
    private async Task ShowFindingAsync(CheckFinding f)
    {
        if (_docId == null || IsDisposed)
        {
            return;
        }
        // && binds tighter than ||, so the same-path test applies only when a file is open.
        // Findings with an empty file key are also shown in place.
        if (!SetCheckIsSet || f.FileKey.Length == 0 || _path != null && AppSettings.SamePath(f.FileKey, _path))
        {
            await PageAsync("return await window.allelin.setCheck.show(f);", SetCheck.ShowArgs(f));
            return;
        }
        // Matching with SamePath yields the set list's own spelling of the path, and that spelling
        // is what gets opened.
        var file = _setFiles.FirstOrDefault(s => AppSettings.SamePath(s.Path, f.FileKey))?.Path;
        if (file == null)
        {
            // A finding whose file is no longer among the set's files only beeps.
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // The args are built now so the deferred call shows this finding whatever state the form
        // is in after the switch.
        var args = SetCheck.ShowArgs(f);
        // The show call waits as the pending after-open action and runs only if this file is the
        // one that opens.
        _afterOpen = (file, () => { _ = PageAsync("return await window.allelin.setCheck.show(f);", args); });
        if (!await OpenSetFileAsync(file))
        {
            // Clearing it also stops the action from firing on some later, unrelated open.
            _afterOpen = null; // the open was declined or failed
        }
    }

    /// <summary>Ignore or unignore the selected findings' keys: the set's on disk,
    /// a single file's on the page.</summary>
    private async Task IgnoreFindingsAsync(IReadOnlyList<CheckFinding> findings, bool on)
    {
        if (findings.Count == 0 || IsDisposed)
        {
            return;
        }
        var keys = findings.Select(f => f.Key).ToList();
        if (SetCheckIsSet && _setFolder != null)
        {
            // In set mode the folder's ignored keys are read from disk, each key is added or
            // removed according to on, and the list is written back. This method doesn't notify
            // the page in this branch.
            SetCheck.WriteSetIgnored(_setFolder,
                SetCheck.Toggled(SetCheck.SetIgnored(_setFolder), keys, on));
        }
        else if (_docId != null)
        {
            // Outside set mode the page keeps the open document's ignored keys.
            await PageAsync("return window.allelin.setCheck.setIgnored(keys, on);",
                SetCheck.IgnoreArgs(keys, on));
        }
    }

    /// <summary>Ask where the report goes, then have it re-checked and written.</summary>
    private async Task ExportSetCheckAsync(string format, CheckReport report)
    {
        if (_docId == null || IsDisposed)
        {
            return;
        }
        // Any other format, including null, falls to CSV, so only "pdf" and "xlsx" change the
        // dialog. For example "pdf" gives the filter "PDF documents (*.pdf)|*.pdf".
        var (kind, filter) = format switch
        {
            "pdf" => ("PDF documents", "*.pdf"),
            "xlsx" => ("Excel workbooks", "*.xlsx"),
            _ => ("CSV files", "*.csv"),
        };

        // The starting folder is the set folder in set mode, otherwise the open file's directory,
        // otherwise left to the dialog.
        using var dialog = new SaveFileDialog
        {
            Title = "Export the set check",
            Filter = $"{kind} ({filter})|{filter}",
            FileName = SetCheck.ExportFileName(SetCheckIsSet ? _setFolder : null, _path, format),
            InitialDirectory = SetCheckIsSet && _setFolder != null
                ? _setFolder
                : _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true,
        };
        // While the set-check window is alive it owns the dialog, so the dialog opens over it.
        // Otherwise the main form owns it.
        IWin32Window owner = _setCheck is { IsDisposed: false } ? _setCheck : this;
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return;
        }
        var file = dialog.FileName;

        // Titles for the report header come from the folder in set mode and from the open file's
        // path.
        var (set, doc) = SetCheck.ExportTitles(SetCheckIsSet ? _setFolder : null, _path);
        // Only PDF exports register the chosen file as the document's export target.
        if (format == "pdf")
        {
            // Never write the export over the open file or a file another window has open.
            if (AppSettings.SamePath(file, _path ?? "") || _context.WindowFor(file) != null)
            {
                Alert.Show(this, $"\"{Path.GetFileName(file)}\" is open. "
                    + "Choose another name for the export.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The target is set, and the earlier export path and copy error are cleared, before
            // the page renders. A result from a previous export therefore isn't read as this
            // one's.
            _docs.SetExportTarget(_docId, file);
            _exportedPath = null;
            _copyError = null;
        }

        // The page rebuilds the report from the given findings, the titles and the local time. It
        // uses the same timeout as the check run.
        var result = await PageAsync("return await window.allelin.setCheck.export(o);",
            SetCheck.ExportArgs(format, report, set, doc, DateTimeOffset.Now),
            SetCheck.Timeout);
        if (IsDisposed)
        {
            return;
        }
        // error starts as the page's error. WriteExport replaces it through out only when the page
        // call succeeded, so the message names whichever step failed.
        var error = result.Error;
        if (result.Ok && SetCheck.WriteExport(format, result.Value, file, out error))
        {
            return;
        }
        // A failure is both passed to ReportFailureMessage and shown to the user.
        ReportFailureMessage("export", error);
        Alert.Show(this, "Couldn't write the report\n\n" + error,
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Gives the open file's path as spelled in the set list when it is a set file, otherwise
    /// _path, and null when nothing is open. Rows, cache entries and batch forget calls all key on
    /// this one spelling.
    /// </summary>
    private string OpenKey
    {
        get
        {
            if (_path == null)
            {
                return null;
            }
            var match = _setFiles.FirstOrDefault(f => AppSettings.SamePath(f.Path, _path));
            return match?.Path ?? _path;
        }
    }

    /// <summary>
    /// Builds the Set menu into _setMenu in groups divided by separators. The batch-compare and
    /// resubmittal items come from their own helpers, and UpdateSetOpsCommands updates them with
    /// matching calls.
    /// </summary>
    private ToolStripMenuItem BuildSetMenuItem()
    {
        _setMenu = new ToolStripMenuItem("Set");
        _setMenu.DropDown.ShowItemToolTips = true;
        Add("Print Set…", SetOpsCommand.Print, PrintSetAsync);
        Add("Export Transmittal…", SetOpsCommand.Transmittal, ExportTransmittalAsync);
        _setMenu.DropDownItems.Add(new ToolStripSeparator());
        Add("Export Set Summary PDF…", SetOpsCommand.Summary, ExportSetSummaryAsync);
        Add("Export Set CSV…", SetOpsCommand.Csv, ExportSetCsvAsync);
        Add("Export Set to Excel…", SetOpsCommand.Excel, ExportSetExcelAsync);
        Add("Export Set Take-off Summary…", SetOpsCommand.Takeoff, ExportSetTakeoffAsync);
        Add("Flatten Set…", SetOpsCommand.Flatten, FlattenSetAsync);
        _setMenu.DropDownItems.Add(new ToolStripSeparator());
        Add("Set Status for Selection…", SetOpsCommand.Status, SetStatusForSelectionAsync);
        Add("Apply Columns to Set…", SetOpsCommand.Columns, ApplyColumnsToSetAsync);
        Add("Compare Set with Folder…", SetOpsCommand.Compare, CompareSetAsync);
        AddBatchCompareItem(_setMenu);
        AddResubmittalItem(_setMenu);
        _setMenu.DropDownItems.Add(new ToolStripSeparator());
        Add("Rename Files from Sheets…", SetOpsCommand.Rename, RenameFilesFromSheetsAsync);
        Add("Undo Rename", SetOpsCommand.UndoRename, UndoRenameAsync);
        return _setMenu;
    }

    private void UpdateSetOpsCommands()
    {
        var pro = Edition.IsPro;
        var hasSet = _setFolder != null && _setFiles.Count > 0;
        // Idle means no queued set job and no progress showing. Every set command needs it.
        var idle = !_setBusy && _setProgress == null;
        foreach (var (item, command) in _setOpItems)
        {
            // Only Print and Transmittal depend on page features. Every other command counts as
            // capable.
            var capable = command switch
            {
                SetOpsCommand.Print => _pageHasPrintSet,
                SetOpsCommand.Transmittal => _pageHasTransmittal,
                _ => true,
            };
            // Only Undo Rename needs RenameFiles to find a rename to undo in this folder.
            var undo = command != SetOpsCommand.UndoRename || RenameFiles.CanUndo(_setFolder);
            // Columns need the open file's columns and another file to apply them to.
            var enabled = pro && hasSet && idle && _ready && capable && undo
                && (command != SetOpsCommand.Columns || _model.Columns.Count > 0 && _setFiles.Count > 1);
            // For example, a set of one file with columns leaves Apply Columns disabled because
            // there's no other file to apply them to.
            item.Enabled = enabled;
            // The tooltip gives the first failing reason in the order edition, set, page feature,
            // undo. Busy, not-ready and column failures leave it empty.
            item.ToolTipText = !pro
                ? "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings."
                : !hasSet
                    ? "Open a folder as a set first (File ▸ Open Folder as Set…)."
                    : !capable
                        ? "Needs the drawing view's batch.finishPrint() and transmittal(), which this version doesn't have yet."
                        : !undo
                            ? "No rename to undo in this set"
                            : "";
        }
        // The Set menu itself stays enabled; its commands grey one by one.
        if (_setMenu != null)
        {
            _setMenu.Enabled = true;
        }
        UpdateBatchCompareItem();
        UpdateResubmittalItem();
        if (_sheetIndexMenuItem != null)
        {
            // The sheet index needs an open document and the page feature, and like set commands
            // it waits while a set job runs.
            _sheetIndexMenuItem.Enabled =
                pro && _ready && _docId != null && _pageHasSheetIndex && idle;
            _sheetIndexMenuItem.ToolTipText = !pro
                ? "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings."
                : !_pageHasSheetIndex
                    ? "Needs the drawing view's sheetIndex.detect(), which this version doesn't have yet."
                    : "";
        }
        UpdateScopeItems();
    }

    private async Task<T> InSetQueueAsync<T>(Func<Task<T>> job)
    {
        // Jobs wait here in turn. The busy flag is raised only once this job holds the gate, and
        // commands grey at once.
        await _setGate.WaitAsync();
        _setBusy = true;
        UpdateSetOpsCommands();
        try
        {
            if (IsDisposed)
            {
                // A window closed while waiting gets default(T), which is null for reference
                // results, and the job never runs.
                return default;
            }
            return await job();
        }
        finally
        {
            // A window closed mid-run has no commands left to refresh.
            _setBusy = false;
            // The gate is released in finally, so a job that throws doesn't block later jobs.
            _setGate.Release();
            if (!IsDisposed)
            {
                UpdateSetOpsCommands();
            }
        }
    }

    /// <summary>
    /// Each item is inserted at index 0, so they end up in the order This File, Whole Set,
    /// separator, then the existing items.
    /// </summary>
    private void AddListScopeItems()
    {
        _thisFileItem = new ToolStripMenuItem("This File", null,
            (_, _) => SetListScopeAsync(ListScope.File))
        {
            ToolTipText = "List the open file's markups, or every file of the set's",
        };
        _wholeSetItem = new ToolStripMenuItem("Whole Set", null,
            (_, _) => SetListScopeAsync(ListScope.Set))
        {
            ToolTipText = "List the open file's markups, or every file of the set's",
        };
        _scopeSeparator = new ToolStripSeparator();
        _listMenuButton.DropDownItems.Insert(0, _scopeSeparator);
        _listMenuButton.DropDownItems.Insert(0, _wholeSetItem);
        _listMenuButton.DropDownItems.Insert(0, _thisFileItem);
        UpdateScopeItems();
    }

    private void UpdateScopeItems()
    {
        // Until AddListScopeItems has created the items there is nothing to update.
        if (_thisFileItem == null)
        {
            return;
        }
        var hasSet = _setFolder != null && _setFiles.Count > 0;
        // The scope items show only with a non-empty set. Whole Set is also limited to Pro and a
        // ready page.
        _wholeSetItem.Visible = _scopeSeparator.Visible = _thisFileItem.Visible = hasSet;
        _thisFileItem.Checked = _listScope == ListScope.File;
        _wholeSetItem.Checked = _listScope == ListScope.Set;
        _wholeSetItem.Enabled = Edition.IsPro && _ready;
        _wholeSetItem.ToolTipText = Edition.IsPro
            ? "List the open file's markups, or every file of the set's"
            : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        // The search follows the scope.
        SyncSearchScope();
        // Sorting a set by sheet orders the files before their pages.
        foreach (var (item, prop) in _sortItems)
        {
            // Only the "sheet" sort is retitled. In file scope it gets back its normal title from
            // MarkupList.Sorts.
            if (prop == "sheet")
            {
                item.Text = _listScope == ListScope.Set
                    ? "By Sheet (By File)"
                    : MarkupList.Sorts.First(s => s.Prop == "sheet").Title;
            }
        }
    }

    private (List<MarkupRow> Rows, List<MarkupColumn> Columns) ListSource()
    {
        if (_listScope == ListScope.Set && _setFolder != null)
        {
            // Rows are composed from every set file through the cache, with OpenKey marking the
            // open file. The live model is passed in place of its cached copy unless it is the
            // Empty placeholder, in which case null is passed.
            var result = SetRows.Compose(_setFiles, _setCache, OpenKey,
                ReferenceEquals(_model, DocumentModel.Empty) ? null : _model);
            return (result.Rows, MarkupTable.Columns(result.Rows, result.Columns, sheetColumn: true));
        }
        // In file scope the list comes from the open model alone, without the sheet column.
        var rows = MarkupTable.Rows(_model);
        return (rows, MarkupTable.Columns(rows, _model.Columns, sheetColumn: false));
    }

    private string ListCaptionText(int total, CultureInfo culture)
    {
        if (_listScope != ListScope.Set)
        {
            return MarkupList.Caption(_list.Rows.Count, total, culture);
        }
        // While loading progress is held, the caption shows it. Otherwise it shows visible rows,
        // the total and the number of files the cache orders.
        return _setLoading is { } loading
            ? SetText.LoadingCaption(loading.Done, loading.Total)
            : SetText.Caption(_list.Rows.Count, total, _setCache.Ordered(_setFiles).Count, culture);
    }

    private async Task SetListScopeAsync(ListScope scope)
    {
        // Picking the current scope only re-syncs the check marks.
        if (scope == _listScope)
        {
            UpdateScopeItems();
            return;
        }
        // Set scope is refused silently without a folder, a Pro edition or a ready page.
        if (scope == ListScope.Set && (_setFolder == null || !Edition.IsPro || !_ready))
        {
            return;
        }
        _listScope = scope;
        // Collapsed groups are reset because the rows differ between scopes.
        _list.ResetCollapsed();
        if (scope == ListScope.File)
        {
            _setLoading = null;
            RefreshList(restoreSelection: true);
            UpdateScopeItems();
            return;
        }
        // Show the open file's list at once, then collect the set's over it.
        _setLoading = (0, 0);
        RefreshList(restoreSelection: true);
        UpdateScopeItems();
        await LoadSetModelsAsync();
        if (IsDisposed)
        {
            return;
        }
        _setLoading = null;
        // The user may have switched back to File scope while loading. In that case the set rows
        // are not shown.
        if (_listScope == ListScope.Set)
        {
            RefreshList(restoreSelection: true);
        }
    }

    private void RefreshSetList()
    {
        if (_listScope == ListScope.Set)
        {
            RefreshList(restoreSelection: true);
        }
    }

    private bool DeferSetList(ModelDelta change)
    {
        // Only in-place changes in set scope are deferred. A false result tells the caller to
        // refresh on its own.
        if (_listScope != ListScope.Set || _setFolder == null || change == null || !change.InPlace)
        {
            return false;
        }
        var timer = _setListTimer;
        if (timer == null)
        {
            // The timer is created once and reused. Each change restarts it, so a burst refreshes
            // once, 400 ms after the last change: changes at 0, 100 and 300 ms refresh at 700 ms.
            timer = _setListTimer = new System.Windows.Forms.Timer { Interval = 400 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                if (!IsDisposed && _listScope == ListScope.Set)
                {
                    // A deferred refresh doesn't restore the selection.
                    RefreshList(restoreSelection: false);
                }
            };
        }
        timer.Stop();
        timer.Start();
        return true;
    }

    /// <summary>
    /// Keeps only entries whose row is a MarkupRow and drops all others.
    /// </summary>
    private List<MarkupRow> SelectedListRows() =>
        [.. _markupList.SelectedItems.Cast<object>()
            .OfType<ListEntry>().Select(e => e.Item.Row).OfType<MarkupRow>()];

    /// <summary>
    /// Ids of the selected rows that belong to the open file.
    /// </summary>
    private List<string> SelectedOpenFileIds() =>
        [.. SelectedListRows().Where(r => SetRows.IsOpenFile(r, OpenKey)).Select(r => r.Id)];

    /// <summary>When the selection starts in another file of the set, open that file
    /// and reveal its selected markups there.</summary>
    private bool RevealOtherFileSelection()
    {
        if (_listScope != ListScope.Set)
        {
            return false;
        }
        var selected = SelectedListRows();
        // The first selected row decides. An empty selection, or one that starts in the open file,
        // is left to the caller.
        if (selected.Count == 0 || SetRows.IsOpenFile(selected[0], OpenKey))
        {
            return false;
        }
        var first = selected[0];
        // Only the rows from the first row's file are revealed. Selected rows from any third file
        // are dropped.
        _ = OpenAndRevealAsync(first.File, first.Page,
            selected.Where(r => r.File == first.File).Select(r => r.Id).ToList());
        return true;
    }

    private bool ActivateSetRow(MarkupRow row)
    {
        if (_listScope != ListScope.Set)
        {
            return false;
        }
        // A row of the open file is shown in place. Any other row opens its file and reveals just
        // that markup.
        if (SetRows.IsOpenFile(row, OpenKey))
        {
            ShowSelectedRows();
        }
        else
        {
            _ = OpenAndRevealAsync(row.File, row.Page, new[] { row.Id });
        }
        return true;
    }

    private HashSet<string> OtherFileSelection()
    {
        if (_listScope == ListScope.Set)
        {
            // Keys rather than ids of selected rows from other files, compared ordinally. Outside
            // set scope the set is empty.
            return SelectedListRows().Where(r => !SetRows.IsOpenFile(r, OpenKey))
                .Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        }
        return new HashSet<string>();
    }

    /// <summary>
    /// An empty selection counts as open-file-only, because All is true on no rows.
    /// </summary>
    private bool SelectionIsOpenFileOnly() =>
        SelectedListRows().All(r => SetRows.IsOpenFile(r, OpenKey));

    /// <summary>Save the open file if it has changes, open another file of the set,
    /// then go to the page and reveal the given markups.</summary>
    private async Task OpenAndRevealAsync(string file, int page, IReadOnlyList<string> ids)
    {
        // Unsaved changes are saved first. A declined or failed save stops the switch.
        if (_dirty && !await SaveAsync(null))
        {
            return;
        }
        _afterOpen = (file, () =>
        {
            // _pageIndex is read when the action runs, in the newly opened file, so goTo is
            // skipped if it already shows the page. The trailing 0 gives the script a final value,
            // as the other scripts here do.
            var script = (page != _pageIndex ? Js.Statement("goTo", page) : "")
                + Js.Statement("reveal", new JsonArray(ids.Select(id => (JsonNode)id).ToArray()))
                + " 0";
            ExecAsync(script);
        });
        if (!await OpenSetFileAsync(file))
        {
            _afterOpen = null;
        }
    }

    private void RunAfterOpen()
    {
        // The pending action is cleared before the path test, so it runs at most once. If a
        // different file opened, the action is dropped.
        if (_afterOpen is not { } pending)
        {
            return;
        }
        _afterOpen = null;
        var (file, action) = pending;
        if (_path != null && AppSettings.SamePath(file, _path))
        {
            action();
        }
    }

    private void SetOpened()
    {
        if (_setFolder == null)
        {
            return;
        }
        // The comparison is ordinal, so the same folder spelled differently counts as another
        // folder and is reset.
        if (!string.Equals(_setOpsFolder, _setFolder, StringComparison.Ordinal))
        {
            // Another folder: drop what the previous set loaded.
            _setOpsFolder = _setFolder;
            _setCache.Clear();
            foreach (var docId in _setDocIds.Values)
            {
                // Documents registered by DocUrl for the old set are unregistered here, and the
                // page is told to forget its batch data.
                _docs.Unregister(docId);
            }
            _setDocIds.Clear();
            _setCounts = new Dictionary<string, int>(SetPaths.Comparer);
            ExecAsync("window.allelin.batch.forget(); 0");
            _setLoading = null;
            // Set rows of the old folder can't be listed, so the list falls back to file scope.
            if (_listScope != ListScope.File)
            {
                _listScope = ListScope.File;
                RefreshList(restoreSelection: true);
            }
        }
        _list.ResetCollapsed();
        // Without a stored index an empty one is used, so Counts still runs against the current
        // files and their stamps.
        var counts = (SetIndex.Read(_setFolder) ?? new SetIndex("", "", 0, Array.Empty<SetIndexEntry>()))
            .Counts(_setFolder, _setFiles, FileStamp.Of);
        _setCounts = new Dictionary<string, int>(counts.ByPath, SetPaths.Comparer);
        ShowSetCounts();
        // The total goes to recents only when Counts reports All.
        if (counts.All)
        {
            RecentsStore.Shared.NoteSetMarkups(_setFolder, counts.Total);
        }
        UpdateSetOpsCommands();
    }

    private void ShowSetCounts()
    {
        // Counts need a third column. Sub-items are padded so index 2 exists, and a path without a
        // count shows blank.
        if (_setList.Columns.Count < 3)
        {
            return;
        }
        foreach (ListViewItem item in _setList.Items)
        {
            while (item.SubItems.Count < 3)
            {
                item.SubItems.Add("");
            }
            var path = item.Tag as string;
            item.SubItems[2].Text = path != null && _setCounts.TryGetValue(path, out var count)
                ? SetIndexCounts.Text(count)
                : "";
        }
    }

    private void ResetSetOpsForNewPage()
    {
        // Cached models and loading progress are dropped. Registered document ids are kept.
        _setCache.Clear();
        _setLoading = null;
        ResetSearchForNewPage();
    }

    private void NoteSetFileSaved()
    {
        // Only saves of a file that belongs to the set affect the set caches.
        if (_setFolder == null || _path == null || !_setFiles.Any(f => AppSettings.SamePath(f.Path, _path)))
        {
            return;
        }
        // The key uses the set's spelling, so the cache entry, the page's batch copy and the
        // search entry are each forgotten under the same key.
        var key = OpenKey;
        _setCache.Forget(key);
        ExecAsync(SetBatch.ForgetScript(new[] { key }));
        NoteSearchFileSaved(key);
        if (_listScope == ListScope.Set)
        {
            // In set scope the models are reloaded and the list refreshed without awaiting the
            // reload.
            _ = ReloadSetListAsync();
        }
    }

    private async Task ReloadSetListAsync()
    {
        await LoadSetModelsAsync();
        RefreshSetList();
    }

    private string DocUrl(string path)
    {
        // Each path is registered once and its id reused for later calls. SetOpened unregisters
        // them all when the folder changes.
        if (!_setDocIds.TryGetValue(path, out var docId))
        {
            _setDocIds[path] = docId = _docs.Register(path);
        }
        return DocumentBase + docId;
    }

    private JsonObject FileArg(SetFile file) => SetBatch.FileArg(DocUrl(file.Path), file.Path);
}
