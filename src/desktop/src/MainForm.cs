/*
 * Lays out and tints the studio window's side-panel chrome, builds several View, Markups, Tools
 * and Help menu items, runs the legend rows of the inspector, and finds out whether the loaded
 * page supports links and spaces. Layout menu clicks only write AppSettings values, and
 * UpdateLayoutMenu reads them back to place the check marks. Panel tinting keeps the colour each
 * side is painted in within _paneTint, because Chrome.Retint swaps one known colour for another;
 * running fades are kept in _materialFades so that a new tint can stop them first. Legend controls
 * send JSON patches through EditLegend to the selected markup, and every handler stays silent
 * while _syncingInspector is set, so that ShowLegendRows can fill the controls without echoing
 * edits back.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using WinForms = System.Windows.Forms;

namespace Allelin;

/// <summary>The studio window. The drawing lives in the WebView; GDI here is chrome.</summary>
internal sealed partial class MainForm : WinForms.Form
{
    /// <summary>Re-places the sidebar's pinned system buttons.</summary>
    private void PositionPins()
    {
        // Logical sizes are scaled to the current DPI. At 150% scaling, the 22-unit button becomes
        // 33 device pixels and the 8-unit margin becomes 12.
        int size = LogicalToDeviceUnits(22);
        int margin = LogicalToDeviceUnits(8);
        var caption = _sidebarCaption.ClientSize;
        // Centres the buttons vertically in the caption. A 40-pixel caption with a 22-pixel button
        // gives y = 9. The result is clamped to 0 when the caption is shorter than the button.
        int y = Math.Max(0, (caption.Height - size) / 2);
        _closeSearch.Location = new Point(caption.Width - margin - size, y);
        // The left pin shares the close-search slot unless sheets are at the bottom, in which case
        // it moves a further 24 units left.
        _leftPin.Location = new Point(caption.Width - margin - size - (SheetsAtBottom ? LogicalToDeviceUnits(24) : 0), y);
        var area = _rightHost.DisplayRectangle;
        // The pin sits at the column's top right, clear of its scrollbar.
        var rightPin = new Point(area.Right - margin - size, area.Top + LogicalToDeviceUnits(5));
        // The properties column leads when it is shown and was either placed first or has no list
        // beside it. The same branch runs when neither column is shown. Otherwise the list column
        // leads and the else branch runs.
        if (ColumnHasProperties && (_propsFirstPlaced || !ColumnHasList)
            || (!ColumnHasProperties && !ColumnHasList))
        {
            // Moves the pin left by the system scrollbar width only while the inspector's vertical
            // scrollbar is showing.
            if (ColumnHasProperties && _inspector.VerticalScroll.Visible)
            {
                rightPin.X -= WinForms.SystemInformation.VerticalScrollBarWidth;
            }
        }
        else
        {
            // The list column leads: its pin sits left of its menu button.
            rightPin = new Point(area.Right - LogicalToDeviceUnits(48), area.Top + LogicalToDeviceUnits(5));
            // Converting between screen and client coordinates needs window handles. Without them,
            // or while the menu button is hidden, the fixed 48-unit offset stays.
            if (_listBar.IsHandleCreated && _rightHost.IsHandleCreated && _listMenuButton.Visible)
            {
                var menu = _listMenuButton.Bounds;
                // Maps the menu button's corner from _listBar coordinates, through the screen,
                // into _rightHost client coordinates.
                var point = _rightHost.PointToClient(_listBar.PointToScreen(menu.Location));
                // Puts the pin 2 units left of the menu button and centres it on the button's
                // height.
                rightPin = new Point(point.X - size - LogicalToDeviceUnits(2), point.Y + (menu.Height - size) / 2);
            }
        }
        // Assigns the location only when it differs, so repeated layout passes leave the control
        // alone.
        if (_rightPin.Location != rightPin)
        {
            _rightPin.Location = rightPin;
        }
        // Child index 0 is the front of the z-order, so the pin stays drawn above the column's
        // other controls.
        if (_rightHost.Controls.GetChildIndex(_rightPin) != 0)
        {
            _rightPin.BringToFront();
        }
        // The flag works out to "the list column leads": it is true exactly when a list is shown
        // and either no properties are shown or the properties were not placed first. That is the
        // case in which the else branch above ran.
        PositionPopOut(rightPin, (!ColumnHasProperties || (!_propsFirstPlaced && ColumnHasList)) && (ColumnHasProperties || ColumnHasList));
        PositionLayersPopOut();
    }

    /// <summary>Keeps the filmstrip's sheets in step with the document.</summary>
    private void SyncFilmstrip()
    {
        // Rebuilds the sheet list from the model and the sheet count on every call, then marks the
        // current page.
        _filmstrip.SetSheets(FilmstripLayout.Sheets(_model, SheetCount));
        _filmstrip.Current = _pageIndex;
    }

    private void AddLayoutMenuItems(WinForms.ToolStripMenuItem view)
    {
        // Separates the layout items from the View items added before them.
        view.DropDownItems.Add(new WinForms.ToolStripSeparator());

        // These handlers only store settings. The check marks come from UpdateLayoutMenu reading
        // those settings back.
        _sheetsLeftItem = new WinForms.ToolStripMenuItem("Sheets &at Left", null, (_, _) => AppSettings.SheetsPlacement = "left");
        // Choosing bottom sheets also moves the thumbnails to the bottom, writing that setting
        // before the placement.
        _sheetsBottomItem = new WinForms.ToolStripMenuItem("Sheets at &Bottom", null, (_, _) =>
        {
            AppSettings.ThumbnailsPosition = "bottom";
            AppSettings.SheetsPlacement = "bottom";
        });
        var panelsOverlay = new WinForms.ToolStripMenuItem("Panels Overla&y the Drawing");
        foreach (var (label, value) in PanelLayout.OverlayChoices)
        {
            // Each click handler captures its own choice value.
            var choice = value;
            var item = new WinForms.ToolStripMenuItem(label, null, (_, _) =>
            {
                // Session pins are cleared before the new overlay mode is stored.
                PanelPins.Session.Clear();
                AppSettings.OverlayPanels = choice;
            });
            if (choice == "auto")
            {
                // Only the automatic choice gets a tooltip. It is built from OverlayPanelsBelow
                // when the menu is built and is not rebuilt in this code.
                item.ToolTipText = PanelLayout.AutomaticTip(AppSettings.OverlayPanelsBelow);
            }
            // Each item is kept with its value so UpdateLayoutMenu can tick the one that matches
            // the setting.
            _overlayItems.Add((item, choice));
            panelsOverlay.DropDownItems.Add(item);
        }
        ((WinForms.ToolStrip)panelsOverlay.DropDown).ShowItemToolTips = true;
        foreach (var (label, value) in DockLayout.ThumbnailChoices)
        {
            var position = value;
            // Thumbnail choices go through ChooseThumbnails, while toolbar choices below write
            // their setting directly.
            var item = new WinForms.ToolStripMenuItem(label, null, (_, _) => ChooseThumbnails(position));
            item.ToolTipText = DockLayout.ThumbnailTip(position);
            _thumbnailItems.Add((item, position));
        }
        foreach (var (label, value) in DockLayout.ToolbarChoices)
        {
            var position = value;
            var item = new WinForms.ToolStripMenuItem(label, null, (_, _) => AppSettings.ToolbarPosition = position);
            item.ToolTipText = DockLayout.ToolbarTip(position);
            _toolbarPlaceItems.Add((item, position));
        }

        // Fixes the View menu order: the two sheet placements, the thumbnail positions, the
        // toolbar positions, the sheet-size submenu, the overlay submenu, then the dock-all item.
        view.DropDownItems.AddRange([
            _sheetsLeftItem,
            _sheetsBottomItem,
            .. _thumbnailItems.Select((x) => x.Item1),
            .. _toolbarPlaceItems.Select((x) => x.Item1),
            BuildSheetsSizeMenu(),
            panelsOverlay,
            BuildDockAllItem(),
        ]);
        // Sets the initial check marks as soon as the items exist.
        UpdateLayoutMenu();
    }

    /// <summary>Keeps the layout menu's marks in step with the model.</summary>
    private void UpdateLayoutMenu()
    {
        // The field is null until AddLayoutMenuItems has run, so calls made before the menu is
        // built do nothing.
        if (_sheetsLeftItem == null)
        {
            return;
        }
        _sheetsLeftItem.Checked = !SheetsAtBottom;
        // The bottom mark is decided by DockLayout from both the placement and the thumbnails
        // position, not from SheetsAtBottom alone.
        _sheetsBottomItem.Checked = DockLayout.SheetsAtBottomChecked(SheetsAtBottom, AppSettings.ThumbnailsPosition);
        // The thumbnails mark also depends on whether the sidebar is shown.
        string thumbnails = DockLayout.ThumbnailsChecked(SheetsAtBottom, _sidebarShown, AppSettings.ThumbnailsPosition);
        string toolbar = AppSettings.ToolbarPosition;
        foreach (var (item, position) in _thumbnailItems)
        {
            // Items are compared by string, so at most one matches. If the setting matches no
            // choice, none is ticked.
            item.Checked = position == thumbnails;
        }
        foreach (var (item, position) in _toolbarPlaceItems)
        {
            item.Checked = position == toolbar;
        }
        string overlay = AppSettings.OverlayPanels;
        foreach (var (item, value) in _overlayItems)
        {
            item.Checked = value == overlay;
        }
        // The remaining layout-related menus refresh their own marks.
        UpdateDetachMenu();
        UpdateSheetsSizeMenu();
        UpdateDockAllItem();
    }

    // --- Undocking the inspector panels ---

    /// <summary>A dock column's chrome, by side.</summary>
    private WinForms.Control PaneContent(PanelSide side) => (side == PanelSide.Left ? _sidebar : _layersSplit);

    /// <summary>The colour a side's panel is tinted with now.</summary>
    private Color PaneBack(PanelSide side) => _paneTint.TryGetValue(side, out var tint) ? tint : Chrome.Canvas;

    /// <summary>Tints a side's panel for floating, fading the tint in when asked.</summary>
    private void SetMaterial(PanelSide side, bool on, bool fade)
    {
        // Stops and disposes any fade still running for this side before tinting it again.
        if (_materialFades.Remove(side, out var old))
        {
            old.Dispose();
        }
        var root = PaneContent(side);
        var pin = side == PanelSide.Left ? _leftPin : _rightPin;
        var target = on ? Chrome.Material : Chrome.Canvas;
        // Retint replaces the colour recorded for the side with the new one on both the column and
        // its pin. The record is updated afterwards, so each later step swaps from what is
        // actually painted.
        void Tint(Color color)
        {
            var was = PaneBack(side);
            Chrome.Retint(root, was, color);
            Chrome.Retint(pin, was, color);
            _paneTint[side] = color;
        }
        // The change is applied at once when removing the tint, when no fade is asked for, under
        // reduced motion, or when the window has no handle or is hidden. Only tinting in is
        // animated.
        if (!on || !fade || Chrome.ReduceMotion || !IsHandleCreated || !Visible)
        {
            Tint(target);
            return;
        }
        // Starts from the canvas colour. A 220 ms tween then tints each step with Chrome.Over of
        // canvas and target at the current progress, and removes itself from _materialFades when
        // it ends.
        Tint(Chrome.Canvas);
        var tween = new Tween(220, (progress) => Tint(Chrome.Over(Chrome.Canvas, target, progress)), () => { _materialFades.Remove(side); });
        _materialFades[side] = tween;
        tween.Start();
    }

    /// <summary>
    /// Returns every side to the canvas colour, stopping any fades. Only sides with a recorded tint
    /// are retinted.
    /// </summary>
    private void ClearMaterials()
    {
        foreach (var side in Sides)
        {
            if (_materialFades.Remove(side, out var t))
            {
                t.Dispose();
            }
            if (_paneTint.TryGetValue(side, out var was))
            {
                Chrome.Retint(PaneContent(side), was, Chrome.Canvas);
                _paneTint[side] = Chrome.Canvas;
            }
        }
    }

    /// <summary>
    /// Treats every side as painted in the canvas colour by resetting its record without retinting.
    /// It then tints each floating side straight to the material colour, without a fade.
    /// </summary>
    private void ApplyMaterials()
    {
        foreach (var side in Sides)
        {
            if (_materialFades.Remove(side, out var t))
            {
                t.Dispose();
            }
            _paneTint[side] = Chrome.Canvas;
            if (_floating.Contains(side))
            {
                SetMaterial(side, true, false);
            }
        }
    }

    /// <summary>
    /// A floating side's host takes the border colour, while the other surfaces take the canvas
    /// colour.
    /// </summary>
    private void ApplyLayoutChrome()
    {
        _stage.BackColor = Chrome.Canvas;
        _middle.BackColor = Chrome.Canvas;
        _webStage.BackColor = Chrome.Canvas;
        _leftHost.BackColor = _floating.Contains(PanelSide.Left) ? Chrome.Border : Chrome.Canvas;
        _rightHost.BackColor = _floating.Contains(PanelSide.Right) ? Chrome.Border : Chrome.Canvas;
        _filmstripHost.BackColor = Chrome.Canvas;
        _filmstrip.Invalidate();
        foreach (var pin in new[] { _leftPin, _rightPin, _closeSearch })
        {
            pin.Invalidate();
        }
        ApplyShades();
    }

    /// <summary>The shade along the drawing's edge behind each visible floating panel.</summary>
    private void ApplyShades()
    {
        foreach (var side in Sides)
        {
            // A side gets the edge shade only while it is floating, its host is visible, and it is
            // not in the middle of a slide.
            bool gutter = _floating.Contains(side) && (side == PanelSide.Left ? _leftHost : _rightHost).Visible && !_floatSlides.ContainsKey(side);
            ApplyShade(side, gutter);
        }
    }

    private void ApplyShade(PanelSide side, bool show)
    {
        // Sends no script before the WebView's core exists or after the form is disposed.
        if (_webView.CoreWebView2 == null || IsDisposed)
        {
            return;
        }
        // The panel width is passed only when showing. Hiding passes 0 and relies on the opacity
        // fade.
        string script = ShadeScript(side, show, show ? FloatWidth(side) : 0, IsDarkTheme);
        // While the split view is open, the shade goes through ApplySplitShade instead of the
        // single page.
        if (_split.IsOpen)
        {
            ApplySplitShade(side, show, script);
            return;
        }
        _ = ExecAsync(script);
    }

    /// <summary>The page script that adds, moves and fades the edge shade for one side.</summary>
    private static string ShadeScript(PanelSide side, bool show, int px, bool dark)
    {
        // Each side uses its own element id, so the left and right shades are created and updated
        // independently.
        string edge = side == PanelSide.Left ? "left" : "right";
        string gradient = Look.ShadeCss(dark);
        string shown = show ? "true" : "false";
        string width = 8.ToString(CultureInfo.InvariantCulture);
        string duration = 90.ToString(CultureInfo.InvariantCulture);
        // The gradient runs away from the panel and towards the drawing: the left panel's shade
        // fades to the right.
        string towards = side == PanelSide.Left ? "right" : "left";
        // The element is created only when showing, so hiding a shade that never existed adds
        // nothing. The offset arrives in device pixels and is divided by devicePixelRatio, so 300
        // at a ratio of 1.5 becomes 200 CSS pixels. The shade lets pointer events through and uses
        // the largest 32-bit z-index, and the script ends with the value 0 as its result.
        return $$"""
            (function () {
              var id = 'allelin-shell-shade-{{edge}}', e = document.getElementById(id);
              if (!e) {
                if (!{{shown}}) return;
                e = document.createElement('div');
                e.id = id;
                e.setAttribute('aria-hidden', 'true');
                var s = e.style;
                s.position = 'fixed'; s.top = '0'; s.bottom = '0'; s.width = '{{width}}px'; s.pointerEvents = 'none';
                s.zIndex = '2147483647'; s.opacity = '0'; s.transition = 'opacity {{duration}}ms cubic-bezier(0.2, 0, 0, 1)';
                document.documentElement.appendChild(e);
              }
              e.style.{{edge}} = ({{px}} / (window.devicePixelRatio || 1)) + 'px';
              e.style.backgroundImage = 'linear-gradient(to {{towards}}, {{gradient}})';
              e.style.opacity = {{shown}} ? '1' : '0';
            })(); 0
            """;
    }

    /// <summary>A legend is a markup: place one, and open its editor at the defaults.</summary>
    private void AddLegendItems(WinForms.ToolStripMenuItem markups)
    {
        // The item is built by Item, passed through Feature with the page function name
        // insertLegend and through Doc, then gated on Command.InsertLegend.
        _insertLegendMenuItem = Doc(Feature(Item("Insert &Legend…", WinForms.Keys.None, (_, _) => InsertLegend()), "insertLegend")).Gate(Command.InsertLegend);
        markups.DropDownItems.Add(_insertLegendMenuItem);
        markups.DropDownItems.Add(new WinForms.ToolStripSeparator());
    }

    /// <summary>Opens the legend dialog and places what it sets up, editable at any time after.</summary>
    private void InsertLegend()
    {
        // Does nothing without an open document or the page's insertLegend function. RequirePro is
        // checked last, so it is asked only when both of those are present.
        if (_docId == null || !HasPageFunction("insertLegend") || !RequirePro())
        {
            return;
        }
        // A null result means the dialog was dismissed, and nothing is stored or sent.
        var settings = LegendDialog.Ask(this, AppSettings.LegendOptions);
        if (settings == null)
        {
            return;
        }
        // The chosen settings become the defaults for the next legend before the page is asked to
        // place this one.
        AppSettings.LegendOptions = settings;
        _ = Call("insertLegend", [settings.ToOptions()]);
    }

    /// <summary>The legend's controls, once; every choice arrives through a patch.</summary>
    private void BuildLegendRows()
    {
        // The combo box indexes follow the order of Legends.Groups and Legends.Scopes, which
        // GroupPatch and ScopePatch rely on.
        _legendGroupBox.Items.AddRange([.. Legends.Groups.Select((g) => g.Title)]);
        _legendScopeBox.Items.AddRange([.. Legends.Scopes.Select((s) => s.Title)]);
        var columns = new WinForms.FlowLayoutPanel
        {
            FlowDirection = WinForms.FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = WinForms.Padding.Empty,
        };
        // Builds three rows of up to two checkboxes, covering columns 0–1, 2–3 and 4–5; any column
        // past the sixth gets no box.
        for (int half = 0; half < 3; half++)
        {
            var pair = new WinForms.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = WinForms.Padding.Empty };
            foreach (var column in Legends.Columns.Skip(half * 2).Take(2))
            {
                // The Tag holds the column key, which ColumnsPatch sends and ShowLegendRows
                // matches against.
                var box = new WinForms.CheckBox { Text = column.Title, Tag = column.Key, AutoSize = true };
                // Ticks made while the inspector is being filled are not committed.
                box.CheckedChanged += (_, _) => { if (!_syncingInspector) { CommitLegendColumns(); } };
                _legendColumnBoxes.Add(box);
                pair.Controls.Add(box);
            }
            columns.Controls.Add(pair);
        }
        _legendColumnsRow = columns;
        new ThemedToolTip().SetToolTip(_legendLiveBox, "Keeps the table current as markups are drawn, moved and deleted; untick to freeze it for an issued set");
        new ThemedToolTip().SetToolTip(_legendRefreshButton, "Recompute the rows from the markups now");
        AddSection("Legend");
        AddRow("Title:", _legendTitleBox);
        AddRow("Group by:", _legendGroupBox);
        AddRow("Scope:", _legendScopeBox);
        AddRow("Columns:", columns);
        AddRow("Font size:", new PillHost(_legendFontUpDown, 64));
        AddRow("", _legendLiveBox);
        AddRow("", _legendRefreshButton);
        // Enter is swallowed and commits the title, and leaving the box commits it again. The
        // second commit is dropped by EditLegend when the patch leaves the legend unchanged.
        _legendTitleBox.KeyDown += (_, e) => { if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitLegendTitle(); } };
        _legendTitleBox.Leave += (_, _) => CommitLegendTitle();
        _legendGroupBox.SelectedIndexChanged += (_, _) =>
        {
            // An index of -1 (no selection) sends nothing.
            if (!_syncingInspector && _legendGroupBox.SelectedIndex >= 0)
            {
                EditLegend(Legends.GroupPatch(_legendGroupBox.SelectedIndex));
            }
        };
        _legendScopeBox.SelectedIndexChanged += (_, _) =>
        {
            if (!_syncingInspector && _legendScopeBox.SelectedIndex >= 0)
            {
                EditLegend(Legends.ScopePatch(_legendScopeBox.SelectedIndex));
            }
        };
        // The decimal spinner value is converted to double for the JSON patch.
        _legendFontUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) { EditLegend(new JsonObject { ["fontSize"] = (double)_legendFontUpDown.Value }); } };
        _legendLiveBox.CheckedChanged += (_, _) => { if (!_syncingInspector) { EditLegend(Legends.LivePatch(_legendLiveBox.Checked)); } };
        _legendRefreshButton.Click += (_, _) =>
        {
            // Refreshes only with edit permission, exactly one selected item, and page support;
            // the selection's first entry is sent to the page.
            if (Allowed(Command.EditProperties) && _selection.Count == 1 && HasPageFunction("refreshLegend"))
            {
                _ = Call("refreshLegend", [_selection[0]]);
            }
        };
    }

    /// <summary>Shows a legend's own rows while one is selected, else hides them.</summary>
    private void ShowLegendRows(JsonObject? legend, bool editable, bool locked)
    {
        foreach (var control in new WinForms.Control[] { _legendTitleBox, _legendGroupBox, _legendScopeBox, _legendColumnsRow, _legendFontUpDown, _legendLiveBox })
        {
            // Every legend row is shown or hidden together, depending on whether a legend is
            // selected.
            ShowRow(control, legend != null);
        }
        // The refresh button also needs Legends.CanRefresh and the page's refreshLegend function.
        ShowRow(_legendRefreshButton, legend != null && Legends.CanRefresh(legend, editable) && HasPageFunction("refreshLegend"));
        if (legend == null)
        {
            return;
        }
        // Hides, for revision schedules, the rows that were just shown above.
        if (Legends.IsRevisionSchedule(legend))
        {
            // A schedule has no group or scope: it lists the whole issued set.
            foreach (var control in new WinForms.Control[] { _legendGroupBox, _legendScopeBox, _legendColumnsRow })
            {
                ShowRow(control, false);
            }
        }
        // These assignments raise the handlers wired in BuildLegendRows, which send nothing while
        // _syncingInspector is set. EditLegend also drops patches that match the legend.
        _legendTitleBox.Text = Legends.TitleOf(legend);
        _legendGroupBox.SelectedIndex = Legends.GroupOf(legend);
        _legendScopeBox.SelectedIndex = Legends.ScopeOf(legend);
        var columns = Legends.ColumnsOf(legend);
        foreach (var box in _legendColumnBoxes)
        {
            box.Checked = columns.Contains((string)box.Tag);
        }
        _legendFontUpDown.Value = (decimal)Legends.FontSizeOf(legend);
        _legendLiveBox.Checked = Legends.IsLive(legend);
        _legendTitleBox.ReadOnly = !editable;
        // With edit rights but locked, the title box is disabled. Without edit rights it stays
        // enabled but read-only. With edit rights and unlocked, it is fully editable.
        _legendTitleBox.Enabled = !locked || !editable;
        bool writable = editable && !locked;
        foreach (var control in new WinForms.Control[] { _legendGroupBox, _legendScopeBox, _legendFontUpDown, _legendLiveBox, _legendRefreshButton })
        {
            control.Enabled = writable;
        }
        foreach (var box in _legendColumnBoxes)
        {
            box.Enabled = writable;
        }
    }

    /// <summary>The selected markup, when it is a legend.</summary>
    private JsonObject? SelectedLegend()
    {
        // Only a single selection whose SelectedMarkups holds exactly one non-null markup is
        // looked at. Legends.Definition decides whether that markup is a legend.
        var markups = _selection.Count == 1 ? SelectedMarkups() : null;
        return markups is { Count: 1 } && markups[0] is { } markup ? Legends.Definition(markup) : null;
    }

    /// <summary>Commits the legend title once per edit, not per keystroke.</summary>
    private void CommitLegendTitle()
    {
        if (!_syncingInspector)
        {
            EditLegend(Legends.TitlePatch(_legendTitleBox.Text));
        }
    }

    private void CommitLegendColumns()
    {
        // Sends the ticked keys in box order, which follows Legends.Columns.
        EditLegend(Legends.ColumnsPatch(_legendColumnBoxes.Where((b) => b.Checked).Select((b) => (string)b.Tag)));
    }

    /// <summary>One patch onto the selected legend's definition, as one undoable edit.</summary>
    private void EditLegend(JsonObject patch)
    {
        // Drops the patch while the inspector is syncing, without edit permission, when no single
        // legend is selected, or when the patch changes nothing.
        if (_syncingInspector || !Allowed(Command.EditProperties) || SelectedLegend() is not { } legend || Legends.Unchanged(legend, patch))
        {
            return;
        }
        // Runs as one asynchronous markup edit over the selection, which holds the single legend
        // here.
        _ = EditMarkupsAsync(_selection, (markup) => Legends.Edit(markup, patch));
    }

    /// <summary>The buy item, the key entry and the deactivate item: the Help menu's licence commands.</summary>
    private WinForms.ToolStripItem[] BuildLicenseItems(WinForms.ToolStripMenuItem help)
    {
        var buy = new WinForms.ToolStripMenuItem("&Buy JalneTro…", null, (_, _) => UpgradePrompt.OpenBuy("menu"));
        var enterKey = new WinForms.ToolStripMenuItem("&Enter License Key…", null, (_, _) => PromptForLicenceKey());
        var deactivate = new WinForms.ToolStripMenuItem("&Deactivate This Device…", null, (_, _) => DeactivateThisDevice());
        var activate = new WinForms.ToolStripMenuItem("JalneTro &License…", null, (_, _) => ShowLicenseDialog());
        // The licence items are synced once at build and again each time the Help menu opens, so
        // their state reflects the licence at that moment; the licence dialog item is not synced.
        SyncLicenceItems();
        help.DropDownOpening += (_, _) => SyncLicenceItems();
        return [buy, enterKey, deactivate, activate];

        void SyncLicenceItems() => SyncLicenceMenu(buy, enterKey, deactivate);
    }

    /// <summary>Asks the open page whether it has links and spaces before either is offered.</summary>
    private async Task DetectLinkFeaturesAsync()
    {
        // Clears the link and space state left from the previous page before detecting again.
        _selectedLink = null;
        _linkHover = "";
        _linkDraft = null;
        ResetSpaces();
        // The page returns a JSON array of two booleans (the !! forces each to true or false).
        // ExecAsync's result is a JSON-encoded string, so it is decoded before Links.ParseDetect
        // reads it.
        var (links, spaces) = Links.ParseDetect(Js.DecodeString(await ExecAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.links && typeof window.allelin.links.add === 'function'), " +
            "!!(window.allelin && window.allelin.spaces && typeof window.allelin.spaces.add === 'function')])")));
        // Support is recorded as page functions, so later HasPageFunction("links.add") and
        // ("spaces.add") checks gate the features.
        if (links)
        {
            _pageFunctions.Add("links.add");
        }
        if (spaces)
        {
            _pageFunctions.Add("spaces.add");
        }
        ApplyLinkVisibility();
    }

    /// <summary>Draws the page's links and spaces, or leaves them switched off.</summary>
    private void ApplyLinkVisibility()
    {
        // Menu marks follow the settings even before the page is ready.
        if (_showLinksMenuItem != null)
        {
            _showLinksMenuItem.Checked = AppSettings.ShowLinks;
        }
        if (_showSpacesMenuItem != null)
        {
            _showSpacesMenuItem.Checked = AppSettings.ShowSpaces;
        }
        // Visibility scripts are sent only once _ready is set, and only for features the page was
        // found to support.
        if (!_ready)
        {
            return;
        }
        if (HasPageFunction("links.add"))
        {
            _ = ExecAsync(Links.SetVisibleScript(AppSettings.ShowLinks));
        }
        if (HasPageFunction("spaces.add"))
        {
            _ = ExecAsync(Spaces.SetVisibleScript(AppSettings.ShowSpaces));
        }
    }

    /// <summary>
    /// Links are offered only with an open document whose page supports adding links.
    /// </summary>
    private bool LinksAvailable => _docId != null && HasPageFunction("links.add");

    private void AddLinkToolItems(WinForms.ToolStripMenuItem tools)
    {
        tools.DropDownItems.Add(new WinForms.ToolStripSeparator());
        // Adds a menu item for each of the link and space tools, using the data from Tools.Find.
        foreach (string name in new[] { "link", "space" })
        {
            var info = Tools.Find(name);
            string tool = info.Name;
            var item = Doc(Item(info.MenuText, WinForms.Keys.None, (_, _) => SelectTool(tool, false)));
            // The key is only shown as text: the item is created with Keys.None, so the menu does
            // not bind it as a shortcut.
            item.ShortcutKeyDisplayString = info.Key;
            // Registered by tool name, so tool-selection code can find this item.
            _toolMenuItems[tool] = item;
            tools.DropDownItems.Add(item);
        }
    }

    private void AddLinkViewItems(WinForms.ToolStripMenuItem view)
    {
        _showLinksMenuItem = Doc(Item("Show Lin&ks", WinForms.Keys.None, (_, _) => AppSettings.ShowLinks = !AppSettings.ShowLinks));
        _showSpacesMenuItem = Doc(Item("Show Spa&ces", WinForms.Keys.None, (_, _) => AppSettings.ShowSpaces = !AppSettings.ShowSpaces));
        _showLinksMenuItem.Checked = AppSettings.ShowLinks;
        _showSpacesMenuItem.Checked = AppSettings.ShowSpaces;
        // Inserts both items directly after Show Markups. If that item is missing, IndexOf returns
        // -1 and they go to the top.
        int at = view.DropDownItems.IndexOf(_showMarkupsMenuItem) + 1;
        view.DropDownItems.Insert(at, _showLinksMenuItem);
        view.DropDownItems.Insert(at + 1, _showSpacesMenuItem);
    }

    private void AddLinkMarkupItem(WinForms.ToolStripMenuItem markups)
    {
        _addLinkMenuItem = Item("Add L&ink to Markup…", WinForms.Keys.None, (_, _) => AddLinkToSelectedMarkup())
            .Gate(Command.AddLink);
        // Places the item just after the cut-out item, and at the top if that item is missing.
        markups.DropDownItems.Insert(markups.DropDownItems.IndexOf(_cutOutMenuItem) + 1, _addLinkMenuItem);
    }
}
