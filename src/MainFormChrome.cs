/*
 * Builds and keeps up the window's bottom status band. BuildStatusBar creates the readouts, the
 * scale drop-down and the fit button with its menu, then adds the readouts and the grouped cells
 * named in BandRules to _statusBar. SizeStatusBar recreates the band's fonts and paddings for the
 * window's DPI and hands off to SizeBandCells, which gives each grouped cell a fixed size and
 * margin. SizeStatusBar runs once during the build and again after each DPI change.
 * ApplyStatusBarColors pushes the chrome colours into the items and into _statusRenderer. The
 * three band fonts are owned here: they are replaced on each resize and disposed when the form
 * closes.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The status band: the sheet, label, scale, form and comparison readouts, the trial
/// button, the selection count, and the band's grouped cells (undo, zoom, fit and the panel
/// toggles).</summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// A new array on each read. A dot left out of this list gets neither the DPI padding from
    /// SizeStatusBar nor the muted colour from ApplyStatusBarColors.
    /// </summary>
    private BandDot[] BandDots => [_labelDot, _scaleDot, _formDot, _compareDot, _selectionDot];

    private void BuildStatusBar()
    {
        _statusBar.Renderer = _statusRenderer;
        _sheetStatus.ToolTipText = "The sheet on screen and how many the document has";
        _labelStatus.ToolTipText = "The sheet's label and title (Sheets ▸ Rename, Sheet Index)";
        _compareStatus.ToolTipText = "The comparison, batch or note in progress (Compare ▸ Show Changes)";
        _selectionStatus.ToolTipText = "How many markups are selected";
        _trialButton = new ToolStripButton
        {
            ToolTipText = "Your free trial: click for license options",
            DisplayStyle = ToolStripItemDisplayStyle.Text, AutoToolTip = false, Visible = false,
        };
        _trialButton.Click += (_, _) => LicenseForm.ShowShared(this);
        _scaleStatus = new ToolStripDropDownButton
            { ShowDropDownArrow = false, ToolTipText = "The sheet's scale", AutoToolTip = false };
        var calibrate = new ToolStripMenuItem("Calibrate…", null, (_, _) => SelectTool("calibrate"));
        var setScale = new ToolStripMenuItem("Set Scale…", null,
            (_, _) => { if (Allowed(Command.SetScale)) SetScaleDialog(); });
        _scaleStatus.DropDownItems.AddRange([calibrate, setScale]);
        ((ToolStrip)_scaleStatus.DropDown).ShowItemToolTips = true;
        // Enabled state and tooltips are recomputed each time the menu opens, so they follow the
        // current permissions without a separate refresh. In the Pro edition the tooltips are
        // empty.
        _scaleStatus.DropDownOpening += (_, _) =>
        {
            calibrate.Enabled = Allowed(Command.Calibrate);
            setScale.Enabled = Allowed(Command.SetScale) && HasPageFunction("setScale");
            calibrate.ToolTipText = setScale.ToolTipText = Edition.IsPro ? ""
                : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        };
        _fitBandButton = new ToolStripButton("\uE740")
        {
            ToolTipText = "Fit Page (Ctrl+0); Alt-click: Fit Width (Ctrl+1); right-click: Actual Size (Ctrl+2)", AutoToolTip = false,
            DisplayStyle = ToolStripItemDisplayStyle.Text, AutoSize = false,
            AccessibleName = AccessibleText.Button("Fit Page", "Ctrl+0"),
            AccessibleDescription = "Fit the sheet in the window; Alt-click fits its width",
        };
        // Only the telemetry name follows the Alt key, read at click time; BandFit does the
        // fitting.
        _fitBandButton.Click += (_, _) =>
        {
            Telemetry.Command((ModifierKeys & Keys.Alt) != 0 ? "view.fitWidth" : "view.fitPage", null, "toolbar");
            BandFit();
        };
        _fitBandButton.MouseUp += OnBandFitMouseUp;
        _undoButton.Text = "\uE7A7";
        _redoButton.Text = "\uE7A6";
        // The shortcut is display text only; each item runs its action through Call.
        foreach (var (label, shortcut, run) in new (string Label, string Shortcut, Action Run)[]
        {
            ("Fit Page", "Ctrl+0", () => Call("fit")),
            ("Fit Width", "Ctrl+1", () => Call("fitWidth")),
            ("Actual Size", "Ctrl+2", () => Call("zoomTo", ActualSize)),
        })
            _bandFitMenu.Items.Add(new ToolStripMenuItem(label, null, (_, _) => run())
                { ShortcutKeyDisplayString = shortcut });
        WatchMenu(_bandFitMenu, "toolbar");
        _shortcutsBandButton = new ToolStripButton("?")
        {
            ToolTipText = "Keyboard Shortcuts (Ctrl+/)",
            AutoToolTip = false,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AccessibleName = AccessibleText.Button("Keyboard Shortcuts", "Ctrl+/"),
            AccessibleDescription = "Show every keyboard shortcut",
        };
        _shortcutsBandButton.Click += (_, _) => { Telemetry.Command("help.keyboardShortcuts", null, "toolbar"); ToggleKeyboardShortcuts(); };
        _statusBar.Items.AddRange([
            _sheetStatus, _labelDot, _labelStatus, _scaleDot, _scaleStatus, _formDot, _formStatus,
            _compareDot, _compareStatus, _statusSpring, _trialButton,
            _syncStatusLabel, _selectionDot, _selectionStatus, _presenceAvatars, _shortcutsBandButton,
        ]);
        // Maps BandRules keys to items. The indexer lookups below throw KeyNotFoundException if
        // BandRules names a key that is missing here.
        Dictionary<string, ToolStripItem> cells = new(StringComparer.Ordinal)
        {
            ["undo"] = _undoButton, ["redo"] = _redoButton,
            ["zoomOut"] = _zoomOutButton, ["zoomLevel"] = _zoomDropDown, ["zoomIn"] = _zoomInButton,
            ["fit"] = _fitBandButton,
            ["palette"] = _popOutButton, ["rule"] = _clusterRule, ["sheets"] = _sheetsButton,
            ["markups"] = _listButton, ["properties"] = _propsButton,
        };
        // _bandCells receives only the keys in GroupCells, in their order. SizeBandCells and
        // ApplyStatusBarColors later work from it.
        foreach (var key in BandRules.GroupCells)
        {
            _bandCells[key] = cells[key];
            _statusBar.Items.Add(cells[key]);
        }
        // Each well becomes an array of its items, which the bar uses to group cells.
        foreach (var wellCells in BandRules.GroupWells)
            _statusBar.Wells.Add([.. wellCells.Select(key => cells[key])]);
        _statusRenderer.Cells = _bandCells.Values.ToHashSet();
        _statusBar.SizeChanged += (_, _) => BandLayout();
        HookMcpBand();
        SizeStatusBar();
        // BeginInvoke defers resizing until the DPI change has been handled. The IsDisposed check
        // covers a form that closes before the callback runs.
        DpiChanged += (_, _) => BeginInvoke(() => { if (!IsDisposed) { SizeStatusBar(); BandLayout(); } });
        FormClosed += (_, _) =>
        {
            // The null-conditional calls tolerate fonts that were never created.
            _bandFont?.Dispose();
            _bandStrongFont?.Dispose();
            _bandFitFont?.Dispose();
            _bandFitMenu.Dispose();
        };
        UpdateStatusBar();
    }

    /// <summary>Sizes the band, its fonts and its dots for the window's DPI.</summary>
    private void SizeStatusBar()
    {
        _statusBar.Height = LogicalToDeviceUnits(32);
        _statusBar.Padding = new Padding(LogicalToDeviceUnits(12), 0, LogicalToDeviceUnits(8), 0);
        // Old fonts are disposed before being replaced, so repeated DPI changes do not pile up
        // font handles. The sizes are in points, so they do not pass through LogicalToDeviceUnits.
        _bandFont?.Dispose();
        _bandStrongFont?.Dispose();
        _bandFont = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _bandStrongFont = new Font("Segoe UI Semibold", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _statusBar.Font = _bandFont;
        _sheetStatus.Font = _bandStrongFont;
        _zoomDropDown.Font = _bandStrongFont;
        _shortcutsBandButton.Font = _bandStrongFont;
        _bandFitFont?.Dispose();
        // The fit, undo and redo buttons show glyph characters, so they take this icon font.
        _bandFitFont = new Font("Segoe MDL2 Assets", 9f, FontStyle.Regular, GraphicsUnit.Point);
        foreach (var item in new ToolStripItem[] { _fitBandButton, _undoButton, _redoButton })
            item.Font = _bandFitFont;
        foreach (var dot in BandDots)
            dot.Padding = new Padding(LogicalToDeviceUnits(4), 0, LogicalToDeviceUnits(4), 0);
        SizeBandCells();
    }

    /// <summary>Fixed cells: each cell of a well is square, the zoom level and panel toggles
    /// wider, with a small gap between cells and a larger one between wells.</summary>
    private void SizeBandCells()
    {
        // At 96 DPI a cell is 24 pixels square; at 144 DPI LogicalToDeviceUnits makes it 36.
        var cell = LogicalToDeviceUnits(24);
        var bandFont = _bandFont ?? Font;
        // Text width plus 8 logical units on each side, never narrower than a cell. At 96 DPI,
        // text 40 pixels wide gives 56.
        int Wide(ToolStripItem i) => Math.Max(cell,
            TextRenderer.MeasureText(i.Text, bandFont, System.Drawing.Size.Empty, TextFormatFlags.NoPadding).Width
            + 2 * LogicalToDeviceUnits(8));
        var gap = LogicalToDeviceUnits(4);
        for (var g = 0; g < BandRules.GroupWells.Count; g++)
        {
            var wellCells = BandRules.GroupWells[g];
            for (var c = 0; c < wellCells.Count; c++)
            {
                var item = _bandCells[wellCells[c]];
                item.AutoSize = false;
                // The right margin is 3 between cells of a well, 7 after a well's last cell, and 0
                // after the very last cell. Wells of 2 and 3 cells give 3, 7, 3, 3, 0.
                var inset = c < wellCells.Count - 1 ? 3
                    : g < BandRules.GroupWells.Count - 1 ? 7 : 0;
                item.Margin = new Padding(0, gap, LogicalToDeviceUnits(inset), gap);
                // The zoom drop-down is 54 wide, separators 7, panel toggles fit their text, and
                // every other cell is square.
                var width = item == _zoomDropDown ? LogicalToDeviceUnits(54)
                    : item is ToolStripSeparator ? LogicalToDeviceUnits(7)
                    : item is PanelToggleButton ? Wide(item) : cell;
                item.Size = new System.Drawing.Size(width, cell);
            }
        }
        // The shortcuts button sits outside the wells, so it is sized here on its own, with a
        // 12-unit right margin.
        _shortcutsBandButton.AutoSize = false;
        _shortcutsBandButton.Size = new System.Drawing.Size(LogicalToDeviceUnits(22), cell);
        _shortcutsBandButton.Margin = new Padding(0, gap, LogicalToDeviceUnits(12), gap);
    }

    /// <summary>The band takes the bar's colours.</summary>
    private void ApplyStatusBarColors()
    {
        var fore = Chrome.BarForeground;
        _statusBar.BackColor = Chrome.Bar;
        _statusBar.ForeColor = fore;
        (_sheetStatus.ForeColor, _labelStatus.ForeColor, _compareStatus.ForeColor, _formStatus.ForeColor,
            _scaleStatus.ForeColor, _trialButton.ForeColor, _shortcutsBandButton.ForeColor) =
            (fore, fore, fore, fore, fore, fore, fore);
        foreach (var item in _bandCells.Values)
            item.ForeColor = fore;
        ((ToolStrip)_zoomDropDown.DropDown).Renderer = Chrome.Renderer;
        ((ToolStrip)_zoomDropDown.DropDown).BackColor = Chrome.Surface;
        ((ToolStrip)_zoomDropDown.DropDown).ForeColor = Chrome.Text;
        _statusRenderer.Fore = fore;
        _statusRenderer.BarColour = Chrome.Bar;
        // The sync label, selection count and dots are muted to set them apart from the main
        // readouts.
        _syncStatusLabel.ForeColor = Chrome.BarMuted;
        _selectionStatus.ForeColor = Chrome.BarMuted;
        foreach (var dot in BandDots)
            dot.ForeColor = Chrome.BarMuted;
        _statusRenderer.Dim = Chrome.BarMuted;
        // Hover, pressed and checked fills are alpha tints of the foreground: 38, 64 and 51 of
        // 255, roughly 15, 25 and 20 percent.
        _statusRenderer.Hover = Color.FromArgb(38, fore);
        _statusRenderer.Pressed = Color.FromArgb(64, fore);
        _statusRenderer.Checked = Color.FromArgb(51, fore);
        // The renderer paints the band as a gradient whose two ends come from the current palette.
        var (top, bottom) = Look.BandGradient(Chrome.Palette);
        _statusRenderer.Top = Chrome.Hex(top);
        _statusRenderer.Bottom = Chrome.Hex(bottom);
        // Forces a repaint so the renderer picks up the new colours at once.
        _statusBar.Invalidate();
    }
}
