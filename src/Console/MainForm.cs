/*
 * Part of the main window: it handles the two right-column dividers, the window's load, show and
 * close, and builds menus and menu items. Divider handlers save a height to AppSettings only for a
 * drag by the user; moves made by layout, clamping or any running slide animation are ignored
 * through shared flags such as _clampingDivider. Closing unsubscribes shared events, disposes
 * animations, timers, fonts and images, and ends pending saves, load waits and page calls.
 * MenuPool and MenuWriter rebuild the stock menus by moving their items into new menus and adding
 * the leftovers at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void OnRightSplitSizeChanged(object? sender, EventArgs e)
    {
        // A collapsed panel or a zero-height split has no divider range to clamp against.
        if (_rightSplit.Panel1Collapsed || _rightSplit.Panel2Collapsed || _rightSplit.Height <= 0)
            return;
        // Largest distance that still leaves Panel2 its minimum size. For example, a height of
        // 600, splitter width 4 and Panel2MinSize 100 give 496, so a distance of 520 is pulled
        // back to 496.
        var max = _rightSplit.Height - _rightSplit.SplitterWidth - _rightSplit.Panel2MinSize;
        if (_rightSplit.SplitterDistance <= max)
            return;
        // The flag makes OnRightSplitMoved ignore any move this SetDistance causes, so a clamp is
        // not saved as the user's height.
        _clampingDivider = true;
        SetDistance(_rightSplit, max);
        _clampingDivider = false;
    }

    /// <summary>
    /// The saved value is the properties height that RightColumnRules.PropertiesHeight derives from
    /// _propsFirstPlaced and the split's geometry, not the raw splitter distance, passed through
    /// Logical before storing.
    /// </summary>
    private void OnRightSplitMoved(object? sender, SplitterEventArgs e)
    {
        // Only a divider the user dragged is remembered, never one moved by layout or an animation.
        if (_laidOut && !_movingPanels && !_clampingDivider && RightHostShown
            && !_rightSplit.Panel1Collapsed && !_rightSplit.Panel2Collapsed
            && !_columnSlide.Running && !_inspectorSectionSlide.Running && !_listSectionSlide.Running
            && !_upperSlide.Running && !_layersSlide.Running)
            AppSettings.InspectorHeight = Logical((int)RightColumnRules.PropertiesHeight(_propsFirstPlaced, _rightSplit.Height, _rightSplit.SplitterWidth, _rightSplit.SplitterDistance));
    }

    private void OnLayersSplitSizeChanged(object? sender, EventArgs e)
    {
        // Before the first layout and while the upper or layers slide runs, the divider is left
        // where it is.
        if (!_laidOut || _layersSplit.Panel1Collapsed || _layersSplit.Panel2Collapsed || _layersSplit.Height <= 0
            || _upperSlide.Running || _layersSlide.Running)
            return;
        _clampingDivider = true;
        // LayersDistance() is reapplied on every resize, inside the clamping flag so
        // OnLayersSplitMoved does not store it.
        SetDistance(_layersSplit, LayersDistance());
        _clampingDivider = false;
    }

    private void OnLayersSplitMoved(object? sender, SplitterEventArgs e)
    {
        // The stored value is the lower panel's height: a height of 400, splitter width 4 and
        // distance 250 give 146.
        if (_laidOut && !_movingPanels && !_clampingDivider && RightHostShown
            && !_layersSplit.Panel1Collapsed && !_layersSplit.Panel2Collapsed
            && !_columnSlide.Running && !_upperSlide.Running && !_layersSlide.Running)
            AppSettings.LayersHeight = Logical(_layersSplit.Height - _layersSplit.SplitterWidth - _layersSplit.SplitterDistance);
    }

    private void OnStageLayoutChanged(object? sender, EventArgs e) => PushStageInsets();

    private async void OnModelTimerTick(object? sender, EventArgs e)
    {
        // Stopping first makes each Start yield one refresh, and no further tick arrives while the
        // refresh is awaited.
        _modelTimer.Stop();
        await RefreshModelAsync();
    }

    private async void MainForm_Load(object? sender, EventArgs e)
    {
        // Size and layout are settled before the web view starts, and the web view is initialised
        // last because it is awaited.
        FitOnScreen();
        ApplyLayout();
        FitToolbar();
        UpdateMinimumWidth();
        await InitWebViewAsync();
    }

    private void MainForm_Shown(object? sender, EventArgs e)
    {
        // The palette and the detached panels attach only once the window has been shown.
        ToolPalette.Attach(this);
        DetachedPanels.Attach(this);
    }

    private void MainForm_FormClosed(object? sender, FormClosedEventArgs e)
    {
        // Handlers on these shared events would otherwise keep calling into and referencing this
        // closed window.
        AppSettings.Changed -= OnSettingsChanged;
        Edition.Changed -= OnEditionChanged;
        ToolPalette.Changed -= OnToolPaletteChanged;
        SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        ToolPalette.Detach(this);
        _sidebarSlide.Dispose();
        _columnSlide.Dispose();
        _inspectorSectionSlide.Dispose();
        _listSectionSlide.Dispose();
        _layersSlide.Dispose();
        _upperSlide.Dispose();
        DetachedPanels.Detach(this);
        _modelTimer.Dispose();
        _filterTimer.Dispose();
        // Pending save and load waits end with false, and outstanding page calls fail with a
        // message, so anything awaiting them finishes.
        FinishSave(false);
        FinishLoadWait(false);
        _pageCalls.FailAll("The window closed.");
        DisposeSwatches();
        _toolGlyphFont.Dispose();
        DisposeChestImages();
        ClearThumbnails();
        _thumbs.Dispose();
        _boldFont.Dispose();
    }

    // Every live window this one knows of: its tab group's and the context's, each once.
    private IEnumerable<MainForm> LiveWindows() =>
        Group.Tabs.Concat(_context.Windows).Where(f => !f.IsDisposed).Distinct();

    /// <summary>
    /// False when the window has no document; both paths are made full before AppSettings.SamePath
    /// compares them.
    /// </summary>
    internal static bool ShowsFile(MainForm f, string file)
    {
        var path = f.DocumentPath;
        return path != null && AppSettings.SamePath(Path.GetFullPath(path), Path.GetFullPath(file));
    }

    /// <summary>
    /// The item's Click runs the action; enabled only sets its initial state.
    /// </summary>
    internal static ToolStripMenuItem SimpleItem(string text, Action run, bool enabled = true)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => run());
        item.Enabled = enabled;
        return item;
    }

    /// <summary>
    /// Any part not listed, including unknown values, maps to _webStage.
    /// </summary>
    private Control ColumnControl(ColumnPart part) => part switch
    {
        ColumnPart.ToolRow => _toolbar,
        ColumnPart.OptionsRow => _optionsRow,
        ColumnPart.Strip => _filmstripHost,
        ColumnPart.Table => _tableHost,
        ColumnPart.StatusBand => _statusBar,
        _ => _webStage,
    };

    internal static ToolStripMenuItem ActionItem(string text, Action run, bool enabled = true)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => run());
        item.Enabled = enabled;
        return item;
    }

    private void QueueSyncStatus()
    {
        // BeginInvoke needs a window handle, so nothing is queued before the handle exists or
        // after disposal; UpdateSyncStatus then runs later on the UI thread.
        if (!IsDisposed && IsHandleCreated)
            BeginInvoke(new Action(UpdateSyncStatus));
    }

    /// <summary>
    /// Clicking runs RunSheetCommand(command, null); the item passes through Feature with the
    /// command's page function, then Doc, then Gate with Command.PageOps.
    /// </summary>
    private ToolStripMenuItem SheetItem(string text, Keys keys, SheetCommand command,
        string? display = null) =>
        Gate(Doc(Feature(Item(text, keys, (_, _) => RunSheetCommand(command, null), display),
            PageOps.FunctionFor(command))), Command.PageOps);

    /// <summary>
    /// The item is recorded with its command in _setOpItems and appended to _setMenu, which must
    /// already exist; the click discards the returned task.
    /// </summary>
    private ToolStripMenuItem SetOpItem(string text, SetOpsCommand command, Func<Task> run)
    {
        var item = new ToolStripMenuItem(text, null, (_, _) => _ = run());
        _setOpItems.Add((item, command));
        _setMenu!.DropDownItems.Add(item);
        return item;
    }

    // The markups of a set file, from the cache; null when the cache has no model for it.
    private List<JsonObject>? CachedSetMarkups(string p)
    {
        var m = _setCache.Get(p);
        // The spread builds a new list, so adding or removing entries leaves the cached model's
        // list untouched, though the JsonObjects are shared.
        return m == null ? null : [.. m.Model.Markups];
    }

    /// <summary>
    /// The minimum comes from SplitGeometry.MinimumExtent(7, 160) and is converted to device
    /// pixels.
    /// </summary>
    private void UpdateDocSplitMinimum() =>
        _docSplit.Panel1MinSize = LogicalToDeviceUnits(SplitGeometry.MinimumExtent(7, 160));

    private void SecondPane_SizeChanged(object? sender, EventArgs e) => OnSecondPaneSizeChanged();

    private void OnFirstPaneFocus(object? sender, EventArgs e) => SplitFocusChanged(true);

    private void OnSecondPaneFocus(object? sender, EventArgs e) => SplitFocusChanged(true);

    /// <summary>
    /// Items that are not Available take no length.
    /// </summary>
    private int VisibleLength(ToolStripItem i) => !i.Available ? 0 : ItemLength(i);

    // A control's client area in screen pixels; null while it is disposed, hidden, handle-less or empty.
    internal static Rectangle? ControlScreenBounds(Control? c) =>
        c is not { IsDisposed: false, Visible: true } || !c.IsHandleCreated || c.Width <= 0 || c.Height <= 0 ? null : c.RectangleToScreen(c.ClientRectangle);

    // An item's bounds in screen pixels; null while it or its strip is not shown.
    internal static Rectangle? ItemScreenBounds(ToolStripItem? i) => i is not { Available: true } || i.Owner is not { } t || !t.IsHandleCreated || !t.Visible || i.Width <= 0 ? null : t.RectangleToScreen(i.Bounds);

    // A top-level menu by its title, ignoring access-key ampersands.
    private ToolStripItem? MenuTitled(string text)
    {
        // Null when the form has no main menu strip.
        if (MainMenuStrip is not { Items: var items })
            return null;
        return items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text?.Replace("&", "") == text);
    }

    private int Device(int v) => LogicalToDeviceUnits(v);

    /// <summary>
    /// Installed as an application message filter; it never swallows a message, only watches for
    /// mouse presses.
    /// </summary>
    private sealed class ClickFilter : IMessageFilter
    {
        private readonly MainForm _form;
        public ClickFilter(MainForm form) => _form = form;

        public bool PreFilterMessage(ref Message m)
        {
            // A real mouse press: the user takes the mouse by hand, so focus rings are theirs again.
            var pressed = m.Msg is 0x0201 or 0x0204 or 0x0207;
            // Nothing to do unless keyboard navigation is currently on.
            if (!pressed || !_form._keyboardNav)
                return false;
            // Only presses inside this window count.
            if (Control.FromChildHandle(m.HWnd)?.FindForm() != _form)
                return false;
            // Leaves keyboard mode and queues a redraw of the focus rings.
            _form._keyboardNav = false;
            _form.QueueFocusRings();
            return false;
        }
    }

    private sealed record ColumnRow(ColumnDef Def, Label Label, Control Control);

    /// <summary>
    /// ToString returns Text, so a list control shows the entry by its text.
    /// </summary>
    private sealed class ListEntry
    {
        public MarkupListItem Item;
        public string Text;
        public ListEntry(MarkupListItem item, string text) { Item = item; Text = text; }
        public override string ToString() => Text;
    }

    /// <summary>
    /// Every member checks IsDisposed first, so a closed window reports null paths, zero counts and
    /// not ready instead of touching disposed state.
    /// </summary>
    private sealed class McpWindowAdapter : IMcpWindow, IMcpPage
    {
        private readonly MainForm _form;
        public McpWindowAdapter(MainForm form) => _form = form;
        public MainForm Form => _form;

        public string? FilePath => _form.IsDisposed ? null : _form._path;
        public string? SetFolder => _form.IsDisposed ? null : _form._setFolder;
        public int Sheets => _form.IsDisposed ? 0 : _form.SheetCount;
        public int Markups => _form.IsDisposed ? 0 : _form._model.Markups.Count;
        /// <summary>
        /// Ready needs the page ready, a document id, and no pending recovery.
        /// </summary>
        public bool IsReady => !_form.IsDisposed && _form._ready && _form._docId != null && !_form._awaitingRecovery;

        public string? RegisterFile(string path) => _form.DocUrl(path);
        /// <summary>
        /// The URL is DocumentBase plus the registered key; the flag is true for any extension
        /// other than .pdf, compared case-insensitively.
        /// </summary>
        public string RegisterExport(string path) =>
            DocumentBase + _form._docs.RegisterExport(path, !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase));
        public void UnregisterExport(string url)
        {
            // URLs without the DocumentBase prefix are ignored.
            if (url.StartsWith(DocumentBase, StringComparison.Ordinal))
                _form._docs.Unregister(url[DocumentBase.Length..]);
        }
        public void SetWritable(bool on) { }

        /// <summary>
        /// At most about 60 seconds of polling; once ready, it also waits for the model to load and
        /// checks again that the window was not closed meanwhile.
        /// </summary>
        public async Task<bool> WhenReadyAsync()
        {
            // Up to 120 polls, half a second apart.
            for (int waited = 0; waited < 120; waited++)
            {
                if (_form.IsDisposed)
                    return false;
                if (IsReady)
                {
                    await _form.WhenModelLoadedAsync();
                    return !_form.IsDisposed;
                }
                await System.Threading.Tasks.Task.Delay(500);
            }
            return false;
        }

        public Task<PageCallResult> CallAsync(string body, JsonObject? args, TimeSpan timeout)
        {
            // A closed window gives a failed result instead of a call into disposed state.
            if (_form.IsDisposed)
                return Task.FromResult(PageCallResult.Failed("The window is closed."));
            return _form.PageAsync(body, args, timeout);
        }
    }

    // The items of the stock menus, each remembered with the top-level menu it came from, and which have been placed.
    private sealed class MenuPool
    {
        private readonly List<(ToolStripItem Item, ToolStripMenuItem Origin)> _items = new();
        private readonly HashSet<ToolStripItem> _used = new();

        /// <summary>
        /// Every stock menu is emptied into the pool; each item remembers the top-level menu it
        /// came from.
        /// </summary>
        public MenuPool(IEnumerable<ToolStripMenuItem> menus)
        {
            foreach (var menu in menus)
                Take(menu, menu);
        }

        private void Take(ToolStripMenuItem from, ToolStripMenuItem origin)
        {
            // The list is copied before Clear; separators are dropped because MenuWriter adds its
            // own.
            foreach (var item in from.DropDownItems.Cast<ToolStripItem>().ToList())
            {
                if (item is not ToolStripSeparator)
                    _items.Add((item, origin));
            }
            from.DropDownItems.Clear();
        }

        /// <summary>
        /// The submenu must already be in the pool, since First throws otherwise; its children
        /// inherit the submenu's origin.
        /// </summary>
        public void AddChildren(ToolStripMenuItem sub) =>
            Take(sub, _items.First(i => i.Item == sub).Origin);

        public ToolStripItem? Find(string title)
        {
            // Titles are cleaned and compared case-insensitively among unused items; with no match
            // the default tuple yields a null item.
            var t = ShortcutCatalog.CleanTitle(title);
            return _items.FirstOrDefault(i => !_used.Contains(i.Item)
                && string.Equals(ShortcutCatalog.CleanTitle(i.Item.Text ?? ""), t, StringComparison.OrdinalIgnoreCase)).Item;
        }

        public bool Contains(ToolStripItem item) => _items.Any(i => i.Item == item);

        public bool IsUsed(ToolStripItem item) => _used.Contains(item);

        public T Use<T>(T item) where T : ToolStripItem
        {
            _used.Add(item);
            return item;
        }

        /// <summary>
        /// Marks an item used without placing it, so Rest will not return it.
        /// </summary>
        public void Drop(ToolStripItem? item)
        {
            if (item != null)
                _used.Add(item);
        }

        /// <summary>
        /// Returns the origin's unused items in pool order and marks them used, so a second call
        /// for the same origin returns an empty list.
        /// </summary>
        public List<ToolStripItem> Rest(ToolStripMenuItem origin)
        {
            var rest = _items.Where(i => i.Origin == origin && !_used.Contains(i.Item)).Select(i => i.Item).ToList();
            foreach (var item in rest)
                _used.Add(item);
            return rest;
        }
    }

    // Fills one menu from the pool.
    private sealed class MenuWriter
    {
        private readonly MenuPool _pool;
        private readonly ToolStripMenuItem _origin;
        public ToolStripMenuItem Owner { get; }

        /// <summary>
        /// Without an origin the owner is its own origin; Sub passes the parent's origin, so Rest
        /// inside a submenu draws from the same stock menu.
        /// </summary>
        public MenuWriter(MenuPool pool, ToolStripMenuItem owner, ToolStripMenuItem? origin = null)
        {
            _pool = pool;
            Owner = owner;
            _origin = origin ?? owner;
        }

        public void Add(params ToolStripItem?[] items)
        {
            foreach (var item in items)
            {
                if (item == null)
                    continue;
                // The item is marked used, then moved from its current strip into this menu.
                _pool.Use(item);
                item.Owner?.Items.Remove(item);
                Owner.DropDownItems.Add(item);
            }
        }

        public void Add(ToolStripItem? item, string text)
        {
            if (item == null)
                return;
            // Ampersands are doubled so they show literally instead of marking an access key.
            item.Text = text.Replace("&", "&&");
            Add(new[] { item });
        }

        public void Sep() => Owner.DropDownItems.Add(new ToolStripSeparator());

        public ToolStripMenuItem? Sub(string title, ToolStripMenuItem? reuse, Action<MenuWriter> fill)
        {
            // A reused item is renamed and marked used; the child writer fills it and it is
            // tidied.
            var sub = reuse ?? new ToolStripMenuItem(title);
            sub.Text = title;
            if (reuse != null)
                _pool.Use(reuse);
            fill(new MenuWriter(_pool, sub, _origin));
            Tidy(sub.DropDownItems);
            // Only a submenu holding at least one menu item is added; otherwise null is returned
            // and nothing is added.
            if (sub.DropDownItems.OfType<ToolStripMenuItem>().Any())
            {
                Owner.DropDownItems.Add(sub);
                return sub;
            }
            return null;
        }

        public void Rest()
        {
            var rest = _pool.Rest(_origin);
            if (rest.Count == 0)
                return;
            // Leftovers go after a separator, which Tidy removes again if it ends up first.
            Sep();
            foreach (var item in rest)
                Owner.DropDownItems.Add(item);
        }

        public void Done() => Tidy(Owner.DropDownItems);

        // No separator first, last or twice in a row.
        public static void Tidy(ToolStripItemCollection items)
        {
            // Walking backwards keeps indexes valid while removing. For example, [S, A, S, S, B,
            // S] loses the last S, then the second of the doubled S, then the leading S, leaving
            // [A, S, B].
            for (int i = items.Count - 1; i >= 0; i--)
            {
                if (items[i] is ToolStripSeparator
                    && (i == 0 || i == items.Count - 1 || items[i - 1] is ToolStripSeparator))
                    items.RemoveAt(i);
            }
            while (items.Count > 0 && items[0] is ToolStripSeparator)
                items.RemoveAt(0);
        }
    }

    private sealed partial class SearchListItem
    {
        public SearchItemKind Kind { get; init; }
        public int Count { get; init; }
        public bool Open { get; init; }
        public TextHit? Hit { get; init; }
        public int Page { get; init; }
        public BookmarkRow? Bookmark { get; init; }
        /// <summary>
        /// Only Exact and Prefix entries can be selected.
        /// </summary>
        public bool Selectable => Kind is SearchItemKind.Exact or SearchItemKind.Prefix;
        /// <summary>
        /// False when there is no hit.
        /// </summary>
        public bool IsMarkup => Hit?.IsMarkup ?? false;
    }
}
