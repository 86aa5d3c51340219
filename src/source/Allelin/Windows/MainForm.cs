/*
 * Builds one document window: it sizes the form within the primary screen's working area, creates
 * the panels, menus, toolbars and side sections, then wires the splitters so that only user drags
 * are saved to AppSettings. The flags _laidOut, _movingPanels and _clampingDivider, plus each
 * PanelSlide's Running state, keep layout code and animations from being saved as user choices. A
 * non-null path loads a document right away. Screen fitting, layout and WebView start-up wait for
 * Load. FormClosed removes the static event handlers and disposes what the window owns.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Allelin;
sealed partial class MainForm : Form
{
    public MainForm(MultiWindowContext context, string path)
    {
        _context = context;
        // The crash log gets a lambda, so path, page count, markup count and dirty state are read
        // when a crash is described, not now.
        CrashLog.SetDocument(this, () => CrashLog.DescribeDocument(
            _path, _pageCount, _model.Markups.Count, _dirty));
        _group = new TabGroup(this);
        _tabStrip = new TabStripControl(this, () => _group, OpenInNewTabs);
        // If the icon cannot be extracted, the exception is swallowed and the form keeps its
        // default icon.
        try
        {
            string exe = Environment.ProcessPath ?? Application.ExecutablePath;
            Icon = Icon.ExtractAssociatedIcon(exe);
        }
        catch { }
        // This fallback rectangle is used when there is no primary screen, so the size caps below
        // still have a bound.
        Rectangle screen = Screen.PrimaryScreen?.WorkingArea
            ?? new Rectangle(0, 0, 1280, 860);
        MinimumSize = new Size(
            Math.Min(LogicalToDeviceUnits(640), screen.Width),
            Math.Min(LogicalToDeviceUnits(420), screen.Height));
        // The saved size is raised to at least 640x420 logical, scaled to device pixels, then
        // capped by the screen; for example, a saved width of 500 at 150% scaling becomes 960
        // pixels, or less on a narrower screen.
        ClientSize = new Size(
            Math.Min(LogicalToDeviceUnits(Math.Max(640, AppSettings.WindowWidth)), screen.Width),
            Math.Min(LogicalToDeviceUnits(Math.Max(420, AppSettings.WindowHeight)), screen.Height));
        StartPosition = FormStartPosition.CenterScreen;
        // _rightSplit and _layersSplit each get two slides, one to collapse each side.
        _sidebarSlide = new PanelSlide(_outer, collapsePanel1: true);
        _columnSlide = new PanelSlide(_docSplit, collapsePanel1: false);
        _inspectorSectionSlide = new PanelSlide(_rightSplit, collapsePanel1: true);
        _listSectionSlide = new PanelSlide(_rightSplit, collapsePanel1: false);
        _layersSlide = new PanelSlide(_layersSplit, collapsePanel1: false);
        _upperSlide = new PanelSlide(_layersSplit, collapsePanel1: true);
        // Sliding the sidebar or the right column in or out changes what must stay visible, so the
        // minimum width is computed again.
        _sidebarSlide.Completed += UpdateMinimumWidth;
        _columnSlide.Completed += UpdateMinimumWidth;
        foreach (var splits in new[] { _outer, _docSplit, _rightSplit, _layersSplit })
            splits.SplitterWidth = LogicalToDeviceUnits(5);
        Hairline(_outer, vertical: true);
        Hairline(_docSplit);
        Hairline(_rightSplit);
        Hairline(_layersSplit);
        ApplyToolShortcuts();
        MainMenuStrip = BuildMenu();
        BuildToolChest();
        BuildToolbar();
        BuildStatusBar();
        BuildInvertBandButton();
        BuildSnapBandButton();
        BuildSplitBand();
        BuildSidebar();
        BuildInspector();
        BuildMarkupsList();
        BuildMarkupsTable();
        BuildOptionsBar();
        ShowStyle(ToolStyleView(_tool));
        _webStage.Controls.Add(BuildSplitHost());
        _middle.Controls.Add(_webStage);
        AddMarkupsTableDock(_middle);
        _middle.Controls.Add(_filmstripHost);
        _middle.Controls.Add(_statusBar);
        _middle.Controls.Add(_optionsRow);
        _middle.Controls.Add(_toolbar);
        // Top-to-bottom: toolbar, options, canvas, filmstrip, band.
        _toolbar.TabIndex = 0;
        _optionsRow.TabIndex = 1;
        _webStage.TabIndex = 2;
        _filmstripHost.TabIndex = 3;
        _statusBar.TabIndex = 4;
        _docSplit.Panel1.Controls.Add(_middle);
        _outer.Panel2.Controls.Add(_docSplit);
        BuildLayout();
        PlaceRightColumn();
        Controls.Add(_stage);
        Controls.Add(_tabStrip);
        Controls.Add(MainMenuStrip);
        TakeMenuKeyboard(MainMenuStrip);
        InitShortcuts();
        // Saved widths are stored in logical units, so they do not depend on DPI.
        _outer.SplitterMoved += (_, _) =>
        {
            // Dragging the divider remembers that width; the programmatic
            // slide's own intermediate positions never do.
            if (_laidOut && !_movingPanels && !_outer.Panel1Collapsed
                && !_sidebarSlide.Running)
                AppSettings.SidebarWidth = Logical(_outer.SplitterDistance);
        };
        _docSplit.SplitterMoved += (_, _) =>
        {
            if (!_laidOut || _movingPanels || _docSplit.Panel2Collapsed
                || _columnSlide.Running) return;
            // Cap the right column at its widest.
            int panel = _docSplit.Width - _docSplit.SplitterDistance
                - _docSplit.SplitterWidth;
            int floor = LogicalToDeviceUnits(460);
            if (panel > floor)
                SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth
                    - floor);
            else AppSettings.PropertiesWidth
                = RightColumnRules.ClampWidth(Logical(panel));
        };
        // Whatever resizes the column keeps the lower section at its
        // minimum height.
        _rightSplit.SizeChanged += (_, _) =>
        {
            if (_rightSplit.Panel1Collapsed || _rightSplit.Panel2Collapsed
                || _rightSplit.Height <= 0) return;
            // Example: height 600, splitter 5 and Panel2MinSize 150 give maxTop 445, so a divider
            // at 500 is pulled up to 445.
            int maxTop = _rightSplit.Height - _rightSplit.SplitterWidth
                - _rightSplit.Panel2MinSize;
            if (_rightSplit.SplitterDistance <= maxTop) return;
            // This flag marks the move as a clamp, so the SplitterMoved handler below does not
            // save it as an inspector height.
            _clampingDivider = true;
            SetDistance(_rightSplit, maxTop);
            _clampingDivider = false;
        };
        _rightSplit.SplitterMoved += (_, _) =>
        {
            // The inspector height is saved only for a drag while both sections are shown and no
            // slide in the column is running.
            if (_laidOut && !_movingPanels && !_clampingDivider && RightHostShown
                && !_rightSplit.Panel1Collapsed && !_rightSplit.Panel2Collapsed
                && !_columnSlide.Running && !_inspectorSectionSlide.Running
                && !_listSectionSlide.Running && !_upperSlide.Running
                && !_layersSlide.Running)
                AppSettings.InspectorHeight = Logical((int)RightColumnRules
                    .PropertiesHeight(_propsFirstPlaced, _rightSplit.Height,
                        _rightSplit.SplitterWidth, _rightSplit.SplitterDistance));
        };
        // On every resize the layers divider is set back to the distance computed by
        // LayersDistance, and the flag keeps that move from being saved.
        _layersSplit.SizeChanged += (_, _) =>
        {
            if (!_laidOut || _layersSplit.Panel1Collapsed
                || _layersSplit.Panel2Collapsed
                || _layersSplit.Height <= 0 || _upperSlide.Running
                || _layersSlide.Running) return;
            _clampingDivider = true;
            SetDistance(_layersSplit, LayersDistance());
            _clampingDivider = false;
        };
        _layersSplit.SplitterMoved += (_, _) =>
        {
            if (_laidOut && !_movingPanels && !_clampingDivider && RightHostShown
                && !_layersSplit.Panel1Collapsed && !_layersSplit.Panel2Collapsed
                && !_columnSlide.Running && !_upperSlide.Running
                && !_layersSlide.Running)
                AppSettings.LayersHeight = Logical(_layersSplit.Height
                    - _layersSplit.SplitterWidth - _layersSplit.SplitterDistance);
        };
        _webView.KeyDown += OnWebViewKeyDown;
        _webView.SizeChanged += (_, _) => PushStageInsets();
        _modelTimer.Tick += async (_, _) =>
        {
            // The timer is stopped first, so it works as a one-shot and does not tick again while
            // the refresh is awaited.
            _modelTimer.Stop();
            await RefreshModelAsync();
        };
        // A null path opens an empty window.
        if (path != null) LoadDocument(path, resetViewport: true);
        ApplyTheme();
        ApplyEditionUi();
        SetPaletteMode(ToolPalette.IsOut);
        UpdateTitle();
        UpdateCommands();
        InstallKeyboard();
        // The window must fit the user's display before the layout is
        // applied.
        Load += async (_, _) =>
        {
            FitOnScreen();
            ApplyLayout();
            FitToolbar();
            UpdateMinimumWidth();
            // The WebView starts only after the layout is applied, so its first size is the final
            // one.
            await InitWebViewAsync();
        };
        // Returning to the window re-attaches the palette and detached panels.
        Activated += (_, _) =>
        {
            ToolPalette.Attach(this);
            DetachedPanels.Attach(this);
        };
        FormClosing += OnFormClosing;
        AppSettings.Changed += OnSettingsChanged;
        Edition.Changed += OnEditionChanged;
        ToolPalette.Changed += OnToolPaletteChanged;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        // AppSettings, Edition, ToolPalette and SystemEvents events are static, and they would
        // keep this closed form reachable and keep calling it unless unsubscribed here.
        FormClosed += (_, _) => {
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
            // Pending save and load waits end as failed, and outstanding page calls fail with a
            // message, so nothing awaiting them stays blocked after the window closes.
            FinishSave(ok: false);
            FinishLoadWait(ok: false);
            _pageCalls.FailAll("The window closed.");
            DisposeSwatches();
            _toolGlyphFont.Dispose();
            DisposeChestImages();
            ClearThumbnails();
            _thumbs.Dispose();
            _boldFont.Dispose();
        };
    }
}
