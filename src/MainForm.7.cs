/*
 * Runs the multi-file "set" features of the main window: opening a folder as a set, keeping the
 * set list in step with the open file, comparing or slip-sheeting against a newer issue (one file
 * or the whole set), and painting page thumbnails as the engine renders them. The real work
 * happens in the page: source files are registered with ServeSource so scripts can fetch them by
 * URL, and commands go through PageAsync, Call or ExecAsync. The set slip-sheet batch opens each
 * file with OpenAndWaitAsync, which parks a TaskCompletionSource in _loadWaiter that
 * FinishLoadWait completes. _thumbnailsRequested links RequestThumbnailsOnce, OnThumbnail and
 * ClearThumbnails, and _syncingSet is raised while the set list is rewritten in code.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

sealed partial class MainForm : Form
{
    /// <summary>
    /// <b>Compare with Set…</b> applies one "what's different" settings pair to every file of the
    /// open set, each against its counterpart in the folder the user picks — paired by sheet
    /// number — clouding the changes on one named layer and saving. The two dialogs follow the
    /// command's own rule: destination first, settings second, and nothing opens after a cancel.
    /// </summary>
    async Task CompareSetAsync()
    {
        // Returns before either dialog opens when CanRunSetOp refuses, so a blocked command shows
        // nothing.
        if (!CanRunSetOp()) return;
        string? folder;
        // The set folder is trimmed before GetDirectoryName so the browser starts at its parent:
        // "C:\Sets\A\" would give "C:\Sets\A" untrimmed, but "C:\Sets" after trimming.
        using (var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder with the other issue. Files are paired by name as Slip-Sheet Set does (revision suffixes ignored).",
            UseDescriptionForTitle = true,
            InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? ""
        })
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            else folder = dialog.SelectedPath;
        // Trimming matters here too: Path.GetFileName of "D:\Issue 2\" is empty, while "D:\Issue
        // 2" gives "Issue 2" for the dialog title and messages.
        string folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));
        var newer = SheetSets.NewerIssues(folder);
        // Pairs the open set's files with the chosen folder's files, using AppSettings.SamePath as
        // the path comparison.
        var pairs = SheetSets.Pair(_setFiles, newer, AppSettings.SamePath);
        if (pairs.Count == 0)
        {
            // Nothing to do, so there is nothing to ask about — the no-match answer comes first.
            Alert.Show(this, "No matching files\n\n" + SheetSets.NoMatchingFiles(newer.Count, folderName),
                Edition.DisplayName, buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Information);
            return;
        }
        // Last-used compare options, which preselect both choice lists below.
        var last = AppSettings.CompareOptions(SheetCount);
        // choice[0] indexes SetText.CompareNewer and choice[1] indexes CompareDocs.Sensitivities.
        // FindIndex returns -1 when the remembered key is no longer offered, and Math.Max turns
        // that into the first option.
        var choice = SetChoiceDialog.Ask(this, SetText.CompareTitle(folderName),
            "Each file is compared with its counterpart, sheet by sheet (paired by sheet number), and the changes are clouded on layer Compare in this set's files, which are saved.",
            "Compare",
            (SetText.CompareNewer.Select(c => c.Title).ToArray(),
                Math.Max(0, SetText.CompareNewer.ToList().FindIndex(c => c.Key == last.Newer))),
            (CompareDocs.Sensitivities.Select(c => SetText.CompareSensitivity(c.Title)).ToArray(),
                last.SensitivityIndex))!;
        if (choice is null) return;
        // Each pair becomes one batch entry: this set's file as the document argument, plus the
        // counterpart's URL and bare file name.
        var files = pairs.Select(p => SetBatch.CompareFile(
            SetBatch.FileArg(DocUrl(p.Current), p.Current),
            DocUrl(p.Newer), Path.GetFileName(p.Newer))).ToList();
        // A single page script runs the whole batch as a 'compare' job; save: 'changed' is passed
        // to the page's runAll.
        var run = await RunSetOpAsync(SetOp.Compare,
            "return await window.allelin.batch.runAll(files, 'compare', args, { save: 'changed' })",
            files,
            SetBatch.CompareArgs(SetText.CompareNewer[choice[0]].Key,
                CompareDocs.Sensitivities[choice[1]].Key));
        // A null run ends the command without a report or a list reload.
        if (run is null) return;
        await AfterSetRunAsync(run);
        // The summary report only appears when ReportSetFailure returns false. The list reload
        // below runs either way, because files may have been saved.
        if (!ReportSetFailure(SetOp.Compare, run))
        {
            var (title, body) = SetText.CompareReport(run.Results, folderName, _setFiles.Count, pairs.Count, run.Ms);
            ShowSetReport(title, body, revealable: false);
        }
        await ReloadSetListAsync();
    }

    /// <summary>
    /// Asks the engine to render the sheet's <b>real</b> pages — but only once per loaded document
    /// (see <see cref="_thumbnailsRequested"/>).
    /// </summary>
    void RequestThumbnailsOnce()
    {
        // Stops when thumbnails were already asked for, the document has no pages, or the page
        // lacks requestThumbnails.
        if (_thumbnailsRequested || _model.PageCount == 0 || !HasPageFunction("requestThumbnails"))
        {
            return;
        }
        // Set before the calls, so a second call does nothing, and so OnThumbnail accepts replies
        // from now until ClearThumbnails resets it.
        _thumbnailsRequested = true;
        Call("requestThumbnails", new JsonArray { JsonValue.Create(0) }, 200);
        // Asks for every page index, for example 0 to 11 for a 12-page document, after page 0 was
        // asked for on its own above.
        RequestThumbnails(Enumerable.Range(0, _model.PageCount));
    }

    /// <summary>
    /// Draws a real thumbnail over a sheet's typographic icon — the icon is what showed first, and
    /// stays for any page that never answers. Thumbnails for a document that has since been
    /// replaced are ignored: a late reply must never paint one sheet's art over another's.
    /// </summary>
    void OnThumbnail(SheetThumbnail thumb)
    {
        // Drops the reply when it has no image, when the form is closing, when no document is
        // loaded, or after ClearThumbnails; that last check keeps a late reply from an earlier
        // document off the current one.
        if (thumb.Image is null || IsDisposed || _docId is null || !_thumbnailsRequested)
        {
            return;
        }
        Bitmap picture;
        try
        {
            using var source = new MemoryStream(thumb.Image);
            using var decoded = Image.FromStream(source);
            // Copying into a new Bitmap detaches the picture from the stream; Image.FromStream
            // needs its stream kept open, and both are disposed at the end of this block.
            picture = new Bitmap(decoded);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            // Bytes that fail to decode leave the page with its typographic icon.
            return;
        }
        // The decoded picture is disposed when this block ends; the list icon below is a separate
        // bitmap drawn from it.
        using (picture)
        {
            NoteRecentThumbnail(thumb, picture);
            _filmstrip.SetThumbnail(thumb.Index, picture);
            // The image list icon: the same real picture in a fixed cell, aspect preserved and
            // centred.
            var cell = _thumbs.ImageSize;
            (int wd, int hd) = ListThumbnails.Well(AppSettings.SheetsListThumbnails);
            // The well size is converted to device pixels and capped by the image-list cell.
            // Height keeps 6 pixels spare: a 96×96 cell with a 120×150 device well gives a 96×90
            // box.
            int boxWidth = Math.Min(LogicalToDeviceUnits(wd), cell.Width);
            int boxHeight = Math.Min(LogicalToDeviceUnits(hd), cell.Height - 6);
            Bitmap? well = null;
            try
            {
                well = new Bitmap(cell.Width, cell.Height);
                using (var graphics = Graphics.FromImage(well))
                {
                    var (left, top, width, height) = FilmstripLayout.FitPixels(
                        boxWidth, boxHeight, picture.Width, picture.Height);
                    // The rectangle fitted inside the box is shifted down by half the spare
                    // height; with a 96-pixel cell and a 90-pixel box, that is 3 pixels.
                    var art = new Rectangle(left, top + (cell.Height - boxHeight) / 2, width, height);
                    graphics.FillRectangle(Brushes.White, art);
                    ThumbnailPainter.Draw(graphics, picture, art);
                    using var frame = new Pen(Chrome.Border);
                    // Width and height are reduced by one because DrawRectangle covers one pixel
                    // more than its size, so the frame stays inside the art.
                    graphics.DrawRectangle(frame, art.X, art.Y, art.Width - 1, art.Height - 1);
                }
                // The invariant-culture page index is the key shared by the image list,
                // _listThumbs and the sheet item's ImageKey.
                string key = thumb.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (_thumbs.Images.ContainsKey(key)) _thumbs.Images.RemoveByKey(key);
                // The previous icon for this page is disposed only if _thumbImages still tracks
                // it, so no bitmap is freed twice.
                if (_listThumbs.Remove(key, out var oldList) && _thumbImages.Remove(oldList)) oldList.Dispose();
                _thumbs.Images.Add(key, well);
                // _thumbImages owns every well bitmap; ClearThumbnails disposes them all.
                _thumbImages.Add(well);
                _listThumbs[key] = well;
                // The sheet list can hold fewer items than the page index, so out-of-range indexes
                // only update the image list.
                if (thumb.Index >= 0 && thumb.Index < _sheetList.Items.Count)
                    _sheetList.Items[thumb.Index].ImageKey = key;
            }
            catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
            {
                // A bitmap already added to _thumbImages is left for ClearThumbnails; only an
                // untracked, half-built one is freed here.
                if (well is not null && !_thumbImages.Contains(well)) well.Dispose();
                // swallow: a cell this fails on simply keeps the typographic icon
            }
        }
    }

    void ClearThumbnails()
    {
        // Resetting the flag lets RequestThumbnailsOnce ask again and makes OnThumbnail ignore
        // replies still on their way.
        _thumbnailsRequested = false;
        _thumbs.Images.Clear();
        _filmstrip.ClearThumbnails();
        // The bitmaps are disposed only after the image list and filmstrip have been cleared, so
        // neither is left holding a freed image.
        foreach (var image in _thumbImages) image.Dispose();
        _thumbImages.Clear();
        _listThumbs.Clear();
    }

    /// <summary>
    /// Takes the labels and, when present, the real titles a detection pass delivers, updates the
    /// current page's label and rebuilds the Sheets list and status bar.
    /// </summary>
    void OnSheetLabels(SheetLabelUpdate update)
    {
        _model.ApplyLabels(update.Labels);
        if (update.Titles is not null) _model.ApplyTitles(update.Titles);
        // Changes the page label only when this update has an entry for the current page. A null
        // label falls back to the 1-based page number: page index 4 shows "5".
        if (update.Labels.TryGetValue(_pageIndex, out var label))
        {
            _pageLabel = label ?? (_pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        RebuildSheets(false);
        UpdateStatusBar();
        ScheduleModelRefresh();
    }

    async Task OpenFolderAsSetAsync()
    {
        // Starts in the open set's folder, then the current file's folder, and otherwise uses an
        // empty path.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder of sheets to open as a set",
            UseDescriptionForTitle = true,
            InitialDirectory = _setFolder ?? (_path is null ? "" : Path.GetDirectoryName(_path) ?? "")
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await OpenSetAsync(dialog.SelectedPath);
    }

    public async Task OpenSetAsync(string folder)
    {
        var files = SheetSets.ListFolder(folder);
        // An empty folder leaves the current set, if any, as it was.
        if (files.Count == 0)
        {
            // No set to show, so there is nothing to do at all.
            Alert.Show(this, "There are no PDF drawings in \"" + Path.GetFileName(folder.TrimEnd('\\', '/')) + "\" or its subfolders.",
                Edition.DisplayName, buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Information);
            return;
        }
        // The full path is stored, so later SamePath checks and parent-folder lookups work from an
        // absolute path.
        _setFolder = Path.GetFullPath(folder);
        _setFiles = files;
        NoteSetOpened(_setFolder, files.Count);
        _tabButtons[2].Visible = true;
        FillSetList();
        SetOpened();
        SelectSidebarTab(2);
        RevealSidebarForSearch();
        UpdateCommands();
        // Keeps the current document when it belongs to the new set; otherwise opens the set's
        // first file.
        if (_path is null || !files.Any(f => AppSettings.SamePath(f.Path, _path)))
            await OpenSetFileAsync(files[0].Path);
    }

    void FillSetList()
    {
        // _syncingSet stays raised for the whole rebuild, and finally lowers it even if adding an
        // item throws.
        _syncingSet = true;
        _setList.BeginUpdate();
        try
        {
            _setList.Items.Clear();
            foreach (var item in _setFiles)
                _setList.Items.Add(new ListViewItem(new[] { item.Label, item.Folder }) { Tag = item.Path, ToolTipText = item.Path });
            ShowCurrentSetFile();
            ShowSetCounts();
        }
        finally
        {
            _setList.EndUpdate();
            _syncingSet = false;
        }
    }

    void ShowCurrentSetFile()
    {
        // Restores the earlier value instead of clearing it, so a call from FillSetList leaves the
        // flag raised until FillSetList's own finally.
        bool wasSyncing = _syncingSet;
        _syncingSet = true;
        foreach (ListViewItem item in _setList.Items)
        {
            // Exactly the rows whose path matches the open file are bolded, selected, focused and
            // scrolled into view; every other row goes back to the list font.
            bool current = _path is not null && item.Tag is string p && AppSettings.SamePath(p, _path);
            item.Font = current ? _boldFont : _setList.Font;
            if (current)
            {
                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
            }
        }
        _syncingSet = wasSyncing;
    }

    async Task<bool> OpenSetFileAsync(string path)
    {
        // Clicking the file that is already open succeeds without reloading.
        if (_path is not null && AppSettings.SamePath(path, _path)) return true;
        var open = _context.WindowFor(path);
        // A file open in another window is brought forward there instead. The row selection here
        // is reset to this window's own file, and false tells the caller nothing opened.
        if (open is not null && open != this)
        {
            open.Activate();
            ShowCurrentSetFile();
            return false;
        }
        // Same rule reopening a file follows: an unsaved edit is never silently dropped by a click.
        if (!await SaveBeforeSwitchingAsync())
        {
            ShowCurrentSetFile();
            return false;
        }
        // The leaving file's state is remembered before LoadDocument replaces it.
        RememberFileState();
        AppSettings.AddRecent(path);
        LoadDocument(path);
        ShowCurrentSetFile();
        return true;
    }

    /// <summary>
    /// Resolves unsaved edits before a set-file click moves away from this window. A Pro user can
    /// Save directly; without PDF saving the operation gets the same Save/Don't Save/Cancel choice
    /// as closing the app. The caller restores the selected row when this returns false.
    /// </summary>
    async Task<bool> SaveBeforeSwitchingAsync()
    {
        // Nothing to resolve without unsaved edits, a loaded document and a ready page.
        if (!_dirty || _docId is null || !_ready) return true;
        // Counts as resolved only if SaveAsync succeeded and the document is no longer dirty
        // afterwards.
        if (Allowed(Command.Save)) return await SaveAsync() && !_dirty;
        return ConfirmSaveChanges();
    }

    async Task<bool> OpenAndWaitAsync(string path)
    {
        // RunContinuationsAsynchronously keeps the code after the await from running inside
        // FinishLoadWait's TrySetResult call.
        var waiter = _loadWaiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        RememberFileState();
        AppSettings.AddRecent(path);
        LoadDocument(path, focus: false);
        ShowCurrentSetFile();
        // Races the load against LoadTimeout; a timeout yields false.
        var winner = await Task.WhenAny(waiter.Task, Task.Delay(LoadTimeout));
        // Clears the field only if it still holds this wait, so a newer wait started meanwhile is
        // not dropped.
        if (ReferenceEquals(_loadWaiter, waiter)) _loadWaiter = null;
        return ReferenceEquals(winner, waiter.Task) && waiter.Task.Result;
    }

    void FinishLoadWait(bool loaded)
    {
        // The field is cleared before completing. TrySetResult tolerates a wait that is already
        // finished, and a null field means nothing is waiting.
        var waiter = _loadWaiter;
        _loadWaiter = null;
        waiter?.TrySetResult(loaded);
    }

    /// <summary>
    /// Serves a slip-sheet or compare <b>source</b> document through to the page so it can be
    /// read there. Tracked in <see cref="_sourceIds"/> so <see cref="DropSources"/> can forget it.
    /// </summary>
    string ServeSource(string path)
    {
        // The returned URL is DocumentBase followed by the registered id; the id is kept so
        // DropSources can unregister it.
        string id = _docs.Register(path);
        _sourceIds.Add(id);
        return DocumentBase + id;
    }

    void DropSources()
    {
        // Unregisters every served source, then forgets all of their ids.
        foreach (string id in _sourceIds)
            _docs.Unregister(id);
        _sourceIds.Clear();
    }

    async Task SlipSheetFromNewerIssueAsync()
    {
        // Needs a loaded document, permission, and both page functions.
        if (_docId is null || !Allowed(Command.SlipSheet) || !HasPageFunction("matchSheets") || !HasPageFunction("slipSheet"))
        {
            return;
        }
        string file;
        using (var dialog = Program.MakeOpenDialog())
        {
            dialog.Title = "Choose the Newer Issue";
            dialog.Multiselect = false;
            if (_path is not null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        }
        string url = ServeSource(file);
        // Labels are made sure of before matching, because sheets are paired by their numbers.
        var matched = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
            "return JSON.parse(await window.allelin.matchSheets(url));", SlipScripts.Args(url));
        // The busy dialog is shown only while the match is still running.
        if (!matched.IsCompleted)
            BusyDialog.Run(this, "Reading sheet numbers…", matched);
        var result = await matched;
        // The window may have closed while the match ran.
        if (IsDisposed) return;
        if (!result.Ok)
        {
            Alert.Show(this, "Couldn't read the newer issue\n\n" + result.Error, Edition.DisplayName,
                buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Warning);
            return;
        }
        // The plan uses the matches, the newer file's name, the current page index and its label,
        // and the sheet count.
        var plan = SlipPlan.For(SheetMatch.Parse(result.Value), Path.GetFileName(file), _pageIndex, SheetLabelOrEmpty(_pageIndex), SheetCount);
        if (plan.Kind == MatchKind.Empty)
        {
            Alert.Show(this, plan.Title + "\n\n" + plan.Body, Edition.DisplayName,
                buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Information);
            return;
        }
        // The page's slipSheet receives the mapping only after the user confirms.
        if (Alert.Show(this, plan.Title + "\n\n" + plan.Body, Edition.DisplayName,
                buttons: MessageBoxButtons.OKCancel, icon: MessageBoxIcon.Question) != DialogResult.OK)
            return;
        Call("slipSheet", plan.Mapping);
    }

    /// <summary>
    /// Returns an empty string when the page has no info, no label, or a label that is not a
    /// string.
    /// </summary>
    string SheetLabelOrEmpty(int index) =>
        _model.PageInfo(index)?["label"] is JsonValue v && v.TryGetValue<string>(out var label) ? label : "";

    async Task SlipSheetSetAsync()
    {
        // A running batch (_batch set) blocks a second one.
        if (_setFolder is null || _setFiles.Count == 0 || _batch is not null || !Allowed(Command.SlipSheetSet) || !HasPageFunction("matchSheets"))
        {
            return;
        }
        string folder;
        using (var dialog = new FolderBrowserDialog
        {
            Description = "Choose the folder with the newer issue. Files are matched by name; revision suffixes are ignored.",
            UseDescriptionForTitle = true,
            InitialDirectory = Path.GetDirectoryName(_setFolder) ?? ""
        }) if (dialog.ShowDialog(this) != DialogResult.OK) return;
            else folder = dialog.SelectedPath;
        var newer = SheetSets.NewerIssues(folder);
        var pairs = SheetSets.Pair(_setFiles, newer, AppSettings.SamePath);
        string folderName = Path.GetFileName(folder.TrimEnd('\\', '/'));
        if (pairs.Count == 0)
        {
            Alert.Show(this, "No matching files\n\n" + SheetSets.NoMatchingFiles(newer.Count, folderName),
                Edition.DisplayName, buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Information);
            return;
        }
        if (Alert.Show(this, SheetSets.ConfirmBatchTitle(pairs.Count, _setFiles.Count) + "\n\n"
                + SheetSets.ConfirmBatch(pairs.Count, _setFiles.Count), Edition.DisplayName,
                buttons: MessageBoxButtons.OKCancel, icon: MessageBoxIcon.Question) != DialogResult.OK)
            return;

        // Before any batch file is touched. A cancel cancels the whole run.
        if (!await SaveBeforeSwitchingAsync())
        {
            return;
        }
        // _batch is set before UpdateCommands, so UpdateSetCommands disables Slip-Sheet Set for
        // the whole run.
        var batch = _batch = new SlipBatch(pairs);
        UpdateCommands();
        try
        {
            var run = RunBatchAsync(batch);
            if (!run.IsCompleted)
                BusyDialog.Run(this, $"Slip-sheeting {pairs.Count} sheets…", run);
            await run;
        }
        finally
        {
            // Cleared in finally, so a failed run does not leave the command disabled.
            _batch = null;
            if (!IsDisposed) UpdateCommands();
        }
        if (IsDisposed) return;
        Alert.Show(this, "Slip-sheet finished\n\n" + batch.Summary, Edition.DisplayName,
            buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Information);
    }

    async Task RunBatchAsync(SlipBatch batch)
    {
        // Pairs run one at a time, because each must be the document on screen while its match
        // runs.
        foreach (var pair in batch.Pairs)
        {
            if (IsDisposed) return;
            // Opened THROUGH `OpenAndWaitAsync`, never `LoadDocument` alone — the set's drawing
            // must be the one on screen first, because the match runs against the current
            // document. A file already open in ANOTHER window is left alone and recorded with
            // nothing replaced.
            int replaced = 0;
            bool saved = false;
            MainForm? open = _context.WindowFor(pair.Current);
            // A file open in another window is never loaded here; it is recorded with 0 replaced
            // and not saved.
            bool ready = open is null || open == this;
            if (ready)
                ready = await OpenAndWaitAsync(pair.Current);
            if (ready)
            {
                // Label detection failures are ignored. When nothing matched but both documents
                // have exactly one page, page 0 maps to page 0. The script returns slipSheet's
                // count, or 0 when the map is empty.
                var swept = await PageAsync(
                    "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
                    "if (window.allelin.detectSheetLabels) { try { await window.allelin.detectSheetLabels(); } catch (e) {} } " +
                    "const m = JSON.parse(await window.allelin.matchSheets(url)); let map = m.matches; " +
                    "if (!map.length && m.source.length === 1 && window.allelin.state.pageCount === 1) map = [{ from: 0, to: 0, label: '' }]; " +
                    "return map.length ? await window.allelin.slipSheet(map) : 0;",
                    SlipScripts.Args(ServeSource(pair.Newer)));
                // Only a result that is a number and fits an int counts; anything else leaves 0
                // replaced.
                if (swept.Ok && swept.Value.ValueKind == JsonValueKind.Number &&
                    swept.Value.TryGetInt32(out var n))
                    replaced = n;
                // A file is saved only when at least one sheet was replaced.
                if (replaced > 0)
                    saved = ready = await SaveAsync();
            }
            // Every pair is recorded, including skipped or failed ones, so batch.Summary covers
            // the whole set.
            batch.Record(pair, replaced, saved);
        }
    }

    void OnSlipSheeted()
    {
        // A slip-sheet edits the open document, so Save writes it.
        SetDirty(true);
        ScheduleModelRefresh();
        OfferSyncUpload();
    }

    async Task CompareWithAsync()
    {
        if (_docId is null || !Allowed(Command.Compare) || !HasPageFunction("compare.open"))
            return;

        // Candidates are the documents of other live tabs and windows, excluding this form.
        var candidates = CompareWith.Candidates(_path, Group.Tabs.Concat(_context.Windows)
            .Where(f => f != this && !f.IsDisposed).Select(f => f.DocumentPath));
        string? file = null;

        if (candidates.Count > 0)
        {
            var selected = CompareWithDialog.Ask(this, candidates);
            if (selected is null) return;
            // An answer at or past the end of the list (for example 3 with three candidates) falls
            // through to the file dialog; null cancels.
            if (selected < candidates.Count)
                file = candidates[selected.Value];
        }

        if (file is null)
        {
            using var dialog = Program.MakeOpenDialog();
            dialog.Title = "Compare With";
            dialog.Multiselect = false;
            if (_path is not null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        }
        string url = ServeSource(file);
        // The name is stored under the served URL so CompareStatus can show it while comparing.
        _compareNames[url] = Path.GetFileName(file);
        var result = await PageAsync(
            "await window.allelin.compare.open(url, page); return true;",
            new JsonObject { ["url"] = url, ["page"] = _pageIndex });
        // A failed open is reported only if the window still exists.
        if (!result.Ok && !IsDisposed)
            Alert.Show(this, $"Couldn't compare with “{Path.GetFileName(file)}”\n\n{result.Error}", Edition.DisplayName,
                buttons: MessageBoxButtons.OK, icon: MessageBoxIcon.Warning);
    }

    void CompareStep(int delta)
    {
        if (_compare is { } state)
        {
            // The page number from state.Step is formatted with the invariant culture, because it
            // is written into script text.
            ExecAsync("window.allelin.compare.setPage(" + state.Step(delta).ToString(System.Globalization.CultureInfo.InvariantCulture) + "); 0");
        }
    }

    void StopComparing()
    {
        if (_compare is not null) ExecAsync("window.allelin.compare.close(); 0");
    }

    void OnCompare(CompareState state)
    {
        // Keeps the state only while the compare is active; null turns off the compare status text
        // and the compare items.
        _compare = state.Active ? state : null;
        UpdateStatusBar();
        UpdateCommands();
    }

    /// <summary>
    /// Empty when not comparing. An unknown URL gives GetValueOrDefault's null name to StatusText.
    /// </summary>
    string CompareStatus =>
        _compare is { } state
            ? " · " + state.StatusText(_compareNames.GetValueOrDefault(state.Url))
            : "";

    void ToggleSnap()
    {
        // Without permission the setting is left unchanged.
        if (Allowed(Command.Snap))
            AppSettings.Snap = !AppSettings.Snap;
    }

    /// <summary>Brings the Snap checkbox to the setting and applies the snap mode.</summary>
    void ApplySnap()
    {
        _snapMenuItem.Checked = AppSettings.Snap;
        ApplySnapMode();
    }

    /// <summary>
    /// Enables the compare items and the Slip-Sheet Set command; the latter only runs when a set
    /// is open, no batch is running and the page says <c>matchSheets</c> is there.
    /// </summary>
    void UpdateSetCommands()
    {
        bool ready = _ready && _docId is not null;
        bool can = Edition.IsPro;
        foreach (var item in _compareItems)
            item.Enabled = ready && can && _compare is not null;
        _slipSetMenuItem.Enabled = ready && can && _setFolder is not null && _batch is null && HasPageFunction("matchSheets");
        _snapMenuItem.Checked = AppSettings.Snap;
        UpdateSetOpsCommands();
    }

    async Task DetectSheetIndexFeaturesAsync()
    {
        // One script returns a JSON array of three booleans: sheet index detect, batch finishPrint
        // and batch transmittal. ParseDetect unpacks them in that order.
        var (index, printSet, transmittal) = SheetIndexBatch.ParseDetect(Js.DecodeString(await ExecAsync(
            "JSON.stringify([" +
            "!!(window.allelin && window.allelin.sheetIndex && typeof window.allelin.sheetIndex.detect === 'function'), " +
            "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.finishPrint === 'function'), " +
            "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.transmittal === 'function')])")));
        _pageHasSheetIndex = index;
        _pageHasPrintSet = printSet;
        _pageHasTransmittal = transmittal;
        // Functions found are added to _pageFunctions so HasPageFunction reports them; nothing
        // here removes one.
        if (index) _pageFunctions.Add("sheetIndex.detect");
        if (printSet) _pageFunctions.Add("batch.finishPrint");
        if (transmittal) _pageFunctions.Add("batch.transmittal");
        UpdateSetOpsCommands();
    }

    void AddSheetIndexItem(ToolStripMenuItem tools)
    {
        // The menu item starts ShowSheetIndexAsync and does not wait for it to finish.
        _sheetIndexMenuItem = Doc(Feature(
            Item("Sheet &Index…", Keys.None, (_, _) => ShowSheetIndexAsync()),
            "sheetIndex.detect"));
        tools.DropDownItems.Add(_sheetIndexMenuItem);
    }

    /// <summary>The issue-toolbar sheet list for the set batches — the open file's live model
    /// (unsaved edits included) or the whole folder.</summary>
    List<IndexSheet> SheetIndexSheets(bool set) => set
        ? TransmittalBatch.SetSheets(_setCache.Ordered(_setFiles))
        : [.. SheetIndexBatch.DocumentSheets(_model, System.IO.Path.GetFileName(_path ?? ""), SheetCount)];
}
