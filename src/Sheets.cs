/*
 * Sizes the sheet thumbnails, asks the page to render them, builds the thumbnail size menu, runs
 * the title-block sheet-label flow, and builds, sizes and docks the toolbar. Thumbnails appear in
 * one of three places: a docked strip at the side, a docked strip along the bottom, or the sheet
 * list. OnThumbnailSizeChanged pushes a size change through strip, list, menu and render requests
 * in that order. The title-block flow is a loop of page script calls (pick boxes, read, preview,
 * apply), guarded by _titleBlockBusy and by checking after each await that the same drawing is
 * still open. The toolbar is filled once from Tools.All, and SetToolbarSide later re-lays it out
 * for a side or the top.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Applies the stored strip size to the docked strip. At the side this sets the column grid and
    /// width; along the bottom it sets Paper and height. The host panel follows only while
    /// _stripSlide is null.
    /// </summary>
    private void ApplyStripSize()
    {
        if (StripAtSide)
        {
            ApplyColumnGrid(StripWidthLogical);
            _filmstrip.Width = LogicalToDeviceUnits(StripWidthLogical);
            if (_stripSlide == null) _filmstripHost.Width = _filmstrip.Width;
        }
        else
        {
            _filmstrip.Paper = StripSizing.Paper(StripHeightLogical);
            _filmstrip.Height = StripHeight;
            if (_stripSlide == null) _filmstripHost.Height = StripHeight;
        }
    }

    /// <summary>
    /// At the side, height is taken as a width. Each move is clamped against a maximum worked out
    /// from the middle area. HoldVisibleNotice stays true while done is false. Only the final call,
    /// with done true, saves the size to settings and calls NoticeVisible.
    /// </summary>
    private void OnStripGripMoved(double height, bool done)
    {
        if (StripAtSide)
        {
            // The maximum is in logical units, from the middle area's width, and also depends on
            // whether the toolbar stands on a side.
            int max = DockLayout.MaxStrip(Logical(_middle.ClientSize.Width), DockLayout.IsSide(AppSettings.ToolbarPosition));
            int logical = DockLayout.Drag(height, max);
            _filmstrip.HoldVisibleNotice = !done;
            ApplyColumnGrid(logical);
            _filmstrip.Width = LogicalToDeviceUnits(logical);
            if (_stripSlide == null) _filmstripHost.Width = _filmstrip.Width;
            if (done)
            {
                AppSettings.FilmstripWidth = logical;
                _filmstrip.NoticeVisible();
            }
            return;
        }
        // The bottom strip's maximum comes from the middle area's height less OptionsRowLogical.
        int paper = StripSizing.MaxStrip(Logical(_middle.ClientSize.Height), OptionsRowLogical);
        int noticeLogical = StripSizing.Drag(height, paper);
        _filmstrip.HoldVisibleNotice = !done;
        // Paper, strip height and host height all derive from the one clamped logical height, so
        // they can't disagree.
        _filmstrip.Paper = StripSizing.Paper(noticeLogical);
        _filmstrip.Height = LogicalToDeviceUnits(noticeLogical);
        if (_stripSlide == null) _filmstripHost.Height = LogicalToDeviceUnits(noticeLogical);
        if (done)
        {
            AppSettings.FilmstripHeight = noticeLogical;
            _filmstrip.NoticeVisible();
        }
    }

    // A new thumbnail size reaches everything in the same pass: every docked
    // thumbnail control fits it and every lazy sheet redraws at it.
    private void OnThumbnailSizeChanged()
    {
        if (IsDisposed) return;
        ApplyStripSize();
        ApplyListThumbnailSize();
        UpdateSheetsSizeMenu();
        RequestAllThumbnails();
    }

    /// <summary>
    /// Both sides are capped at 256 device pixels, the largest size an ImageList accepts. The box
    /// also gets 6 extra logical pixels. For example, at 144 dpi a logical width of 200 scales to
    /// 300 and is capped to 256.
    /// </summary>
    private void ApplyListThumbnailSize()
    {
        (int logicalWidth, int logicalBox) = ListThumbnails.Well(AppSettings.SheetsListThumbnails);
        var size = new Size(
            Math.Min(256, LogicalToDeviceUnits(logicalWidth)),
            Math.Min(256, LogicalToDeviceUnits(logicalBox + 6))
        );
        // An unchanged size returns here, so cached images survive.
        if (_thumbs.ImageSize == size) return;
        // Changing ImageSize invalidates the stored images, so the list is emptied and each cached
        // bitmap in _thumbImages is disposed.
        _thumbs.Images.Clear();
        foreach (Image image in _thumbImages) image.Dispose();
        _thumbImages.Clear();
        _thumbs.ImageSize = size;
        // Detaching and reattaching the image list makes the ListView pick up the new image size.
        _sheetList.SmallImageList = null;
        _sheetList.SmallImageList = _thumbs;
        // Clears every item's key so no row points at an image that was just removed.
        foreach (ListViewItem item in _sheetList.Items) item.ImageKey = "";
    }
    /// <summary>
    /// Picks the render size. When the sheets aren't at the bottom, the list setting is used. A
    /// side strip uses DockLayout.RequestBox of the current Paper. A bottom strip uses Paper as the
    /// box and a width from StripSizing.RequestWidth.
    /// </summary>
    private (int Width, int Box) ThumbnailBox() =>
        !SheetsAtBottom
            ? ListThumbnails.Well(AppSettings.SheetsListThumbnails)
            : StripAtSide
                ? DockLayout.RequestBox(_filmstrip.Paper)
                : (StripSizing.RequestWidth(_filmstrip.Paper), _filmstrip.Paper);

    // The box is carried on every request, not once at page load: the docked
    // thumbnail control resizes, and a page that kept rendering at its startup
    // box would draw at the wrong size. ALLELIN_THUMB_OVERSAMPLE, when set,
    // overrides the oversampling.
    private void RequestThumbnails(IEnumerable<int> indices)
    {
        // Nothing is sent until _thumbnailsRequested is set and the page defines
        // requestThumbnails.
        if (!_thumbnailsRequested || !HasPageFunction("requestThumbnails")) return;
        // The indices are read once into JSON numbers; an empty set sends no call.
        JsonNode[] pages = indices.Select(i => (JsonNode)i).ToArray();
        if (pages.Length == 0) return;
        (int width, int box) = ThumbnailBox();
        // Scale is DPI over 96; for example 144 dpi gives 1.5.
        double scale = DeviceDpi / 96.0;
        // A missing or non-integer value yields null.
        int? oversample = int.TryParse(Environment.GetEnvironmentVariable("ALLELIN_THUMB_OVERSAMPLE"), out int env) ? env : null;
        Call("requestThumbnails", new JsonArray(pages), width, StripSizing.RequestOptions(box, scale, StripSizing.Oversample(scale, box, oversample)));
    }

    // Visible sheets first (the docked strip's visible thumbnails, or the
    // list's), then the rest in order.
    private void RequestAllThumbnails()
    {
        if (!_thumbnailsRequested || _model.PageCount == 0) return;
        IReadOnlyList<int> visible;
        if (!SheetsAtBottom)
        {
            // In list mode the visible rows are worked out from the top item, the client height
            // and the row height. Math.Max keeps a zero-height row from becoming the divisor value
            // 0. With no top item, nothing counts as visible and every page goes in plain order.
            ListViewItem top = _sheetList.TopItem;
            visible = top == null
                ? Array.Empty<int>()
                : ThumbnailPriority.VisibleRows(top.Index, _sheetList.ClientSize.Height, Math.Max(1, top.Bounds.Height), _sheetList.Items.Count);
        }
        else visible = _filmstrip.VisibleSheets;
        // Indices past the page count are dropped.
        var first = visible.Where(i => i < _model.PageCount).ToList();
        // With 10 pages and visible rows {4,5,6}, the order is 4,5,6,0,1,2,3,7,8,9.
        RequestThumbnails(first.Concat(Enumerable.Range(0, _model.PageCount).Where(i => !first.Contains(i))));
    }

    // One step up or down. Beeps when the step can't go further.
    private void StepThumbnailSize(int direction)
    {
        // A side strip steps only its width. DockLayout.StepWidth returns null at the end of its
        // range, which beeps. Only the stored setting changes here.
        if (SheetsAtBottom && StripAtSide)
        {
            int? wide = DockLayout.StepWidth(AppSettings.FilmstripWidth, direction);
            if (wide is { } width) AppSettings.FilmstripWidth = width; else System.Media.SystemSounds.Beep.Play();
            return;
        }
        (int? paper, ListThumbnailSize? listSize) = ThumbnailStep.Next(SheetsAtBottom, StripSizing.Paper(AppSettings.FilmstripHeight), AppSettings.SheetsListThumbnails, direction);
        if (paper is { } value) AppSettings.FilmstripHeight = StripSizing.Height(value);
        else if (listSize is { } size) AppSettings.SheetsListThumbnails = size;
        else System.Media.SystemSounds.Beep.Play();
    }

    /// <summary>
    /// The enabled states are refreshed on every DropDownOpening, so they reflect the layout at the
    /// moment the menu opens.
    /// </summary>
    private ToolStripMenuItem BuildSheetsSizeMenu()
    {
        var menu = new ToolStripMenuItem("Sheets");
        _sizeLargerItem = new ToolStripMenuItem("Larger Thumbnails", null, (_, _) => StepThumbnailSize(1)) { ToolTipText = ThumbnailStep.Tip(1, sheetsAtBottom: true) };
        _sizeSmallerItem = new ToolStripMenuItem("Smaller Thumbnails", null, (_, _) => StepThumbnailSize(-1)) { ToolTipText = ThumbnailStep.Tip(-1, sheetsAtBottom: true) };
        menu.DropDownItems.AddRange(new ToolStripItem[] { _sizeLargerItem, _sizeSmallerItem });
        menu.DropDown.ShowItemToolTips = true;
        menu.DropDownOpening += (_, _) => UpdateSheetsSizeMenu();
        return menu;
    }

    private void UpdateSheetsSizeMenu()
    {
        // The items are null until BuildSheetsSizeMenu has run.
        if (_sizeLargerItem is null) return;
        int paper = StripSizing.Paper(AppSettings.FilmstripHeight);
        ListThumbnailSize sizes = AppSettings.SheetsListThumbnails;
        bool dockedAtSide = SheetsAtBottom && StripAtSide;
        // Uses the same tests as StepThumbnailSize, so a disabled item matches a step that would
        // only beep.
        _sizeLargerItem.Enabled = dockedAtSide
            ? DockLayout.StepWidth(AppSettings.FilmstripWidth, 1).HasValue
            : ThumbnailStep.Can(SheetsAtBottom, paper, sizes, 1);
        if (dockedAtSide)
        {
            _sizeSmallerItem.Enabled = DockLayout.StepWidth(AppSettings.FilmstripWidth, -1).HasValue;
            return;
        }
        _sizeSmallerItem.Enabled = ThumbnailStep.Can(SheetsAtBottom, paper, sizes, -1);
    }
    private void AddTitleBlockLabelsItem(ToolStripMenuItem tools)
    {
        // The click starts the asynchronous flow without awaiting it; _titleBlockBusy stops a
        // second click from starting another run.
        _titleBlockMenuItem = Gate(Doc(Item("Sheet Labels from Title Block…",
            Keys.None, (_, _) => SheetLabelsFromTitleBlockAsync(),
            null)), Command.DetectSheetNumbers);
        tools.DropDownItems.Add(_titleBlockMenuItem);
    }

    private ToolStripMenuItem TitleBlockLabelsMenuEntry()
    {
        // Enabled only while a document is open. The explanatory tooltip is set only outside the
        // Pro edition.
        var item = new ToolStripMenuItem("Sheet Labels from Title Block…", null, (_, _) => SheetLabelsFromTitleBlockAsync())
        {
            Enabled = _docId != null,
        };
        if (!Edition.IsPro) item.ToolTipText = "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        return item;
    }

    // Fills every sheet's label from the box the user points at, in one query
    // across the whole drawing. The chosen boxes are remembered per drawing.
    private async Task SheetLabelsFromTitleBlockAsync()
    {
        // Needs an open document with a path, no run already in progress, and RequirePro passing.
        if (_docId == null || _path == null || _titleBlockBusy || !RequirePro()) return;
        // The finally block clears this flag on every return or exception, so the command never
        // stays locked.
        _titleBlockBusy = true;
        try
        {
            // The path is captured so that, after each await, a changed file can be detected.
            string path = _path;
            string regions = AppSettings.TitleBlockRegions(path);
            // The range starts empty and is replaced by the dialog's Range after each round.
            string? range = "";

            TitleBlockChoice? choice;
            // Each round picks boxes in the page, saves them, reads every sheet, then asks the
            // user. If the user chooses PickAgain, the loop starts over from the boxes just
            // chosen.
            while (true)
            {
                PageCallResult picked = await PageAsync("return await window.allelin.regionLabels.pick(o);", TitleBlockLabels.PickArgs(regions), TitleBlockLabels.PickTimeout);
                if (IsDisposed || !string.Equals(_path, path, StringComparison.Ordinal)) return;   // the file changed under it: answers belong to one drawing
                if (!picked.Ok) { Alert.Show(this, "Couldn't read the sheets\n\n" + picked.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // A null result means the user cancelled the pick.
                string? newRegions = TitleBlockLabels.PickedRegions(picked.Value);
                if (newRegions is null) return;   // Cancel is a choice, never a nag
                regions = newRegions;
                // The boxes are saved before reading, so they are remembered even if the read then
                // fails.
                AppSettings.RememberTitleBlockRegions(path, regions);

                Task<(TitleBlockRead? Read, string? Error)> readWork = ReadTitleBlocksAsync(regions, range);
                // The busy dialog is shown only when the read hasn't already finished.
                if (!readWork.IsCompleted)
                {
                    BusyDialog.Run(this, "Reading the title blocks…", readWork);
                }
                (TitleBlockRead? read, string? readError) = await readWork;
                if (IsDisposed) return;
                if (read is null) { Alert.Show(this, "Couldn't read the sheets\n\n" + readError, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // When every sheet comes back with no text, OK goes back to picking and Cancel
                // ends. An empty row set skips this and reaches the dialog.
                if (read.Rows.Count > 0 && read.Rows.All(r => r.NoText))
                {
                    if (Alert.Show(this, "Nothing to read\n\nNone of the sheets has text in the boxes. Change the boxes, or for scanned sheets choose Document ▸ Recognize Text (OCR)… first.", Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1) == DialogResult.OK) continue;
                    return;
                }

                // Copies regions into a local so the re-read callback keeps this round's boxes
                // even if a later round reassigns regions.
                string boxes = regions;
                choice = TitleBlockLabelsDialog.Ask(this, read, range, TitleBlockPreviewAsync,
                    r => ReadTitleBlocksAsync(boxes, r));
                if (choice == null || IsDisposed) return;
                range = choice.Range;
                if (!choice.PickAgain) break;
            }

            // Applies the final choice in the page, allowing up to two minutes.
            PageCallResult result = await PageAsync("return JSON.parse(await window.allelin.regionLabels.apply(o));", TitleBlockLabels.ApplyArgs(choice), TimeSpan.FromMinutes(2));
            if (IsDisposed) return;
            // If the apply fails, the outcome is all zeros, the report is marked as failed, and
            // the page's error goes in the body.
            TitleBlockOutcome outcome = result.Ok ? TitleBlockLabels.ParseOutcome(result.Value) : new TitleBlockOutcome(0, 0, 0, 0, 0);
            Alert.Show(this, TitleBlockLabels.ReportTitle(outcome, !result.Ok) + "\n\n" + TitleBlockLabels.ReportBody(outcome, choice, result.Ok ? null : result.Error),
                Edition.DisplayName, MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        finally
        {
            _titleBlockBusy = false;
        }
    }

    /// <summary>
    /// Calls ensureLabels first when the page defines it. Returns the parsed read with a null
    /// error, or null with the page's error.
    /// </summary>
    private async Task<(TitleBlockRead? Read, string? Error)> ReadTitleBlocksAsync(string regions, string? range)
    {
        PageCallResult result = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.regionLabels.read(o));", TitleBlockLabels.ReadArgs(regions, range), TitleBlockLabels.ReadTimeout);
        return result.Ok ? (TitleBlockLabels.ParseRead(result.Value), null) : (null, result.Error);
    }

    /// <summary>
    /// A failed preview becomes LabelPreview.Empty, so the dialog always receives a value.
    /// </summary>
    private async Task<LabelPreview> TitleBlockPreviewAsync(IReadOnlyList<TitleBlockRow> rows, LabelFormat format)
    {
        PageCallResult result = await PageAsync("return JSON.parse(window.allelin.regionLabels.preview(o));", TitleBlockLabels.PreviewArgs(rows, format));
        return result.Ok ? TitleBlockLabels.ParsePreview(result.Value) : LabelPreview.Empty;
    }

    /// <summary>
    /// Telemetry is recorded, with source "toolbar", before the action runs, and only when a
    /// command id is given.
    /// </summary>
    private static ToolStripButton Button(string text, string tip, Action onClick, string? command = null)
    {
        var button = new ToolStripButton(text)
        {
            ToolTipText = tip,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        button.Click += (_, _) => { if (command != null) Telemetry.Command(command, null, "toolbar"); onClick(); };
        return button;
    }

    /// <summary>
    /// Same as Button, but produces a PanelToggleButton.
    /// </summary>
    private static PanelToggleButton Toggle(string text, string tip, Action onClick, string? command = null)
    {
        var button = new PanelToggleButton(text)
        {
            ToolTipText = tip,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
        };
        button.Click += (_, _) => { if (command != null) Telemetry.Command(command, null, "toolbar"); onClick(); };
        return button;
    }

    private void BuildToolbar()
    {
        _toolbar.Renderer = Chrome.Renderer;
        _undoButton = Button("Undo", "Undo (Ctrl+Z)", Undo, "edit.undo");
        _redoButton = Button("Redo", "Redo (Ctrl+Y)", Redo, "edit.redo");
        _getProButton = Button("Buy JalneTro…", "Buy JalneTro to keep marking up, measuring and saving drawings after the free trial", () => UpgradePrompt.Show(this, "badge", null));
        _zoomDropDown = new PillDropDownButton("100%") { ToolTipText = "Zoom" };
        FillZoomMenu(_zoomDropDown.DropDownItems);
        WatchMenu(_zoomDropDown.DropDown, "toolbar");
        _sheetsButton = Toggle("Sheets", "Show or hide the sidebar (Ctrl+Alt+S)", ToggleSidebar, "view.showSheets");
        _listButton = Toggle("Markups", "Show or hide the Markups List (Ctrl+Alt+M)", ToggleMarkupsList, "view.showMarkupsList");
        _propsButton = Toggle("Properties", "Show or hide Properties (Ctrl+Alt+P)", ToggleProperties, "view.showProperties");
        _popOutButton = Toggle("Palette", "Tool Palette (Ctrl+Shift+T): pop the tools out into a floating window", () => ToolPalette.Toggle(this), "view.toolPalette");
        _zoomOutButton = Button("−", "Zoom out (Ctrl+-)", () => Call("zoomBy", 0.8), "view.zoomOut");
        _zoomInButton = Button("+", "Zoom in (Ctrl++)", () => Call("zoomBy", 1.25), "view.zoomIn");
        _getProButton.Alignment = ToolStripItemAlignment.Right;
        _getProButton.Tag = Chrome.AccentTag;
        // The four panel toggles are drawn as one segmented set.
        foreach (PanelToggleButton toggle in new[] { _sheetsButton, _listButton, _propsButton, _popOutButton }) toggle.Segmented = true;

        // Holds the tools that don't fit while the window is too narrow.
        _moreButton = new ToolStripDropDownButton("⋯")
        {
            ToolTipText = "More tools (the window is too narrow for all of them)",
            AutoToolTip = false,
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Font = _toolGlyphFont,
            AccessibleName = "More tools",
            Available = false,
            AutoSize = false,
            ShowDropDownArrow = false,
        };
        _moreButton.DropDownItems.Add(new ToolStripMenuItem("More tools") { Enabled = false });
        _moreButton.DropDownOpening += (_, _) => FillMoreToolsMenu();

        var items = new List<ToolStripItem>();
        ToolGroup? group = null;
        var wells = new List<List<ToolStripItem>>();
        // Tools.All is walked in order. A separator goes between groups but not before the first,
        // since group starts null. A new well starts wherever the group changes, giving one well
        // per run of tools in the same group.
        foreach (ToolInfo tool in Tools.All)
        {
            if (group.HasValue && tool.Group != group) items.Add(new ToolStripSeparator());
            if (tool.Group != group) wells.Add(new List<ToolStripItem>());
            group = tool.Group;
            var toolButton = new ToolIconButton(tool.Name, tool.Glyph)
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = _toolGlyphFont,
                AutoSize = false,
                DoubleClickEnabled = true,
                AutoToolTip = false,
                ToolTipText = tool.Title + " (" + tool.Key + "). Shift-click or double-click keeps it selected.",
                AccessibleName = AccessibleText.Tool(tool),
                AccessibleRole = AccessibleRole.RadioButton,
            };
            toolButton.AccessibleDescription = toolButton.ToolTipText;
            string name = tool.Name;
            // Holding Shift while clicking keeps the tool selected; a double-click always does.
            toolButton.Click += (_, _) => SelectTool(name, (Control.ModifierKeys & Keys.Shift) != 0);
            toolButton.DoubleClick += (_, _) => SelectTool(name, true);
            // Buttons are keyed by tool name, so a repeated name replaces the earlier dictionary
            // entry while both buttons stay on the toolbar.
            _toolButtons[name] = toolButton;
            wells[wells.Count - 1].Add(toolButton);
            items.Add(toolButton);
        }
        // After the tools come, in order: the overflow button, the chest button and the buy
        // button, each preceded by a separator.
        items.Add(new ToolStripSeparator());
        items.Add(_moreButton);
        items.Add(new ToolStripSeparator());
        items.Add(_chestButton);
        items.Add(new ToolStripSeparator());
        items.Add(_getProButton);
        _toolbar.Items.AddRange(items.ToArray());
        foreach (List<ToolStripItem> well in wells) _toolbar.Wells.Add(well.ToArray());

        // Sizing happens before the first layout. After that, every size change refits the tools
        // and updates the form's minimum width.
        SizeToolbar();
        _toolbar.SizeChanged += (_, _) => { FitToolbar(); UpdateMinimumWidth(); };
        _toolbar.MouseUp += OnToolbarMouseUp;
        // The DPI refresh is queued with BeginInvoke so it runs after the change has been handled.
        // It checks IsDisposed because the form may close before the queued call runs.
        DpiChanged += (_, _) => BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            SizeToolbar();
            FitToolbar();
            UpdateMinimumWidth();
        }));
        UpdateToolButtons();
    }

    // null docks the toolbar along the top; Left and Right stand it on that side.
    private void SetToolbarSide(PanelSide? side)
    {
        // Any other value, null included, docks at the top.
        DockStyle dock = side switch
        {
            PanelSide.Left => DockStyle.Left,
            PanelSide.Right => DockStyle.Right,
            _ => DockStyle.Top,
        };
        // Setting the same side and dock again does nothing.
        if (side == _toolbarSide && _toolbar.Dock == dock) return;
        _toolbarSide = side;
        // Layout is suspended so the style, dock, drop-down direction and sizes all land in one
        // pass; finally resumes it even if a step throws.
        _toolbar.SuspendLayout();
        try
        {
            _toolbar.LayoutStyle = side.HasValue ? ToolStripLayoutStyle.VerticalStackWithOverflow : ToolStripLayoutStyle.HorizontalStackWithOverflow;
            _toolbar.Dock = dock;
            // Drop-downs open away from the docked edge: a toolbar on the left opens them to the
            // right.
            ToolStripDropDownDirection direction = side switch
            {
                PanelSide.Left => ToolStripDropDownDirection.Right,
                PanelSide.Right => ToolStripDropDownDirection.Left,
                _ => ToolStripDropDownDirection.Default,
            };
            _moreButton.DropDownDirection = direction;
            _chestButton.DropDownDirection = direction;
            SizeToolbar();
        }
        finally
        {
            _toolbar.ResumeLayout(true);
        }
        ApplyEditionUi();
    }

    /// <summary>
    /// True whenever a side is set; null means the top.
    /// </summary>
    private bool ToolbarVertical => _toolbarSide.HasValue;

    // A right-click on the bare toolbar (or a separator) offers where to dock it.
    private void OnToolbarMouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        ToolStripItem? item = _toolbar.GetItemAt(e.Location);
        // A right-click on a tool or button is left alone; only empty space or a separator opens
        // the dock menu.
        if (item != null && item is not ToolStripSeparator) return;
        ShowDockMenu(_toolbar, e.Location, false);
    }

    /// <summary>
    /// When vertical, ToolbarHeight is used as the width and the padding is swapped: 6 logical
    /// pixels across and 8 along. At 144 dpi that gives 9 and 12 device pixels. Tool and overflow
    /// buttons stay square at ToolButtonSize.
    /// </summary>
    private void SizeToolbar()
    {
        if (ToolbarVertical)
        {
            _toolbar.Width = LogicalToDeviceUnits(ToolbarHeight);
            int across = LogicalToDeviceUnits(6);
            _toolbar.Padding = new Padding(across, LogicalToDeviceUnits(8), across, LogicalToDeviceUnits(8));
            int side = LogicalToDeviceUnits(ToolButtonSize);
            foreach (ToolStripButton toolButton in _toolButtons.Values) toolButton.Size = new Size(side, side);
            _moreButton.Size = new Size(side, side);
            return;
        }
        _toolbar.Height = LogicalToDeviceUnits(ToolbarHeight);
        int pad = LogicalToDeviceUnits(6);
        _toolbar.Padding = new Padding(LogicalToDeviceUnits(8), pad, LogicalToDeviceUnits(8), pad);
        int size = LogicalToDeviceUnits(ToolButtonSize);
        foreach (ToolStripButton toolButton in _toolButtons.Values) toolButton.Size = new Size(size, size);
        _moreButton.Size = new Size(size, size);
        // Only the horizontal layout gives the right-aligned buy button an 8-pixel right margin,
        // keeping it off the window edge.
        _getProButton.Margin = new Padding(0, _getProButton.Margin.Top, LogicalToDeviceUnits(8), _getProButton.Margin.Bottom);
    }
}
