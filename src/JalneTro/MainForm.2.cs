/*
 * Wires up the sheet list's and the filmstrip's page commands (rotate, move, copy a sheet's
 * layout, insert, extract and delete), the drag-and-drop reordering of sheet rows, and the menu
 * items for the page tools. Both context menus are built from one item table, and one rule set
 * shows, enables and titles their items. Every command passes through RunSheetCommand or
 * MoveSheets, which check that a document is open, that the viewer offers the function and that a
 * license allows it, then post a script call to the viewer through RunPageOpAsync. The selection
 * to restore is stored in _pendingSheetSelection before the call, and ApplyPendingSheetSelection
 * consumes it after the viewer reports the change through OnPagesChanged, which also carries
 * surviving thumbnails to their new positions.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms.Design;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void BuildPageOps()
    {
        _sheetList.AllowDrop = true;
        _sheetList.ItemDrag += OnSheetItemDrag;
        _sheetList.DragEnter += OnSheetDragOver;
        _sheetList.DragOver += OnSheetDragOver;
        _sheetList.DragLeave += (_, _) => _dropLine.Visible = false;
        _sheetList.DragDrop += OnSheetDrop;
        _dropLine.BackColor = Chrome.Accent;
        _sheetList.Controls.Add(_dropLine);

        // The page items are recorded in _sheetMenuPageItems with their commands so
        // UpdatePageMenuItems can toggle them later; the trailing separator is recorded with a
        // null command so it hides with them but is never enabled or retitled.
        var items = PageMenuItems(_sheetMenuPageItems, c => RunSheetCommand(c));
        items.Add(new ToolStripSeparator());
        _sheetMenuPageItems.Add((items[^1], null));
        // Inserting at indexes 0, 1, 2… puts the page section above whatever items the sheet menu
        // already holds, in table order.
        for (var i = 0; i < items.Count; i++) _sheetMenu.Items.Insert(i, items[i]);
        _sheetMenu.ShowItemToolTips = true;
        WatchMenu(_sheetMenu, "context");

        BuildStripMenu();
        BuildSheetSelection();
    }

    /// <summary>
    /// The page actions as menus carry them, a menu item each with its command. Built as a table so the
    /// sheet list and the filmstrip build the one menu.
    /// </summary>
    private static List<ToolStripItem> PageMenuItems(List<(ToolStripItem, SheetCommand?)> into, Action<SheetCommand> run)
    {
        // Each entry goes both into the caller's list, paired with its command for later updates,
        // and into the returned list that the caller places in a menu; separators only go into the
        // returned list.
        var items = new List<ToolStripItem>();
        void add(string text, SheetCommand command, string? shortcut = null)
        {
            var item = Item(text, Keys.None, (_, _) => run(command), shortcut);
            into.Add((item, command));
            items.Add(item);
        }
        void separator() => items.Add(new ToolStripSeparator());

        add("Rotate Right", SheetCommand.RotateRight, "Ctrl+R");
        add("Rotate Left", SheetCommand.RotateLeft, "Ctrl+L");
        separator();
        add("Move Up", SheetCommand.MoveUp);
        add("Move Down", SheetCommand.MoveDown);
        add("Move To…", SheetCommand.MoveTo);
        separator();
        add("Another Sheet Like This", SheetCommand.LikeAfter);
        add("Insert Pages After…", SheetCommand.InsertAfter);
        // Built with a count of one; UpdatePageMenuItems later retitles Extract and Delete for the
        // number of sheets the menu acts on.
        add(PageOps.ExtractContextTitle(1), SheetCommand.Extract);
        separator();
        add(PageOps.DeleteContextTitle(1), SheetCommand.Delete);
        return items;
    }

    /// <summary>
    /// The count for the Extract and Delete titles is the number of sheets the command will act on,
    /// so for three selected sheets the titles are built with 3.
    /// </summary>
    private void UpdateSheetMenuPageItems(bool overRow) => UpdatePageMenuItems(_sheetMenuPageItems, overRow, TargetSheets.Count);

    /// <summary>
    /// One rule set for both menus' page commands: visibility, availability, the per-command feature it needs and the count titles. `shown` is whether
    /// the menu's page section rides at all ; the sheet list adds its over-a-row test, the filmstrip's menu passes `true`, it only opens over a tile.
    /// </summary>
    private void UpdatePageMenuItems(List<(ToolStripItem item, SheetCommand? command)> items, bool shown, int count)
    {
        var allowed = Allowed(Command.PageOps);
        foreach (var (entry, command) in items)
        {
            // Items are hidden when the section isn't shown or no document is open, separators
            // included, so the menu carries no empty page section.
            entry.Visible = shown && _docId != null;
            // Separators carry no command and need no enabling, tooltip or title.
            if (command is not { } c) continue;
            // An item is enabled only when a license allows page operations and the viewer offers
            // the function that command maps to.
            entry.Enabled = allowed && HasPageFunction(PageOps.FunctionFor(c));
            entry.ToolTipText = allowed ? "" : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
            if (c == SheetCommand.Extract) entry.Text = PageOps.ExtractContextTitle(count);
            else if (c == SheetCommand.Delete) entry.Text = PageOps.DeleteContextTitle(count);
        }
    }

    /// <summary>
    /// The page actions on a filmstrip thumbnail , the same menu the sheet list's right-click opens, built from
    /// <see cref="PageMenuItems"/>, operating on the sheets the clicked thumbnail acts on.
    /// </summary>
    private void BuildStripMenu()
    {
        // The filmstrip's items run against _stripMenuSheets, which ShowStripMenu sets just before
        // opening the menu, rather than against the list's current targets.
        _stripMenu.Items.AddRange(PageMenuItems(_stripMenuItems, c => RunSheetCommand(c, _stripMenuSheets)).ToArray());
        _stripMenu.Renderer = Chrome.Renderer;
        _stripMenu.ShowItemToolTips = true;
        WatchMenu(_stripMenu, "context");
        _filmstrip.TileMenuRequested += ShowStripMenu;
    }

    /// <summary>
    /// Shows the page menu on a filmstrip thumbnail. When the thumbnail acts on its own page alone, the selection
    /// follows it, like a sheet row's right-click; otherwise the thumbnail acts on the document's selection.
    /// </summary>
    private void ShowStripMenu(int index, Point at)
    {
        // A click outside the document's pages, or with no document open, opens no menu.
        if (_docId == null || index < 0 || index >= PageTotal) return;
        var sheets = SheetSelection.ActsOn(index, SelectedSheets);
        // When the thumbnail acts on a single sheet, the selection moves to it and the view
        // follows, as a right-click on a sheet row does.
        if (sheets.Count == 1)
        {
            SetSheetSelection(_sheetSelection.Click(index, false, false, SelectedSheets, _pageIndex, SheetCount));
            if (index != _pageIndex) GoToSheet(index);
        }
        _stripMenuSheets = sheets;
        UpdatePageMenuItems(_stripMenuItems, shown: true, sheets.Count);
        _stripMenu.Show(_filmstrip, at);
    }

    private bool AnySheetMenuPageItem => _sheetMenuPageItems.Any(i => i.item.Visible);

    /// <summary>
    /// Starts dragging the selected sheets, or the grabbed one alone when it isn't selected. Only the left button
    /// drags; the right button is a menu.
    /// </summary>
    private void OnSheetItemDrag(object? sender, ItemDragEventArgs e)
    {
        // Dragging needs the left button, a license for page operations, the viewer's move
        // function, and no row being renamed.
        if (e.Button != MouseButtons.Left || !Allowed(Command.PageOps) || !HasPageFunction("movePages") || _renamingItem != null)
            return;
        if (e.Item is not ListViewItem { Tag: int grabbed }) return;
        // With sheets 2 and 3 selected, grabbing 3 drags both; grabbing 5 drags only 5.
        IReadOnlyList<int> sheets = SelectedSheets.Contains(grabbed) ? SelectedSheets : [grabbed];

        _dragSheets = sheets;
        // DoDragDrop returns only when the drag ends; the finally clears _dragSheets so a later
        // drag from outside isn't taken as a sheet move, and hides the drop line even if the drag
        // throws.
        try { _sheetList.DoDragDrop(new DataObject(SheetDragFormat, string.Join(",", sheets)), DragDropEffects.Move); }
        finally { _dragSheets = null; _dropLine.Visible = false; }
    }

    private void OnSheetDragOver(object? sender, DragEventArgs e)
    {
        // Files dragged from outside go to the picture handler, and the sheet drop line stays
        // hidden.
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            OnPicturesDragOver(sender, e);
            _dropLine.Visible = false;
            return;
        }

        // Only a drag started from this list (_dragSheets set) with the sheet format is accepted
        // as a move.
        if (_dragSheets == null || e.Data?.GetDataPresent(SheetDragFormat) != true)
        {
            e.Effect = DragDropEffects.None;
            _dropLine.Visible = false;
            return;
        }
        e.Effect = DragDropEffects.Move;

        var point = _sheetList.PointToClient(new Point(e.X, e.Y));
        var row = DropRow(point);
        ShowDropLine(row);

        // Hovering near the top or bottom edge scrolls the list a row, so a gap out of view can be reached without letting go.
        var edge = LogicalToDeviceUnits(18);
        // An empty list has no rows to scroll to.
        if (_sheetList.Items.Count == 0) return;

        // The top zone is wider than the bottom one by 22 logical units; while the pointer is in
        // it and rows are hidden above, the row just above the first visible one is brought into
        // view.
        if (point.Y < edge + LogicalToDeviceUnits(22) && _sheetList.TopItem is { Index: > 0 } top)
        {
            _sheetList.Items[top.Index - 1].EnsureVisible();
            return;
        }
        // Near the bottom, the row after the gap is brought into view, clamped to the last row; a
        // gap at the end (row == Count) scrolls nothing.
        if (point.Y > _sheetList.ClientSize.Height - edge && row < _sheetList.Items.Count)
            _sheetList.Items[Math.Min(row + 1, _sheetList.Items.Count - 1)].EnsureVisible();
    }

    /// <summary>The gap a drop at this point lands in: before or after the row under the pointer by which half it is over, or at either end outside the rows.</summary>
    private int DropRow(Point point)
    {
        var items = _sheetList.Items;
        if (items.Count == 0) return 0;
        // The X coordinate is clamped inside the client area so a pointer beside the rows still
        // finds the row at that height; Math.Max keeps the bound at least 1 for a very narrow
        // list.
        var row = _sheetList.GetItemAt(Math.Clamp(point.X, 1, Math.Max(1, _sheetList.ClientSize.Width - 2)), point.Y);
        // With a row at top 60 and height 20, a pointer at Y 75 is past its midpoint 70, so the
        // gap is that row's index plus one.
        if (row != null) return row.Index + (point.Y > row.Bounds.Top + row.Bounds.Height / 2 ? 1 : 0);
        // Off the rows, a point above the first row drops at gap 0 and any other point drops at
        // the end gap, equal to the row count.
        return point.Y < items[0].Bounds.Top ? 0 : items.Count;
    }

    private void ShowDropLine(int row)
    {
        var items = _sheetList.Items;
        if (items.Count == 0) return;
        // A gap before a row is drawn at that row's top; the end gap is drawn at the last row's
        // bottom.
        var y = row < items.Count ? items[row].Bounds.Top : items[^1].Bounds.Bottom;
        // The two-pixel line starts one pixel above the boundary so it straddles it, clamped at 0
        // for the topmost gap.
        _dropLine.SetBounds(0, Math.Max(0, y - 1), _sheetList.ClientSize.Width, LogicalToDeviceUnits(2));
        _dropLine.BringToFront();
        _dropLine.Visible = true;
    }

    private void OnSheetDrop(object? sender, DragEventArgs e)
    {
        _dropLine.Visible = false;
        if (e.Data?.GetDataPresent(DataFormats.FileDrop) == true)
        {
            OnPicturesDrop(sender, e);
            return;
        }

        // _dragSheets is copied to a local because OnSheetItemDrag's finally clears the field once
        // the drag ends, before the deferred move runs.
        IReadOnlyList<int>? moved = _dragSheets;
        if (moved is not { Count: > 0 } || e.Data?.GetDataPresent(SheetDragFormat) != true) return;

        var row = DropRow(_sheetList.PointToClient(new Point(e.X, e.Y)));
        var to = PageOps.DropTarget(moved, row);
        // BeginInvoke posts the move to run after the drop handler returns.
        BeginInvoke(() => MoveSheets(moved, to));
    }

    private void RunSheetCommand(SheetCommand command, IReadOnlyList<int>? sheets = null)
    {
        // Nothing runs without an open document with at least one page, the viewer's function for
        // this command, and a license.
        if (_docId == null || PageTotal == 0 || !HasPageFunction(PageOps.FunctionFor(command)) || !RequirePro()) return;
        if (PageOps.RefusedWhileSynced(command, _syncLink, _syncStatus))
        {
            ShowSyncRefusal();
            return;
        }

        // An explicit sheet list is used only when it is non-empty; a null or empty list falls
        // back to TargetSheets.
        var sel = sheets?.Count > 0 ? sheets : TargetSheets;
        switch (command)
        {
            case SheetCommand.RotateRight:
            case SheetCommand.RotateLeft:
                // After rotating, the same sheets stay selected.
                _pendingSheetSelection = sel;
                _ = RunPageOpAsync("return await window.allelin.rotatePages(indexes, degrees);",
                    PageOps.RotateArgs(sel, command == SheetCommand.RotateRight));
                break;
            case SheetCommand.MoveUp:
                // MoveUpTarget yields no target when the move isn't possible, and the refusal is a
                // beep instead of a dialog.
                if (PageOps.MoveUpTarget(sel) is { } up) MoveSheets(sel, up);
                else System.Media.SystemSounds.Beep.Play();
                break;
            case SheetCommand.MoveDown:
                if (PageOps.MoveDownTarget(sel, PageTotal) is { } down) MoveSheets(sel, down);
                else System.Media.SystemSounds.Beep.Play();
                break;
            case SheetCommand.MoveTo:
                AskMoveTo(sel);
                break;
            case SheetCommand.Delete:
                ConfirmDelete(sel);
                break;
            case SheetCommand.InsertAfter:
                // Pages are inserted after the last sheet in the selection.
                _ = ChooseInsertAsync(sel[^1]);
                break;
            case SheetCommand.LikeAfter:
                // The new sheet lands right after the last selected sheet, so the selection is set
                // to that position ahead of time.
                _pendingSheetSelection = [sel[^1] + 1];
                _ = RunPageOpAsync("return await window.allelin.insertSheetLike(o);", PageOps.LikeArgs(sel[^1]));
                break;
            case SheetCommand.Extract:
                _ = ChooseExtractAsync(sel);
                break;
        }
    }

    /// <summary>The one notice for a document synced through a server that keeps only markup changes , the same wording for every sheet command refused there.</summary>
    private void ShowSyncRefusal() => Alert.Show(this, "Sheets can't be changed on this sync server\n\nThis document is synced through an older sync server that keeps only markup changes, so a sheet that turns, moves or disappears can't be sent. Extract Sheets… still works. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to reorganise its sheets; the project then stops following this file.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Moves a set of sheets to a gap (a position before that sheet , `PageTotal` for the end). `refs` and `dest`,
    /// when given, name the pages and the destination by reference rather than by position.
    /// </summary>
    private void MoveSheets(IReadOnlyList<int> sel, int to, JsonArray? refs = null, JsonNode? dest = null)
    {
        // Repeats the guards of RunSheetCommand because drag-and-drop calls this directly.
        if (_docId is null || sel.Count == 0 || !HasPageFunction("movePages") || !RequirePro()) return;
        if (PageOps.RefusedWhileSynced(SheetCommand.MoveTo, _syncLink, _syncStatus))
        {
            ShowSyncRefusal();
            return;
        }

        // The selection after the move is computed from the gap and the number of moved sheets
        // before the call runs, so it is ready when the change arrives.
        _pendingSheetSelection = PageOps.SelectionAfterMove(to, sel.Count);
        _ = RunPageOpAsync("return await window.allelin.movePages(indexes, to);",
            refs != null ? PageOps.MoveArgs(refs, dest ?? (JsonNode)to) : PageOps.MoveArgs(sel, to));
    }

    /// <summary>The selected sheets' document indexes as references , stable ids where the sheet has one , for the page operations to act on when the order may move first.</summary>
    private JsonArray SheetRefs(IEnumerable<int> sheets) => PageOps.Refs(sheets, _model.PageInfo);

    /// <summary>Runs a page operation in the viewer, showing `busy` while it takes long; a failure drops the pending selection and is reported.</summary>
    private async Task<bool> RunPageOpAsync(string body, JsonObject args, string? busy = null)
    {
        var call = PageAsync(body, args);
        // The busy dialog opens only when a message is given and the call hasn't already finished.
        if (busy != null && !call.IsCompleted) BusyDialog.Run(this, busy, call);
        var result = await call;
        // If the form closed while the call was pending, the result is neither reported nor used.
        if (IsDisposed) return false;
        if (!result.Ok)
        {
            // A failed change leaves the order as it was, so the pending selection is dropped
            // rather than applied to the next change.
            _pendingSheetSelection = null;
            Alert.Show(this, "Couldn't change the sheets\n\n" + result.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        return true;
    }

    private void AskMoveTo(IReadOnlyList<int> sel)
    {
        var (choices, current) = PageOps.MoveToChoices(sel, PageTotal, i => _model.LabelFor(i));
        // The references to the moving sheets and to the rest are taken before the dialog, from
        // the current order, so the chosen destination can be named by reference.
        var refs = SheetRefs(sel);
        var rest = PageOps.RestRefs(sel, PageTotal, _model.PageInfo);
        var chosen = MoveToDialog.Ask(this, PageOps.MoveToTitle(sel, SheetNameOf), PageOps.MoveToPrompt(sel.Count), choices, current);
        if (chosen is { } to) MoveSheets(sel, to, refs, PageOps.MoveDestination(rest, to));
    }

    private void ConfirmDelete(IReadOnlyList<int> sel)
    {
        // Refuses when every sheet is selected, since the document must keep at least one sheet.
        if (sel.Count >= PageTotal)
        {
            Alert.Show(this, "Can't delete every sheet\n\nA document needs at least one sheet. Deselect one and try again.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // References are taken before the dialog opens, from the order the user is confirming.
        var refs = SheetRefs(sel);
        var delete = new TaskDialogButton("Delete", true, true);
        var cancel = new TaskDialogButton("Cancel", true, true);
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = PageOps.DeleteConfirmTitle(sel, SheetNameOf),
            Text = PageOps.DeleteConfirmBody(sel.Count, PageOps.MarkupsOn(_model.Markups, sel), _syncLink?.DisplayName),
            Icon = TaskDialogIcon.Warning,
            Buttons = { delete, cancel },
            DefaultButton = cancel,
        };
        if (Alert.ShowDialog(this, page) != delete) return;
        _ = RunPageOpAsync("return await window.allelin.deletePages(indexes);", PageOps.RefArgs(refs));
    }

    private async Task ChooseInsertAsync(int index)
    {
        // The insertion point is captured by reference before the modal file dialog opens.
        var at = PageOps.SheetRef(_model.PageInfo(index), index);
        string file;
        using (var dialog = Program.MakeOpenDialog())
        {
            dialog.Title = PageOps.InsertDialogTitle(SheetNameOf(index));
            dialog.Multiselect = false;
            if (_path != null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        }
        // The document may have closed, or the form been disposed, while the dialog was open.
        if (IsDisposed || _docId == null) return;
        await RunPageOpAsync("return await window.allelin.insertPages(source, at);", PageOps.InsertAfterArgs(ServeSource(file), at), "Inserting pages…");
    }

    private async Task ChooseExtractAsync(IReadOnlyList<int> sel)
    {
        // Extraction needs a saved document, because the default file name and folder come from
        // its path.
        if (_path == null || _docId == null) return;
        var refs = SheetRefs(sel);
        string file;
        using (var dialog = new SaveFileDialog
        {
            Title = PageOps.ExtractDialogTitle(sel, SheetNameOf),
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = PageOps.ExtractFileName(_path, sel, i => SheetLabelOrEmpty(i) is { Length: > 0 } label ? label : (i + 1).ToString(CultureInfo.InvariantCulture)),
            InitialDirectory = Path.GetDirectoryName(_path),
            OverwritePrompt = true,
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        }

        // The extract may not overwrite the document itself or any file open in another window.
        if (AppSettings.SamePath(file, _path) || _context.WindowFor(file) != null)
        {
            Alert.Show(this, "\"" + Path.GetFileName(file) + "\" is open. Choose another name for the extract.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The export target and the fields that track the last export are set before the viewer
        // runs the extraction; only a failure is reported here.
        _docs.SetExportTarget(_docId, file, false);
        _exportedPath = null;
        _copyError = null;
        var result = await PageAsync("return await window.allelin.extractPages(indexes);", PageOps.RefArgs(refs));
        if (IsDisposed || result.Ok) return;
        OnExportFailed(0, result.Error);
    }

    private void OnPagesChanged(PagesChanged change)
    {
        SetDirty(true);
        _scalePrompt.Reset();
        // Count and current page are updated only when the change carries them.
        if (change.Count is { } count) _pageCount = count;
        if (change.Current is { } current) _pageIndex = current;
        FollowSheetRename(change);
        var carried = RemapThumbnails(change);
        // A change that doesn't keep its selection selects the current page.
        if (!change.KeepsSelection) _pendingSheetSelection = [_pageIndex];
        // A change that isn't in place invalidates search results tied to the old page order, so
        // the search is cleared.
        if (!change.InPlace && (_searchBox.Text.Length > 0 || _search.Shown))
        {
            _searchBox.Text = "";
            ClearSearch();
        }

        // Every position up to the larger of the new order's length and the page count that didn't
        // keep a thumbnail gets a new one; with five pages and {0, 1, 3} carried, pages 2 and 4
        // are requested.
        var missing = Enumerable.Range(0, Math.Max(change.Order.Count, _pageCount)).Where(i => !carried.Contains(i)).ToList();
        if (missing.Count > 0) RequestThumbnails(missing);
        ScheduleModelRefresh();
        UpdateCommands();
    }

    /// <summary>Carries the thumbnails of pages that survived a change over to their new positions; returns the positions that kept one.</summary>
    private HashSet<int> RemapThumbnails(PagesChanged change)
    {
        var carried = new HashSet<int>();
        var kept = new List<(string key, Image image)>();
        // Images are collected under their new positions before the image list is cleared, since
        // they are looked up by their old keys.
        foreach (var (to, from) in change.KeptPreviews)
        {
            var key = from.ToString(CultureInfo.InvariantCulture);
            if (_thumbs.Images.ContainsKey(key) && _thumbs.Images[key] is { } image)
            {
                kept.Add((to.ToString(CultureInfo.InvariantCulture), image));
                carried.Add(to);
            }
        }

        // sources[to] holds the old position of each kept page and stays null for new pages, for
        // the filmstrip's own remap.
        var sources = new int?[Math.Max(change.Order.Count, _pageCount)];
        foreach (var (to, from) in change.KeptPreviews) sources[to] = from;
        _filmstrip.RemapThumbnails(sources, new HashSet<int>());

        _thumbs.Images.Clear();
        foreach (var image in _thumbImages) image.Dispose();
        _thumbImages.Clear();
        foreach (var (key, image) in kept)
        {
            _thumbs.Images.Add(key, image);
            _thumbImages.Add(image);
        }

        // _syncingSheets stays raised while the row keys are rewritten and is lowered in the
        // finally even if a row throws.
        _syncingSheets = true;
        try
        {
            foreach (ListViewItem row in _sheetList.Items)
            {
                // Each key is cleared first, so a row whose page lost its thumbnail shows none
                // rather than another page's image.
                row.ImageKey = "";
                if (row.Tag is int sheet && carried.Contains(sheet))
                    row.ImageKey = sheet.ToString(CultureInfo.InvariantCulture);
            }
        }
        finally { _syncingSheets = false; }
        _sheetList.Invalidate();
        return carried;
    }

    private bool ApplyPendingSheetSelection()
    {
        var pending = _pendingSheetSelection;
        if (pending == null) return false;
        // The pending selection is consumed once, whether or not it applies.
        _pendingSheetSelection = null;
        // Positions outside the current rows are dropped; if none remain, the selection is left as
        // it is.
        var sel = pending.Where(i => i >= 0 && i < _sheetList.Items.Count).ToList();
        if (sel.Count == 0) return false;
        _sheetSelection.Follow(sel);
        SetSheetSelection(sel, sel[0]);
        return true;
    }

    private void AddPageToolsFileItems(ToolStripMenuItem file)
    {
        _splitDocItem = Item("Spli&t Document…", Keys.None, (_, _) => SplitDocumentAsync());
        var at = file.DropDownItems.IndexOf(_reduceItem);
        // The Split item goes right after the reduce item, or at the end of the menu when that
        // item isn't in it.
        file.DropDownItems.Insert(at >= 0 ? at + 1 : file.DropDownItems.Count, _splitDocItem);
    }

    private void AddPageToolsExportItem(ToolStripMenuItem export)
    {
        _sheetImagesItem = Item("Sheets as &Images…", Keys.None, (_, _) => ExportSheetImagesAsync());
        export.DropDownItems.Add(_sheetImagesItem);
    }

    /// <summary>"Another Sheet Like This", "Insert Blank Page…" and "Insert Image Pages…", placed below the Sheets menu's insert item.</summary>
    private void AddPageToolsSheetsItem(ToolStripMenuItem sheets)
    {
        _sheetsLikeItem = Item("Another Sheet &Like This", Keys.None, (_, _) => RunSheetCommand(SheetCommand.LikeAfter, [_pageIndex]));
        _sheetsBlankItem = Item("Insert &Blank Page…", Keys.None, (_, _) => InsertBlankPageAsync());
        _sheetsImagePagesItem = Item("Insert I&mage Pages…", Keys.None, (_, _) => InsertImagePagesAsync(null));
        var at = sheets.DropDownItems.IndexOf(_insertItem);
        // Each item is placed after the one inserted before it, so the three keep their order
        // below the insert item, or at the end when that item is missing.
        sheets.DropDownItems.Insert(at >= 0 ? at + 1 : sheets.DropDownItems.Count, _sheetsLikeItem);
        sheets.DropDownItems.Insert(sheets.DropDownItems.IndexOf(_sheetsLikeItem) + 1, _sheetsBlankItem);
        sheets.DropDownItems.Insert(sheets.DropDownItems.IndexOf(_sheetsBlankItem) + 1, _sheetsImagePagesItem);
    }
}
