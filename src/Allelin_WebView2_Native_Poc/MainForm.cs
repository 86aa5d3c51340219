using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The Allelin window.
/// </summary>
internal sealed partial class MainForm : Form
{
    private void BuildVisualSearch()
    {
        _modeChips = VisualSearch.ModeNames.Select((name, i) =>
        {
            var chip = new SearchChip(
                name, false, AccessibleRole.RadioButton, name, i == (int)SearchMode.Visual
                    ? "Find a symbol boxed on the sheet" : name)
            {
                Size = new Size(LogicalToDeviceUnits(72), LogicalToDeviceUnits(22)),
                Margin = new Padding(0, 0, LogicalToDeviceUnits(2), 0),
            };
            var mode = (SearchMode)i;
            chip.Activated += (_, _) => SearchModeChosen(mode);
            _searchModeBar.Controls.Add(chip);
            return chip;
        }).ToArray();

        _searchModeBar.AccessibleName = "Search for";
        _searchModeBar.Padding = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(2),
            LogicalToDeviceUnits(6), LogicalToDeviceUnits(0));
        _searchModeBar.Height = LogicalToDeviceUnits(26);

        _thresholdSlider.Width = LogicalToDeviceUnits(110);
        _thresholdSlider.Height = LogicalToDeviceUnits(26);
        _thresholdSlider.AccessibleName = "Match threshold";

        foreach (var (control, tip) in new (Control, string)[]
        {
            (_pickSymbolButton, "Drag a box around a symbol on the sheet to find every other one"),
            (_thresholdSlider, "Match threshold: how closely a place must look like the symbol"),
            (_rotationsCheck, "Also find the symbol turned 90°, 180° and 270°"),
            (_sizesCheck, "Also find the symbol up to 10 % smaller or larger"),
            (_allSheetsCheck, "Search every sheet of the document, not only this one"),
            (_placeCountsButton, "A Count markup on every symbol found, with the Count tool's symbol"),
            (_markRedactionButton, "A redaction mark over every symbol found"),
        })
            _searchTips.SetToolTip(control, tip);

        _pickSymbolButton.Click += (_, _) => PickSymbolAsync();
        _thresholdSlider.ValueChanged += (_, _) =>
            _thresholdLabel.Text = string.Create(
                CultureInfo.InvariantCulture, $"{_thresholdSlider.Value} %");
        _thresholdSlider.MouseUp += (_, _) => VisualOptionsChanged();
        _thresholdSlider.KeyUp += (_, _) => VisualOptionsChanged();
        foreach (var check in new[] { _rotationsCheck, _sizesCheck, _allSheetsCheck })
            check.CheckedChanged += (_, _) => VisualOptionsChanged();
        _placeCountsButton.Click += (_, _) => VisualActAsync("return window.allelin.visualSearch.placeCounts(h, null)");
        _markRedactionButton.Click += (_, _) => VisualActAsync("return window.allelin.visualSearch.markForRedaction(h, null)");
        _visualBar.Controls.AddRange(
        [
            _pickSymbolButton,
            _thresholdSlider,
            _thresholdLabel,
            _rotationsCheck,
            _sizesCheck,
            _allSheetsCheck,
            _placeCountsButton,
            _markRedactionButton,
        ]);
        _visualBar.Padding = new Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(2),
            LogicalToDeviceUnits(6), LogicalToDeviceUnits(2));
        _visualBar.Height = LogicalToDeviceUnits(92);
        SyncVisualSearch();
    }

    /// <summary>
    /// Reflects the current mode and options in the controls, and the
    /// edition in what they show.
    /// </summary>
    private void SyncVisualSearch()
    {
        if (_modeChips.Length == 0)
            return;
        _syncingVisual = true;
        try
        {
            var ok = EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro);
            if (!ok && _searchMode == SearchMode.Visual)
                _searchMode = SearchMode.Text;
            for (var i = 0; i < _modeChips.Length; i++)
                _modeChips[i].Checked = (int)_searchMode == i;
            _modeChips[(int)SearchMode.Visual].Enabled = ok && _ready;
            _searchTips.SetToolTip(_modeChips[(int)SearchMode.Visual], ok
                ? "Find a symbol boxed on the sheet"
                : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.");
            var visualMode = _searchMode == SearchMode.Visual;
            _visualBar.Visible = visualMode;
            _searchOptionsBar.Visible = !visualMode;
            _markupsChip.Visible = _searchMode != SearchMode.Markups;
            _thresholdSlider.Value = (int)Math.Round(_visualOptions.Threshold * 100);
            _thresholdLabel.Text = _visualOptions.ThresholdText;
            _rotationsCheck.Checked = _visualOptions.Rotations;
            _sizesCheck.Checked = _visualOptions.Sizes;
            _allSheetsCheck.Checked = _visualOptions.AllSheets;
            var acting = _search.IsVisual && _search.Hits.Count > 0 && _ready;
            _placeCountsButton.Enabled = acting;
            _markRedactionButton.Enabled = acting;
            _pickSymbolButton.Enabled = ok && _ready && _docId is not null;
            _searchTips.SetToolTip(_pickSymbolButton, ok
                ? "Drag a box around a symbol on the sheet to find every other one"
                : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.");
            _searchTips.SetToolTip(_placeCountsButton, ok
                ? "A Count markup on every symbol found, with the Count tool's symbol"
                : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.");
            _searchTips.SetToolTip(_markRedactionButton, ok
                ? "A redaction mark over every symbol found"
                : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.");
        }
        finally
        {
            _syncingVisual = false;
        }
    }

    /// <summary>Chooses a mode from the Search for control.</summary>
    private void SearchModeChosen(SearchMode mode)
    {
        if (mode == SearchMode.Visual && !EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro))
        {
            SyncVisualSearch();
            return;
        }
        var previous = _searchMode;
        _searchMode = mode;
        if (mode != SearchMode.Visual && _search.IsVisual)
            ClearSearch();
        else if (mode != SearchMode.Visual && previous != mode
                && _search.Shown)
            RunSearch();
        SyncSearchScope();
    }

    private void VisualOptionsChanged()
    {
        if (_syncingVisual)
            return;
        _visualOptions = new VisualSearchOptions(
            VisualSearchOptions.Clamp(_thresholdSlider.Value / 100.0),
            _rotationsCheck.Checked, _sizesCheck.Checked, _allSheetsCheck.Checked);
        if (_search.IsVisual && _visualSource is (var page, var rect))
            _ = PickSymbolAsync(page, rect);
    }

    /// <summary>
    /// The visual search. With no arguments it arms the drag: the next
    /// box dragged on the sheet is the symbol. With a page and
    /// normalized rectangle it re-runs from that symbol.
    /// </summary>
    private async Task PickSymbolAsync(int? page = null, double[]? rect = null)
    {
        if (!_ready || _docId is null || !RequirePro())
            return;
        if (_setSearchRunning || _visualRunning)
            Call("cancelSearch");
        _setSearchRunning = false;
        _visualRunning = true;
        _searchRun++; // any text search still arriving is now stale
        var run = ++_visualRun;
        _searchMode = SearchMode.Visual;
        _searchedText = "";
        _modelHits = [];
        _search.Begin("Visual search", _searchOptions, SearchScope.File);
        _search.SetProgress(rect is null
            ? "Drag a box around a symbol on the sheet"
            : "Looking for the symbol…");
        ShowSearchResults();
        SyncVisualSearch();
        var result = rect is null
            ? await PageAsync("return await window.allelin.visualSearch.pick(o)",
                VisualSearch.PickArgs(_visualOptions), TimeSpan.FromHours(1))
            : await PageAsync("return await window.allelin.visualSearch.run(o)",
                VisualSearch.RunArgs(_visualOptions, page.GetValueOrDefault(), rect));
        if (IsDisposed || run != _visualRun)
            return;
        _visualRunning = false;
        if (!_search.IsVisual)
            return;
        _search.SetProgress("");
        if (!result.Ok)
        {
            _search.Finish(result.Error);
        }
        else if (VisualSearch.Result(result.Value) is { } batch)
        {
            _search.Accept(batch, OpenKey ?? _path ?? "",
                Path.GetFileName(_path ?? ""));
            _search.Finish(batch.Error.Length == 0 ? null : batch.Error);
            var source = await PageAsync("return window.allelin.visualSearch.last()", new JsonObject());
            if (source.Ok && VisualSearch.Source(source.Value) is (var srcPage, var srcRect))
                _visualSource = (srcPage, srcRect);
        }
        else
        {
            _search.Clear();
        }
        ShowSearchResults();
        SyncVisualSearch();
    }

    /// <summary>
    /// Puts a Count or a redaction mark over every symbol the search
    /// found, through the same code the markups do themselves.
    /// </summary>
    private async Task VisualActAsync(string body)
    {
        if (!_search.IsVisual || _search.Hits.Count == 0 || !RequirePro())
            return;
        await PageAsync(body, VisualSearch.HitsArgs(_search.Hits));
    }

    private void OnVisualSearchProgress(string type, JsonElement m)
    {
        if (!_search.IsVisual || PageMessage.Bool(m, "cancelled"))
            return;
        _search.SetProgress(type == "visualSearchPicked"
            ? "Looking for the symbol…"
            : VisualSearch.Progress(PageMessage.Int(m, "done"), PageMessage.Int(m, "total")));
        UpdateSearchStatus();
    }

    /// <summary>True while no document and no set are open.</summary>
    internal bool IsEmpty => _path is null && _setFolder is null;

    /// <summary>Opens a drawing chosen on the start screen.</summary>
    internal void OpenFromWelcome(string path) => OpenPath(path);

    /// <summary>
    /// Takes a job that was waiting when the user asked, once Allelin is
    /// ready to run it.
    /// </summary>
    internal void JoinServerFromWelcome()
    {
        MultiWindowContext.BringForward(this);
        if (_ready)
            BeginInvoke(() => JoinServerAsync());
        else
            _joinWhenReady = true;
    }

    /// <summary>Runs the server-join check if the user asked for it waiting for the engine.</summary>
    private void RunPendingJoin()
    {
        if (!_joinWhenReady)
            return;
        _joinWhenReady = false;
        BeginInvoke(() => JoinServerAsync());
    }

    /// <summary>
    /// Makes a finished open official for the recent list. Called where
    /// the document is actually in place, not where it starts loading,
    /// so a drawing that fails does not earn a thumbnail and sits first
    /// in the list.
    /// </summary>
    private void NoteDocumentOpened()
    {
        if (_path is null)
            return;
        RecentsStore.Shared.NoteOpened(_picturePath ?? _path);
        _context.DismissWelcome();
    }

    /// <summary>The set-book equivalent of <see cref="NoteDocumentOpened"/>.</summary>
    private void NoteSetOpened(string folder, int files)
    {
        RecentsStore.Shared.NoteSet(folder, files);
        _context.DismissWelcome();
    }

    /// <summary>
    /// Writes the facts behind this document's recent entry: the page
    /// count, the counted markups, and the first sheet's label.
    /// </summary>
    private void NoteRecentModel()
    {
        if (_path is null || _model.PageCount == 0)
            return;
        RecentsStore.Shared.NoteModel(_picturePath ?? _path, _model.PageCount,
            _model.CountsByPage().Values.Sum(),
            SheetIndexText.FirstSheet(_model.RawLabelFor(0), _model.TitleFor(0)));
    }

    /// <summary>
    /// Keeps the first sheet's thumbnail as the recent entry's picture,
    /// but only when it is wider than the one already stored.
    /// </summary>
    private void NoteRecentThumbnail(SheetThumbnail thumb, Bitmap source)
    {
        if (thumb.Index != 0 || _path is null || source.Width <= 0)
            return;
        var key = _picturePath ?? _path;
        if (source.Width <= RecentsStore.Shared.ThumbnailWidthWritten(key))
            return;
        try
        {
            using var png = new MemoryStream();
            source.Save(png, ImageFormat.Png);
            RecentsStore.Shared.StoreThumbnail(key, source.Width, png.ToArray());
        }
        catch (Exception e) when (e is ArgumentException or ExternalException)
        {
            // A picture that can't be encoded leaves the entry as it was.
        }
    }

    private ToolStripMenuItem BuildWheelZoomsItem()
    {
        _wheelZoomsMenuItem = Item("Mouse Wheel Zooms", Keys.None,
            (_, _) => AppSettings.WheelZooms = !AppSettings.WheelZooms);
        _wheelZoomsMenuItem.Checked = AppSettings.WheelZooms;
        HookWheelMode();
        return _wheelZoomsMenuItem;
    }

    /// <summary>
    /// Hooks the settings event once, whichever menu and forms come up
    /// later or are never built, and drops it again when the window goes.
    /// </summary>
    private void HookWheelMode()
    {
        if (_wheelHooked)
            return;
        _wheelHooked = true;
        AppSettings.WheelModeChanged += OnWheelModeChanged;
        Disposed += (_, _) => AppSettings.WheelModeChanged -= OnWheelModeChanged;
    }

    /// <summary>Gives the page this window's own scroll setting.</summary>
    private void PushWheelMode()
    {
        HookWheelMode();
        if (_wheelZoomsMenuItem is not null)
            _wheelZoomsMenuItem.Checked = AppSettings.WheelZooms;
        if (_ready && HasPageFunction("setWheelMode"))
            ExecAsync(WheelRules.Script(AppSettings.WheelMode));
    }

    /// <summary>
    /// Passes a changed scroll setting on to this window, unless it is
    /// already gone.
    /// </summary>
    private void OnWheelModeChanged()
    {
        if (!IsDisposed && IsHandleCreated)
            BeginInvoke(PushWheelMode);
    }

    /// <summary>
    /// Arms the Alt+wheel menu swallow while Alt is physically down, so
    /// the menu key that follows an Alt+wheel does not open the menu.
    /// Driven by the page's own wheel message.
    /// </summary>
    private void OnWheelWithAlt() =>
        _altMenuGuard.Arm((GetAsyncKeyState(VkMenu) & 0x8000) != 0, DateTime.UtcNow);

    /// <summary>
    /// Swallows the SC_KEYMENU a lone Alt would pop up, for the moment
    /// the guard says no tap produced it.
    /// </summary>
    private bool SwallowAltWheelMenuKey(ref Message m)
    {
        if (m.Msg != WmSysCommand || (long)(m.WParam & 0xFFF0) != /*SC_KEYMENU*/ 0xF100
                || !_altMenuGuard.Armed)
            return false;
        if (!_altMenuGuard.TakeMenuKey(m.LParam, DateTime.UtcNow))
            return false;
        m.Result = IntPtr.Zero;
        return true;
    }

    /// <summary>
    /// Puts the menu, tab strip and stage rows right whenever the
    /// container goes out of order. The guard keeps the reorder's own
    /// layout round from reordering again.
    /// </summary>
    private void KeepRowOrder()
    {
        if (_keepingRows || IsDisposed || MainMenuStrip is not { } menu)
            return;
        var rows = new Dictionary<WindowRows.Row, Control>
        {
            [WindowRows.Row.Menu] = menu,
            [WindowRows.Row.Tabs] = _tabStrip,
            [WindowRows.Row.Stage] = _stage,
        };
        if (rows.Values.Any(c => c.Parent != this))
            return;
        _keepingRows = true;
        try
        {
            for (var pass = 0; pass < 2; pass++)
            {
                var repairs = WindowRows.Repairs(rows.ToDictionary(
                    p => p.Key, p => Controls.GetChildIndex(p.Value)));
                if (repairs.Count == 0)
                    break;
                foreach (var (row, index) in repairs)
                    Controls.SetChildIndex(rows[row], index);
            }
        }
        finally
        {
            _keepingRows = false;
        }
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        KeepRowOrder();
        base.OnLayout(levent);
    }

    private ToolStripMenuItem SpacesFromRoomsItem() =>
        this.Gate(this.Doc(this.Feature(Item("Create Spaces from Rooms…", Keys.None,
            (_, _) => CreateSpacesFromRoomsAsync()), "spaces.add")), Command.Spaces);

    /// <summary>
    /// Makes spaces out of rooms: asks the page's scan for the rooms, and
    /// adds one space per chosen room in one batch.
    /// </summary>
    private async Task CreateSpacesFromRoomsAsync()
    {
        if (!Allowed(Command.Spaces) || !HasPageFunction("spaces.add"))
            return;
        var page = _pageIndex;
        var existing = _sheetSpaces.Count;
        var chosen = await SpacesFromRoomsDialog.AskAsync(this, SheetCount,
            (all, progress, stopped) => RoomSpaces.FindAsync(all, page, SheetCount, existing,
                args => PageAsync(
                    "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.spaces.fromRooms({ pages });",
                    args, TimeSpan.FromMinutes(10)),
                progress, stopped));
        if (chosen is null || IsDisposed)
            return;
        var added = await PageAsync("return window.allelin.spaces.addMany(list).length;",
            RoomSpaces.CreateArgs(chosen));
        if (!IsDisposed && !added.Ok)
            Alert.Show(this, "Couldn't make the spaces\n\n" + added.Error,
                Edition.DisplayName, icon: MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Every window must arm the same delay, so it is one constant and
    /// not a per-window copy.
    /// </summary>
    public static readonly TimeSpan CloudPruneDelay = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The method that makes a drop-down populate lazily.
    /// </summary>
    private static readonly MethodInfo? DropDownOpening =
        typeof(ToolStripDropDownItem).GetMethod("OnDropDownOpening",
            BindingFlags.Instance | BindingFlags.NonPublic, [typeof(EventArgs)]);

    private static readonly TimeSpan SaveTimeout = TimeSpan.FromMinutes(3);

    /// <summary>
    /// The assembly's embedded resources with every key path written
    /// with forward slashes, whether the project system names them that
    /// way or with backslashes.
    /// </summary>
    private static readonly Dictionary<string, string> ResourceNames =
        Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);

    private static readonly Dictionary<string, byte[]> ResourceCache = [];

    private static readonly string[] AlignNames = ["Left", "Center", "Right"];
    private static readonly string[] ValignNames = ["Top", "Middle", "Bottom"];
    private static readonly PanelSide[] Sides = [PanelSide.Left, PanelSide.Right];

    /// <summary>
    /// Marks a button that opens the Chest, so the palette can tell it
    /// apart from any other menu that happens to end in that word.
    /// </summary>
    private static readonly object ChestMenuPreset = new();

    private static readonly OverlayFileList OverlayFiles = new();
    private static readonly Dictionary<string, int> OverlaySheetCounts =
        new(SetPaths.Comparer);

    private static readonly TimeSpan PageCallTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Every ToolTip created in this process, so the shortcut behavior
    /// can change them all. Weak, so a dialog that closes takes its tips
    /// with it.
    /// </summary>
    private static readonly List<WeakReference<ToolTip>> ComponentTips = [];

    /// <summary>The element id of each tagged control, for the transcript.</summary>
    private static readonly ConditionalWeakTable<ToolStripItem, StrongBox<string>>
        CommandIds = new();

    private static readonly int[] ZoomPresets = [25, 50, 75, 100, 150, 200, 400, 800];

    internal static readonly bool TipsThisLaunch =
        TourLaunch.Clear(Environment.GetCommandLineArgs().Skip(1));

    private static readonly HashSet<string> TipsAsked = new(StringComparer.Ordinal);

    /// <summary>
    /// The accessible name given to every tool item, whether it was built
    /// with its shortcut or edited afterwards.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripItem, string> ItemNames = new();

    private static readonly TimeSpan SecondSettleTime = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A tool item that presses a tool, remembered once, because what tells
    /// one is how it is made.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripItem, string> ToolItems = new();

    /// <summary>
    /// Every menu item and stored command handler already wrapped, so the
    /// sweep can run again without adding a second telemetry layer.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStripItem, string> Watched = new();

    internal static List<AppSettings.SessionSplit> PendingSessionSplits { get; set; } = [];

    private TabGroup GroupForTabs() => _group;

    private static readonly string[] SidebarTabNames = ["Sheets", "Search", "Set", "Bookmarks"];

    private static readonly TimeSpan LoadTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Finds the tree node tagged with this object, searching every depth.
    /// Returns null when it is not in the tree.
    /// </summary>
    private static TreeNode? FindLayerNode(TreeNodeCollection nodes, object node)
    {
        foreach (TreeNode child in nodes)
        {
            if (child.Tag == node)
                return child;
            if (FindLayerNode(child.Nodes, node) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>What a walk through the menus skips and what it has found.</summary>
    private struct MenuWalk
    {
        public HashSet<ToolStripItem> skip;
        public List<PaletteMenuItem> found;
    }

    /// <summary>
    /// Walks the menu and adds every available leaf to the palette,
    /// letting each submenu populate itself first.
    /// </summary>
    private void FlattenMenu(ToolStripItemCollection items, List<string> path,
        ref MenuWalk walk)
    {
        foreach (var raw in items.OfType<ToolStripMenuItem>().ToList())
        {
            if (raw == _stampsMenuItem && _createStampMenuItem.Available)
            {
                // The list of stamps opens empty, and "new stamp" is what
                // the person opened it for.
                AddPaletteEntry(_createStampMenuItem,
                    path.Append(raw.Text ?? "").ToList(), ref walk);
            }
            if (!raw.Available || walk.skip.Contains(raw) || raw.Tag == ChestMenuPreset)
                continue;
            if (raw.HasDropDownItems || raw.DropDownItems.Count > 0)
            {
                try
                {
                    var opening = DropDownOpening;
                    opening?.Invoke(raw, [EventArgs.Empty]);
                }
                catch (TargetInvocationException)
                {
                    // The menu's own populate failed; the items already
                    // there are still walkable, so move on.
                }
                FlattenMenu(raw.DropDownItems, path.Append(raw.Text ?? "").ToList(), ref walk);
                continue;
            }
            if (!IsPlaceholder(raw))
                AddPaletteEntry(raw, path, ref walk);
        }
    }

    private void AddPaletteEntry(ToolStripMenuItem menuItem, List<string> path, ref MenuWalk walk)
    {
        var title = menuItem.Text ?? "";
        walk.found.Add(new PaletteMenuItem(path, title, MenuKeys(menuItem), menuItem.Enabled,
            menuItem.Checked,
            $"{string.Join("/", path.Select(ShortcutCatalog.CleanTitle))}/{ShortcutCatalog.CleanTitle(title)}",
            () =>
            {
                if (menuItem.IsDisposed || !menuItem.Enabled)
                {
                    SystemSounds.Beep.Play();
                    return;
                }
                using var via = Telemetry.Via("palette");
                menuItem.PerformClick();
            }));
    }

    /// <summary>The open document as the crash log describes it.</summary>
    private CrashDocument CrashDocumentState() =>
        CrashLog.DescribeDocument(_path, _pageCount, _model.Markups.Count, _dirty);

    private void OnSplitterMoved(object? sender, SplitterEventArgs e)
    {
        if (!_laidOut || _movingPanels || _outer.Panel1Collapsed || _sidebarSlide.Running)
            return;
        AppSettings.SidebarWidth = Logical(_outer.SplitterDistance);
    }

    private void OnColumnSplitterMoved(object? sender, SplitterEventArgs e)
    {
        if (!_laidOut || _movingPanels || _docSplit.Panel2Collapsed || _columnSlide.Running)
            return;
        var workspace = _docSplit.Width - _docSplit.SplitterDistance - _docSplit.SplitterWidth;
        var minWorkspace = LogicalToDeviceUnits(460);
        if (workspace > minWorkspace)
        {
            SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - minWorkspace);
            return;
        }
        AppSettings.PropertiesWidth = RightColumnRules.ClampWidth(Logical(workspace));
    }
}
