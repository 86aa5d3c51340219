using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Allelin;


// --- ListMarkup: the Markups List panel -----------------------------------------------------
internal sealed partial class MainForm
{
    // The drawing objects the list's own widgets share. Fonts are GDI handles, so they are
    // created once and drop with the window.
    private void BuildMarkupsList()
    {
        _rowFont = new Font("Segoe UI", 8.25f);
        _rowTitleFont = new Font("Segoe UI Semibold", 8.25f);
        _rowSmallFont = new Font("Segoe UI", 7.5f);
        FormClosed += (_, _) =>
        {
            _rowFont.Dispose();
            _rowTitleFont.Dispose();
            _rowSmallFont.Dispose();
            _listTips.Dispose();
        };
        // One editor box in its own row between the heading and the rows. Filtering each
        // keystroke could lag behind on a long list, so the text settles first and filters
        // once the user pauses.
        _filterBox.TextChanged += (_, _) => { _filterTimer.Stop(); _filterTimer.Start(); };
        _filterTimer.Tick += (_, _) => { _filterTimer.Stop(); RefreshList(); };
        FieldSkin.Attach(_filterBox, FormGridStyle.Pane);
        _filterRow.Height = LogicalToDeviceUnits((int)FormGridStyle.Pane.FieldHeight + 6);
        _filterRow.Padding = new Padding(ListEdge, 0, ListEdge, LogicalToDeviceUnits(6));
        _filterRow.Controls.Add(_filterBox);
        // ONE icon on the markup list's own caption; sort, group and everything else on its
        // menu.
        _listMenuButton = new FlatPullDownButton(FlatPullDownButton.GlyphKind.More)
        {
            Text = "⋯",
            ToolTipText = "Sort, group, custom columns, export",
            AutoToolTip = false,
            AccessibleName = "Markups List actions",
        };
        foreach (var (sort, label) in MarkupList.Sorts)
        {
            var item = new ToolStripMenuItem(label, null, (_, _) => SetListSort(sort));
            _sortItems.Add((item, sort));
            _listMenuButton.DropDownItems.Add(item);
        }
        _listMenuButton.DropDownItems.Add(new ToolStripSeparator());
        _listMenuButton.DropDownItems.Add(_groupHeadersItem = new ToolStripMenuItem(
            "Show Group Headers", null, (_, _) => ToggleGroupHeaders())
        { ToolTipText = "Sorted by subject, sheet, author, status, revision or space, list the markups in groups with their totals" });
        AddHistoryListItems(_listMenuButton);
        _listMenuButton.DropDownItems.Add(new ToolStripSeparator());
        _customColumnsItem = new ToolStripMenuItem("Custom &Columns…", null, (_, _) => ManageColumns());
        _exportCsvItem = new ToolStripMenuItem("&Export CSV…", null, (_, _) => ExportCsv());
        _listMenuButton.DropDownItems.Add(_customColumnsItem);
        _listMenuButton.DropDownItems.Add(_exportCsvItem);
        _listMenuButton.DropDownItems.Add(BuildExcelListItem());
        AddDetachListMoreItem(_listMenuButton);
        // The menu's items show their tooltips.
        ((ToolStrip)_listMenuButton.DropDown).ShowItemToolTips = true;
        AddListScopeItems();
        AddListViewItems(_listMenuButton);
        _listMenuButton.DropDownOpening += (_, _) => UpdateListCommands();
        // One slim toolbar owns the list area end to end and carries the caption and the
        // commands. On a narrow panel the filter moves in beside them.
        _listBar.Renderer = Chrome.Renderer;
        _listCaption.Font = Chrome.CaptionFont;
        _listBar.Items.AddRange(new ToolStripItem[] { _listCaption, _listMenuButton });
        AddListFilterButton();
        _listPanel.Resize += (_, _) => UpdateFilterPlacement();
        _listBar.SizeChanged += (_, _) => UpdateFilterPlacement();
        FormClosed += (_, _) =>
        {
            if (_filterInline) MoveFilter(false);
            _inlineFilterHost?.Dispose();
        };

        _markupList.MeasureItem += OnMeasureListItem;
        _markupList.IsHeader = i => i >= 0 && i < _list.Items.Count && _list.Items[i].IsHeader;
        _markupList.DrawItem += DrawListItem;
        _markupList.HeaderClicked += OnHeaderClicked;
        _markupList.SelectedIndexChanged += (_, _) => { if (!_syncingList) OnListSelectionChanged(); };
        _markupList.MouseDoubleClick += (_, e) =>
        {
            var index = _markupList.IndexFromPoint(e.Location);
            if (e.Button == MouseButtons.Left && RowAt(index) is { } row) EditMarkup(row);
        };
        _markupList.MouseMove += (_, e) => ShowListTip(e.Location);
        _markupList.MouseLeave += (_, _) => ShowListTip(null);
        _markupList.KeyDown += (_, e) =>
        {
            if (e.KeyData == Keys.Delete)
            {
                e.Handled = e.SuppressKeyPress = true;
                DeleteListSelection();
            }
            else if (e.KeyData == Keys.Enter)
            {
                e.Handled = e.SuppressKeyPress = true;
                RevealListSelection();
            }
            else if (e.KeyData == Keys.F2
                     && RowAt(_markupList.SelectedIndices.Count > 0 ? _markupList.SelectedIndices[0] : -1) is { } name)
            {
                e.Handled = e.SuppressKeyPress = true;
                EditMarkup(name);
            }
        };
        _markupList.DpiChangedAfterParent += (_, _) => FillList();
        // Height is set in logical pixels on a form created at the monitor's DPI, so the
        // band stays one row tall on a 4K screen too.
        _listTotals.Height = LogicalToDeviceUnits(22);
        _listTotals.Padding = new Padding(LogicalToDeviceUnits(10), 0, LogicalToDeviceUnits(10), 0);
        _listTotals.Paint += (_, e) =>
        {
            using var pen = new Pen(Chrome.BorderSubtle);
            e.Graphics.DrawLine(pen, 0, 0, _listTotals.Width, 0);
        };
        _listTips.SetToolTip(_listTotals, "Totals of the measurements listed: filter the list to total a subject or a sheet");
        _listTotals.Resize += (_, _) => FitTotals();
        _markupList.Controls.Add(_listEmpty);
        _markupList.Resize += (_, _) => UpdateListEmptyState();
        // Dock order, last to first: the filter row takes the space between the heading and
        // the list, the heading takes the top, the totals band takes the bottom.
        _listPanel.Controls.Add(_markupList);
        _listPanel.Controls.Add(_listTotals);
        _listPanel.Controls.Add(_filterRow);
        _listPanel.Controls.Add(_listBar);
    }

    // The empty-state layer: shown only when there is nothing to list, and always on top.
    private void UpdateListEmptyState()
    {
        if (IsDisposed) return;
        var total = ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters);
        var state = MarkupList.EmptyState(_list.Items.Count, total,
            _listScope == ListScope.Set, _model.Loading.HasValue || _setLoading.HasValue);
        if (state is not var (heading, detail)) { _listEmpty.Visible = false; return; }
        var draw = total == 0 && _listScope != ListScope.Set && Edition.IsPro && _ready && _docId != null;
        _listEmpty.Show(heading, detail,
            draw ? MarkupList.EmptyAction : null,
            draw ? () => SelectTool("rect") : null);
        _listEmpty.Place(_markupList.ClientSize);
        _listEmpty.Visible = true;
        _listEmpty.BringToFront();
    }

    // The filter moves inline beside the commands while the panel is narrow.
    private void UpdateFilterPlacement()
    {
        if (IsDisposed || _listPanel.Width <= 0) return;
        var inline = RightColumnRules.FilterInline(Logical(_listPanel.Width));
        if (inline != _filterInline) MoveFilter(inline);
        if (_filterInline) SizeInlineFilter();
    }

    // One control, two hosts; its text, caret and selection travel with it. Focus is given
    // back when it was in the filter: the control being removed and re-added would otherwise
    // lose it.
    private void MoveFilter(bool inline)
    {
        var focused = _filterBox.Focused;
        var caret = _filterBox.SelectionStart;
        var length = _filterBox.SelectionLength;
        _filterInline = inline;
        if (inline)
        {
            _filterRow.Controls.Remove(_filterBox);
            _filterRow.Visible = false;
            _filterBox.Dock = DockStyle.None;
            _inlineFilterHost ??= new ToolStripControlHost(_filterBox)
            {
                AutoSize = false,
                Margin = new Padding(LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(6), 0),
                AccessibleName = "Filter markups",
            };
            _listBar.Items.Insert(1, _inlineFilterHost);
            SizeInlineFilter();
        }
        else
        {
            if (_inlineFilterHost != null) _listBar.Items.Remove(_inlineFilterHost);
            _filterBox.Dock = DockStyle.Fill;
            _filterRow.Controls.Add(_filterBox);
            _filterRow.Visible = true;
        }
        if (focused)
        {
            _filterBox.Focus();
            _filterBox.Select(caret, length);
        }
    }

    // The editor takes what the commands leave: caption, menu and filter button, the bar's
    // padding, and the pin button while it shares the bar. The box keeps a minimum width.
    private void SizeInlineFilter()
    {
        if (_inlineFilterHost == null) return;
        if (!_filterInline) return;
        var commands = _listCaption.GetPreferredSize(Size.Empty).Width + _listCaption.Margin.Horizontal
            + _listMenuButton.GetPreferredSize(Size.Empty).Width + _listMenuButton.Margin.Horizontal
            + _listFilterButton.GetPreferredSize(Size.Empty).Width + _listFilterButton.Margin.Horizontal
            + _inlineFilterHost.Margin.Horizontal + _listBar.Padding.Horizontal
            + (_rightPin.Visible && !ColumnHasProperties && ColumnHasList
                ? LogicalToDeviceUnits(ToolButtonSize) : 0);
        var width = Math.Max(LogicalToDeviceUnits(80), _listBar.ClientSize.Width - commands - LogicalToDeviceUnits(4));
        _inlineFilterHost.Size = new Size(width,
            Math.Max(_filterBox.PreferredHeight, LogicalToDeviceUnits(22)));
    }

    // Group headers take a fixed height; rows follow the row-pitch setting.
    private void OnMeasureListItem(object sender, MeasureItemEventArgs e)
    {
        var header = e.Index >= 0 && e.Index < _list.Items.Count && _list.Items[e.Index].IsHeader;
        e.ItemHeight = LogicalToDeviceUnits((int)(header
            ? 24d
            : RightColumnRules.ListRowHeight(AppSettings.RowPitch)));
    }

    // Recolours the list panel for the active theme and repaints it.
    private void ApplyListChrome()
    {
        _listPanel.BackColor = Chrome.Canvas;
        _listBar.BackColor = Chrome.Canvas;
        _listBar.ForeColor = Chrome.Text;
        _listCaption.ForeColor = Chrome.TextFaint;
        _listMenuButton.ForeColor = Chrome.TextMuted;
        if (_listFilterButton != null) _listFilterButton.ForeColor = Chrome.TextMuted;
        _filterRow.BackColor = Chrome.Canvas;
        _filterBox.BackColor = Chrome.Surface;
        _filterBox.ForeColor = Chrome.Text;
        _markupList.BackColor = Chrome.Canvas;
        _markupList.ForeColor = Chrome.Text;
        _listTotals.BackColor = Chrome.Canvas;
        _listTotals.ForeColor = Chrome.TextMuted;
        _markupList.Invalidate();
    }

    // --- ListMarkup: configurable views, saved, renamed, reset and deleted by name -----------

    private void SaveListView(string name)
    {
        var views = ListViews.Save(ListViews.Stored, name, CaptureListArrangement());
        ListViews.Stored = views;
        AppSettings.ListView = ListViews.Find(views, name)?.Name ?? name;
    }

    // Built-in names are fixed; a taken name is refused.
    private bool RenameListView(string name)
    {
        var newName = InputDialog.Ask(this, "Rename View", ListViewText.RenamePrompt(name), name);
        if (newName == null) return false;
        var renamed = ListViews.Rename(ListViews.Stored, name, newName);
        if (renamed == null)
        {
            Alert.Show(this, "That name is taken, or belongs to a built-in view.",
                "Rename View", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        ListViews.Stored = renamed;
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase))
            AppSettings.ListView = ListViews.CleanName(newName);
        return true;
    }

    // The built-ins come back on Reset, not on Delete.
    private bool DeleteListView(string name)
    {
        if (Alert.Show(this, ListViewText.DeleteTitle(name)
                             + "\n\nThe list stays as it is; only the saved view goes.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return false;
        ListViews.Stored = ListViews.Delete(ListViews.Stored, name);
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase))
            AppSettings.ListView = "";
        return true;
    }

    // Resetting the view being viewed puts its built-in arrangement back on.
    private void ResetListView(string name)
    {
        ListViews.Stored = ListViews.Reset(ListViews.Stored, name);
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase)
            && ListViews.Builtin(name) is { } builtin)
            ApplyListView(builtin);
    }

    // One dialog for the stored views: apply, rename, delete and reset by name.
    private void ManageListViews()
    {
        using var dialog = new SheetForm
        {
            Text = "Markups List Views",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(LogicalToDeviceUnits(460), LogicalToDeviceUnits(300)),
        };
        var intro = new Label
        {
            Text = "Built-in views can be changed (save over them) and reset; your own can be renamed and deleted.",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = LogicalToDeviceUnits(36),
        };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Views" };
        var detail = new Label
        {
            Dock = DockStyle.Bottom,
            AutoSize = false,
            Height = LogicalToDeviceUnits(36),
            ForeColor = Chrome.TextMuted,
            AutoEllipsis = true,
        };
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
        };
        var done = new Button { Text = "Done", DialogResult = DialogResult.OK, AutoSize = true };
        var apply = new Button { Text = "Apply", AutoSize = true };
        var rename = new Button { Text = "Rename…", AutoSize = true };
        var delete = new Button { Text = "Delete", AutoSize = true };
        var reset = new Button { Text = "Reset", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { done, apply, reset, delete, rename });
        dialog.Controls.Add(list);
        dialog.Controls.Add(detail);
        dialog.Controls.Add(buttons);
        dialog.Controls.Add(intro);
        dialog.AcceptButton = done;
        dialog.CancelButton = done;
        var views = new List<SavedListView>();
        list.SelectedIndexChanged += (_, _) => UpdateButtons();
        apply.Click += (_, _) =>
        {
            if (Selected() is { } view) ApplyListView(view);
        };
        rename.Click += (_, _) =>
        {
            if (Selected() is { } view && RenameListView(view.Name)) { Fill(CurrentListView()); UpdateButtons(); }
        };
        delete.Click += (_, _) =>
        {
            if (Selected() is { } view && DeleteListView(view.Name)) { Fill(CurrentListView()); UpdateButtons(); }
        };
        reset.Click += (_, _) =>
        {
            if (Selected() is not { } view) return;
            ResetListView(view.Name);
            Fill(view);
            UpdateButtons();
        };
        Fill(CurrentListView());
        UpdateButtons();
        dialog.ShowDialog(this);

        SavedListView? Selected() =>
            list.SelectedIndex >= 0 && list.SelectedIndex < views.Count ? views[list.SelectedIndex] : null;

        void Fill(SavedListView? select)
        {
            views = ListViews.Effective(ListViews.Stored).ToList();
            list.Items.Clear();
            foreach (var view in views) list.Items.Add(view.Name);
            var index = select == null ? -1
                : views.FindIndex(v => string.Equals(v.Name, select.Name, StringComparison.OrdinalIgnoreCase));
            list.SelectedIndex = index >= 0 ? index : views.Count > 0 ? 0 : -1;
        }

        void UpdateButtons()
        {
            var view = Selected();
            var builtIn = view != null && ListViews.Builtin(view.Name) != null;
            apply.Enabled = view != null;
            rename.Enabled = view != null && !builtIn;
            delete.Enabled = view != null && !builtIn;
            reset.Enabled = builtIn;
            detail.Text = view?.Name ?? "";
        }
    }

    // --- ListMarkup: rebuilding the list, its patching, selection and totals --------------------

    private bool ListHidden =>
        !_listShown || !AppSettings.ListDetached && (!RightHostShown || PanelCollapsed(false));

    private void RefreshList(bool force = false, ModelDelta? change = null)
    {
        // A hidden list is left alone unless forced or the table shows it.
        if (ListHidden && !force && !_tableShown) return;
        var culture = CultureInfo.CurrentCulture;
        if (DeferSetList(change)) return;
        if (change is { InPlace: true } && PatchList(change, culture))
        {
            RefreshTables();
            return;
        }
        var (all, columns) = ListSource();
        (all, columns) = HistoryList(all, columns);
        all = ListViewRows(all);
        _columns = columns;
        if (!string.Equals(_listPath, _path, StringComparison.Ordinal))
        {
            _list.ResetCollapsed();
            _listPath = _path;
        }
        _listShowSheet = SheetCount > 1 || all.Select(r => r.Page).Distinct().Skip(1).Any();
        _list.Update(all, _filterBox.Text, _columns, culture);
        FillList();
        _listCaption.Text = Theme.Caption(HistoryCaption(ListCaptionText(
            ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters), culture)));
        UpdateListFilterButton();
        UpdateListEmptyState();
        SizeInlineFilter();
        UpdateListCommands();
        RefreshTotalsAsync();
        RefreshTables();
    }

    // Changed rows are patched in place where the list allows it; anything else rebuilds.
    private bool PatchList(ModelDelta change, CultureInfo culture)
    {
        // Only the default scope, unfiltered by row filters, is patched in place.
        if (_listScope != default(ListScope) || ChangedSince != null || _viewFilters.HasRowFilters
            || !string.Equals(_listPath, _path, StringComparison.Ordinal)
            || _list.All.Count == 0) return false;
        var fresh = new Dictionary<string, MarkupRow?>(change.Changed.Count, StringComparer.Ordinal);
        foreach (var id in change.Changed)
        {
            if (_model.Find(id) is not { } node) return false;
            fresh[id] = SetListing.Listed(node) ? MarkupTable.Row(node, _model) : null;
        }
        var patch = _list.Patch(fresh, culture);
        if (patch is null) return false;
        foreach (var i in patch.Items)
        {
            if (i >= _markupList.Items.Count || _markupList.Items[i] is not ListEntry entry) continue;
            entry.Item = _list.Items[i];
            entry.Text = EntryText(entry.Item, culture);
            _markupList.Invalidate(_markupList.GetItemRectangle(i));
        }
        if (patch.Totals) RefreshTotalsAsync();
        UpdateListCommands();
        return true;
    }

    // Selection is kept across rebuilds, matched by row key, and the scroll position with it.
    private void FillList()
    {
        var wanted = new HashSet<string>(SelectedListRows().Select(r => r.Key), StringComparer.Ordinal);
        var scroll = _markupList.TopIndex;
        var culture = CultureInfo.CurrentCulture;
        _syncingList = true;
        _markupList.BeginUpdate();
        try
        {
            _markupList.Items.Clear();
            _markupList.Items.AddRange(_list.Items.Select(i => (object)new ListEntry(i, EntryText(i, culture))).ToArray());
            if (_markupList.Items.Count > 0)
                _markupList.TopIndex = Math.Min(Math.Max(0, scroll), _markupList.Items.Count - 1);
            for (var i = 0; i < _list.Items.Count; i++)
                if (_list.Items[i].Row is { } row && wanted.Contains(row.Key)) _markupList.SetSelected(i, true);
        }
        finally { _markupList.EndUpdate(); _syncingList = false; }
    }

    // One list item's own text: a row joins its title, detail and trailing parts; a header
    // says what it groups and how many it holds.
    private string EntryText(MarkupListItem item, CultureInfo culture)
    {
        if (item.Row is { } row)
            return string.Join(", ", new[] { MarkupList.Title(row), MarkupList.Detail(row, _columns), MarkupList.Trailing(row, _listShowSheet) }
                .Where(s => s.Length > 0));
        var group = _list.Groups[item.Group];
        return group.Title + ", " + MeasureTotals.CountText(group.Count);
    }

    private MarkupRow? RowAt(int index) => index < 0 || index >= _list.Items.Count ? null : _list.Items[index].Row;

    // Ids of the selected rows, in list order.
    private List<string> SelectedListIds() =>
        _markupList.SelectedIndices.Cast<int>().OrderBy(i => i).Select(RowAt).OfType<MarkupRow>().Select(r => r.Id).ToList();

    private void SetListSort(string sort)
    {
        _list.SetSort(sort);
        RefreshList(force: true);
    }

    private void ToggleGroupHeaders()
    {
        _list.ShowGroups = !_list.ShowGroups;
        AppSettings.ListGroupHeaders = _list.ShowGroups;
        RefreshList(force: true);
    }

    // --- ListMarkup: totals ------------------------------------------------

    // The version stops two reads from painting in the wrong order.
    private async Task RefreshTotalsAsync()
    {
        var version = ++_totalsVersion;
        if (_model.Loading.HasValue) { ShowTotals(); return; }
        var request = HasPageFunction("totals") && _docId != null ? _list.TotalsRequest() : null;
        if (request is null) { _list.ClearTotals(); ShowTotals(); return; }
        var totals = await BatchTotalsAsync(request.Sets);
        if (IsDisposed || version != _totalsVersion || totals is null) return;
        _list.ApplyTotals(request, totals);
        ShowTotals();
    }

    // One script call totals every set at once.
    private async Task<List<List<MeasureTotal>>?> BatchTotalsAsync(IReadOnlyList<IReadOnlyList<string>> sets) =>
        MeasureTotals.ParseBatch(Js.DecodeString(await ExecAsync(ListTotalsScript(sets))), sets.Count);

    private void ShowTotals()
    {
        var standard = _model.LoadingText ?? MeasureTotals.Line(_list.Totals);
        _listTotals.Text = standard;
        _listTotals.Visible = standard.Length > 0;
        FitTotals();
        UpdateListEmptyState();
        _markupList.Invalidate();
    }
}
