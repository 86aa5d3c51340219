/*
 * Runs Compare Sets and drives the Bookmarks sidebar of the main window. CompareSetsAsync takes
 * the previous issue from a folder or file dialog and pairs its PDFs with the current ones through
 * BatchCompare. It then asks for options, may register a report file with _docs, runs the
 * comparison in the page via RunSetOpAsync, and shows the outcome, drawing clouds for any
 * OpenRegions. The bookmark code wires the tree view once in BuildBookmarks and keeps the outline
 * in _outlineSession. LoadOutlineAsync and OnOutlineChanged fetch the outline from page script;
 * SetOutline and ShowOutline turn it into rows and rebuild the tree, whose nodes carry their
 * OutlineNode in Tag.
 */
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

/// <summary>The window: toolbar, thumbnails and the WebView2 document panel.</summary>
internal sealed partial class MainForm : Form
{
    /// Compares this issue (the open set, or the open document) with a previous
    /// issue, chosen as a folder or a file, and optionally writes a report.
    private async Task CompareSetsAsync()
    {
        // The conditions short-circuit, so RequirePro is only reached when comparison is
        // available, no set operation is busy or showing progress, and the page is ready.
        if (!BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, SheetCount)
            || _setBusy || _setProgress != null || !_ready || !RequirePro()) return;

        string? previous;
        if (_setFolder != null)
        {
            // Trimming trailing separators makes GetDirectoryName return the set folder's parent:
            // "C:\Sets\Rev B\" trims to "C:\Sets\Rev B", which gives "C:\Sets", so the dialog
            // opens beside the current issue.
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder with the previous issue. Sheets are paired by sheet number (the title block's, else the file name).",
                UseDescriptionForTitle = true,
                InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? "",
            };
            previous = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }
        else
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Compare Sets",
                Filter = "PDF documents (*.pdf)|*.pdf",
                InitialDirectory = Path.GetDirectoryName(_path) ?? "",
            };
            previous = dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }
        // Cancelling either dialog ends here with nothing changed.
        if (previous == null) return;

        // The same trimming lets a folder path with a trailing separator still yield its last
        // segment for the messages.
        string previousName = Path.GetFileName(previous.TrimEnd('\\', '/'));
        // The current issue as paths: the set's files in list order, or the one open document.
        List<string> current = _setFolder == null
            ? new List<string> { _path! }
            : _setFiles.Select(f => f.Path).ToList();
        // The paths are compared with AppSettings.SamePath; by the alert's wording, an empty list
        // means the chosen location has no PDFs besides this issue's.
        var previousFiles = BatchCompare.PreviousFiles(previous, current, AppSettings.SamePath);
        if (previousFiles.Count == 0)
        {
            Alert.Show(this, "“" + previousName + "” has no PDFs other than this issue's.", Edition.DisplayName,
                       MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The dialog starts from the last settings and returns null on cancel. Accepted settings
        // are stored before the report dialog, so they persist even if that dialog is cancelled.
        var settings = BatchCompareOptionsDialog.Ask(this, previousName, BatchCompare.Last);
        if (settings == null) return;
        BatchCompare.Last = settings;

        // The folder name, or the file name with its extension; the report's default name strips
        // the extension.
        string currentName = _setFolder != null
            ? Path.GetFileName(_setFolder.TrimEnd('\\', '/'))
            : Path.GetFileName(_path);
        string? report = null;
        string? reportId = null;
        if (settings.Report)
        {
            // The report file is registered with _docs for an id and marked as an export target,
            // so the page can write to DocumentBase plus that id. The id is unregistered as soon
            // as RunSetOpAsync returns, before its result is examined.
            using var dialog = new SaveFileDialog
            {
                Title = "Compare Report",
                Filter = "PDF documents (*.pdf)|*.pdf",
                OverwritePrompt = true,
                FileName = BatchCompare.ReportFileName(Path.GetFileNameWithoutExtension(currentName)),
                InitialDirectory = Path.GetDirectoryName((_setFolder ?? _path)!.TrimEnd('\\', '/')) ?? "",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            report = dialog.FileName;
            reportId = _docs.Register(report);
            _docs.SetExportTarget(reportId, report, false);
        }

        // Every path is passed with its DocUrl; the previous files are packed into one argument
        // that the script reads as args.previous.
        var files = current.Select(p => SetBatch.FileArg(DocUrl(p), p)).ToList();
        var previousArg = SetBatch.FilesArg(previousFiles.Select(p => SetBatch.FileArg(DocUrl(p), p)));
        // ToArgs gets the previous files, OpenKey, the report URL (null when no report was asked
        // for) and both issue names.
        var run = await RunSetOpAsync(SetOp.Compare, "return await window.allelin.batch.compareSets(files, args.previous, args)", files,
            settings.ToArgs(previousArg, OpenKey, reportId == null ? null : DocumentBase + reportId, currentName, previousName));
        if (reportId != null) _docs.Unregister(reportId);
        // A null run ends silently; otherwise AfterSetRunAsync runs before the error check, so it
        // happens on failure too.
        if (run == null) return;
        await AfterSetRunAsync(run);
        if (run.Error is { } error)
        {
            ShowSetReport("Couldn't compare the sets", error, true);
            return;
        }

        var result = BatchCompareResult.From(run.Results, run.Extra);
        string? reportName = report == null ? null : Path.GetFileName(report);
        // A stopped run reports what was done, naming the report file when one was chosen.
        if (result.Cancelled)
        {
            ShowSetReport("Compare Sets stopped", BatchCompare.StoppedText(result, reportName), false);
            return;
        }
        if (result.OpenRegions.Count > 0)
        {
            // DeepClone is needed because a JsonNode can belong to only one parent, and
            // OpenRegions stays in the result. The count the script returns is not used.
            await PageAsync("return window.allelin.compare.cloud(regions, style).length", new JsonObject
            {
                ["regions"] = result.OpenRegions.DeepClone(),
                ["style"] = new JsonObject { ["stroke"] = settings.Stroke, ["width"] = 1.5 },
            });
        }
        ShowSetReport(BatchCompare.ResultTitle(result), BatchCompare.ResultBody(result, previousName, reportName), false);
        // Only a folder compare reloads the set list; a single-document compare leaves it alone.
        if (_setFolder != null) await ReloadSetListAsync();
    }

    // Bookmarks sidebar: mirrors the document's outline.
    private OutlineTree _outline => _outlineSession.Tree;

    /// The Bookmarks tab only exists when there is something to show (the document
    /// has bookmarks, or PRO bookmarks are being edited).
    private bool BookmarksTabAvailable => _bookmarks.Count > 0 || _outline.Edited;

    /// <summary>
    /// Meant to run once, since every handler below is added again on each call.
    /// </summary>
    private void BuildBookmarks()
    {
        var tree = _bookmarkList;
        // The session pushes outline JSON to the page through this delegate. It returns false,
        // without calling, when the page has no setOutline.
        _outlineSession.Send = json =>
        {
            if (!HasPageFunction("setOutline")) return false;
            Call("setOutline", json);
            return true;
        };
        _bookmarkBold = new Font(tree.Font, FontStyle.Bold);
        // Rows are the font height plus 8 logical pixels, but at least 24: a 15 px font at 100%
        // gives max(23, 24) = 24.
        tree.ItemHeight = Math.Max(tree.Font.Height + LogicalToDeviceUnits(8), LogicalToDeviceUnits(24));
        tree.Indent = LogicalToDeviceUnits(14);
        tree.AllowDrop = Edition.IsPro;
        tree.DrawNode += DrawBookmark;
        // The rename editor is a child of the tree so that it can sit over a row.
        tree.Controls.Add(_bookmarkEdit);
        _bookmarkPage.Controls.Add(tree);
        _bookmarkPage.Controls.Add(_bookmarkFilter);
        _bookmarkPage.Controls.Add(_bookmarkTools);
        BuildBookmarkTools();

        // A filter change first commits any rename, because the rebuild replaces every node.
        _bookmarkFilter.TextChanged += (_, _) => { EndRename(commit: true); RebuildBookmarkTree(); };
        _bookmarkFilter.KeyDown += (_, e) =>
        {
            // Down moves from the filter into the tree and selects the first row if nothing is
            // selected; Escape clears a non-empty filter.
            if (e.KeyCode == Keys.Down && tree.Nodes.Count > 0)
            {
                e.SuppressKeyPress = true;
                tree.Focus();
                tree.SelectedNode ??= tree.Nodes[0];
            }
            else if (e.KeyCode == Keys.Escape && _bookmarkFilter.Text.Length > 0)
            {
                e.SuppressKeyPress = true;
                _bookmarkFilter.Clear();
            }
        };
        tree.MouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || tree.GetNodeAt(e.X, e.Y) is not { } tn
                || tn.Tag is not OutlineNode node) return;
            // BookmarkGeometry's Toggle rectangle is the hit area for the arrow of a row with
            // children.
            if (tn.Nodes.Count > 0 && BookmarkGeometry(tn).Toggle.Contains(e.Location))
            {
                tn.Toggle();            // the triangle toggles without following the link
                return;
            }
            tree.SelectedNode = tn;     // a single click selects...
            FollowBookmark(node.Row);   // ...and goes to the page
        };
        tree.AfterSelect += (_, e) =>
        {
            tree.Invalidate();         // the editing buttons reflect the selection
            UpdateBookmarkCommands();
            // Only arrowing changes the selection without a click; WebView2 is
            // native and would take the keyboard, so follow it when the tree has focus.
            if (e.Action == TreeViewAction.ByKeyboard && e.Node?.Tag is OutlineNode node) FollowBookmark(node.Row);
        };
        tree.BeforeSelect += (_, _) => EndRename(commit: true);     // select = done editing
        // _bookmarkBuilding is set during RebuildBookmarkTree, whose Expand calls fire these
        // events; the guard keeps those programmatic changes from being written back to
        // OutlineNode.Open.
        tree.AfterExpand += (_, e) => { if (!_bookmarkBuilding && e.Node?.Tag is OutlineNode node) node.Open = true; };
        tree.AfterCollapse += (_, e) => { if (!_bookmarkBuilding && e.Node?.Tag is OutlineNode node) node.Open = false; };
        tree.KeyDown += (_, e) =>
        {
            // While a rename is open, the tree ignores its keys.
            if (_renamingBookmark != null) return;      // the editor owns the keys
            switch (e.KeyCode)
            {
                case Keys.Enter when tree.SelectedNode?.Tag is OutlineNode node:
                    e.SuppressKeyPress = e.Handled = true;
                    FollowBookmark(node.Row);           // as with a click, Enter goes to the page
                    break;
                // F2 and double-click start a rename only when editing is allowed, a bookmark is
                // selected and the filter box is empty.
                case Keys.F2 when CanEditBookmarks && SelectedBookmark is { } sel && _bookmarkFilter.Text.Length == 0:
                    e.SuppressKeyPress = e.Handled = true;      // F2 as everywhere else
                    BeginRename(sel);
                    break;
                // Suppressing Back here keeps the key from navigating.
                case Keys.Delete or Keys.Back when CanEditBookmarks && SelectedBookmark != null:
                    e.SuppressKeyPress = e.Handled = true;      // otherwise Back navigates
                    DeleteBookmark();
                    break;
            }
        };
        // Returns whether the double-click started a rename.
        tree.RowDoubleClick = tn =>
        {
            if (!CanEditBookmarks || _bookmarkFilter.Text.Length > 0 || tn.Tag is not OutlineNode node) return false;
            BeginRename(node);
            return true;
        };
        // Scrolling, resizing and the wheel all commit an open rename.
        tree.Scrolled += () => EndRename(commit: true);
        tree.Resize += (_, _) => EndRename(commit: true);
        tree.ContextMenuStrip = _bookmarkMenu;
        _bookmarkMenu.ShowItemToolTips = true;      // the toolbar tooltips show here too
        WatchMenu(_bookmarkMenu, "context");
        _bookmarkMenu.Opening += (_, e) =>
        {
            // The menu opens on the node under the pointer, so the items are about
            // the bookmark you right-clicked.
            if (!_menuFromButton
                && tree.GetNodeAt(tree.PointToClient(Cursor.Position)) is { } hit
                && tree.SelectedNode != hit) tree.SelectedNode = hit;
            FillBookmarkMenu(!_menuFromButton && SelectedBookmark != null);
        };
        _bookmarkMenu.Closed += (_, _) => _menuFromButton = false;
        _bookmarkEdit.KeyDown += (_, e) =>
        {
            // Enter commits and Escape discards, both returning focus to the tree; leaving the
            // editor commits.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = e.Handled = true; EndRename(commit: true, focus: true); }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = e.Handled = true; EndRename(commit: false, focus: true); }
        };
        _bookmarkEdit.Leave += (_, _) => EndRename(commit: true);

        tree.ItemDrag += OnBookmarkDrag;
        // Only drags that set _dragBookmarks are accepted as moves; any other drag gets None.
        tree.DragEnter += (_, e) => e.Effect = _dragBookmarks != null ? DragDropEffects.Move : DragDropEffects.None;
        tree.DragOver += OnBookmarkDragOver;
        // Leaving the tree clears the drop indicator.
        tree.DragLeave += (_, _) => ShowBookmarkDrop(null, DropZone.Onto);
        tree.DragDrop += OnBookmarkDrop;

        tree.MouseWheel += (_, _) => EndRename(commit: true);
        Edition.Changed += UpdateBookmarkEditing;
        // The Edition.Changed handler is removed when the tree is disposed, and the bold font
        // created above is disposed with it.
        tree.Disposed += (_, _) => { Edition.Changed -= UpdateBookmarkEditing; _bookmarkBold.Dispose(); };
        // Applies the current edition at once, overriding the AllowDrop set above with the same
        // rule.
        UpdateBookmarkEditing();
    }

    /// The toolbar: add, child, delete and a More menu.
    private void BuildBookmarkTools()
    {
        // AutoToolTip is off, so the tooltip is the tip rather than the glyph, and AccessibleName
        // gives the tip to assistive technology.
        ToolStripButton Glyph(string glyph, string tip, Action run)
        {
            var button = new ToolStripButton(glyph) { DisplayStyle = ToolStripItemDisplayStyle.Text,
                ToolTipText = tip, AccessibleName = tip, AutoToolTip = false };
            button.Click += (_, _) => run();
            return button;
        }
        _bookmarkAddButton = Glyph("+", "Add Bookmark", () => AddBookmarkAsync(child: false));
        _bookmarkChildButton = Glyph("↳", "Add Child Bookmark", () => AddBookmarkAsync(child: true));
        _bookmarkDeleteButton = Glyph("−", BookmarkText.DeleteItem(1), DeleteBookmark);
        _bookmarkMoreButton = Glyph("⋯", "More", ShowBookmarkMoreMenu);
        _bookmarkMoreButton.Alignment = ToolStripItemAlignment.Right;
        // The More button's right alignment places it at the far end of the strip.
        _bookmarkTools.Items.AddRange([_bookmarkAddButton, _bookmarkChildButton, _bookmarkDeleteButton, _bookmarkMoreButton]);
        _bookmarkTools.Renderer = Chrome.Renderer;
        _bookmarkTools.ShowItemToolTips = true;
    }

    private void ApplyBookmarkChrome()
    {
        _bookmarkPage.BackColor = Chrome.Canvas;
        _bookmarkList.BackColor = Chrome.Canvas;
        _bookmarkList.ForeColor = Chrome.Text;
        _bookmarkTools.BackColor = Chrome.Canvas;
        _bookmarkTools.ForeColor = Chrome.TextMuted;
        _bookmarkEdit.BackColor = Chrome.Surface;
        _bookmarkEdit.ForeColor = Chrome.Text;
        // Rows are owner-drawn (DrawBookmark), so the list is repainted to take the new colours.
        _bookmarkList.Invalidate();
    }

    /// The outline is editable only in PRO. In Free the toolbar hides and drags stop;
    /// the jumps ("Go to sheet") stay.
    private void UpdateBookmarkEditing()
    {
        bool pro = Edition.IsPro;
        _bookmarkTools.Visible = pro;
        _bookmarkList.AllowDrop = pro;
        // Switching to Free discards an unfinished rename instead of committing it.
        if (!pro) EndRename(commit: false);
    }

    /// <summary>
    /// Editing needs an open document in addition to BookmarkText.CanEdit.
    /// </summary>
    private bool CanEditBookmarks => _docId != null && BookmarkText.CanEdit(HasPageFunction, Edition.IsPro);
    private OutlineNode? SelectedBookmark => _bookmarkList.SelectedNode?.Tag as OutlineNode;

    /// <summary>
    /// Matches by reference to the OutlineNode in Tag, so an equal but newly created node is not
    /// found.
    /// </summary>
    private TreeNode? NodeFor(OutlineNode node) =>
        FindNode(_bookmarkList.Nodes, n => ReferenceEquals(n.Tag, node));

    // ---- tree construction ----

    /// Rebuilds the visible tree: roots in order, each with its subtree, or a flat
    /// list of the filter's matches. Open state is the model's, restored afterwards.
    private void RebuildBookmarkTree(OutlineNode? select = null)
    {
        var tree = _bookmarkList;
        // The requested node, else the current selection, is reselected after the rebuild if it
        // still has a row; a bookmark the filter hides is not reselected.
        var was = select ?? SelectedBookmark;       // remember the selection across the rebuild
        // The flag and BeginUpdate are undone in finally, so a failed rebuild does not leave the
        // tree frozen or the expand handlers muted.
        _bookmarkBuilding = true;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            // A filter of only spaces counts as empty, but Match receives the untrimmed text.
            if (_bookmarkFilter.Text.Trim().Length > 0)
            {
                // A filtered view is a flat list of the matches.
                foreach (var row in _outline.Match(_bookmarkFilter.Text))
                    tree.Nodes.Add(MakeNode(row, children: false));
            }
            else
            {
                foreach (var root in _outline.Roots) tree.Nodes.Add(MakeNode(root, children: true));
            }
            // Expanding restores each node's open state from the model.
            foreach (TreeNode tn in tree.Nodes) ExpandOpen(tn);
            if (was != null && NodeFor(was) is { } back) { tree.SelectedNode = back; back.EnsureVisible(); }
        }
        finally
        {
            tree.EndUpdate();
            _bookmarkBuilding = false;
        }
        tree.Invalidate();
        UpdateBookmarksEmpty();
    }

    /// An empty, unfiltered tree shows a note, with an add button when the outline can be edited.
    private void UpdateBookmarksEmpty()
    {
        // Only a tree that is empty with no filter gets the note; a filter with no matches shows a
        // blank list.
        bool empty = _bookmarkList.Nodes.Count == 0 && _bookmarkFilter.Text.Trim().Length == 0;
        if (!empty)
        {
            if (_bookmarksEmpty != null) _bookmarksEmpty.Visible = false;
            return;
        }
        // The note and its resize handler are created once, on first use.
        if (_bookmarksEmpty == null)
        {
            _bookmarksEmpty = new EmptyStateNote();
            _bookmarkList.Controls.Add(_bookmarksEmpty);
            _bookmarkList.Resize += (_, _) =>
            {
                var note = _bookmarksEmpty;
                if (note != null && note.Visible) note.Place(_bookmarkList.ClientSize);
            };
        }
        // With no text from TourGuide, the note's visibility is left as it was.
        if (TourGuide.Shared.Empty("bookmarks") is not { } text) return;
        // The add button and its action appear only in PRO with a ready page, an open document and
        // a page setOutline.
        bool canAdd = Edition.IsPro && _ready && _docId != null && HasPageFunction("setOutline");
        _bookmarksEmpty.Show(text.Item1, text.Item2, canAdd ? text.Item3 : null,
                             canAdd ? new Action(() => AddBookmarkAsync(child: false)) : null);
        _bookmarksEmpty.Place(_bookmarkList.ClientSize);
        _bookmarksEmpty.Visible = true;
        _bookmarksEmpty.BringToFront();
    }

    private TreeNode MakeNode(OutlineNode n, bool children)
    {
        // Only depth-0 bookmarks are bold, and the tooltip shows the full title of a row too
        // narrow for it.
        var tn = new TreeNode(n.Title)
        {
            Tag = n, ToolTipText = n.Title,
            NodeFont = n.Depth == 0 ? _bookmarkBold : null,     // top level stands out
        };
        if (children) foreach (var c in n.Children) tn.Nodes.Add(MakeNode(c, children: true));
        return tn;
    }
    private static void ExpandOpen(TreeNode tn)
    {
        // Children are handled first, then the node itself expands if it has children and its
        // model node is Open.
        foreach (TreeNode c in tn.Nodes) ExpandOpen(c);
        if (tn.Nodes.Count > 0 && tn.Tag is OutlineNode n && n.Open) tn.Expand();
    }

    // ---- the outline from the document ----

    private async Task LoadOutlineAsync()
    {
        // The document id is captured before the await; if the form is disposed or another
        // document opened meanwhile, the result is dropped.
        var opened = _docId;
        bool pro = HasPageFunction("outlineTree");
        if (opened == null || (!pro && !HasPageFunction("outline"))) return;
        // Prefers outlineTree when the page has it, else outline. A failed call gives an empty
        // tree.
        var result = await PageAsync(pro ? "return JSON.parse(await window.allelin.outlineTree());"
                                         : "return JSON.parse(await window.allelin.outline());");
        if (IsDisposed || _docId != opened) return;
        SetOutline(result.Ok ? OutlineTree.Parse(result.Value) : new OutlineTree());
    }

    private void ClearOutline()
    {
        // Replaces the outline only when there is something to clear.
        if (_bookmarks.Count > 0 || _outline.Edited || _outline.Count > 0) SetOutline(new OutlineTree());
    }

    private void SetOutline(OutlineTree outline)
    {
        _outlineSession.Show(outline);
        ShowOutline(null);
    }

    private void ShowOutline(IReadOnlyList<OutlineNode>? select)
    {
        // An open rename is discarded because its node is about to be replaced.
        EndRename(commit: false);
        _bookmarks = _outline.Rows();
        // The filter is cleared when the outline is empty and unedited.
        if (_bookmarks.Count == 0 && !_outline.Edited) _bookmarkFilter.Clear();
        RebuildBookmarkTree(select?.FirstOrDefault());
        UpdateBookmarkTab();
        RefreshModelSearch();
    }

    /// The document reports outline changes; the tree reloads from what the
    /// document echoes back rather than trusting its own copy.
    private async void OnOutlineChanged(OutlineChanged change)
    {
        var opened = _docId;
        if (opened == null) return;
        // The ticket is taken before any await. Reload returns null for a stale ticket, and only a
        // non-null result is shown.
        var ticket = _outlineSession.BeginReload();
        PageCallResult? result = null;
        if (change.Tree == null)
        {
            // Without a tree in the change, the outline is fetched as in LoadOutlineAsync, with
            // the same check against a changed document.
            bool pro = HasPageFunction("outlineTree");
            if (!pro && !HasPageFunction("outline")) return;
            result = await PageAsync(pro ? "return JSON.parse(await window.allelin.outlineTree());"
                                         : "return JSON.parse(await window.allelin.outline());");
            if (IsDisposed || _docId != opened) return;
        }
        var tree = OutlineSession.TreeFor(change, result);
        if (tree == null) return;
        // The selection is read after the awaits, so it reflects the tree as it is now.
        OutlineNode[] select = _bookmarkList.SelectedNode?.Tag is OutlineNode node ? [node] : [];
        if (_outlineSession.Reload(ticket, tree, select) is { } applied) ShowOutline(applied.Selection);
    }

    /// The Bookmarks tab button appears and disappears with the outline.
    private void UpdateBookmarkTab()
    {
        // Button 3 is the Bookmarks tab. If the chosen tab now resolves to another tab, the
        // sidebar switches to it.
        _tabButtons[3].Visible = BookmarksTabAvailable;
        if (EffectiveTab(_chosenTab) != _shownTab) ShowSidebarTab(EffectiveTab(_chosenTab));
    }

    private void RefreshBookmarkSheets()
    {
        // Sheet labels are painted per row, so a repaint picks up the new labels.
        if (_bookmarks.Count > 0) _bookmarkList.Invalidate();   // sheet labels may have changed
    }

    private string? SheetLabelForBookmark(int page) => _model.LabelFor(page);

    // ---- following bookmarks ----

    /// Going to a bookmark scrolls the document; a link opens only after
    /// confirmation. Sheet destinations are resolved by the document when it can.
    private void FollowBookmark(BookmarkRow row)
    {
        if (!_ready || _docId == null) return;
        // For a sheet, the page's goToOutline is preferred; without it, the row's page number is
        // used, and a row with neither does nothing.
        if (row.OpensSheet)
        {
            if (HasPageFunction("goToOutline")) Call("goToOutline", row.Item);
            else if (row.Page is { } page) GoToSheet(page);
            return;
        }
        // A row that is neither a sheet nor a link only beeps.
        if (!row.OpensLink) { SystemSounds.Beep.Play(); return; }
        if (Alert.Show(this, "Open link?\n\n" + row.Url, Edition.DisplayName,
                       MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            OpenExternal(row.Url);
    }

    // ---- rows ----

    /// The row, the arrow, the title's bounds and the sheet label.
    private (Rectangle Row, Rectangle Toggle, Rectangle Title, Rectangle Sheet) BookmarkGeometry(TreeNode tn)
    {
        // At 100% DPI with Indent 14, a level-1 row has its arrow at 18–32 and the title from 34.
        // In a 200 px tree with a 30 px label, right is 192, the label spans 162–192, and the
        // title ends at 156 for a width of 122. Without a label the title width is 158; it never
        // goes below zero.
        var tree = _bookmarkList;
        int inset = LogicalToDeviceUnits(4);
        int toggle = LogicalToDeviceUnits(14);
        var row = new Rectangle(0, tn.Bounds.Y, tree.ClientSize.Width, tn.Bounds.Height);
        int left = inset + tn.Level * tree.Indent;
        var arrow = new Rectangle(left, row.Y, toggle, row.Height);
        int right = row.Right - LogicalToDeviceUnits(8), pad = LogicalToDeviceUnits(6);
        string sheet = tn.Tag is OutlineNode node ? Bookmarks.SheetText(node.Row, SheetLabelForBookmark) : "";
        int labelWidth = sheet.Length == 0 ? 0 :
            TextRenderer.MeasureText(sheet, tree.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        var label = new Rectangle(right - labelWidth, row.Y, labelWidth, row.Height);
        int maxRight = labelWidth > 0 ? label.Left - pad : right;
        int titleLeft = arrow.Right + LogicalToDeviceUnits(2);
        return (row, arrow, new Rectangle(titleLeft, row.Y, Math.Max(0, maxRight - titleLeft), row.Height), label);
    }
}
