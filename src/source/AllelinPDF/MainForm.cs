using System.ComponentModel;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    void EndSheetRename()
    {
        if (_renamingItem is null) return;
        _sheetList.Focus();
        if (_renamingItem is not null) _renamingItem = null;
    }

    async Task DetectSheetNumbersAsync()
    {
        if (_docId is null ||
            !HasPageFunction("detectSheetNumbers") ||
            !RequirePro()) return;

        if (Alert.Show(this,
                "Detect sheet numbers?\n\n" +
                "Every sheet whose title block shows a sheet number (like A-101 or A1.01) " +
                "is renamed to it, replacing names from the file and names edited by hand. " +
                "Sheets without one keep their names. Save to write the names into the PDF.",
                Edition.DisplayName, MessageBoxButtons.OKCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK) return;

        var call = PageAsync(
            "return JSON.parse(await window.allelin.detectSheetNumbers());", new JsonObject());
        if (!call.IsCompleted) BusyDialog.Run(this, "Detecting sheet numbers…", call);
        var r = await call;

        if (IsDisposed) return;
        var result = r.Ok ? DetectResult.Parse(r.Value) : new DetectResult(0, 0, 0);
        Alert.Show(this,
            SheetNaming.ResultTitle(result, !r.Ok) + "\n\n" +
            SheetNaming.ResultBody(result, SheetCount, r.Ok ? null : r.Error),
            Edition.DisplayName, MessageBoxButtons.OK,
            r.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button1);
    }

    void BuildSheetSelection()
    {
        _filmstrip.TileClicked += OnTileClicked;
        _filmstrip.SelectionKeyPressed +=
            key => OnSheetSelectionKey(key, vertical: false);
        // A tile reorders only where pages already do. Before a document is
        // loaded there is none to move, and a committed move then was treated
        // as a request for the document that does not exist and ignored.
        // Dragging a filmstrip tile is page management, which is Pro — the
        // same gate the Pages menu and its keys answer to.
        _filmstrip.DragSheets = i => CanReorderSheets
            ? SheetSelection.ActsOn(i, SelectedSheets) : null;
        _filmstrip.TilesDropped += OnTilesDropped;

        // The list is the only place the selection changes, so one hook
        // covers clicks, the keyboard, and every SetSelection below.
        _sheetList.ItemSelectionChanged += (_, _) =>
        {
            if (_syncingSheets || _stripSelectionQueued) return;

            _stripSelectionQueued = true;
            BeginInvoke(() =>
            {
                _stripSelectionQueued = false;
                if (IsDisposed || _syncingSheets || _shownTab != 0) return;

                _selectedSheets = SheetSelection.Clean(
                    _sheetList.SelectedItems.Cast<ListViewItem>()
                        .Select(i => (object?)i.Tag).OfType<int>(),
                    _sheetList.Items.Count);
                if (_selectedSheets.Count == 1)
                    _sheetSelection.Follow(_selectedSheets);
                _filmstrip.SetSelection(_selectedSheets);
            });
        };
        _sheetList.KeyDown += (_, e) =>
        {
            if (_renamingItem is not null) return;

            var key = SheetSelection.Key(e.KeyCode.ToString(),
                e.Control, e.Shift, e.Alt, list: true, shownTab: false);
            if (key is not (SheetSelectionKey.AdvanceWithSelection
                or SheetSelectionKey.KeepWithSelection)) return;

            e.SuppressKeyPress = e.Handled = true;
            OnSheetSelectionKey(key, vertical: true);
        };
    }

    // Reordering is Pro's page management, so the gate is Pro's: the
    // same rule that greys the strip's menu and cell commands once the
    // trial ends.
    bool CanReorderSheets => Allowed(Command.PageOps) &&
        HasPageFunction("movePages") && _renamingItem is null && _docId is not null;

    /// <summary>
    /// Sets the sheet selection: the strip's list, its tiles'
    /// highlight, and — when a sheet is to be shown — its scroll
    /// position follow as a single change.
    /// </summary>
    void SetSheetSelection(IReadOnlyList<int> sheets, int reveal = -1)
    {
        _selectedSheets = SheetSelection.Clean(sheets, SheetCount);

        bool wasSyncing = _syncingSheets;
        _syncingSheets = true;
        _sheetList.BeginUpdate();
        try
        {
            var selected = _selectedSheets.ToHashSet();
            foreach (ListViewItem item in _sheetList.Items)
            {
                bool wasSelected = item.Tag is int index && selected.Contains(index);
                if (item.Selected != wasSelected) item.Selected = wasSelected;
            }
            if (reveal >= 0 && reveal < _sheetList.Items.Count)
                _sheetList.Items[reveal].EnsureVisible();
        }
        finally
        {
            _sheetList.EndUpdate();
            _syncingSheets = wasSyncing;
        }
        _sheetList.Invalidate();

        _filmstrip.SetSelection(_selectedSheets);
        if (reveal >= 0)
            _filmstrip.Reveal(reveal);
    }

    /// <summary>
    /// Moving to a page selects it, unless several sheets were chosen
    /// on purpose and still include it.
    /// </summary>
    void SelectionFollowsCurrentSheet()
    {
        SetSheetSelection(
            _sheetSelection.CurrentShown(_selectedSheets, _pageIndex, SheetCount));
    }

    void OnTileClicked(int index, bool toggle, bool extend)
    {
        if (_docId is null) return;
        SetSheetSelection(
            _sheetSelection.Click(index, toggle, extend, _selectedSheets, _pageIndex, SheetCount),
            reveal: toggle || extend ? index : -1);
    }

    void OnSheetSelectionKey(SheetSelectionKey key, bool vertical)
    {
        if (_docId is null || SheetCount == 0) return;

        switch (key)
        {
            case SheetSelectionKey.SelectAll:
                SetSheetSelection(_sheetSelection.SelectAll(_pageIndex, SheetCount));
                return;
            case SheetSelectionKey.Collapse:
                SetSheetSelection(_sheetSelection.Collapse(_pageIndex, SheetCount));
                return;
            case SheetSelectionKey.Delete:
                RunSheetCommand(SheetCommand.Delete, TargetSheets);
                return;
        }

        var range = _sheetSelection.Extend(
            SheetSelection.StepFor(key), _selectedSheets, _pageIndex, SheetCount);
        SetSheetSelection(range, _sheetSelection.Lead);
    }

    /// <summary>
    /// Ctrl+A selects the sheets, but only while one is focused: over
    /// text elsewhere it keeps its standard select-all meaning.
    /// </summary>
    bool SelectAllSheetsIfFocused()
    {
        if (_docId is null || _renamingItem is not null ||
            (!_filmstrip.Focused && (!_sheetList.Focused || _shownTab != 0))) return false;
        OnSheetSelectionKey(SheetSelectionKey.SelectAll, vertical: false);
        return true;
    }

    void OnTilesDropped(IReadOnlyList<int> moved, int slot)
    {
        int to = PageOps.DropTarget(moved, slot);
        if (!SheetSelection.MoveChangesOrder(moved, to, PageTotal)) return;

        BeginInvoke(() => MoveSheets(moved, to));
    }

    // Tool tips that belong to no tool strip are registered here, so a
    // changed key reaches them along with the strips' tips.
    internal static ToolTip KeyedTips(ToolTip tip)
    {
        lock (ComponentTips) ComponentTips.Add(new(tip));
        return tip;
    }

    /// <summary>
    /// Hand every tool its current key.
    /// </summary>
    void ApplyToolShortcuts()
    {
        var overrides = KeyCatalog.Shared.Clean(AppSettings.ShortcutOverrides);
        Tools.SetKeys(KeyCatalog.Shared.ToolKeys(overrides));
        Tools.SetStampStepKeys(StampPicker.PageKeys(KeyCatalog.Shared, overrides));
    }

    void InitShortcuts()
    {
        ApplyShortcuts();
        AppSettings.ShortcutsChanged += OnShortcutsChanged;
        FormClosed += (_, _) => AppSettings.ShortcutsChanged -= OnShortcutsChanged;
    }

    void OnShortcutsChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        // The change may be raised from another thread; never touch a
        // disposed control's handle.
        if (InvokeRequired) BeginInvoke(ApplyShortcuts);
        else ApplyShortcuts();
    }

    // Every dropdown item for keyboard labelling, by clean title path
    // (the same keys the catalog's cell names use: "Edit ▸ Line Style"),
    // tools excepted: Tools.SetKeys owns those, and keeping the two in
    // step here would just race it on every change.
    List<(ToolStripMenuItem Item, string Path, string Title)> ShortcutMenuItems()
    {
        var tools = new HashSet<ToolStripItem>(_toolMenuItems.Values);
        var found = new List<(ToolStripMenuItem, string, string)>();

        void Walk(ToolStripItemCollection items, string path)
        {
            foreach (var item in items.OfType<ToolStripMenuItem>())
            {
                if (item.HasDropDownItems)
                    Walk(item.DropDownItems, path + " ▸ " + item.Text);
                else if (!tools.Contains(item))
                    found.Add((item, path, item.Text ?? ""));
            }
        }

        foreach (var top in MainMenuStrip!.Items.OfType<ToolStripMenuItem>())
            Walk(top.DropDownItems, top.Text ?? "");
        return found;
    }

    static Keys ToKeys(KeySpec spec)
    {
        KeySpec b = spec.Base;
        var key = Enum.TryParse<Keys>(b.WinFormsKeyName, out var parsed)
            ? parsed : Keys.None;
        if (b.Ctrl) key |= Keys.Control;
        if (b.Shift) key |= Keys.Shift;
        if (b.Alt) key |= Keys.Alt;
        return key;
    }

    static KeySpec? FromKeys(Keys keys) => KeySpec.FromWinForms(
        (keys & Keys.KeyCode).ToString(),
        (keys & Keys.Control) != 0,
        (keys & Keys.Alt) != 0,
        (keys & Keys.Shift) != 0);

    // One assignment, the one place the three kinds of spec meet WinForms.
    static void SetMenuKey(ToolStripMenuItem item, KeySpec? spec)
    {
        if (spec is not { } k)
        {
            item.ShortcutKeys = Keys.None;
            item.ShortcutKeyDisplayString = null;
            return;
        }
        // A bare Delete cannot be a WinForms accelerator: it would remove
        // a selected page anywhere the menu is open. Display as a label only.
        if (!k.Ctrl && !k.Alt && k.Key is "delete" or "forwarddelete")
        {
            item.ShortcutKeys = Keys.None;
            item.ShortcutKeyDisplayString = k.Display;
            return;
        }
        try
        {
            item.ShortcutKeys = ToKeys(k);
            // ToString renders Plus and punctuation by name, but the
            // menu wants the real glyph.
            item.ShortcutKeyDisplayString = k.Key == "plus" ||
                (k.Key.Length == 1 && !char.IsLetterOrDigit(k.Key[0]))
                ? k.Display : null;
        }
        catch (InvalidEnumArgumentException)
        {
            // A key WinForms will not take as a menu accelerator: the label alone.
            item.ShortcutKeys = Keys.None;
            item.ShortcutKeyDisplayString = k.Display;
        }
    }

    void ApplyShortcuts()
    {
        KeyCatalog catalog = KeyCatalog.Shared;
        var overrides = catalog.Clean(AppSettings.ShortcutOverrides);
        // Handlers first: a menu label must never name a key the tool
        // shed for colliding with a command's.
        Tools.SetKeys(catalog.ToolKeys(overrides));
        Tools.SetStampStepKeys(StampPicker.PageKeys(catalog, overrides));

        var menuItems = ShortcutMenuItems();
        // Fixed commands, and commands with no override, get back the key
        // their menu item was built with.
        IReadOnlyList<CatalogCommand?> owners =
            MenuMatcher.Match(catalog, menuItems.Select(i => (i.Path, i.Title)).ToList());
        for (int i = 0; i < menuItems.Count; i++)
        {
            WatchMenuBarItem(menuItems[i].Item, owners[i]?.Id);
            var owner = owners[i];
            if (owner is null) continue;
            var menuItem = menuItems[i].Item;
            if (!_builtMenuKeys.ContainsKey(menuItem))
                _builtMenuKeys[menuItem] = (menuItem.ShortcutKeys, menuItem.ShortcutKeyDisplayString);
            if (!owner.Fixed && overrides.TryGetValue(owner.Id, out var text))
                SetMenuKey(menuItem, KeySpec.Parse(text));
            else
            {
                var (keys, display) = _builtMenuKeys[menuItem];
                try { menuItem.ShortcutKeys = keys; }
                catch (InvalidEnumArgumentException) { }
                menuItem.ShortcutKeyDisplayString = display;
            }
        }
        foreach (var (id, item) in _toolMenuItems)
        {
            ToolInfo? tool = Tools.Find(id);
            if (tool is not null) item.ShortcutKeyDisplayString = tool.Key;
            ToolItems.AddOrUpdate(item, id);
        }

        // The one help line, in the key the cell holds now — and retipped
        // into every window that has one open, so a change made elsewhere
        // does not wait for the next open to be seen.
        var names = _shortcutTips.KeysByTitle(catalog, overrides);
        foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            RetipForm(form, names);

        if (_ready) ExecAsync(ShellScripts.ToolKeys(Tools.PageKeyMap()));
        UpdatePopOutButtons();
        DetachedPanels.RefreshTips();
        ToolPalette.RefreshTip();
    }

    // Every tip, accessible name and description in a window that names a
    // command's key gets the current key, so a change made while the window
    // is open shows at once.
    static void RetipForm(Form form, IReadOnlyDictionary<string, string> names)
    {
        void Item(ToolStripItem item)
        {
            var tip = item.ToolTipText;
            if (tip is { Length: > 0 })
            {
                var fresh = ShortcutTips.Retip(tip, names);
                if (fresh != tip) item.ToolTipText = fresh;
            }
            var help = item.AccessibleDescription;
            if (help is { Length: > 0 })
            {
                var fresh = ShortcutTips.Retip(help, names);
                if (fresh != help) item.AccessibleDescription = fresh;
            }
            var name = item.AccessibleName;
            if (name is { Length: > 0 })
            {
                // A tool's name states its key the way the palette tips
                // do — "Text tool. Shortcut T." — so it is rebuilt from
                // the tool rather than retipped.
                var tool = Tools.Listed
                    .FirstOrDefault(t => name.StartsWith(
                        t.Title + " tool", StringComparison.Ordinal));
                if (tool is not null)
                {
                    item.AccessibleName = AccessibleText.Tool(tool);
                }
                else
                {
                    var fresh = ShortcutTips.Retip(name, names);
                    if (fresh != name) item.AccessibleName = fresh;
                }
            }
            if (item is ToolStripDropDownItem drop)
                foreach (ToolStripItem child in drop.DropDownItems) Item(child);
        }

        foreach (var strip in A11y.Descendants(form).OfType<ToolStrip>())
            foreach (ToolStripItem item in strip.Items)
                Item(item);

        // Tips registered through KeyedTips belong to controls rather than
        // ToolStripItems; each is asked for every control in the window.
        List<ToolTip>? tips;
        lock (ComponentTips)
        {
            ComponentTips.RemoveAll(w => !w.TryGetTarget(out _));
            tips = ComponentTips.Select(w => w.TryGetTarget(out var t) ? t : null)
                .Where(t => t is not null).ToList()!;
        }
        foreach (var control in A11y.Descendants(form))
            foreach (var tip in tips)
                if (tip.GetToolTip(control) is { Length: > 0 } tipText)
                {
                    var fresh = ShortcutTips.Retip(tipText, names);
                    if (fresh != tipText) tip.SetToolTip(control, fresh);
                }

        // A button or check box's AccessibleDescription is what the tool
        // strips' ToolTipText is to them — screen readers read it.
        foreach (var control in A11y.Descendants(form))
            if (control is (Button or CheckBox) && control.AccessibleDescription is { Length: > 0 } help)
            {
                var fresh = ShortcutTips.Retip(help, names);
                if (fresh != help) control.AccessibleDescription = fresh;
            }
    }

    /// <summary>
    /// The catalog commands the menus carry, and a lookup from a key to the
    /// menu item that holds it without a catalog row — from the same walk and
    /// the same matching ApplyShortcuts uses.
    /// </summary>
    internal (IReadOnlyList<string> Sentences, Func<KeySpec, string?> Owner) ShortcutSheetInfo()
    {
        KeyCatalog catalog = KeyCatalog.Shared;
        var menuItems = ShortcutMenuItems();
        IReadOnlyList<CatalogCommand?> owners =
            MenuMatcher.Match(catalog, menuItems.Select(i => (i.Path, i.Title)).ToList());

        var sentences = owners.OfType<CatalogCommand>().Select(c => c.Id).Distinct().ToList();
        var owned = new Dictionary<string, string>(StringComparer.Ordinal); // first wins
        for (int i = 0; i < menuItems.Count; i++)
        {
            // Only keys that no catalog row describes.
            if (owners[i] is not null || menuItems[i].Item.ShortcutKeys == Keys.None) continue;
            if (FromKeys(menuItems[i].Item.ShortcutKeys) is { } spec)
                owned.TryAdd(spec.MatchKey, ShortcutCatalog.CleanTitle(
                    menuItems[i].Path + " ▸ " + menuItems[i].Title));
        }

        return (sentences, spec => owned.GetValueOrDefault(spec.MatchKey));
    }

    static void NoteItem(ToolStripItem item, string name) => ItemNames.AddOrUpdate(item, name);

    static void CountMenuBarItem(ToolStripItem item)
    {
        if (ToolItems.TryGetValue(item, out _)) return;
        var id = CommandIds.TryGetValue(item, out var b)
            ? b.Value : TelemetryModel.CommandId(KeyCatalog.Shared, item.Text, MenuPathOf(item));
        var name = ItemNames.TryGetValue(item, out var given)
            ? given : "unlisted " + TopMenuOf(item);
        Telemetry.Command(id, name);
    }

    // One item, one subscription: ApplyShortcuts runs on every change,
    // and a second subscription would count the same click twice.
    static void WatchMenuBarItem(ToolStripMenuItem item, string? id)
    {
        CommandIds.AddOrUpdate(item, new(id));
        if (ItemNames.TryGetValue(item, out _) || Watched.TryGetValue(item, out _)) return;
        Watched.Add(item, "menu");
        item.Click += (_, _) => CountMenuBarItem(item);
    }

    // Every context menu in every window, once each: their items are
    // built inline per control, so in the clear here or nowhere.
    internal static void WatchMenu(ToolStripDropDown strip, string via)
    {
        foreach (var item in strip.Items.OfType<ToolStripItem>()) NoteItem(item, via);
        strip.Opened += (_, _) =>
        {
            foreach (var item in strip.Items.OfType<ToolStripMenuItem>()
                .Where(i => i.HasDropDownItems))
                item.DropDownOpened += (_, _) =>
                    NoteItem(item, via + " ▸ " + CleanUiText(item.Text));
        };
    }

    // The titles of the menus above an item, outermost first.
    static string MenuPathOf(ToolStripItem item)
    {
        var parts = new List<string>();
        for (var owner = item.OwnerItem; owner is not null; owner = owner.OwnerItem)
            parts.Insert(0, owner.Text ?? "");
        return string.Join(" ▸ ", parts);
    }

    static string TopMenuOf(ToolStripItem item)
    {
        ToolStripItem top = item;
        while (top.OwnerItem is not null) top = top.OwnerItem;
        return ShortcutCatalog.CleanTitle(top.Text ?? "");
    }

    int SheetCount => _pageCount > 0 ? _pageCount : _model.PageCount;
}
