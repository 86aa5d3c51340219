using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm
{
    #region Zoom Control
    private void FillZoomMenu(ToolStripItemCollection items)
    {
        foreach (var preset in ZoomPresets)
        {
            items.Add(new ToolStripMenuItem($"{preset}%", null, (_, _) =>
                Call("zoomTo", preset / 100.0 * ActualSize)));
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Fit Page", null, (_, _) => Call("fit")));
        items.Add(new ToolStripMenuItem("Fit Width", null, (_, _) => Call("fitWidth")));
    }
    #endregion

    #region Options Bar
    // A full colour dialog, seeded with the current colour when it parses.
    private string? ChooseColour(string current)
    {
        using ColorDialog dialog = new()
        {
            FullOpen = true,
            AnyColor = true,
            Color = Styles.Rgb(current) is var rgb && rgb is not null
                ? Color.FromArgb(rgb.Value.Item1, rgb.Value.Item2, rgb.Value.Item3) : default,
        };
        return dialog.ShowDialog(this) == DialogResult.OK
            ? Styles.Hex(dialog.Color.R, dialog.Color.G, dialog.Color.B) : null;
    }

    // A flat tile with a border, so a white colour never reads bare on a white field.
    private Image Swatch(string hex)
    {
        int size = LogicalToDeviceUnits(14);
        var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        {
            var rgb = Styles.Rgb(hex);
            using (var fill = new SolidBrush(rgb is null
                ? Color.White : Color.FromArgb(rgb.Value.Item1, rgb.Value.Item2, rgb.Value.Item3)))
                g.FillRectangle(fill, 0, 0, size, size);
            // An unparseable hex reads as a white tile; a red slash marks it.
            if (rgb is null)
                using (var slash = new Pen(Color.FromArgb(224, 0, 0), Math.Max(1f, size / 8f)))
                    g.DrawLine(slash, size - 1, 0, 0, size - 1);
            using var edge = new Pen(Chrome.Border);
            g.DrawRectangle(edge, 0, 0, size - 1, size - 1);
        }
        _swatches.Add(bitmap);
        return bitmap;
    }

    private void DisposeSwatches()
    {
        foreach (var image in _swatches) image.Dispose();
        _swatches.Clear();
    }

    private void SetStroke(string hex) =>
        ApplyStyle(new JsonObject { ["stroke"] = hex, ["color"] = hex });
    #endregion

    #region Toolbar
    // Every item on the bar keyed by its fit key, in one walk: the tool chest,
    // then each tool button. The give-away set reads from this, so an added
    // tool is on it without the key list hand-edited in step.
    private IEnumerable<(string Key, ToolStripItem[] Items)> GiveWayItems()
    {
        yield return ("toolChest", [_chestButton]);
        foreach (var (key, button) in _toolButtons) yield return (key, [button]);
    }

    // Where an item sits for this edition and view - the one membership both
    // the bar building and the fit read, so the fit gives away only what the
    // tier shows the user and nothing it shows regardless.
    private bool OnBar(string key, bool pro)
    {
        var full = !_paletteOut;
        var tool = Tools.Find(key);
        if (tool is not null)
            return EditionRules.ShowToolGroup(tool.Group, pro) && (full || tool.Group == ToolGroup.Navigate);
        return key != "toolChest" || EditionRules.ShowToolChest(pro);
    }

    private static int ItemWidth(ToolStripItem i) =>
        (i.AutoSize ? i.GetPreferredSize(Size.Empty).Width : i.Width) + i.Margin.Horizontal;

    // Along the bar: width when it runs flat, height when it runs up a side edge.
    private int ItemLength(ToolStripItem i) => ToolbarVertical
        ? (i.AutoSize ? i.GetPreferredSize(Size.Empty).Height : i.Height) + i.Margin.Vertical
        : ItemWidth(i);

    // Give away only what the user sees: offer every item the edition's bar
    // shows to the fit, shaken down to what fits the width, and hand the rest
    // the give-away to match - arrow, or sub-menu entry in the More menu - so
    // the row and the menu feed off one answer. A vertical bar offers its
    // length instead.
    private void FitToolbar()
    {
        if (_fitting || _toolButtons.Count == 0) return;
        _fitting = true;
        _toolbar.SuspendLayout();
        try
        {
            var pro = Edition.IsPro;
            var items = GiveWayItems().ToList();
            foreach (var (key, group) in items)
            {
                var shown = OnBar(key, pro);
                foreach (var item in group) item.Available = shown;
            }

            _moreButton.Available = false;
            TidySeparators();
            var capacity = ToolbarVertical
                ? _toolbar.ClientSize.Height - _toolbar.Padding.Vertical
                : _toolbar.ClientSize.Width - _toolbar.Padding.Horizontal;
            if (capacity <= 0)
            {
                _moreTools = Array.Empty<string>();
                _moreChest = false;
                return;
            }

            var length = _toolbar.Items.Cast<ToolStripItem>().Sum(ItemLength);
            var byKey = items.ToDictionary(g => g.Key, g => g.Items, StringComparer.Ordinal);
            var separator = SeparatorWidth;
            var selected = ToolbarOverflow.Fit(ToolbarOverflow.GiveWayOrder,
                key => byKey.TryGetValue(key, out var group) ? group.Sum(ItemLength) : 0,
                length, capacity, ItemLength(_moreButton) + separator);
            foreach (var key in selected)
                foreach (var item in byKey[key]) item.Available = false;

            (_moreTools, _moreChest) = ToolbarOverflow.MoreMenu(selected);
            _moreButton.Available = ToolbarOverflow.MoreShown(selected);
            TidySeparators();
        }
        finally
        {
            _toolbar.ResumeLayout();
            _fitting = false;
        }
    }

    // The widest separator along the bar; a six-unit default where there are none.
    private int SeparatorWidth =>
        _toolbar.Items.OfType<ToolStripSeparator>().Select(ItemLength)
            .DefaultIfEmpty(LogicalToDeviceUnits(6)).Max();

    // Separators among the left-aligned items show as ToolbarOverflow decides
    // from which items are separators and which are available.
    private void TidySeparators()
    {
        var items = _toolbar.Items.Cast<ToolStripItem>()
            .Where(i => i.Alignment == ToolStripItemAlignment.Left).ToList();
        var shown = ToolbarOverflow.ShownSeparators(items.Select(i => (i is ToolStripSeparator, i.Available)).ToList());
        for (var i = 0; i < items.Count; i++)
            if (items[i] is ToolStripSeparator s) s.Available = shown[i];
    }

    // The More menu rebuilds on every open, naming its tools at that moment.
    private void FillMoreToolsMenu()
    {
        var items = _moreButton.DropDownItems;
        foreach (var existing in items.Cast<ToolStripItem>().ToList())
        {
            var icon = existing.Image;
            existing.Dispose();
            icon?.Dispose();
        }
        foreach (var name in _moreTools)
        {
            if (Tools.Find(name) is not { } tool) continue;
            var key = name;
            items.Add(new ToolStripMenuItem(tool.Title, ToolGlyphImage(tool),
                (_, _) => SelectTool(key, (ModifierKeys & Keys.Control) != 0))
            {
                ShortcutKeyDisplayString = tool.Key,
                Checked = key == _tool,
                Enabled = _ready,
                ImageScaling = ToolStripItemImageScaling.None,
            });
        }
        if (_moreChest)
        {
            if (items.Count > 0) items.Add(new ToolStripSeparator());
            var chest = new ToolStripMenuItem("Tool Chest");
            chest.DropDownItems.Add(new ToolStripMenuItem("No saved tools yet") { Enabled = false });
            chest.DropDownOpening += (_, _) => FillToolChestItems(chest.DropDownItems);
            items.Add(chest);
        }
        if (items.Count == 0) items.Add(new ToolStripMenuItem("More tools") { Enabled = false });
    }

    // The tool's own drawn glyph at menu size, in the text colour so the theme reads.
    private Bitmap ToolGlyphImage(ToolInfo tool)
    {
        var size = LogicalToDeviceUnits(16);
        if (ToolIconDraw.Image(tool.Name, size, Chrome.Text) is { } drawn) return drawn;
        var glyph = tool.Glyph;
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        using var font = new Font(_toolGlyphFont.FontFamily,
            _toolGlyphFont.SizeInPoints * DeviceDpi / 72f, _toolGlyphFont.Style, GraphicsUnit.Pixel);
        TextRenderer.DrawText(g, glyph, font, new Rectangle(0, 0, size, size), Chrome.Text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        return bitmap;
    }

    private void UpdateMinimumWidth()
    {
        if (IsDisposed || _toolButtons.Count == 0) return;
        // Width only: the give-away tools that become the overflow arrow's menu
        // can shrink freely without the bar losing a button.
        var gives = GiveWayItems().Where(g => ToolbarOverflow.GiveWayOrder.Contains(g.Key))
            .SelectMany(g => g.Items).ToHashSet();
        var bar = _toolbar.Items.Cast<ToolStripItem>()
            .Where(i => i is not ToolStripSeparator && i != _moreButton && !gives.Contains(i) && i.Available)
            .Sum(ItemWidth);
        var border = Width - ClientSize.Width;
        // A floating panel is a card over the window, so it adds no width; while
        // a side panel slides, the docked panels are not counted.
        var panels = 0;
        if (!_sidebarSlide.Running && !_columnSlide.Running)
        {
            if (!_floating.Contains(PanelSide.Left) && !_outer.Panel1Collapsed)
                panels += _outer.SplitterDistance + _outer.SplitterWidth;
            if (!_floating.Contains(PanelSide.Right) && !_docSplit.Panel2Collapsed)
                panels += _docSplit.Panel2.Width + _docSplit.SplitterWidth;
        }
        // A beside bar counts with the panels.
        var minimum = ToolbarVertical ? 0 :
            bar + 4 * SeparatorWidth + ItemWidth(_moreButton) + _toolbar.Padding.Horizontal;
        if (ToolbarVertical) panels += _toolbar.Width;
        // One rule for floor and fit: the band's own minimum width.
        var floor = Math.Max(minimum, (int)BandRules.MinimumWidth(BandFixedWidth(), BandGroupWidth(true))) + border + panels;
        var screen = (IsHandleCreated ? Screen.FromControl(this) : Screen.PrimaryScreen)?.WorkingArea
            ?? new Rectangle(0, 0, 1024, 768);
        var width = Math.Min(Math.Max(LogicalToDeviceUnits(640), floor), screen.Width);
        var height = Math.Min(LogicalToDeviceUnits(420), screen.Height);
        if (MinimumSize.Width != width || MinimumSize.Height != height)
            MinimumSize = new Size(width, height);
    }
    #endregion

    // The palette floats out or merges back; every other surface follows
    // through SetPaletteMode.
    private void OnToolPaletteChanged()
    {
        if (IsDisposed) return;
        SetPaletteMode(ToolPalette.IsOut);
    }

    private void SetPaletteMode(bool paletteOut)
    {
        _paletteMenuItem.Checked = _popOutButton.Checked = paletteOut;
        if (_paletteOut == paletteOut) return;
        _paletteOut = paletteOut;
        ApplyEditionUi();
        UpdateOptionsBar();
        _toolbar.Invalidate();
    }

    // The palette's one read: the tool, the shown style, and whether a ready
    // document can be edited.
    internal (string Tool, StyleView Style, bool Editable) PaletteState =>
        (_tool, _shownStyle, _ready && _docId is not null);

    internal void PaletteSelectTool(string name, bool sticky) => SelectTool(name, sticky);

    internal void PaletteApplyStyle(JsonObject partial) => ApplyStyle(partial);

    internal string? PaletteChooseColour(bool fill) => ChooseColour(fill ? _shownStyle.Fill : _shownStyle.Stroke);

    internal OptionsState PaletteOptions => ComputeOptionsState();

    internal string PaletteLastFill => _lastFill;

    // A key typed in the palette runs the main menu's matching shortcut,
    // dispatched after the key event.
    internal bool PaletteKey(Keys keys)
    {
        var item = FindShortcut(MainMenuStrip!.Items, keys);
        if (item is null) return false;
        BeginInvoke(new Action(() =>
        {
            using var scope = Telemetry.Via("shortcut");
            item.PerformClick();
        }));
        return true;
    }


    private void SelectTool(string name, bool sticky)
    {
        // Only tools the edition allows.
        if (Tools.Find(name) is null || !EditionRules.ToolAllowed(name, Edition.IsPro)) return;
        if (!_ready) return;                                        // before the document is ready there is no page to act on
        if (AskScaleBeforeMeasuring(name)) { if (!IsDisposed) SelectTool("calibrate", false); return; }
        if (IsDisposed) return;
        if (name == "stamp" && Allowed(Command.Stamps) && SelectLastStamp(sticky)) return;   // the last-used stamp
        var draws = Tools.CreatesMarkups(name);
        ExecAsync(ToolPick.Script(name, sticky, draws, _selection.Count > 0,
            draws ? ToolStyle(name) : null) + " 0");
        _tool = name;
        _sticky = sticky;
        UpdateToolButtons();
        // With nothing selected, or for a drawing tool, the inspector becomes
        // the tool's style page.
        if (_selection.Count == 0 || draws) ShowStyle(ToolStyleView(name));
        ToolPickedForTips();
    }

    private void OnToolKey(string name)
    {
        if (_pageEditing || Stencils.ForwardedTaken(_tool, name, Tools.PageKeyMap())) return;
        switch (name)
        {
            case "@previousStamp" or "@nextStamp":
                // BeginInvoke out of the keyDown handler, like the tool keys.
                if (_tool == "stamp") BeginInvoke(new Action(() => StepStamp(name == "@nextStamp" ? 1 : -1)));
                break;
            default:
                BeginInvoke(new Action(() => SelectTool(name, false)));
                break;
        }
    }

    // The page reports the live tool.
    private void OnToolChanged(string name)
    {
        if (name.Length == 0) return;   // blank is no tool
        CrashLog.Trail.Record("tool", name);
        Telemetry.Count("tool", name);
        _tool = name;
        if (name == "select") _sticky = false;   // select ends sticky mode
        UpdateToolButtons();
        // A switch with nothing selected is the tool's style page, so the
        // inspector can never keep reading another markup's colours.
        if (_selection.Count == 0) ShowStyle(ToolStyleView(name));
        UpdateInspector();
    }

    private JsonObject ToolStyle(string tool)
    {
        // Stored defaults go through Styles.Validate like markup styles.
        Styles.Validate(AppSettings.ToolDefault(tool), out var stored);
        return Styles.Merge([Styles.ToolBase(tool), stored,
            _sessionStyles.GetValueOrDefault(tool)]);
    }

    // The style the tool's style page shows; a tool that draws nothing has none.
    private StyleView ToolStyleView(string tool) =>
        StyleView.From(Tools.CreatesMarkups(tool) ? ToolStyle(tool) : null);

    private void UpdateToolButtons()
    {
        foreach (var (name, button) in _toolButtons)
            button.Checked = name == _tool;
        foreach (var (name, item) in _toolMenuItems)
            item.Checked = name == _tool;
        // The floating palette mirrors the live tool too.
        ToolPalette.Mirror(this);
    }

    private void ApplyEditionUi()
    {
        var pro = Edition.IsPro;
        _undoButton.Available = _redoButton.Available = EditionRules.ShowUndoRedo(pro);
        _getProButton.Available = EditionRules.ShowGetPro(Edition.DeveloperBuild || Edition.IsLicensed)
            && !ToolbarVertical;
        // Pop Out and its leading rule show in Pro only.
        _popOutButton.Available = _clusterRule.Available = pro;
        BandLayout();
        FitToolbar();
        UpdateMinimumWidth();
        ToolPalette.Mirror(this);
    }

    private void ApplyStyle(JsonObject partial)
    {
        // The inspector mid sync is not a user edit.
        if (_syncingStyle || !_ready || !EditionRules.InspectorEditable(Edition.IsPro)) return;
        partial = StandardsFilter(partial);
        if (partial.Count == 0) return;
        if (_selection.Count == 0 && Tools.CreatesMarkups(_tool))
            _sessionStyles[_tool] = Styles.Merge([_sessionStyles.GetValueOrDefault(_tool), partial]);
        Call("setStyle", partial, OptionsBarRules.EditOptions());
        // The shown style updates at once, merged with the edit.
        var shown = _shownStyle.ToJson();
        shown["cloudIntensity"] = _shownStyle.CloudIntensity;
        Hatches.CopyInto(shown, _shownStyle);
        ShowStyle(StyleView.From(Styles.Merge([shown, partial])));
    }

    // The last fill follows the last style shown.
    private void ShowStyle(StyleView style)
    {
        _shownStyle = style;
        _syncingStyle = true;   // edits raised by the sync are not user edits
        try
        {
            if (style.Fill is { } fill) _lastFill = fill;
            ShowInspectorStyle(style);
            ShowOptionsStyle(style);
        }
        finally { _syncingStyle = false; }
        ToolPalette.Mirror(this);
    }

    // reply cache refreshed from a loaded document's status
    private void OnProjectTools(ProjectToolsState state)
    {
        _projectTools = state;
        // Cache only a state that names both a server and a project.
        if (state.Server.Length > 0 && state.Project.Length > 0)
            AppSettings.SetProjectToolsCache(ProjectTools.CacheKey(state.Server, state.Project), ProjectTools.CacheEntry(state));
    }



    private void BuildToolChest()
    {
        _chestButton = new ToolStripDropDownButton("Tool Chest")
        {
            ToolTipText = "Tool Chest: reusable markups",
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
        };
        _chestButton.DropDownItems.Add(new ToolStripMenuItem("No saved tools yet") { Enabled = false });
        // Rebuilt when opened, so saves and deletions always show
        _chestButton.DropDownOpening += (_, _) => FillToolChestMenu();
    }

    private void FillToolChestMenu() => FillToolChestItems(_chestButton.DropDownItems);
}
