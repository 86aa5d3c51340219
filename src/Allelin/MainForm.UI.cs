/*
 * Builds the main window's sidebar and keeps it in step with the open drawing. The sidebar holds
 * the sheet list, the list of sibling files, the search page and the bookmarks page. It also fills
 * the signatures menu on demand and drives saving and compacting through scripts run in the page.
 * Sheet navigation goes to the page through Call, and the _syncingSheets and _syncingSet flags
 * mark list changes made by code, so the selection handlers do not treat them as the reader's
 * choices. Requests to load visible sheet thumbnails first are debounced through a timer before
 * they reach the page. A save reads the page's save plan first and may ask before saving a signed
 * document. The _saving completion source ties each save attempt to its outcome.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

// UI: the sidebar, the sheet list, the signatures menu and saving.
internal sealed partial class MainForm
{
    private void BuildSidebar()
    {
        // One toggle button per tab name, and the button's index is the SidebarMode value it
        // selects.
        for (var i = 0; i < _tabButtons.Length; i++)
        {
            // The loop counter is copied because a for-loop variable is shared by every iteration;
            // capturing i directly would make every button select the final value.
            var tab = i;
            _tabButtons[i] = new PanelToggleButton(SidebarTabNames[i]) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            _tabButtons[i].Click += (_, _) => SelectSidebarTab(tab);
        }
        _tabButtons[(int)SidebarMode.Bookmarks].Visible = false;
        _tabButtons[(int)SidebarMode.Set].Visible = false;
        _sidebarTabs.Items.AddRange(_tabButtons);
        _sidebarTabs.Renderer = Chrome.Renderer;

        ApplyListThumbnailSize();
        _sheetList.SmallImageList = _thumbs;
        _sheetList.Columns.Add("Sheet", LogicalToDeviceUnits(130));
        // The title column starts at zero width; LayoutSheetColumns gives it room once any sheet
        // has a title.
        _sheetList.Columns.Add("Title", 0);
        _sheetList.Columns.Add("Markups", LogicalToDeviceUnits(60), HorizontalAlignment.Right);
        // Selection events raised while _syncingSheets is set come from RebuildSheets or
        // ShowCurrentSheet and must not navigate.
        _sheetList.ItemSelectionChanged += (_, e) =>
        {
            // Ignore clicks that only extend a multi-selection (ctrl/shift) — those are "selecting" sheets.
            if (_syncingSheets || !e.IsSelected || (ModifierKeys & (Keys.Control | Keys.Shift)) != 0) return;
            // Deferred with BeginInvoke so the check sees the selection after the click has
            // finished changing it; the flag and the count are tested again because either may
            // have changed by then.
            BeginInvoke(() =>
            {
                // Only a single selection moves to that sheet.
                if (!_syncingSheets && _sheetList.SelectedItems.Count == 1 &&
                    _sheetList.SelectedItems[0].Tag is int index && index != _pageIndex) GoToSheet(index);
            });
        };
        // Resizing changes both the column widths and the visible rows, while scrolling only
        // changes which rows are visible.
        _sheetList.Resize += (_, _) => LayoutSheetColumns();
        _sheetList.Scrolled += (_, _) => PrioritizeSheetListThumbnails();
        _sheetList.Resize += (_, _) => PrioritizeSheetListThumbnails();
        _thumbnailPriorityTimer.Tick += (_, _) => SendThumbnailPriority();
        FormClosed += (_, _) => _thumbnailPriorityTimer.Dispose();
        BuildSheetRenaming();
        BuildPageOps();
        BuildOverlaySheetsItem();
        BuildBookmarks();
        _boldFont = new Font(_setList.Font, FontStyle.Bold);
        _setList.Columns.Add("File", LogicalToDeviceUnits(140));
        _setList.Columns.Add("Folder", LogicalToDeviceUnits(60));
        _setList.Columns.Add("Markups", LogicalToDeviceUnits(74)).TextAlign = HorizontalAlignment.Right;
        // Selecting a row in the set list opens that sibling file, unless _syncingSet marks the
        // selection as set by code; the open is fire-and-forget.
        _setList.ItemSelectionChanged += (_, e) =>
        {
            if (!_syncingSet && e.IsSelected && e.Item?.Tag is string path) BeginInvoke(() => { _ = OpenSetFileAsync(path); });
        };
        _setList.Resize += (_, _) =>
        {
            // Column 0 takes whatever the other columns and a scrollbar leave, but never less than
            // 60 logical units: a 300-pixel client at 96 DPI, with a 60-wide Folder column, a
            // 74-wide Markups column and a 17-pixel scrollbar, gives 300-134-17=149.
            if (_setList.Columns.Count < 2) return;
            _setList.Columns[0].Width = Math.Max(
                LogicalToDeviceUnits(60),
                _setList.ClientSize.Width - _setList.Columns.Cast<ColumnHeader>().Skip(1).Sum(c => c.Width) - SystemInformation.VerticalScrollBarWidth);
        };
        // The sheet list highlights the row whose Tag equals the current page index; the set list
        // is attached without a predicate.
        AccentList.Attach(_sheetList, item => item.Tag is int index && index == _pageIndex);
        AccentList.Attach(_setList);
        BuildSearch();
        _sidebarCaption = Chrome.Caption(SidebarTabNames[(int)SidebarMode.Sheets], DeviceDpi);
        _sidebar.Controls.Add(_sheetList);
        _sidebar.Controls.Add(_setList);
        _sidebar.Controls.Add(_searchPage);
        _sidebar.Controls.Add(_bookmarkPage);
        _sidebar.Controls.Add(_sidebarCaption);
        _sidebar.Controls.Add(_sidebarTabs);
        // The saved tab is clamped to the range from Sheets to Search, so an out-of-range setting
        // still lands on a real tab.
        SelectSidebarTab(Math.Clamp(AppSettings.SidebarTab, (int)SidebarMode.Sheets, (int)SidebarMode.Search));
    }

    private void SelectSidebarTab(int tab)
    {
        // _chosenTab keeps the tab the reader asked for, while _shownTab records what EffectiveTab
        // allowed, so the two can differ while a tab is unavailable.
        _chosenTab = tab;
        ShowSidebarTab(EffectiveTab(tab));
    }

    // The tab that is actually shown. The sheets list is the fallback the sidebar always lands on —
    // Bookmarks for a drawing that has none, and Set for a drawing with no sibling files.
    private int EffectiveTab(int tab)
    {
        // For example, asking for Set while _setFolder is null shows Sheets instead.
        var modes = SidebarModes.Available(_setFolder != null, BookmarksTabAvailable);
        if (tab == (int)SidebarMode.Set && !modes.Contains(SidebarMode.Set)) return (int)SidebarMode.Sheets;
        if (tab == (int)SidebarMode.Bookmarks && !modes.Contains(SidebarMode.Bookmarks)) return (int)SidebarMode.Sheets;
        return tab;
    }

    private void ShowSidebarTab(int tab)
    {
        // Any inline sheet rename is ended before the lists change visibility.
        EndSheetRename();
        _shownTab = tab;
        if (tab < (int)SidebarMode.Set) AppSettings.SidebarTab = tab; // Bookmarks' and Set's rows come and go with the document: don't save them
        // Exactly one button ends up checked: the one for the tab actually shown.
        for (var i = 0; i < _tabButtons.Length; i++) _tabButtons[i].Checked = i == tab;
        _sidebarCaption.Text = Theme.Caption(SidebarTabNames[tab]);
        _sheetList.Visible = tab == (int)SidebarMode.Sheets;
        _searchPage.Visible = tab == (int)SidebarMode.Search;
        _setList.Visible = tab == (int)SidebarMode.Set;
        _bookmarkPage.Visible = tab == (int)SidebarMode.Bookmarks;
        // The Set tab reveals the current file, and the Search tab moves keyboard focus to the
        // query box.
        if (tab == (int)SidebarMode.Set) ShowCurrentSetFile();
        if (tab == (int)SidebarMode.Search) _searchBox.Focus();
    }

    private void ApplySidebarChrome()
    {
        Chrome.Style(_sidebar, Chrome.Canvas);
        _sidebarTabs.BackColor = Chrome.Canvas;
        _sidebarTabs.ForeColor = Chrome.Text;
        ApplyBookmarkChrome();
        // Casting one element to Control makes the array's element type Control, so both lists fit
        // in it.
        foreach (var list in new[] { _sheetList, (Control)_setList })
        {
            list.BackColor = Chrome.Canvas;
            list.ForeColor = Chrome.Text;
            list.Invalidate(); // repaint the selection wash when the theme changes
        }
        _searchResults.BackColor = Chrome.Canvas;
        _searchResults.ForeColor = Chrome.Text;
    }

    // Open search with the sidebar and the search box ready.
    private void ShowSearch()
    {
        RevealSidebar();
        SelectSidebarTab((int)SidebarMode.Search);
        // Selecting the existing text lets typing replace the previous query.
        _searchBox.SelectAll();
    }

    /// <summary>
    /// fromModel lets a pending selection from the model take precedence over showing the current
    /// sheet.
    /// </summary>
    private void RebuildSheets(bool fromModel = false)
    {
        var count = SheetCount;
        // Maps a page index to its markup count; pages missing from the map show an empty cell
        // rather than 0.
        var counts = _model.CountsByPage();
        // Items are recreated only when the count changed. Otherwise each cell is rewritten in
        // place, and only when its text differs.
        var regrow = _sheetList.Items.Count != count;
        // The flag stays set for the whole update so the selection handler ignores changes made
        // here; the finally clears it even if an update throws.
        _syncingSheets = true;
        _sheetList.BeginUpdate();
        try
        {
            if (regrow)
            {
                // Re-creating an item under an inline editor leaves the box stranded.
                EndSheetRename();
                _sheetList.Items.Clear();
                // Each item's Tag is its page index, which the selection handler, the accent
                // predicate and GoToSheet rely on.
                for (var i = 0; i < count; i++) _sheetList.Items.Add(new ListViewItem(new[] { "", "", "" }) { Tag = i });
            }
            var anyTitles = false;
            for (var i = 0; i < count; i++)
            {
                var item = _sheetList.Items[i];
                var number = _model.LabelFor(i);
                // Never under an inline editor: rewriting the item cancels the rename being typed.
                if (!IsRenaming(item) && item.Text != number) item.Text = number;
                // Thumbnail keys are the page index in invariant culture. A thumbnail not yet in
                // the image list is skipped, and its key is assigned on a later rebuild once the
                // image exists.
                var image = i.ToString(CultureInfo.InvariantCulture);
                if (item.ImageKey != image && _thumbs.Images.ContainsKey(image)) item.ImageKey = image;
                var title = _model.TitleFor(i);
                if (title.Length > 0) anyTitles = true;
                if (item.SubItems[1].Text != title) item.SubItems[1].Text = title;
                var marks = counts.TryGetValue(i, out var n) ? n.ToString(CultureInfo.CurrentCulture) : "";
                if (item.SubItems[2].Text != marks) item.SubItems[2].Text = marks;
                // The number and its title when there is one; the number alone otherwise.
                var tip = title.Length > 0 ? SheetIndexText.Tooltip(number, title) : number;
                if (item.ToolTipText != tip) item.ToolTipText = tip;
            }
            // LayoutSheetColumns reads this flag to decide whether the title column gets any
            // width.
            _sheetsHaveTitles = anyTitles;
            LayoutSheetColumns();
            // A pending selection from the model wins; otherwise the current sheet is shown when the
            // list was rebuilt or has nothing selected, so the reader's own selection is kept.
            if (fromModel && ApplyPendingSheetSelection()) SyncFilmstrip();
            else if (regrow || _sheetList.SelectedItems.Count == 0) ShowCurrentSheet();
            else SyncFilmstrip();
        }
        finally
        {
            _sheetList.EndUpdate();
            _syncingSheets = false;
        }
        // Bookmark sheet references are refreshed after the list, outside the syncing window.
        RefreshBookmarkSheets();
    }

    // The number column takes the width while there are no titles, and gives most of it to the title once there is one.
    private void LayoutSheetColumns()
    {
        // Returns until all three columns exist.
        if (_sheetList.Columns.Count != 3) return;
        // With a 300-pixel client, a 60-pixel Markups column and a 17-pixel scrollbar, the total
        // is 223. With titles, the number column gets 70 and the title column 153; without titles,
        // the number column gets 223 and the title column 0.
        var total = Math.Max(LogicalToDeviceUnits(60),
            _sheetList.ClientSize.Width - _sheetList.Columns[2].Width - SystemInformation.VerticalScrollBarWidth);
        var numberWidth = _sheetsHaveTitles ? Math.Min(total, LogicalToDeviceUnits(70)) : total;
        _sheetList.Columns[0].Width = numberWidth;
        _sheetList.Columns[1].Width = total - numberWidth;
    }

    private void PrioritizeSheetListThumbnails()
    {
        // Skips when the list is hidden or empty, or when its item count differs from SheetCount,
        // since row indices would then not match pages.
        if (!_sheetList.Visible
            || _sheetList.Items.Count == 0
            || _sheetList.Items.Count != SheetCount
            || _sheetList.TopItem is not { } first) return;

        // The visible rows are worked out from the top item's index, the client height and the row
        // height, bounded by the item count.
        PrioritizeThumbnails(ThumbnailPriority.VisibleRows(
            first.Index, _sheetList.ClientSize.Height, first.Bounds.Height, _sheetList.Items.Count));
    }

    private void PrioritizeThumbnails(IReadOnlyList<int> sheets)
    {
        if (sheets.Count == 0) return;
        // Restarting the timer debounces the requests: only the last list set within the interval
        // is sent.
        _thumbnailPriority = sheets;
        _thumbnailPriorityTimer.Stop();
        _thumbnailPriorityTimer.Start();
    }

    private void SendThumbnailPriority()
    {
        _thumbnailPriorityTimer.Stop();
        // Nothing is sent without an open document, before thumbnails were requested, or when the
        // page lacks the function.
        if (_docId == null || _thumbnailPriority.Count == 0 || !_thumbnailsRequested || !HasPageFunction("prioritizeThumbnails")) return;
        // The page receives the sheet indices as a JSON array of numbers.
        Call("prioritizeThumbnails", new JsonArray(_thumbnailPriority.Select(i => (JsonNode)i).ToArray()));
    }

    private void ShowCurrentSheet()
    {
        SyncFilmstrip();
        // An index outside the list, such as -1 before a drawing loads, leaves the list untouched
        // after the filmstrip sync.
        if (_pageIndex < 0 || _pageIndex >= _sheetList.Items.Count) return;
        SelectionFollowsCurrentSheet();
        // The flag is saved and restored rather than cleared, because RebuildSheets calls this
        // while its own flag is set and clears it in its finally.
        var wasSyncing = _syncingSheets;
        _syncingSheets = true;
        var item = _sheetList.Items[_pageIndex];
        item.Focused = true;
        item.EnsureVisible();
        _syncingSheets = wasSyncing;
    }

    private void GoToSheet(int index)
    {
        // When SheetCount is zero the upper bound is not checked, so any non-negative index is
        // still forwarded.
        if (!_ready || _docId == null || index < 0 || (SheetCount > 0 && index >= SheetCount)) return;
        Call("goTo", index);
    }

    // Walk the view history one step either way.
    private void StepView(int step)
    {
        // ViewHistory turns the step direction into the page function to call.
        if (_ready && _docId != null) Call(ViewHistory.Function(step));
    }

    private void AskGoToSheet()
    {
        var answer = InputDialog.Ask(this, "Go to Sheet", "Sheet number or label:", _pageLabel);
        if (string.IsNullOrWhiteSpace(answer)) return;
        answer = answer.Trim();
        // Labels are tried first, ignoring case, so a sheet labelled "12" wins over the twelfth
        // sheet. Only then is the answer read as a 1-based position: "3" goes to index 2.
        for (var i = 0; i < SheetCount; i++)
        {
            if (string.Equals(_model.LabelFor(i), answer, StringComparison.CurrentCultureIgnoreCase))
            {
                GoToSheet(i);
                return;
            }
        }
        if (int.TryParse(answer, NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) && n >= 1 && n <= SheetCount)
            GoToSheet(n - 1);
        else
            Alert.Show(this, $"There's no sheet \"{answer}\" in this drawing.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
    }

    private void AddSignatureItems(ToolStripMenuItem tools)
    {
        // The placeholder item is replaced each time the menu opens, by FillSignaturesMenu.
        _signaturesMenuItem = Gate(Doc(new ToolStripMenuItem("Si&gnatures")), Command.Signatures);
        var items = _signaturesMenuItem.DropDownItems;
        items.Add(new ToolStripMenuItem("No Signatures Yet") { Enabled = false });
        _signaturesMenuItem.DropDownOpening += (_, _) => FillSignaturesMenu();
        // Tooltips on, so the Date Beside tip is readable.
        _signaturesMenuItem.DropDown.ShowItemToolTips = true;
        tools.DropDownItems.Add(_signaturesMenuItem);
    }

    private void FillSignaturesMenu()
    {
        var items = _signaturesMenuItem.DropDownItems;
        // The items are copied to a list first, because disposing an item removes it from the
        // collection being walked. The bitmaps from the previous open are disposed too, since
        // every open makes new ones.
        foreach (var stale in items.Cast<ToolStripItem>().ToList()) stale.Dispose();
        foreach (var image in _signatureImages) image.Dispose();
        _signatureImages.Clear();
        var saved = Signatures.Saved(AppSettings.ToolChestEntries);
        if (saved.Count == 0) items.Add(new ToolStripMenuItem("No Signatures Yet") { Enabled = false });
        foreach (var (_, preset) in saved)
        {
            var image = SignatureThumbnail(preset);
            // ImageScaling None keeps the thumbnail at the DPI-scaled size SignatureThumbnail
            // already chose.
            items.Add(new ToolStripMenuItem(MenuText(preset.Name), image, (_, _) => UseSignature(preset)) { ImageScaling = ToolStripItemImageScaling.None });
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Date Beside Signature", null, (_, _) => AppSettings.SignatureDateBeside = !AppSettings.SignatureDateBeside)
        {
            Checked = AppSettings.SignatureDateBeside,
            // Pro only
            ToolTipText = Signatures.DateTip(DateTime.Today),
            Enabled = Edition.IsPro,
        });
        items.Add(new ToolStripSeparator());
        // Adding is offered only once the page is ready and the Signatures command is allowed.
        items.Add(new ToolStripMenuItem("Add Signature…", null, (_, _) => AddSignature()) { Enabled = _ready && Allowed(Command.Signatures) });
    }

    private Image? SignatureThumbnail(ToolPreset preset)
    {
        var data = Signatures.Picture(preset);
        if (data == null) return null;
        try
        {
            using var stream = new MemoryStream(data);
            using var source = Image.FromStream(stream);
            // Guards the division by the source height below.
            if (source.Height <= 0) return null;
            var height = LogicalToDeviceUnits(16);
            // At 96 DPI the height is 16. A 400×100 signature gives 64 pixels of width, a 1000×100
            // one gives 160 capped to 90, and a 50×100 one gives 8 raised to 16.
            var width = Math.Min(LogicalToDeviceUnits(90), Math.Max(height, (int)Math.Round(height * (double)source.Width / source.Height)));
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // A white rounded backing keeps the ink visible whatever the theme's menu colour.
                Chrome.FillRounded(graphics, Color.White, new RectangleF(0, 0, width, height), LogicalToDeviceUnits(2));
                // The picture is fitted inside a one-pixel margin and centred in the thumbnail.
                var (drawn_width, drawn_height) = SignaturePixels.FitInto(source.Width, source.Height, width - 2, height - 2);
                graphics.DrawImage(source, (width - drawn_width) / 2f, (height - drawn_height) / 2f, drawn_width, drawn_height);
            }
            // The bitmap is tracked so the next FillSignaturesMenu can dispose it.
            _signatureImages.Add(bitmap);
            return bitmap;
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException)
        {
            return null;
        }
    }

    private void UseSignature(ToolPreset preset)
    {
        if (!_ready || !RequirePro() || !Allowed(Command.Signatures)) return;
        // After the apply script starts, the tool switches to "snapshot" as a one-shot rather than
        // sticky tool.
        ExecAsync(Signatures.ApplyScript(preset, AppSettings.SignatureDateBeside));
        _tool = "snapshot";
        _sticky = false;
        UpdateToolButtons();
    }

    private void AddSignature()
    {
        if (!_ready || !RequirePro()) return;
        var presets = SignatureDialog.Ask(this, AppSettings.Author);
        // IsDisposed is checked because the form can close while the modal dialog is open.
        if (presets == null || presets.Count == 0 || IsDisposed) return;
        AppSettings.SetToolChestEntries(Signatures.Replacing(AppSettings.ToolChestEntries, presets));
        // The first returned preset is parsed back from its JSON and applied straight away.
        if (ToolPreset.Parse(presets[0].ToJsonString()) is { } added) UseSignature(added);
    }

    /// <summary>
    /// saving identifies this attempt. After each await, a different _saving means the attempt was
    /// finished or replaced, so nothing more is done.
    /// </summary>
    private async Task BeginSaveAsync(TaskCompletionSource<bool> saving, string? target)
    {
        var allow = false;
        var asCopy = false;
        // Ask first when the save plan says the markup needs confirming.
        var plan = await ReadSavePlanAsync();
        if (IsDisposed || !ReferenceEquals(_saving, saving)) return;
        if (SignedSave.NeedsAsk(plan))
        {
            var (saveOnward, chosenPath, saveAsCopy) = await AskSignedAsync(plan!, target);
            if (IsDisposed || !ReferenceEquals(_saving, saving)) return;
            if (!saveOnward)
            {
                _saving = null;
                saving.TrySetResult(false);
                return;
            }
            target = chosenPath;
            allow = true;
            asCopy = saveAsCopy;
        }
        // If the document closed while waiting, the save finishes as failed.
        if (_docId == null) { FinishSave(false); return; }
        _savingTarget = target;
        _docs.SetTarget(_docId, target);
        // The default script blurs any focused editable element first, then reports a rejected
        // save back to the shell as shellSaveFailed.
        ExecAsync(asCopy ? SignedSave.SaveCopyWindows : allow ? SignedSave.SaveAnywayWindows
            : "if (document.activeElement && document.activeElement.isContentEditable) document.activeElement.blur();\nPromise.resolve(window.allelin.save()).catch(function (e) {\n  window.chrome.webview.postMessage({ type: 'shellSaveFailed', text: String(e && e.message || e) });\n}); 0");
        // A timeout is armed for this attempt's completion source.
        TimeOutSaveAsync(saving);
    }

    // Compact the file when the page's save plan allows it; otherwise say why not.
    private async Task CompactFileAsync()
    {
        if (_docId == null) return;
        // The page call is limited to ten seconds. A failed call leaves plan null, which shows the
        // "nothing to compact" message.
        var planned = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;", new JsonObject(), TimeSpan.FromSeconds(10));
        var plan = planned.Ok ? Compaction.ParsePlan(planned.Value) : null;
        if (IsDisposed || _docId == null) return;
        // Refuses when there is no plan or the plan is not Ok, showing the plan's reason when it
        // has one.
        if (plan is not { Ok: true })
        {
            Alert.Show(this, plan?.Reason ?? "There is nothing to compact.", Compaction.RefusedTitle(DisplayName),
                MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            return;
        }
        // A compaction failure is posted back as the same shellSaveFailed message an ordinary save
        // uses.
        ExecAsync(Compaction.CompactScript("window.chrome.webview.postMessage", "{ type: 'shellSaveFailed', text: String(e && e.message || e) }"));
    }

    private async Task<SavePlan?> ReadSavePlanAsync()
    {
        var planned = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;", new JsonObject(), TimeSpan.FromSeconds(10));
        return planned.Ok ? SignedSave.ParsePlan(planned.Value) : null;
    }

    // The ordinary save was refused. Ask, then save anyway or somewhere else. The document is still open.
    private async void OnSignedRefusal(SavePlan refusal)
    {
        // Reuses the current attempt's completion source, or creates one when a refusal arrives
        // without one. RunContinuationsAsynchronously keeps awaiters from running inline inside
        // TrySetResult.
        var saving = _saving ?? (_saving = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        var (proceed, chosenPath, asCopy) = await AskSignedAsync(refusal, _savingTarget);
        if (IsDisposed || _docId == null) return;
        if (!proceed)
        {
            // On cancel the stored target is cleared before the save is finished as failed.
            _docs.SetTarget(_docId, null);
            FinishSave(false);
            return;
        }
        _savingTarget = chosenPath;
        _docs.SetTarget(_docId, chosenPath);
        ExecAsync(asCopy ? SignedSave.SaveCopyWindows : SignedSave.SaveAnywayWindows);
        TimeOutSaveAsync(saving);
    }

    // The choice for a save that needs confirming. A certified refusal offers only a copy or cancel.
    private async Task<(bool proceed, string? savePath, bool asCopy)> AskSignedAsync(SavePlan plan, string? target)
    {
        var reasons = plan.Reasons;
        var certified = plan.CertifiedRefusal;
        var answer = Environment.GetEnvironmentVariable("ALLELIN_SIGNED_ANSWER"); // set in tests to answer without a dialog
        string? copyPath = null;
        SignedChoice choice;
        if (SignedSave.Answer(answer) is { } test)
        {
            (choice, copyPath) = test;
            // A certified refusal never saves anyway, even from a scripted answer; it becomes
            // Cancel, matching the dialog, which omits that button.
            if (certified && choice == SignedChoice.SaveAnyway) choice = SignedChoice.Cancel;
        }
        else
        {
        // Let the page's pending callbacks settle before the dialog's nested message loop.
        await Task.Yield();
        var saveAnyway = new TaskDialogButton("Save Anyway");
        var saveCopy = new TaskDialogButton("Save a Copy…");
        var cancel = new TaskDialogButton("Cancel");
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = certified ? SignedSave.CertifiedTitle(DisplayName) : SignedSave.Title(DisplayName),
            Text = certified ? SignedSave.CertifiedBody(plan.CertifiedMessage) : SignedSave.Body(reasons),
            Icon = TaskDialogIcon.Warning,
            Buttons = certified ? new TaskDialogButtonCollection { saveCopy, cancel } : new TaskDialogButtonCollection { saveAnyway, saveCopy, cancel },
            // Saving a copy is the default.
            DefaultButton = saveCopy,
            AllowCancel = true,
        };
        // The dialog is owned by the active form when there is one, so it stacks above another
        // open dialog.
        var owner = Form.ActiveForm is { IsDisposed: false } active ? active : this;
        var chosen = Alert.ShowDialog(owner, page);
        // Dismissing the dialog without a button, which AllowCancel permits, counts as Cancel.
        choice = chosen == saveAnyway ? SignedChoice.SaveAnyway : chosen == saveCopy ? SignedChoice.SaveCopy : SignedChoice.Cancel;
        }
        switch (choice)
        {
            case SignedChoice.SaveAnyway: return (true, target, false);
            case SignedChoice.SaveCopy:
                // The copy goes to the scripted path, then to the current target, and only then to
                // a Save As picker. A null from the picker cancels the whole save.
                var copy = copyPath ?? target ?? PickSaveAsPath();
                return copy == null ? (false, null, false) : (true, copy, true);
            default: return (false, null, false);
        }
    }

    private void AddPhotoMarkupItem(ToolStripMenuItem markups)
    {
        // Clicking starts AddPhotosFromFilesAsync without awaiting it.
        _addPhotoMenuItem = Gate(Sel(Feature(Item("Add &Photo…", Keys.None, (_, _) => AddPhotosFromFilesAsync()), "photos.add")), Command.AddPhoto);
        _addPhotoMenuItem.ToolTipText = "Attach photos to the selected markup";
        markups.DropDownItems.Add(_addPhotoMenuItem);
    }
}
