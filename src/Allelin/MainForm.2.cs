/*
 * Runs the bookmark sidebar and the bridge between the form and the WebView2 page. Bookmark
 * commands edit `_outline`, then `CommitBookmarks` snapshots its rows and commits the session, and
 * `RebuildBookmarkTree` refreshes the owner-drawn tree that `DrawBookmark` paints. Commands that
 * need the page check `HasPageFunction`, await a `PageAsync` script on the UI thread, and recheck
 * `IsDisposed` before touching controls. The bridge registers filters for two virtual hosts before
 * any navigation. `OnWebResourceRequested` then sends document-host requests to `ServeDocument`,
 * which handles range GETs, HEAD and query-dispatched PUT uploads, and sends resource-host
 * requests to embedded resources cached in memory.
 */
using System.Media;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    // MARK: - Bookmarks

    /// <summary>
    /// GDI+ paint for a bookmark row: selection tint and bar, chevron, title and sheet label, plus the
    /// drop indicator while a bookmark is dragged over it. Scaled by the list's DPI.
    /// </summary>
    void DrawBookmark(object? sender, DrawTreeNodeEventArgs e)
    {
        // Returns without painting when the node carries no `OutlineNode` tag or has no height, so
        // only real, visible bookmark rows are drawn.
        if (e.Node is not TreeNode node || node.Tag is not OutlineNode || node.Bounds.Height <= 0) return;
        var g = e.Graphics;
        // `BeginRename` uses the same geometry, which keeps the inline editor exactly over the
        // painted title.
        var (rowBounds, disclosureBounds, titleBounds, sheetBounds) = BookmarkGeometry(node);
        var dpi = _bookmarkList.DeviceDpi;
        bool selected = _bookmarkList.SelectedNode == node;

        // The row is repainted from scratch in the list's background colour, which wipes any tint
        // or indicator left from an earlier paint.
        using (var backing = new SolidBrush(_bookmarkList.BackColor)) g.FillRectangle(backing, rowBounds);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int pad = LogicalToDeviceUnits(1);
        // Insets the row by one logical pixel top and bottom. At 200% scaling the pad is 2 device
        // pixels, so a 24-pixel row is tinted 20 pixels tall and adjacent selected rows do not
        // merge.
        var row = new RectangleF(rowBounds.X, rowBounds.Y + pad, rowBounds.Width, rowBounds.Height - 2 * pad);
        if (selected)
        {
            Chrome.FillRounded(g, Chrome.AccentTint, row, Chrome.Radius(dpi, 6));
            Chrome.FillSelectionBar(g, row, dpi);
        }
        var outline = (OutlineNode)node.Tag;
        var bookmark = outline.Row;
        // Selection wins over dimming, and dimming wins over the normal text colour.
        var titleColour = selected ? Chrome.Accent : bookmark.Dimmed ? Chrome.TextFaint : Chrome.Text;
        // Only rows with children get a disclosure chevron.
        if (node.Nodes.Count > 0)
            DrawChevron(g, disclosureBounds, node.IsExpanded, selected ? Chrome.Accent : Chrome.TextMuted);

        var font = node.NodeFont ?? _bookmarkList.Font;
        TextRenderer.DrawText(g, outline.Title, font, titleBounds, titleColour,
            TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // The sheet label is drawn only when the geometry left it some width.
        if (sheetBounds.Width > 0)
            TextRenderer.DrawText(g, Bookmarks.SheetText(bookmark, SheetLabelForBookmark), _bookmarkList.Font,
                sheetBounds, selected ? Chrome.Accent : Chrome.TextFaint,
                TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter | TextFormatFlags.Right);

        // The drop indicator is drawn only on the row currently marked as the drop target, and
        // only while a drag started in this list is in progress.
        if (!ReferenceEquals(_dropBookmark, outline) || _dragBookmarks is null) return;
        // The pen scales with DPI but never goes below 2. At 96 DPI it is 2 pixels wide and at 192
        // DPI it is 4.
        using var pen = new Pen(Chrome.Accent, Math.Max(2, dpi / 48f));
        switch (_dropZone)
        {
            // Before and After draw a line on the row's top or bottom edge. Any other zone tints
            // and outlines the whole row to show a drop onto it.
            case DropZone.Before:
                g.DrawLine(pen, row.Left, rowBounds.Top + 1, row.Right, rowBounds.Top + 1);
                break;
            case DropZone.After:
                g.DrawLine(pen, row.Left, rowBounds.Bottom - 2, row.Right, rowBounds.Bottom - 2);
                break;
            default:
                // An alpha of 48 out of 255 keeps the tint light enough for the title to stay
                // readable.
                using (var tint = new SolidBrush(Color.FromArgb(48, Chrome.Accent))) g.FillRectangle(tint, Rectangle.Round(row));
                g.DrawRectangle(pen, Rectangle.Round(row));
                break;
        }
    }

    static void DrawChevron(Graphics g, Rectangle box, bool expanded, Color colour)
    {
        // The triangle is laid out on a 14-unit grid scaled to the box's shorter side. A 28×20 box
        // gives s ≈ 1.43.
        float s = Math.Min(box.Width, box.Height) / 14f;
        float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
        // Expanded rows get a downward triangle and collapsed rows a right-pointing one, both
        // centred in the box.
        var pts = expanded
            ? new[] { new PointF(cx - 3.5f * s, cy - 2 * s), new PointF(cx + 3.5f * s, cy - 2 * s), new PointF(cx, cy + 3 * s) }
            : new[] { new PointF(cx - 2 * s, cy - 3.5f * s), new PointF(cx - 2 * s, cy + 3.5f * s), new PointF(cx + 3 * s, cy) };
        using var brush = new SolidBrush(colour);
        g.FillPolygon(brush, pts);
    }

    async Task AddBookmarkAsync(bool child)
    {
        if (!_ready || _docId is null || !RequirePro() ||
            !HasPageFunction("setOutline") || !HasPageFunction("bookmarkHere")) return;
        // A child bookmark needs a parent, so without a selection the command only beeps.
        if (child && SelectedBookmark is null) { SystemSounds.Beep.Play(); return; }
        // The selection is captured before the await, so the bookmark is inserted against the row
        // that was selected when the command started.
        var selected = SelectedBookmark;
        // `ConfigureAwait(true)` resumes on the UI thread, which the tree and editor updates below
        // require.
        var result = await PageAsync("return JSON.parse(window.allelin.bookmarkHere());", new JsonObject()).ConfigureAwait(true);
        // The form may have closed while the page script ran.
        if (IsDisposed) return;
        var item = BookmarkText.ItemFrom(result);
        // A result that `BookmarkText` cannot turn into an item leaves the outline untouched.
        if (item is null) { SystemSounds.Beep.Play(); return; }
        InsertBookmark(item, selected, child);
    }

    /// <summary>
    /// Inserts one bookmark dictionary against the current selection and opens the new row for
    /// editing.
    /// </summary>
    void InsertBookmark(JsonObject item, OutlineNode? selected, bool child)
    {
        // Commits any open rename first, so its typed title is not lost when the tree is rebuilt.
        EndRename(commit: true);
        // The filter is cleared because `BeginRename` refuses to start while filter text is
        // present, and the new row must be visible to be edited.
        if (_bookmarkFilter.Text.Length > 0) _bookmarkFilter.Clear();
        var node = _outline.Insert(item, selected, child);
        CommitBookmarks();
        RevealBookmarks();
        RebuildBookmarkTree(node);
        // Queued with `BeginInvoke`, so the rename starts after this handler returns and the
        // rebuilt tree is in place.
        BeginInvoke(() => BeginRename(node));
    }

    void RevealBookmarks()
    {
        RevealSidebar();
        SelectSidebarTab(3);
    }

    void CommitBookmarks()
    {
        // Order matters: `_bookmarks` is refreshed from the outline before the session commit and
        // before the tab and model search, which read it.
        _bookmarks = _outline.Rows();
        _outlineSession.Commit();
        UpdateBookmarkTab();
        RefreshModelSearch();
    }

    void DeleteBookmark()
    {
        // Deleting needs edit rights and a selected bookmark row; otherwise the command only
        // beeps.
        if (!CanEditBookmarks || _bookmarkList.SelectedNode is not { Tag: OutlineNode node }) { SystemSounds.Beep.Play(); return; }
        EndRename(false);
        // The row to select afterwards is chosen before deletion. The choice is the next sibling,
        // else the previous one, else the parent, and it is null when the deleted row stood alone
        // at the top level.
        var survivor = (_bookmarkList.SelectedNode.NextNode ?? _bookmarkList.SelectedNode.PrevNode
                        ?? _bookmarkList.SelectedNode.Parent)?.Tag as OutlineNode;
        _outline.Delete([node]);
        CommitBookmarks();
        RebuildBookmarkTree(survivor);
    }

    void BeginRename(OutlineNode node)
    {
        // Renaming is refused while the list is filtered or when the bookmark has no tree node.
        if (!CanEditBookmarks || _bookmarkFilter.Text.Length > 0 || NodeFor(node) is not { } tn) return;
        // Any other rename still open is committed before this one starts.
        EndRename(commit: true);
        _bookmarkList.SelectedNode = tn;
        tn.EnsureVisible();
        _renamingBookmark = node;
        _bookmarkEdit.Font = tn.NodeFont ?? _bookmarkList.Font;
        _bookmarkEdit.Text = node.Title;
        // The editor covers the title area widened by 2 logical pixels on each side and shortened
        // by 1 at top and bottom.
        _bookmarkEdit.Bounds = Rectangle.Inflate(BookmarkGeometry(tn).TitleBounds, LogicalToDeviceUnits(2), -LogicalToDeviceUnits(1));
        _bookmarkEdit.Visible = true;
        _bookmarkEdit.BringToFront();
        _bookmarkEdit.Focus();
        _bookmarkEdit.SelectAll();
    }

    void EndRename(bool commit, bool refocus = false)
    {
        // `_renameEnding` makes any nested call that arrives while this one is hiding the editor
        // or moving focus return at once.
        if (_renamingBookmark is not { } node || _renameEnding) return;
        _renameEnding = true;
        try
        {
            // Cleared before the editor is hidden, so any event raised by hiding it already sees
            // no rename in progress.
            _renamingBookmark = null;
            var title = _bookmarkEdit.Text;
            _bookmarkEdit.Visible = false;
            // Tree text is updated and changes committed only when `Rename` reports success.
            // Cancelling (`commit` false) just discards the typed text.
            if (commit && _outline.Rename(node, title))
            {
                // The tree node is updated in place rather than rebuilt, which keeps expansion and
                // scroll position.
                if (NodeFor(node) is { } tn) { tn.Text = node.Title; tn.ToolTipText = node.Title; }
                CommitBookmarks();
            }
            if (refocus) _bookmarkList.Focus();
            // Repaints the row that was hidden behind the editor.
            _bookmarkList.Invalidate();
        }
        finally { _renameEnding = false; }
    }

    void FillBookmarkMenu(bool withGo)
    {
        var menu = _bookmarkMenu;
        // The menu is rebuilt each time it opens. `Clear` removes items without disposing them, so
        // the old items are disposed first.
        foreach (var dead in menu.Items.Cast<ToolStripItem>().ToList()) dead.Dispose();
        menu.Items.Clear();
        bool pro = Edition.IsPro, canEdit = CanEditBookmarks, hasSelected = SelectedBookmark is not null;
        // The Go command is only added when `withGo` is set; the more button passes false.
        if (withGo)
        {
            menu.Items.Add(new ToolStripMenuItem("Go to Bookmark", null, (_, _) => JumpToSelectedBookmark()));
            menu.Items.Add(new ToolStripSeparator());
        }
        menu.Items.Add(Item("Add Bookmark", () => AddBookmarkAsync(child: false), canEdit));
        menu.Items.Add(Item("Add Child Bookmark", () => AddBookmarkAsync(child: true), canEdit && hasSelected));
        menu.Items.Add(Item("Rename Bookmark",
            () => { if (_bookmarkList.SelectedNode?.Tag is OutlineNode n) BeginRename(n); }, canEdit && hasSelected && _bookmarkFilter.Text.Length == 0));
        menu.Items.Add(Item(BookmarkText.DeleteItem(1),
            DeleteBookmark, canEdit && hasSelected));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item("Bookmarks from Sheet Labels…", () => BookmarksFromSheetLabelsAsync(), canEdit && HasPageFunction("sheetBookmarks")));
        menu.Items.Add(TitleBlockLabelsMenuEntry());
    }

    void ShowBookmarkMoreMenu()
    {
        _menuFromButton = true;
        FillBookmarkMenu(withGo: false);
        // Opens the menu just below the toolbar, with its right edge lined up with the more
        // button's right edge.
        _bookmarkMenu.Show(_bookmarkTools, new Point(_bookmarkMoreButton.Bounds.Right - _bookmarkMenu.Width, _bookmarkTools.Height));
    }

    void UpdateBookmarkCommands()
    {
        bool canEdit = CanEditBookmarks, hasSelected = SelectedBookmark is not null;
        // Adding needs the page's `bookmarkHere` function; deleting is handled locally and needs
        // only edit rights and a selection.
        bool addable = HasPageFunction("bookmarkHere");
        _bookmarkAddButton.Enabled = canEdit && addable;
        _bookmarkChildButton.Enabled = canEdit && hasSelected && addable;
        _bookmarkDeleteButton.Enabled = canEdit && hasSelected;
    }

    void AddBookmarkSheetItems(ToolStripMenuItem sheets)
    {
        _addBookmarkMenuItem = Gate(Doc(Feature(Item("Add &Bookmark", Keys.None,
            (_, _) => AddBookmarkAsync(child: false), null), "setOutline")), Command.Bookmarks);
        _bookmarksFromLabelsMenuItem = Gate(Doc(Feature(Item("Bookmarks from &Sheet Labels…", Keys.None,
            (_, _) => BookmarksFromSheetLabelsAsync(), null), "sheetBookmarks")), Command.Bookmarks);
        sheets.DropDownItems.Add(new ToolStripSeparator());
        sheets.DropDownItems.Add(_addBookmarkMenuItem);
        sheets.DropDownItems.Add(_bookmarksFromLabelsMenuItem);
    }

    /// <summary>
    /// Places "Bookmark This Markup" in the Markups menu, two rows after the Insert Revision item,
    /// followed by a separator.
    /// </summary>
    void AddBookmarkMarkupItem(ToolStripMenuItem markups)
    {
        _bookmarkMarkupMenuItem = Gate(Sel(Feature(Item("&Bookmark This Markup", Keys.None,
            (_, _) => BookmarkMarkupAsync(), null), "bookmarkForMarkup")), Command.Bookmarks);
        // Inserted two places after the Insert Revision item. If that item is missing, `IndexOf`
        // gives -1 and the new item lands at index 1.
        int anchor = markups.DropDownItems.IndexOf(_insertRevisionMenuItem) + 2;
        markups.DropDownItems.Insert(anchor, _bookmarkMarkupMenuItem);
        markups.DropDownItems.Insert(anchor + 1, new ToolStripSeparator());
    }

    async Task BookmarkMarkupAsync()
    {
        // Needs at least one selected markup; failed checks beep rather than returning silently.
        if (_selection.Count == 0 || _docId is null || !RequirePro() ||
            !HasPageFunction("setOutline") || !HasPageFunction("bookmarkForMarkup"))
        { SystemSounds.Beep.Play(); return; }
        var selected = SelectedBookmark;
        // Only the first selected markup is bookmarked, however many are selected.
        var result = await PageAsync("return JSON.parse(window.allelin.bookmarkForMarkup(id));",
            BookmarkText.MarkupArgs(_selection[0])).ConfigureAwait(true);
        if (IsDisposed) return;
        var item = BookmarkText.ItemFrom(result);
        if (item is null) { SystemSounds.Beep.Play(); return; }
        // A markup bookmark is always inserted as a sibling of the selection, never as a child.
        InsertBookmark(item, selected, child: false);
    }

    async Task BookmarksFromSheetLabelsAsync()
    {
        if (_docId is null || !_ready || !RequirePro() ||
            !HasPageFunction("setOutline") || !HasPageFunction("sheetBookmarks")) return;
        // When `FromLabelsQuestion` returns no question, the labels replace the outline without
        // asking.
        bool? doReplace = true;
        if (BookmarkText.FromLabelsQuestion(_outline.Count, SheetCount) is { } question)
            doReplace = BookmarkText.ReplaceFor(LabelsDialog.Ask(this, question), _outline.Count);
        // A null answer means the user cancelled, so nothing is fetched.
        if (doReplace is not { } replace) return;
        var result = await PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(window.allelin.sheetBookmarks());",
            new JsonObject()).ConfigureAwait(true);
        if (IsDisposed) return;
        var items = BookmarkText.ItemsFrom(result);
        // An empty list beeps and leaves the existing bookmarks intact.
        if (items.Count == 0) { SystemSounds.Beep.Play(); return; }
        EndRename(commit: true);
        if (_bookmarkFilter.Text.Length > 0) _bookmarkFilter.Clear();
        // `replace` decides whether `SetAll` replaces the existing rows or merges with them.
        _outline.SetAll(items, replace);
        CommitBookmarks();
        RevealBookmarks();
        RebuildBookmarkTree(null);
    }

    void OnBookmarkDrag(object? sender, ItemDragEventArgs e)
    {
        // Dragging follows the same rules as renaming: edit rights are required and no filter text
        // may be present.
        if (!CanEditBookmarks || _bookmarkFilter.Text.Length > 0 || e.Item is not TreeNode tn || tn.Tag is not OutlineNode node) return;
        // Commit an open edit before the drag begins; the drop otherwise moves a row out from
        // under the editor that is mid-typing on it.
        EndRename(commit: true);
        _bookmarkList.SelectedNode = tn;
        // `_dragBookmarks` marks a drag that started in this list. While it is null, DragOver and
        // Drop ignore whatever is dragged in.
        _dragBookmarks = [node];
        // `DoDragDrop` blocks until the drag ends. The finally block clears the drag state and the
        // indicator even if the drop throws.
        try { _bookmarkList.DoDragDrop(tn, DragDropEffects.Move); }
        finally { _dragBookmarks = null; ShowBookmarkDrop(null, DropZone.Onto); }
    }

    /// <summary>Where a drag would land: the row under the pointer, its zone, the target parent and rank, and whether it is legal.</summary>
    (OutlineNode Selected, DropZone Zone, OutlineNode? Row, int Rank, bool CanDrop) DropPlace(Point pointer)
    {
        var dragging = _dragBookmarks;
        // Over empty space the result has no hit row, the After zone, a null parent and rank -1,
        // and counts as droppable. Drop passes those values to `Move` unchanged.
        if (_bookmarkList.GetNodeAt(pointer) is not { Tag: OutlineNode hit } target)
            return (null!, DropZone.After, null, -1, true);
        // The pointer's offset is turned into a fraction of the row height, and `Max(1, …)` guards
        // against a zero height. 6 pixels into a 24-pixel row gives 0.25 for `ZoneAt`.
        var zone = OutlineTree.ZoneAt((pointer.Y - target.Bounds.Y) / (double)Math.Max(1, target.Bounds.Height));
        var (row, rank) = _outline.Place(hit, zone);
        // A drop is legal when `CanMove` accepts the target parent and the row is not being
        // dropped onto itself.
        return (hit, zone, row, rank, OutlineTree.CanMove(dragging, row) && (zone != DropZone.Onto || !dragging.Contains(hit)));
    }

    void OnBookmarkDragOver(object? sender, DragEventArgs e)
    {
        // Drags that did not start in this list are refused outright.
        if (_dragBookmarks is null) { e.Effect = DragDropEffects.None; return; }
        var p = _bookmarkList.PointToClient(new Point(e.X, e.Y));
        // The indicator names a row only when the drop there would be legal; otherwise it is
        // cleared.
        var (selected, zone, _, _, canDrop) = DropPlace(p);
        e.Effect = canDrop ? DragDropEffects.Move : DragDropEffects.None;
        ShowBookmarkDrop(canDrop ? selected : null, zone);
        // Auto-scroll while hovering near the edges.
        int m = LogicalToDeviceUnits(VkMenu);
        if (p.Y < m) _bookmarkList.ScrollLines(true);
        else if (p.Y > _bookmarkList.ClientSize.Height - m) _bookmarkList.ScrollLines(false);
    }

    void OnBookmarkDrop(object? sender, DragEventArgs e)
    {
        // Drops without a drag from this list are ignored.
        if (_dragBookmarks is not { } dragging) return;
        var (_, _, row, rank, canDrop) = DropPlace(_bookmarkList.PointToClient(new Point(e.X, e.Y)));
        // The indicator is cleared before the move, whether or not the move goes ahead.
        ShowBookmarkDrop(null, DropZone.Onto);
        // An illegal place or a `Move` that reports failure leaves the outline uncommitted.
        if (!canDrop || !_outline.Move(dragging, row!, rank)) return;
        // The first dragged bookmark is selected again after the rebuild.
        var moved = dragging[0];
        CommitBookmarks();
        RebuildBookmarkTree(moved);
    }

    void ShowBookmarkDrop(OutlineNode? node, DropZone zone)
    {
        // DragOver fires continuously, so the list is repainted only when the target row or zone
        // actually changes.
        if (ReferenceEquals(node, _dropBookmark) && zone == _dropZone) return;
        _dropBookmark = node;
        _dropZone = zone;
        _bookmarkList.Invalidate();
    }

    // MARK: - Bridge to the page

    bool HasPageFunction(string name) => _ready && _pageFunctions.Contains(name);

    /// <summary>
    /// Virtual host names that receive filters in `InitBridgeAsync` and are matched
    /// case-insensitively in `OnWebResourceRequested`.
    /// </summary>
    internal const string DocumentHost = "allelin-doc.local";
    internal const string ResourceHost = "allelin-res.local";

    async Task InitBridgeAsync(CoreWebView2 core)
    {
        // Filters must be in place before navigation so the document request is intercepted, and before
        // any asynchronous work so no message can slip through unguarded.
        AddFilter(core, $"https://{ResourceHost}/*");
        AddFilter(core, $"https://{DocumentHost}/*");
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebMessageReceived += OnWebMessageReceived;
        // The injected script runs on every new document and carries the page key map from
        // `Tools`.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(ShellScripts.DocumentCreated(Tools.PageKeyMap()));
    }

    /// <summary>
    /// Registers a request filter for every request source, falling back to the overload without
    /// source kinds when the runtime does not support them.
    /// </summary>
    static void AddFilter(CoreWebView2 core, string uri)
    {
        try
        {
            // Asks for requests from every source kind, which the fallback below cannot do.
            core.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        }
        catch (Exception ex) when (ex is NotImplementedException or InvalidCastException or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // Fallback for runtimes that reject source kinds; the filter then covers requests by
            // context only.
            core.AddWebResourceRequestedFilter(uri, CoreWebView2WebResourceContext.All);
        }
    }

    void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // Responses are created on the environment of the core that raised the request.
        if (sender is not CoreWebView2 core) return;
        var env = core.Environment;
        // A URI that cannot be parsed gets no response from this handler.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)) return;
        // `/a%20b.pdf` becomes `a b.pdf`, which is then used as a document id or resource path.
        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (uri.Host.Equals(DocumentHost, StringComparison.OrdinalIgnoreCase))
        {
            // `AutosaveLater` may claim the request; only when it does not is the document served
            // at once.
            if (!AutosaveLater(env, path, e)) e.Response = ServeDocument(env, path, e.Request);
        }
        else if (uri.Host.Equals(ResourceHost, StringComparison.OrdinalIgnoreCase))
        {
            // Documents under the same-origin prefix are served like any other document; everything else
            // is bundled content.
            if (path.StartsWith(SameOriginDocuments, StringComparison.Ordinal))
            {
                // The same-origin prefix is stripped, so the remainder is handled exactly like a
                // document-host path.
                if (!AutosaveLater(env, path[SameOriginDocuments.Length..], e))
                    e.Response = ServeDocument(env, path[SameOriginDocuments.Length..], e.Request);
            }
            else e.Response = ServeResource(env, path);
        }
        // Unregistered hosts have no filter and never reach this handler, so nothing else can be served.
    }

    /// <summary>
    /// Serves bundled static content from the resource virtual host.
    /// </summary>
    internal static CoreWebView2WebResourceResponse ServeResource(CoreWebView2Environment env, string path)
    {
        var bytes = ResourceBytes(path);
        if (bytes is not null)
        {
            // Bundled content is served to any origin and may be cached for one day (86400
            // seconds).
            var headers = $"Content-Type: {ContentType(path)}\r\nContent-Length: {bytes.Length}\r\n" +
                          "Access-Control-Allow-Origin: *\r\n" + "Cache-Control: max-age=86400";
            return env.CreateWebResourceResponse(new MemoryStream(bytes, writable: false), 200, "OK", headers);
        }
        // Unknown or rejected paths get an empty 404 that still carries the CORS header.
        return env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
    }

    /// <summary>
    /// Embedded content is immutable for the life of the process, so read it once and keep the bytes.
    /// Paths are mapped to manifest resource names rather than read from the file system.
    /// </summary>
    static byte[]? ResourceBytes(string path)
    {
        // Empty paths, paths containing `..`, and paths with backslashes are rejected before any
        // lookup.
        if (path.Length == 0 || path.Contains("..") || path.Contains('\\')) return null;
        if (ResourceCache.TryGetValue(path, out var cached)) return cached;
        // Only paths listed in `ResourceNames` can be served; other names in the assembly stay
        // unreachable.
        if (!ResourceNames.TryGetValue(path, out var name)) return null;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream is null) return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        // The bytes are stored under the request path, so later requests skip reading the manifest
        // stream.
        return ResourceCache[path] = buffer.ToArray();
    }

    /// <summary>
    /// The extension is lowercased, so `.PDF` and `.pdf` match. Unknown extensions are sent as
    /// `application/octet-stream`.
    /// </summary>
    static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".wasm" => "application/wasm",
        ".ttf" => "font/ttf",
        ".pdf" => "application/pdf",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Serves document bytes to pdf.js for the document virtual host. GET streams the file honoring a
    /// single Range, HEAD reports the size, PUT hands the page's uploads to the matching save, signing
    /// or export, and everything else is refused.
    /// </summary>
    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse ServeDocument(CoreWebView2Environment env, string id, CoreWebView2WebResourceRequest request)
    {
        // Leading and trailing slashes are removed, so `/doc/` and `doc` name the same document.
        id = id.Trim('/');
        switch (request.Method.ToUpperInvariant())
        {
            // CORS preflight: the page is allowed `Range` and `Content-Type` headers, and the
            // answer may be cached for 600 seconds.
            case "OPTIONS":
                return env.CreateWebResourceResponse(null, 204, "No Content",
                    "Access-Control-Allow-Origin: *" +
                    "\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges" +
                    "\r\nAccess-Control-Allow-Methods: GET, HEAD, PUT, OPTIONS" +
                    "\r\nAccess-Control-Allow-Headers: Range, Content-Type" +
                    "\r\nAccess-Control-Max-Age: 600");
            case "PUT":
                // Digital signing is dispatched before the query dispatch below; both are PUTs.
                if (DigitalSign.IsSignRequest(request.Uri)) return SignFromPage(env, request.Content);
                // Other PUTs leave the switch and are dispatched by their query after it.
                break;
            case "GET":
            case "HEAD":
                // `SourceOf` gives null for an id with no backing file, and that request is
                // answered with 404.
                var source = _docs.SourceOf(id);
                // An unreadable file cannot be served.
                long total;
                // -1 marks a missing or unreadable file, so both cases share the 404 below.
                try { total = source is null ? -1 : new FileInfo(source).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { total = -1; }
                if (source is null || total < 0)
                    return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);

                const string ct = "Content-Type: application/pdf\r\n";
                // An unsatisfiable range is refused with a 416 and a Content-Range of */length.
                bool rangeHeaderPresent = request.Headers.Contains("Range");
                // Without a Range header, `TryParse` receives an empty string.
                var rangeHeader = rangeHeaderPresent ? request.Headers.GetHeader("Range") : "";
                // `apply` reports that a range applies. If `TryParse` yields 0 and 1023 for a
                // 5000-byte file, the reply is a 206 with Content-Length 1024 and `Content-Range:
                // bytes 0-1023/5000`.
                bool apply = ByteRange.TryParse(rangeHeader, total, out long start, out long end, out bool satisfiable);
                if (!satisfiable)
                    return env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", Cors + $"\r\nContent-Range: bytes */{total}");
                // `Max(0, …)` keeps the length from going negative if end falls before start.
                long bytes = Math.Max(0, end - start + 1);
                // `no-store` keeps the browser from caching document bytes, which can change when
                // the file is saved.
                string partial = $"{ct}Content-Length: {bytes}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n{Cors}";
                if (apply) partial += $"\r\nContent-Range: bytes {start}-{end}/{total}";
                // HEAD gets the same headers with no body, so the page can learn the size without
                // reading the file.
                var body = request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                    ? null : new FileSegmentStream(source, start, bytes);
                return env.CreateWebResourceResponse(body, apply ? 206 : 200, apply ? "Partial Content" : "OK", partial);
            default:
                // Every other method is refused, and the reply lists the methods that are allowed.
                return env.CreateWebResourceResponse(null, 405, "Method Not Allowed",
                    "Access-Control-Allow-Origin: *" +
                    "\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges" +
                    "\r\nAllow: GET, HEAD, PUT, OPTIONS");
        }
        // A PUT says in its query what to do with the uploaded bytes.
        var kind = Exports.KindOf(System.Uri.TryCreate(request.Uri, UriKind.Absolute, out var over) ? over.Query : "");
        // Autosave and Save are matched first. File and Batch have their own handlers, and every
        // other kind goes to `CopyFromPage` together with the kind.
        return kind switch
        {
            PutKind.Autosave => AutosaveFromPage(env, id, request.Content),
            PutKind.Save     => SaveFromPage(env, id, request.Content),
            _ => kind switch
            {
                PutKind.File  => FileFromPage(env, id, request.Content),
                PutKind.Batch => BatchFromPage(env, id, request.Content),
                _             => CopyFromPage(env, id, request.Content, kind),
            },
        };
    }
}
