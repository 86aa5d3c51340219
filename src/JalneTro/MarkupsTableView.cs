using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The table of markups as a real, virtualised DataGridView. It only realises the rows on screen, so
/// a thousand-markup list scrolls as smoothly as twenty. Rows are served through CellValueNeeded,
/// never copied into the grid, so re-sorting or re-filtering is just a swap of the backing list.
///
/// Columns are created and arranged here only. Which ones exist, their order, width, visibility and
/// the filters live in <see cref="MarkupsTableState"/>.
/// </summary>
internal sealed class MarkupsTableView : Panel
{
    readonly MarkupsTableState _state;
    readonly DataGridView _grid;
    readonly Panel _filterRow;
    readonly Dictionary<string, TextBox> _filters = new(StringComparer.Ordinal);
    readonly System.Windows.Forms.Timer _filterTimer;
    readonly EmptyStateNote _empty;
    readonly ContextMenuStrip _headerMenu;
    readonly ToolTip _tips;

    IReadOnlyList<MarkupRow> _all = Array.Empty<MarkupRow>();
    List<MarkupRow> _rows = new();
    List<MarkupsTableColumn> _available = MarkupsTable.FixedColumns.ToList();
    List<string> _built = new();
    /// <summary>True while the grid is being driven programmatically, so no event reads it back.</summary>
    bool _applying;
    bool _orderQueued;
    string? _menuColumn;
    string _rowsKey = "";

    /// <summary>Asked on a double-click whether the cell is edited in place rather than jumping to
    /// the markup.</summary>
    public Func<MarkupRow, string, bool>? EditsInPlace;

    /// <summary>The cell being edited, with its value when the edit began, so a push that has not
    /// changed it is not taken for a decision. Saved back through CommentEdited.</summary>
    (MarkupRow Row, string Original)? _editing;
    /// <summary>Rows that arrived while a cell was open, applied once it closes.</summary>
    (IReadOnlyList<MarkupRow> Rows, IReadOnlyList<MarkupColumn> Columns)? _pendingRows;

    /// <summary>The status of these rows is to be edited, with the screen point to open the editor at.</summary>
    public event Action<IReadOnlyList<MarkupRow>, Point>? StatusEditRequested;

    public event Action<MarkupRow, string>? CommentEdited;

    /// <summary>The markups to highlight on the page, in display order.</summary>
    public event Action<IReadOnlyList<MarkupRow>>? RowsChosen;

    /// <summary>Double-click or F2: jump to the markup.</summary>
    public event Action<MarkupRow>? RowActivated;

    /// <summary>Delete over the selection. The host owns confirmation, because choosing rows never deletes them.</summary>
    public event Action<IReadOnlyList<MarkupRow>>? DeleteRequested;

    /// <summary>The rows the grid is showing may have changed, so whoever summarises them should recount.</summary>
    public event Action? RowsChanged;

    public int ShownCount => _rows.Count;
    public int TotalCount => _all.Count;

    /// <summary>Right-click, the Apps key or Shift+F10 over the selection: the row actions, with the
    /// screen point to show them at.</summary>
    public event Action<IReadOnlyList<MarkupRow>, System.Drawing.Point>? RowMenuRequested;

    public MarkupsTableView(MarkupsTableState state)
    {
        _state = state;
        AccessibleName = "Markups table";
        AccessibleRole = AccessibleRole.Table;

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            VirtualMode = true,
            // Cells take an edit only where this is asked. The host decides per cell from
            // EditsInPlace.
            ReadOnly = false,
            EditMode = DataGridViewEditMode.EditProgrammatically,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            AllowUserToOrderColumns = true,
            AllowUserToResizeColumns = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoGenerateColumns = false,
            BorderStyle = BorderStyle.None,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            StandardTab = true,
            AccessibleName = "Markups table"
        };
        _filterRow = new Panel { Dock = DockStyle.Top, AccessibleName = "Column filters",
            AccessibleRole = AccessibleRole.Grouping };
        // Virtual mode keeps no data of its own, so every cell is read from the backing list on demand.
        _grid.CellValueNeeded += (_, e) =>
        {
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count || e.ColumnIndex < 0) return;
            e.Value = MarkupsTable.CellText(_rows[e.RowIndex], _grid.Columns[e.ColumnIndex].Name,
                System.Globalization.CultureInfo.CurrentCulture, _available);
        };
        _grid.CellPainting += PaintSwatch;
        // A selected row keeps its own fill instead of taking a system blue, which would read as a
        // special state unrelated to row status.
        _grid.CellFormatting += (_, e) =>
        {
            if (e.CellStyle is null) return;
            e.CellStyle.SelectionBackColor = Chrome.Hex(MarkupsTableColors.SelectedBack(Chrome.Palette));
            e.CellStyle.SelectionForeColor = Chrome.Hex(MarkupsTableColors.SelectedText(Chrome.Palette));
        };

        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex < 0) return;
            string id = _grid.Columns[e.ColumnIndex].Name;
            if (e.Button == MouseButtons.Left) _state.Set(MarkupsTable.NextSort(_state.Layout, id));
            else if (e.Button == MouseButtons.Right) ShowHeaderMenu(id, _grid.PointToClient(Cursor.Position));
        };
        // Right-clicking empty header space still opens the menu, so columns can be controlled when
        // every one is visible.
        _grid.MouseUp += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.Y >= _grid.ColumnHeadersHeight) return;
            if (_grid.HitTest(e.X, e.Y).ColumnIndex >= 0) return;
            ShowHeaderMenu(null, e.Location);
        };
        _grid.ColumnWidthChanged += (_, e) =>
        {
            LayoutFilters();
            if (_applying) return;
            _state.Set(MarkupsTable.WithWidth(_state.Layout, e.Column.Name, Logical(e.Column.Width)));
        };
        _grid.ColumnDisplayIndexChanged += (_, _) =>
        {
            if (_applying || _orderQueued || !IsHandleCreated) return;
            // Coalesced. Indexes can be set more than once while the grid rearranges itself, so the
            // order is read back once it has settled.
            _orderQueued = true;
            BeginInvoke(() =>
            {
                _orderQueued = false;
                if (IsDisposed) return;
                _state.Set(MarkupsTable.WithOrder(_state.Layout,
                    _grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToList()));
            });
        };
        _grid.Scroll += (_, e) => { if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll) LayoutFilters(); };

        _grid.SelectionChanged += (_, _) =>
        {
            if (_applying) return;
            var chosen = SelectedRows;
            if (chosen.Count > 0) RowsChosen?.Invoke(chosen);
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
            var markup = _rows[e.RowIndex];
            var column = e.ColumnIndex >= 0 ? _grid.Columns[e.ColumnIndex].Name : "";
            if (EditsInPlace?.Invoke(markup, column) == true)
            {
                if (column == "comments")
                {
                    BeginCommentEdit(e.RowIndex, e.ColumnIndex);
                    return;
                }
                if (column == "status")
                {
                    var cell = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, cutOverflow: false);
                    StatusEditRequested?.Invoke(_grid.Rows[e.RowIndex].Selected ? SelectedRows : new[] { markup },
                        _grid.PointToScreen(new Point(cell.Left, cell.Bottom)));
                    return;
                }
            }
            RowActivated?.Invoke(markup);
        };

        // The right-click menu applies to the selection, so the clicked row joins it first.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= _rows.Count || e.ColumnIndex < 0) return;
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            if (!_grid.Rows[e.RowIndex].Selected)
            {
                _grid.ClearSelection();
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
        };
        _grid.CellMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.RowIndex >= _rows.Count) return;
            var chosen = SelectedRows;
            if (chosen.Count > 0) RowMenuRequested?.Invoke(chosen, Cursor.Position);
        };
        // Only a comment edit opened through BeginCommentEdit is let through.
        _grid.CellBeginEdit += (_, e) =>
        {
            if (_editing is null || e.ColumnIndex < 0
                || _grid.Columns[e.ColumnIndex].Name != "comments") e.Cancel = true;
        };
        _grid.CellValuePushed += (_, e) =>
        {
            if (_editing is not var (markup, original)) return;
            // Line breaks are stored as "\n", so the text is normalised before it is compared and saved.
            string text = ((e.Value as string) ?? "").Replace("\r\n", "\n");
            if (text != original) CommentEdited?.Invoke(markup, text);
        };
        _grid.CellEndEdit += (_, _) =>
        {
            _editing = null;
            // Rows that arrived while the cell was open are applied now.
            if (_pendingRows is { } pending)
            {
                _pendingRows = null;
                BeginInvoke(() => { if (!IsDisposed) SetRows(pending.Rows, pending.Columns); });
            }
        };

        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyData == Keys.Apps || e.KeyData == (Keys.Shift | Keys.F10))
            {
                var ctx = SelectedRows;
                if (ctx.Count == 0 || _grid.CurrentCell?.RowIndex is not >= 0) return;
                e.Handled = e.SuppressKeyPress = true;
                var cell = _grid.GetCellDisplayRectangle(_grid.CurrentCell.ColumnIndex, _grid.CurrentCell.RowIndex,
                    cutOverflow: false);
                RowMenuRequested?.Invoke(ctx, _grid.PointToScreen(new Point(cell.Left, cell.Bottom)));
                return;
            }
            if (e.KeyData == Keys.Delete)
            {
                var chosen = SelectedRows;
                if (chosen.Count > 0) { e.Handled = e.SuppressKeyPress = true; DeleteRequested?.Invoke(chosen); }
                return;
            }
            if (e.KeyData == Keys.Enter)
            {
                var chosen = SelectedRows;
                if (chosen.Count > 0) { e.Handled = e.SuppressKeyPress = true; RowsChosen?.Invoke(chosen); }
                return;
            }
            if (e.KeyData == Keys.F2 && _grid.CurrentCell is { RowIndex: >= 0 } c && c.RowIndex < _rows.Count)
            {
                e.Handled = e.SuppressKeyPress = true;
                RowActivated?.Invoke(_rows[c.RowIndex]);
            }
        };

        _grid.Resize += (_, _) => { LayoutFilters(); PlaceEmpty(); };
        _grid.DpiChangedAfterParent += (_, _) =>
        {
            // Pixel minimums kept at their 96-dpi value would let a column shrink below a usable
            // reading width as the monitor's scale factor rises.
            foreach (DataGridViewColumn col in _grid.Columns) col.MinimumWidth = Device(30);
            ApplyLayout(force: false);
        };
        AccentList.Attach(_grid);
        _grid.Controls.Add(_empty = new EmptyStateNote());

        _filterTimer = new System.Windows.Forms.Timer { Interval = 200 };
        _filterTimer.Tick += (_, _) =>
        {
            _filterTimer.Stop();
            var layout = _state.Layout;
            foreach (var (id, box) in _filters)
            {
                string value = box.Text;
                if ((layout.Filters.GetValueOrDefault(id) ?? "") != value) layout = MarkupsTable.WithFilter(layout, id, value);
            }
            _state.Set(layout);
        };

        _filterRow.Height = Device((int)FormGridStyle.Pane.FieldHeight + 6);
        _filterRow.Padding = new Padding(0, Device(2), 0, Device(4));
        _filterRow.Paint += (_, e) =>
        {
            using var line = new Pen(Chrome.BorderSubtle);
            e.Graphics.DrawLine(line, 0, _filterRow.Height - 1, _filterRow.Width, _filterRow.Height - 1);
        };

        _headerMenu = new ContextMenuStrip();
        _headerMenu.Renderer = Chrome.Renderer;
        _headerMenu.ShowItemToolTips = true;
        _tips = new ThemedToolTip { ShowAlways = true };

        Controls.Add(_grid);
        Controls.Add(_filterRow);

        _state.Changed += OnStateChanged;
        ApplyColors();
        ApplyLayout(force: true);
    }

    int Device(int logical) => LogicalToDeviceUnits(logical);
    int Logical(int px) => (int)Math.Round(px * 96.0 / Math.Max(96, DeviceDpi));

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _state.Changed -= OnStateChanged;
            _filterTimer.Dispose();
            _headerMenu.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Keyed on everything that changes what the rows contain or how they are drawn from the
    /// annotation itself, but not on column width or order. Those leave the cells where they are, so
    /// resizing or rearranging a column keeps the selection and any comment being retyped.</summary>
    static string RowsKey(MarkupsTableLayout l) =>
        MarkupsTable.Serialize(l with { Columns = Array.Empty<MarkupsTableColumnState>(), Order = Array.Empty<string>() });

    void OnStateChanged()
    {
        if (IsDisposed) return;
        ApplyLayout(force: false);
        // The rows are recomputed only when something that changes their content has changed.
        if (RowsKey(_state.Layout) != _rowsKey) Reapply();
    }

    /// <param name="listColumns">Which annotation fields this table's columns read from, so a menu
    /// can show only ones that mean something here.</param>
    public void SetRows(IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupColumn> listColumns)
    {
        // Rebuilding the columns while one holds an open editor would lose its value, so the rows
        // are kept and applied when the edit ends.
        if (_editing is not null && _grid.IsCurrentCellInEditMode)
        {
            _pendingRows = (rows, listColumns);
            return;
        }
        _all = rows;
        var available = MarkupsTable.Columns(listColumns);
        bool changed = !available.Select(c => c.Id + "\u0001" + c.Title)
            .SequenceEqual(_available.Select(c => c.Id + "\u0001" + c.Title));
        _available = available;

        // The set of columns depends on the annotation in the viewer, not on a persisted choice, so
        // it does not reach OnStateChanged and has to be applied here.
        if (changed) ApplyLayout(force: true);
        Reapply();
    }

    /// <summary>Recompute the backing list against the current layout. The selection is restored by
    /// identity, because sorting or filtering must not silently change which markup is being edited.</summary>
    void Reapply()
    {
        var keep = new HashSet<string>(SelectedRows.Select(r => r.Key), StringComparer.Ordinal);
        int top = _grid.FirstDisplayedScrollingRowIndex;
        _rows = MarkupsTable.Apply(_all, _state.Layout, System.Globalization.CultureInfo.CurrentCulture, _available);
        _rowsKey = RowsKey(_state.Layout);

        bool was = _applying;
        _applying = true;
        try
        {
            _grid.ClearSelection();
            _grid.RowCount = 0;
            _grid.RowCount = _rows.Count;
            if (_rows.Count > 0 && top >= 0) ScrollTo(Math.Min(top, _rows.Count - 1));

            if (keep.Count > 0)
            {
                Select(r => keep.Contains(r.Key), scroll: false);
                if (_rows.Count > 0 && top >= 0) ScrollTo(Math.Min(top, _rows.Count - 1));
            }
            _grid.Invalidate();
        }
        finally { _applying = was; }
        UpdateSortGlyphs();
        UpdateEmpty();
        RowsChanged?.Invoke();
    }

    public IReadOnlyList<MarkupRow> SelectedRows =>
        _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index)
            .Where(i => i >= 0 && i < _rows.Count).OrderBy(i => i).Select(i => _rows[i]).ToList();

    /// <summary>Select the rows the caller chose by identity, scrolling the first into view.</summary>
    public void Select(Func<MarkupRow, bool> pick, bool scroll = true)
    {
        bool was = _applying;
        _applying = true;
        int first = -1;
        try
        {
            _grid.ClearSelection();
            for (int i = 0; i < _rows.Count; i++)
                if (pick(_rows[i]))
                {
                    _grid.Rows[i].Selected = true;
                    if (first < 0) first = i;
                }

            // A selected row with no current cell is invisible to keyboard and assistive technology,
            // so the first match takes focus.
            if (first >= 0)
                if (_grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c.Visible) is { } visibleColumn)
                {
                    _grid.CurrentCell = _grid.Rows[first].Cells[visibleColumn.Index];
                    // Focusing the cell selects the whole row. Put the matches back afterwards.
                    _grid.ClearSelection();
                    for (int i = 0; i < _rows.Count; i++)
                        if (pick(_rows[i])) _grid.Rows[i].Selected = true;
                }
        }
        finally { _applying = was; }

        if (scroll && first >= 0 && IsHandleCreated)
        {
            // Only move when the first match is not already on screen, so a jump from the drawing does
            // not shift a view the user is reading.
            int shown = Math.Max(1, _grid.DisplayedRowCount(includePartialRow: false));
            int top = _grid.FirstDisplayedScrollingRowIndex;
            if (first < top || first >= top + shown) ScrollTo(Math.Max(0, first - shown / 3));
        }
    }

    void ScrollTo(int index)
    {
        try { _grid.FirstDisplayedScrollingRowIndex = index; }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException) { }
    }

    void BeginCommentEdit(int rowIndex, int columnIndex)
    {
        var row = _rows[rowIndex];
        _editing = (row, row.Comments);
        _grid.CurrentCell = _grid.Rows[rowIndex].Cells[columnIndex];
        // When the grid declines the edit, nothing is being edited.
        if (!_grid.BeginEdit(selectAll: true)) _editing = null;
    }

    public void FocusTable() => _grid.Focus();
    public bool TableFocused => _grid.ContainsFocus;

    void ApplyLayout(bool force)
    {
        var arranged = MarkupsTable.Arranged(_available, _state.Layout);
        bool was = _applying;
        _applying = true;
        try
        {
            var ids = arranged.Select(a => a.Column.Id).ToList();
            // The columns are rebuilt only when forced or when the set of ids changes; order, width
            // and visibility are applied to the existing ones.
            if (force || !ids.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(_built.OrderBy(x => x, StringComparer.Ordinal)))
            {
                _grid.Columns.Clear();
                foreach (var (column, _, _) in arranged)
                {
                    var gridColumn = new DataGridViewTextBoxColumn
                    {
                        Name = column.Id,
                        HeaderText = column.Title,
                        SortMode = DataGridViewColumnSortMode.Programmatic,
                        ToolTipText = MarkupsTableText.HeaderTip(column.Title),
                        MinimumWidth = Device(30)
                    };
                    if (MarkupsTable.RightAligned(column)) gridColumn.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    _grid.Columns.Add(gridColumn);
                }
                _built = ids;
            }

            for (int i = 0; i < arranged.Count; i++)
            {
                var (column, width, hidden) = arranged[i];
                var gridColumn = _grid.Columns[column.Id];
                if (gridColumn is null) continue;
                int device = Device(width);
                if (gridColumn.Width != device) gridColumn.Width = device;
                if (gridColumn.Visible == hidden) gridColumn.Visible = !hidden;
                if (gridColumn.DisplayIndex != i) gridColumn.DisplayIndex = i;
                gridColumn.ToolTipText = $"{MarkupsTableText.HeaderName(column.Title, _state.Layout, column.Id)}. "
                    + $"{MarkupsTableText.HeaderTip(column.Title)}";
            }
            SyncFilterBoxes(arranged);
        }
        finally { _applying = was; }
        UpdateSortGlyphs();
        LayoutFilters();
    }

    void UpdateSortGlyphs()
    {
        var layout = _state.Layout;
        foreach (DataGridViewColumn c in _grid.Columns)
            c.HeaderCell.SortGlyphDirection = layout.SortId != c.Name ? SortOrder.None
                : (layout.Descending ? SortOrder.Descending : SortOrder.Ascending);
    }

    void SyncFilterBoxes(List<(MarkupsTableColumn, int, bool)> arranged)
    {
        foreach (var (column, _, hidden) in arranged)
        {
            if (!_filters.TryGetValue(column.Id, out var box))
            {
                box = new TextBox
                {
                    BorderStyle = BorderStyle.FixedSingle,
                    PlaceholderText = MarkupsTableText.FilterPlaceholder(column.Title),
                    AccessibleName = MarkupsTableText.FilterName(column.Title)
                };
                box.TextChanged += (_, _) =>
                {
                    if (_applying) return;
                    _filterTimer.Stop();
                    _filterTimer.Start();
                };
                FieldSkin.Attach(box, FormGridStyle.Pane);
                box.BackColor = Chrome.Surface;
                box.ForeColor = Chrome.Text;
                _filters[column.Id] = box;
                _filterRow.Controls.Add(box);
            }
            box.Visible = !hidden;
            string text = _state.Layout.Filters.GetValueOrDefault(column.Id) ?? "";
            if (box.Text != text && (!box.Focused || !_filterTimer.Enabled)) box.Text = text;
        }
        // Boxes belonging to columns the annotation no longer has.
        foreach (var id in _filters.Keys.Where(id => arranged.All(a => a.Item1.Id != id)).ToList())
        {
            _filters[id].Dispose();
            _filters.Remove(id);
        }
    }

    void LayoutFilters()
    {
        if (_filterRow.IsDisposed) return;
        int x = -_grid.HorizontalScrollingOffset;
        int inner = Device(2);
        int top = _filterRow.Padding.Top;
        int h = _filterRow.Height - _filterRow.Padding.Vertical;
        foreach (DataGridViewColumn c in _grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
        {
            if (!_filters.TryGetValue(c.Name, out var box)) continue;
            if (!c.Visible) { box.Visible = false; continue; }
            box.Visible = true;
            box.SetBounds(x + inner, top, Math.Max(Device(16), c.Width - inner * 2), h);
            x += c.Width;
        }
    }

    void FocusFilter(string id)
    {
        if (!_filters.TryGetValue(id, out var box)) return;
        var column = _grid.Columns[id];
        if (column is not null && column.Visible && _grid.RowCount > 0)
            try { _grid.FirstDisplayedScrollingColumnIndex = column.Index; }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException) { }
        LayoutFilters();
        box.Focus();
        box.SelectAll();
    }

    void ShowHeaderMenu(string? id, Point at)
    {
        _menuColumn = id;
        var items = _headerMenu.Items;
        items.Clear();
        var layout = _state.Layout;

        if (id is not null)
        {
            var column = _available.FirstOrDefault(c => c.Id == id);
            if (column is not null)
            {
                items.Add(new ToolStripMenuItem("Sort Ascending", null, (_, _) =>
                    _state.Set(_state.Layout with { SortId = id, SortDir = "asc" })) { Checked = layout.SortId == id && !layout.Descending });
                items.Add(new ToolStripMenuItem("Sort Descending", null, (_, _) =>
                    _state.Set(_state.Layout with { SortId = id, SortDir = "desc" })) { Checked = layout.SortId == id && layout.Descending });
                items.Add(new ToolStripMenuItem("Not Sorted", null, (_, _) => _state.Set(_state.Layout with { SortId = "" })) { Enabled = layout.Sorted });
                items.Add(new ToolStripSeparator());
                items.Add(new ToolStripMenuItem("Filter…", null, (_, _) => FocusFilter(id)));
                items.Add(new ToolStripMenuItem("Hide Column", null, (_, _) => _state.Set(MarkupsTable.WithHidden(_state.Layout, _available, id, true)))
                {
                    Enabled = MarkupsTable.Arranged(_available, layout).Count(a => !a.Item3) > 1,
                    ToolTipText = column.Title
                });
            }
        }

        var columns = new ToolStripMenuItem("Columns");
        foreach (var (column, _, hidden) in MarkupsTable.Arranged(_available, layout))
        {
            string cid = column.Id;
            columns.DropDownItems.Add(new ToolStripMenuItem(column.Title.Replace("&", "&&"), null, (_, _) =>
            {
                var current = MarkupsTable.Arranged(_available, _state.Layout);
                int at = current.FindIndex(a => a.Column.Id == cid);
                if (at < 0) return;
                _state.Set(MarkupsTable.WithHidden(_state.Layout, _available, cid, !current[at].Item3));
            }) { Checked = !hidden });
        }
        items.Add(columns);
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Clear All Filters", null, (_, _) => _state.Set(MarkupsTable.ClearedFilters(_state.Layout))) { Enabled = layout.HasFilters });
        items.Add(new ToolStripMenuItem("Reset Columns", null, (_, _) => _state.Set(MarkupsTable.ResetColumns(_state.Layout))));

        _headerMenu.Show(_grid, at);
    }

    void PaintSwatch(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _rows.Count) return;
        if (_grid.Columns[e.ColumnIndex].Name != "colour") return;
        if (e.Graphics is not { } g) return;

        e.Paint(e.CellBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
        var row = _rows[e.RowIndex];
        int size = Device(14);
        var rect = new RectangleF(e.CellBounds.X + Device(8),
            e.CellBounds.Y + (e.CellBounds.Height - size) / 2f, size, size);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float radius = Device(4);
        if (row.Fill is { } fill) Chrome.FillRounded(g, Chrome.Alpha(Chrome.Hex(fill), 0.6), rect, radius);
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(rect, -0.75f, -0.75f), radius))
        using (var pen = new Pen(row.Stroke is { } stroke ? Chrome.Hex(stroke) : Chrome.BorderStrong,
            Math.Max(1.5f, Device(15) / 10f)))
            g.DrawPath(pen, path);
        e.Handled = true;
    }

    void UpdateEmpty()
    {
        if (_rows.Count == 0 && _all.Count > 0 && _state.Layout.HasFilters)
        {
            _empty.Show("No markups match the column filters",
                MarkupList.Caption(0, _all.Count, System.Globalization.CultureInfo.CurrentCulture));
            PlaceEmpty();
            _empty.Visible = true;
            _empty.BringToFront();
        }
        else _empty.Visible = false;
    }

    void PlaceEmpty()
    {
        if (_empty.Visible) _empty.Place(_grid.ClientSize);
    }

    public void ApplyColors()
    {
        BackColor = Chrome.Canvas;
        _filterRow.BackColor = Chrome.Canvas;
        AccentList.Style(_grid);
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Chrome.Surface;
        _grid.RowTemplate.Height = Device((int)RightColumnRules.ListRowHeight(AppSettings.RowPitch));
        _grid.ColumnHeadersHeight = Device(24);
        foreach (var box in _filters.Values) { box.BackColor = Chrome.Surface; box.ForeColor = Chrome.Text; }
        _filterRow.Invalidate();
    }
}
