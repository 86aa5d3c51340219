/*
 * Detects and applies a drawing index of sheet numbers and titles, exports a transmittal PDF,
 * prints a sheet set to a printer or PDF, and handles in-place renaming of sheets in the sheet
 * list. Each feature runs scripts in the hosted page through PageAsync or RunSetOpAsync, parses
 * the JSON they return, and reports the outcome in a dialog. Set-wide commands first save unsaved
 * edits and reload the set's models, so page scripts read the files as they are on disk. After
 * each await the code checks IsDisposed, because the window can close while a script runs.
 * Renaming shares the fields _renamingItem, _renameRef, _renameShown, _renameStarting and
 * _renameGone between the list's label-edit events and FollowSheetRename.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Routes a sheet index to the per-document or the set batch, then shows what was found
    /// and what changed.
    /// </summary>
    private async Task ShowSheetIndexAsync()
    {
        // The checks short-circuit, so RequirePro runs only when everything else is in place, and
        // the upgrade prompt never appears for a command that could not run anyway.
        if (_docId == null || _path == null || !HasPageFunction("sheetIndex.detect") || !RequirePro()) return;
        // Set mode needs an open set folder with at least one file; an open folder with no files
        // falls back to the open document alone.
        var set = _setFolder != null && _setFiles.Count > 0;
        if (set)
        {
            // Another set operation or a visible progress bar blocks this one, and the command
            // returns without a message.
            if (_setBusy || _setProgress != null) return;
            // If the user declines or the save fails, the command stops, so detection never reads
            // files that differ from what the editor shows.
            if (_dirty && !await SaveAsync()) return;
            await LoadSetModelsAsync();
            if (IsDisposed) return;
        }
        var sheets = SheetIndexSheets(set); // after a save, so the page list matches the files
        // The page returns a JSON string that is parsed in the page, and the detection may take up
        // to five minutes.
        var detecting = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
            "return JSON.parse(await window.allelin.sheetIndex.detect({ sheets }));",
            SheetIndexBatch.DetectArgs(sheets), TimeSpan.FromMinutes(5));
        // The busy dialog appears only when the task has not already finished, so an instant
        // result does not flash a dialog.
        if (!detecting.IsCompleted)
            BusyDialog.Run(this, "Looking for the drawing index…", detecting);
        var detected = await detecting;
        if (IsDisposed) return;
        // A failed call yields an empty DetectedIndex, so the test below handles a failure and an
        // empty result in one branch.
        var found = detected.Ok ? SheetIndexModel.ParseDetected(detected.Value, sheets)
                                : new DetectedIndex([], null);
        if (!detected.Ok || found.Rows.Count == 0)
        {
            // A successful run with no rows gives an information box with a set-aware hint. A
            // failed run gives a warning box with the script's error text.
            Alert.Show(this, (detected.Ok ? "No drawing index found" : "Couldn't read the sheets") +
                             "\n\n" + (detected.Ok ? SheetIndexText.NoIndexBody(set) : detected.Error),
                       Edition.DisplayName, MessageBoxButtons.OK,
                       detected.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            return;
        }
        var foundOn = SheetIndexText.FoundOn(found.Page, n => _model.RawLabelFor(n));
        var choice = SheetIndexDialog.Ask(this, found.Rows, sheets, set, foundOn);
        // A null choice means the dialog was dismissed and nothing is applied.
        if (choice == null) return;
        // The dialog can send the user to revision reading instead, and the index is then not
        // applied.
        if (choice.ReadRevisions)
        {
            await DetectRevisionsAsync();
            return;
        }
        await ApplySheetIndexAsync(choice, sheets, set);
    }

    /// <summary>Writes the chosen rows to the sheets and, for a set, to the set on disk.</summary>
    private async Task ApplySheetIndexAsync(SheetIndexChoice choice, IReadOnlyList<IndexSheet> sheets, bool set)
    {
        var rows = choice.Rows;
        // The outcome is planned first and then filled in by the steps below: applied results, set
        // results, moved files and errors. It is shown once at the end.
        var outcome = SheetIndexModel.Plan(rows, sheets, set);
        if (!set)
        {
            var single = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                "return JSON.parse(await window.allelin.sheetIndex.apply(o));",
                SheetIndexBatch.ApplyArgs(rows, sheets, choice.Titles, choice.Reorder), TimeSpan.FromMinutes(2));
            if (IsDisposed) return;
            // On failure the default JsonElement is passed together with the error, and
            // ReadApplied records one or the other in the outcome.
            SheetIndexBatch.ReadApplied(single.Ok ? single.Value : default, single.Ok ? null : single.Error, outcome);
            ShowSheetIndexReport(outcome, false, choice);
            return;
        }
        var folder = _setFolder!;
        // The keys are the set's file paths in the set's current order. PerFile and FileOrder both
        // work from this order.
        var keys = _setFiles.Select(f => f.Path).ToList();
        // The batch runs only when at least one file receives rows. Otherwise only the stored
        // index and order are written.
        var fileShares = SheetIndexModel.PerFile(rows, sheets, keys, choice.Titles);
        if (fileShares.Count > 0)
        {
            // The lookup uses the same path comparer as the set, so each key from PerFile finds
            // its SetFile.
            var byKey = _setFiles.ToDictionary(f => f.Path, SetPaths.Comparer);
            var perFile = fileShares.Select(s => SheetIndexBatch.SheetInfoFile(FileArg(byKey[s.Key]), s)).ToList();
            // The batch is asked to save only the files that changed.
            var run = await RunSetOpAsync(SetOp.Index, "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                    "return await window.allelin.batch.runAll(files, 'sheetInfo', args, { save: 'changed' })",
                perFile, null);
            if (run == null) return;
            await AfterSetRunAsync(run);
            if (IsDisposed) return;
            // A batch-wide error replaces the per-file results in the outcome.
            if (run.Error != null) outcome.Error = run.Error;
            else SheetIndexBatch.AddSetResults(outcome, run.Results);
        }
        // Only rows marked Use go into the stored index.
        var updates = new List<KeyValuePair<string, JsonNode?>>
            { new("index", SheetIndexBatch.RowsJson(rows.Where(r => r.Use))) };
        if (choice.Reorder)
        {
            var order = SheetIndexModel.FileOrder(rows, sheets, keys);
            // Moved compares the current key order with the new order to count the files that
            // change position.
            outcome.Moved = SheetIndexModel.Moved(keys, order);
            updates.Add(new("order", SetDefinition.OrderJson(folder, order)));
        }
        // A storage failure is appended to any earlier error after a blank line. For example, a
        // batch error "E" becomes "E", a blank line, then the storage message.
        if (!SetDefinition.Update(folder, updates))
            outcome.Error = (outcome.Error is { Length: > 0 } p ? p + "\n\n" : "") +
                            "The set's index couldn't be stored: " + SetDefinition.PathIn(folder) + " is not writable.";
        // The list is reordered before the report opens, so the report appears over the new order.
        if (choice.Reorder) ReloadSetOrder(folder);
        ShowSheetIndexReport(outcome, true, choice);
    }

    /// <summary>Moves the list to the files' new order, when the same set is still open.</summary>
    private void ReloadSetOrder(string folder)
    {
        // The awaits that come before this call may have closed the window or switched to a
        // different set, and in either case nothing is reloaded.
        if (IsDisposed || !string.Equals(_setFolder, folder, StringComparison.Ordinal)) return;
        var files = SheetSets.ListFolder(folder);
        // An empty listing leaves the current list in place rather than clearing it.
        if (files.Count == 0) return;
        _setFiles = files;
        FillSetList();
        UpdateSetOpsCommands();
    }

    private void ShowSheetIndexReport(IndexOutcome outcome, bool set, SheetIndexChoice choice)
    {
        // A null or empty error both count as success.
        var failed = outcome.Error is { Length: > 0 };
        ShowSetReport(SheetIndexText.ReportTitle(outcome),
                      SheetIndexText.ReportBody(outcome, set, choice.Titles, choice.Reorder), failed);
    }

    /// <summary>
    /// The drawing index for the cover: the set's recorded one when there is one, else a fresh
    /// detection on the open document, or null when there is none.
    /// </summary>
    private async Task<JsonArray?> CoverIndexAsync()
    {
        // A recorded index in the set folder takes precedence over fresh detection.
        if (SetDefinition.StoredIndex(_setFolder) is { } stored) return stored;
        // With no open document, or a page without sheet index support, there is no index to
        // detect.
        if (_docId == null || !_pageHasSheetIndex) return null;
        var r = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                                "return JSON.parse(await window.allelin.sheetIndex.detect({}));",
                                new JsonObject(), TimeSpan.FromMinutes(2));
        // A failed detection gives null, the same result as finding no index.
        return r.Ok ? SheetIndexModel.CoverRows(r.Value) : null;
    }

    /// <summary>
    /// Composes a transmittal over the set into a PDF chosen with Save As. Unsaved changes are
    /// saved first, so it reads the saved files.
    /// </summary>
    private async Task ExportTransmittalAsync()
    {
        if (!CanRunSetOp() || !_pageHasTransmittal) return;
        var folder = _setFolder!;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Transmittal…".TrimEnd('…'),
            Filter = "PDF documents (*.pdf)|*.pdf",
            OverwritePrompt = true,
            FileName = TransmittalBatch.FileName(folder),
            InitialDirectory = Path.GetDirectoryName(folder.TrimEnd('\\', '/')) ?? "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // A target that is itself a set file is refused, because writing it would replace one of
        // the inputs to the transmittal.
        if (_setFiles.Any(f => AppSettings.SamePath(f.Path, dialog.FileName)))
        {
            Alert.Show(this, $"\"{Path.GetFileName(dialog.FileName)}\" is a file of the set. " +
                             "Choose another name for the transmittal.",
                       Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }
        var target = dialog.FileName;
        // The save happens only after a target is chosen, so cancelling the dialog changes
        // nothing.
        if (_dirty && !await SaveAsync()) return;
        await LoadSetModelsAsync();
        if (IsDisposed) return;
        // The cover index is read after the save, so detection sees the saved files.
        var index = await CoverIndexAsync();
        var sheets = TransmittalBatch.SetSheets(_setCache.Ordered(_setFiles));
        // The target path is registered as a document id, and the page writes to DocumentBase plus
        // that id. The id is unregistered as soon as the run returns.
        var id = _docs.Register(target);
        _docs.SetExportTarget(id, target, replace: false);
        // The error is cleared so a copy error from an earlier run is not shown. On failure it is
        // shown in parentheses after the script error.
        _copyError = null;
        var options = TransmittalBatch.Options(folder, TransmittalBatch.Today(DateTime.Now), sheets, index);
        var r = await this.InSetQueueAsync(
            () => PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                            "return await window.allelin.batch.transmittal(url, options)",
                            TransmittalBatch.Args(DocumentBase + id, options), SetBatch.Timeout));
        _docs.Unregister(id);
        if (IsDisposed || r == null) return;
        if (!r.Ok)
        {
            ShowSetReport("Couldn't export the transmittal", r.Error + (_copyError is { Length: > 0 } c ? " (" + c + ")" : ""), failed: true);
            return;
        }
        // The script's result is the byte count when it is a number that fits in Int64; otherwise
        // it is taken as 0.
        var bytes = r.Value.ValueKind == System.Text.Json.JsonValueKind.Number
                    && r.Value.TryGetInt64(out var n) ? n : 0;
        ShowSetReport("Transmittal exported", TransmittalBatch.ReportBody(
            Path.GetFileName(target), sheets.Count, _setFiles.Count, index?.Count, bytes));
    }

    /// <summary>
    /// Each selected item is mapped through its string Tag path to its SetFile. Items with no
    /// string tag or no matching file are dropped, and the selection order is kept.
    /// </summary>
    private List<SetFile> SelectedSetFiles() =>
        _setList.SelectedItems.OfType<ListViewItem>()
            .Select(i => i.Tag as string)
            .Select(p => _setFiles.FirstOrDefault(f => p != null && SetPaths.Comparer.Equals(f.Path, p)))
            .OfType<SetFile>()
            .ToList();

    /// <summary>The print dialog's context for the open set.</summary>
    private PrintContext BuildPrintSetContext() => BuildPrintSetContext(InstalledPrinters());

    /// <summary>
    /// DrivesPrinters sets three flags at once: when it is true, copies are carried and no dialog
    /// per file follows; when it is false, the reverse holds. The fallback paper is given in
    /// points: A4 (595.28 × 841.89) for metric regions and Letter (612 × 792) otherwise. SheetCount
    /// is 0 when no document is open.
    /// </summary>
    private PrintContext BuildPrintSetContext(IReadOnlyList<string> printers) => new()
    {
        FileTitle = Path.GetFileName(_setFolder!.TrimEnd('\\', '/')),
        Set = new(Path.GetFileName(_setFolder!.TrimEnd('\\', '/')), _setFiles.Count, SelectedSetFiles().Count, SetDefinition.HasIndex(_setFolder)),
        SheetCount = _path != null ? PageTotal : 0,
        Labels = PrintSetLabels(),
        Printers = printers,
        DefaultPrinter = DefaultPrinterName(),
        PrinterDetails = PrinterDetailsOf,
        CopiesCarried = DrivesPrinters(printers),
        DialogFollows = !DrivesPrinters(printers),
        DeliveryNote = PrintDeliveryNote(printers),
        SetJobPerFileDialog = !DrivesPrinters(printers),
        FallbackPaper = RegionInfo.CurrentRegion.IsMetric ? (595.28, 841.89) : (612, 792),
    };

    private async Task PrintSetAsync()
    {
        // The flag prevents a second print dialog, and the finally block clears it even when the
        // dialog is cancelled or throws.
        if (!CanRunSetOp() || !_pageHasPrintSet || _printDialogOpen) return;
        _printDialogOpen = true;
        PrintDialogResult? dialogOutcome;
        PrintModel model;
        try
        {
            model = new PrintModel(BuildPrintSetContext(), PrintStore.Get, null, PrintStore.LastPrinter);
            using var dialog = new PrintDialog(model, Composer.ComposeAsync, PrintProgressAsync,
                c => _setFiles.Any(f => AppSettings.SamePath(f.Path, c)) || _context.WindowFor(c) != null, _setFolder,
                _path != null ? PrintPreviewAsync : null);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            dialogOutcome = dialog.Result;
        }
        finally { _printDialogOpen = false; }
        // A null result, or any action other than the two set actions, ends here.
        if (dialogOutcome is not { Action: PrintDialogAction.SetPdf or PrintDialogAction.SetPrinter }) return;
        if (IsDisposed) return;
        // A path is passed only for PDF output, and null means printing to a printer.
        await RunPrintSetAsync(model, dialogOutcome.Action == PrintDialogAction.SetPdf ? dialogOutcome.Path : null);
    }

    private static string? DefaultPrinterName()
    {
        try
        {
            var p = new PrinterSettings();
            // A name is returned only for valid settings that point at the default printer. A
            // printer or Win32 exception also gives null.
            return p.IsValid && p.IsDefaultPrinter ? p.PrinterName : null;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception) { return null; }
    }

    /// <summary>
    /// A missing value, a non-number, NaN or infinity gives 0. Finite values are truncated toward
    /// zero, so 3.9 becomes 3.
    /// </summary>
    private static int ExtraInt(JsonObject extra, string name) =>
        extra[name] is { } n && Styles.Number(n) is { } value && double.IsFinite(value) ? (int)value : 0;

    /// <summary>Runs the job for the dialog's Print Set/PDF action over the set's files.</summary>
    private async Task RunPrintSetAsync(PrintModel model, string? pdf)
    {
        var folder = _setFolder!;
        var folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));
        // The selection is used only when that option is on and at least one file is selected;
        // otherwise every set file is printed.
        var files = (model.SetUseSelected && SelectedSetFiles() is { Count: > 0 } selected
            ? selected : _setFiles.ToList());
        if (files.Count == 0) return;
        var plan = PrintSetBatch.For(model.SetEach, model.SetCover, pdf != null);
        if (_dirty && !await SaveAsync()) return;
        // The dirty save above comes first, so this check follows it.
        var index = plan.Cover ? await CoverIndexAsync() : null; // after the save, so a stale detection can't go onto a changed file
        var pageOptions = model.SetPageOptions();
        string target;
        string? exportId = null;
        // PDF output goes to a registered export id. Printer output targets the first file's
        // document URL.
        if (plan.Pdf)
        {
            exportId = _docs.Register(pdf!);
            _docs.SetExportTarget(exportId, pdf!, replace: false);
            target = DocumentBase + exportId;
        }
        else target = DocUrl(files[0].Path);
        var args = files.Select(FileArg).ToList();
        // In each-file mode, every file argument is wrapped by EachFile.
        if (plan.Each) args = args.Select(PrintSetBatch.EachFile).ToList();
        var argsText = PrintSetBatch.Args(pageOptions, target, PrintSetBatch.Finish(plan.Pdf, folderName, plan.Cover, TransmittalBatch.Today(DateTime.Now), index), plan.Each);
        // The list starts empty before the run, is read after it, and is then reset to null.
        _printSetCopies = [];
        _copyError = null;
        // In each-file mode every file prints on its own. Otherwise the script begins a combined
        // job and runs all files. If any file was cancelled or none produced pages, it returns
        // pages 0 without finishing. Otherwise it finishes the job and merges those fields into
        // the results.
        var run = await RunSetOpAsync(SetOp.Print,
            "const B = window.allelin.batch;\n" +
            "if (args.each) return await B.runAll(files, \"print\", args.options, { save: \"never\" });\n" +
            "B.beginPrint();\n" +
            "const results = JSON.parse(await B.runAll(files, \"print\", args.options, { save: \"never\" }));\n" +
            "if (results.some(r => r.cancelled) || !results.some(r => r.ok && r.result && r.result.pages > 0)) " +
            "return JSON.stringify({ results, pages: 0 });\n" +
            "const fin = JSON.parse(await B.finishPrint(args.target, args.finish));\n" +
            "return JSON.stringify({ results, ...fin });",
            args, argsText);
        await Task.Delay(100);
        var copies = _printSetCopies!;
        _printSetCopies = null;
        if (exportId != null) _docs.Unregister(exportId);
        // When nothing ran or the window closed, every gathered copy file is deleted.
        if (run == null || IsDisposed)
        {
            copies.ForEach(PrintComposer.TryDelete);
            return;
        }
        if (ReportSetFailure(SetOp.Print, run)) { copies.ForEach(PrintComposer.TryDelete); return; }
        var failures = SetText.Failures(run.Results);
        // After a cancel, the copies are deleted and nothing is printed.
        if (SetText.Cancelled(run.Results))
        {
            copies.ForEach(PrintComposer.TryDelete);
            ShowSetReport("Print Set stopped", "Nothing was sent to the printer.");
            return;
        }
        if (plan.Pdf)
        {
            // The counts come from the script's extra fields, and a cover count above 0 means a
            // cover was included.
            var (title, body) = PrintSetBatch.PdfReport(Path.GetFileName(pdf!), ExtraInt(run.Extra, "pages"),
                ExtraInt(run.Extra, "files"), ExtraInt(run.Extra, "cover") > 0, run.Ms, run.Results);
            ShowSetReport(title, body);
            return;
        }
        if (copies.Count == 0)
        {
            // Any per-file failures are appended to the message.
            ShowSetReport("Nothing to print", "No file had the sheets asked for." + failures);
            return;
        }
        // Partial failures are reported first, and the copies that did succeed are still printed.
        if (failures.Length > 0) ShowSetReport("Some files were left out", failures.Trim(), failed: true);
        // Copies print in order. Once the window is disposed, the remaining copies are deleted
        // instead of printed.
        for (int i = 0; i < copies.Count; i++)
        {
            if (IsDisposed) { PrintComposer.TryDelete(copies[i]); continue; }
            // A single copy takes the folder name; otherwise copy i takes file i's name. For
            // example, three copies over files a and b are titled a, b, and then the folder name.
            var title = copies.Count == 1 ? folderName :
                        i < files.Count ? Path.GetFileNameWithoutExtension(files[i].Path) : folderName;
            await PrintCopyAsync(copies[i], model, title, delete: true);
        }
    }

    private void BuildSheetRenaming()
    {
        _sheetList.LabelEdit = true;
        // LabelEdit is on, but any edit not started by BeginSheetRename is cancelled here, because
        // only that method raises _renameStarting.
        _sheetList.BeforeLabelEdit += (_, e) => { if (!_renameStarting) e.CancelEdit = true; };
        _sheetList.AfterLabelEdit += OnSheetLabelEdited;
        _sheetList.MouseDoubleClick += (_, e) =>
        {
            var item = _sheetList.GetItemAt(e.X, e.Y);
            // Double-click starts an edit only when renaming is already allowed, so it never shows
            // the Pro prompt.
            if (item != null && Allowed(Command.RenameSheet)) BeginSheetRename(item);
        };
        _sheetList.KeyDown += (_, e) =>
        {
            // F2 always starts an edit (without Pro it offers Pro); Return only when renaming is allowed
            if ((e.KeyCode != Keys.Return && e.KeyCode != Keys.F2) || _renamingItem != null) return;
            if (_sheetList.SelectedItems.Count == 0) return;
            if (Allowed(Command.RenameSheet) || e.KeyCode == Keys.F2)
            {
                // Suppressing the key keeps Return or F2 from also reaching the list's default
                // handling.
                e.SuppressKeyPress = e.Handled = true;
                if (RequirePro()) BeginSheetRename(_sheetList.SelectedItems[0]);
            }
        };
        _renameMenuItem.Click += (_, _) => { if (_menuSheet != null && RequirePro()) BeginSheetRename(_menuSheet); };
        _detectMenuItem.Click += (_, _) => DetectSheetNumbersAsync();
        _titleBlockSheetItem.Click += (_, _) => SheetLabelsFromTitleBlockAsync();
        _sheetMenu.Items.Add(_renameMenuItem);
        _sheetMenu.Items.Add(_renameDetectSeparator);
        _sheetMenu.Items.Add(_detectMenuItem);
        _sheetMenu.Items.Add(_titleBlockSheetItem);
        _sheetMenu.Renderer = Chrome.Renderer;
        _sheetMenu.Opening += (_, e) =>
        {
            // When the menu opens with the cursor over the list, it targets the item under the
            // cursor; otherwise it targets the first selected item.
            var point = _sheetList.PointToClient(Cursor.Position);
            var inside = _sheetList.ClientRectangle.Contains(point);
            _menuSheet = inside ? _sheetList.GetItemAt(point.X, point.Y) : _sheetList.SelectedItems.OfType<ListViewItem>().FirstOrDefault();
            _renameMenuItem.Visible = _menuSheet != null;
            _renameDetectSeparator.Visible = _menuSheet != null; // nothing above it then
            _detectMenuItem.Enabled = _docId != null && HasPageFunction("detectSheetNumbers");
            // Title blocks is a Pro pane: off Pro the item stays pointable and says why on hover
            _titleBlockSheetItem.Enabled = _docId != null; // page-only, nothing to read off a folder
            _titleBlockSheetItem.ToolTipText = Edition.IsPro ? "" :
                "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
            _renameMenuItem.Enabled = HasPageFunction("setPageLabel");
            UpdateSheetMenuPageItems(_menuSheet != null);
            // The menu is cancelled when it would have nothing visible or enabled.
            if (!_renameMenuItem.Visible && !_detectMenuItem.Enabled && !AnySheetMenuPageItem)
                e.Cancel = true;
        };
        _sheetList.ContextMenuStrip = _sheetMenu;
    }

    private bool RequirePro()
    {
        if (Edition.IsPro) return true;
        // Callers stop when this returns false, after the prompt has been shown.
        UpgradePrompt.Show(this, "gated_command", null);
        return false;
    }

    private bool IsRenaming(ListViewItem item) => item == _renamingItem;

    private void BeginSheetRename(ListViewItem item)
    {
        // The edit is refused when the page cannot set labels, an edit is already running, or the
        // item is not tagged with a page index.
        if (!HasPageFunction("setPageLabel") || _renamingItem != null || item.Tag is not int) return;
        item.Selected = true;
        item.Focused = true;
        item.EnsureVisible();
        // The shown text and the sheet reference are captured now, so the commit refers to the
        // sheet as it was when the edit began.
        _renameShown = item.Text;
        _renameRef = item.Tag is int i ? PageOps.SheetRef(_model.PageInfo(i), i) : null;
        _renamingItem = item;
        _renameStarting = true; // BeforeLabelEdit lets only this edit through
        // The flag is raised only for the span of BeginEdit, and finally clears it even if
        // BeginEdit throws.
        try { item.BeginEdit(); }
        finally { _renameStarting = false; }
    }

    private void OnSheetLabelEdited(object? sender, LabelEditEventArgs e)
    {
        // Without a tracked item, the event's index is used only when it lies within the list.
        var item = _renamingItem ?? (e.Item >= 0 && e.Item < _sheetList.Items.Count ? _sheetList.Items[e.Item] : null);
        // The edit state is cleared before any return, so no exit path leaves a rename pending.
        _renamingItem = null;
        var sheet = _renameRef;
        _renameRef = null;
        if (_renameGone) { e.CancelEdit = true; return; } // the sheet was removed mid-edit: nothing to rename
        if (item?.Tag is not int index) { e.CancelEdit = true; return; }
        // For Set, the new label is committed. For Clear, the list keeps its text and an empty
        // label is sent. Any other result cancels the edit.
        var decision = SheetNaming.Decide(_renameShown, e.Label);
        switch (decision.Kind)
        {
            case RenameKind.Set:
                CommitSheetName(index, decision.Label!, sheet);
                break;
            case RenameKind.Clear:
                e.CancelEdit = true;
                CommitSheetName(index, "", sheet);
                break;
            default:
                e.CancelEdit = true;
                break;
        }
        // Focus is returned after the label-edit event has finished, not during it.
        BeginInvoke(() =>
        {
            if (!IsDisposed && _sheetList.Visible) _sheetList.Focus();
        });
    }

    private void CommitSheetName(int index, string label, JsonNode? sheet = null)
    {
        // Permission is checked again at commit time, since it may have changed during the edit.
        if (!Allowed(Command.RenameSheet) || !HasPageFunction("setPageLabel")) return;
        // The reference captured at the start of the edit is used when present; otherwise one is
        // built from the current page info.
        Call("setPageLabel", [sheet ?? PageOps.SheetRef(_model.PageInfo(index), index), label]);
    }

    /// <summary>Ends an in-progress sheet edit when its sheet moves or is gone.</summary>
    private void FollowSheetRename(PagesChanged change)
    {
        // This only acts while an edit is running on an item tagged with a page index.
        if (_renamingItem is not { Tag: int old }) return;
        // When the sheet is gone, _renameGone is raised around EndSheetRename so the edit handler
        // cancels. When the sheet has moved, the edit simply ends.
        if (SheetNaming.Follow(change.Order, old) is not { } now) { _renameGone = true; EndSheetRename(); _renameGone = false; }
        else if (now != old) EndSheetRename();
    }
}
