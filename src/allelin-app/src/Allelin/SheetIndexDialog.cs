namespace Allelin;

/// <summary>
/// Match a sheet index to the drawn sheets.
///
/// The grid lists the index's rows (number, title, revision), each with a Use box and the
/// sheet it matches. Editing a row re-matches every row against the sheets. Apply hands back
/// the rows together with whether to store the titles and whether to reorder; Read Revisions
/// hands back the same choice with a request to detect revisions first.
/// </summary>
sealed class SheetIndexDialog : SheetForm {
    const int UseCol = 0, NumberCol = 1, TitleCol = 2, RevCol = 3, MatchCol = 4;

    readonly IReadOnlyList<IndexSheet> _sheets;
    readonly bool _set;
    readonly string _foundOn;
    List<IndexRow> _rows;
    bool _refreshing;

    readonly DataGridView _grid;
    readonly Label _summary, _missing;
    readonly CheckBox _titles, _reorder;
    readonly Button _apply;
    readonly ToolTip _tips;
    public SheetIndexChoice Result { get; private set; }

    SheetIndexDialog(IReadOnlyList<IndexRow> rows, IReadOnlyList<IndexSheet> sheets, bool set, string foundOn) {
        _sheets = sheets;
        _set = set;
        _foundOn = foundOn;
        _rows = SheetIndexModel.Rematch(rows, sheets);
        Text = "Sheet Index";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(LogicalToDeviceUnits(780), LogicalToDeviceUnits(560));
        MinimumSize = new Size(LogicalToDeviceUnits(640), LogicalToDeviceUnits(440));
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { }

        _grid = new DataGridView {
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
            BackgroundColor = Chrome.Surface, BorderStyle = BorderStyle.FixedSingle,
            AutoGenerateColumns = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(246, 247, 249) },
        };
        BuildGrid();

        _summary = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };
        _missing = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };
        _titles = new CheckBox { Text = "Store the sheet titles", AutoSize = true, Checked = true };
        _reorder = new CheckBox { Text = SheetIndexText.ReorderBox(set), AutoSize = true };
        _apply = new Button { Text = "Apply", AutoSize = true };
        _tips = new ThemedToolTip();
        _tips.SetToolTip(_titles, "Each matched sheet keeps the index's title; the Sheets list, the strip and the status band show it under the number");

        // The labels take their text later (UpdateState), so bound their width: longer
        // text wraps within the dialog instead of running past its edge.
        _summary.MaximumSize = new Size(LogicalToDeviceUnits(740), 0);
        _missing.MaximumSize = new Size(LogicalToDeviceUnits(740), 0);

        var title = new Label { Text = "Sheet Index", AutoSize = true, Font = new Font("Segoe UI Semibold", 11f) };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        _apply.Click += (_, _) => Apply();
        var fixAnyway = new Button { Text = "Read Revisions…", AutoSize = true };
        _tips.SetToolTip(fixAnyway, set
            ? "Document ▸ Detect Revisions…: read each sheet's revision from its title block, in every file of the set, for the Rev column"
            : "Document ▸ Detect Revisions…: read each sheet's revision from its title block for the Rev column");
        fixAnyway.Click += (_, _) => {
            Result = new SheetIndexChoice(_rows.ToList(), _titles.Checked, _reorder.Checked, Revisions: true);
            DialogResult = DialogResult.OK;
        };
        var buttons = new FlowLayoutPanel {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(10), 0, 0),
        };
        buttons.Controls.AddRange(new Control[] { _apply, cancel, fixAnyway });

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7,
            Padding = new Padding(LogicalToDeviceUnits(16)) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // heading
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // summary
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));            // grid
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // missing
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // titles box
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // reorder box
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));                 // buttons
        title.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
        _summary.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(10));
        _grid.Dock = DockStyle.Fill;
        _missing.Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8));
        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(_summary, 0, 1);
        layout.Controls.Add(_grid, 0, 2);
        layout.Controls.Add(_missing, 0, 3);
        layout.Controls.Add(_titles, 0, 4);
        layout.Controls.Add(_reorder, 0, 5);
        layout.Controls.Add(buttons, 0, 6);
        Controls.Add(layout);

        AcceptButton = _apply;
        CancelButton = cancel;
        FillGrid();
        UpdateState();
    }

    void BuildGrid() {
        // Name the grid for screen readers.
        _grid.AccessibleName = "Drawing index rows";
        _grid.Columns.Add(new DataGridViewCheckBoxColumn {
            HeaderText = "Use", Width = LogicalToDeviceUnits(40), Resizable = DataGridViewTriState.False,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Sheet No.", Width = LogicalToDeviceUnits(96),
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Font = new Font("Segoe UI Semibold", 9f) },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Title", Width = LogicalToDeviceUnits(260),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Rev", Width = LogicalToDeviceUnits(48),
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Matches", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.RowTemplate.Height = LogicalToDeviceUnits(24);

        // A checkbox only reports its edit a click later, with the cell still in edit mode,
        // so commit as soon as it turns dirty and reevaluate from CellValueChanged.
        _grid.CurrentCellDirtyStateChanged += (_, _) => {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => CellChanged(e.RowIndex, e.ColumnIndex);
        // A double click on an editable text cell opens it with its text selected.
        _grid.CellDoubleClick += (_, e) => {
            if (e.RowIndex >= 0 && e.ColumnIndex is >= NumberCol and <= RevCol)
                _grid.BeginEdit(selectAll: true);
        };
        // Any printable key starts the edit in place on an editable text cell; the
        // Matches column is left out.
        _grid.KeyPress += (_, e) => {
            if (!char.IsControl(e.KeyChar) && _grid.CurrentCell is { ColumnIndex: >= NumberCol and <= RevCol }
                && !_grid.IsCurrentCellInEditMode)
                _grid.BeginEdit(selectAll: false);
        };
    }

    //  filling and reading the grid

    void FillGrid() {
        _refreshing = true;
        _grid.Rows.Clear();
        foreach (var row in _rows) {
            int i = _grid.Rows.Add(row.Use, row.Number, row.Title, row.Rev, "");
            _grid.Rows[i].Cells[UseCol].ToolTipText = SheetIndexText.UseLabel(row.Number);
        }
        _refreshing = false;
    }

    /// <summary>Take the cell's edit back into the row model, then re-derive every row.</summary>
    void CellChanged(int row, int column) {
        if (_refreshing || row < 0 || row >= _rows.Count) return;
        var cells = _grid.Rows[row].Cells;
        var current = _rows[row];
        switch (column) {
        case UseCol: _rows[row] = current with { Use = cells[UseCol].Value is true }; break;
        case NumberCol: {
            string number = SheetIndexModel.EditedNumber(cells[NumberCol].Value as string);
            _rows[row] = current with { Number = number };
            _refreshing = true;
            cells[NumberCol].Value = number;
            _refreshing = false;
            break;
        }
        case TitleCol: _rows[row] = current with { Title = SheetIndexModel.EditedText(cells[TitleCol].Value as string) }; break;
        case RevCol: _rows[row] = current with { Rev = SheetIndexModel.EditedText(cells[RevCol].Value as string) }; break;
        default: return;
        }
        UpdateState();
    }

    /// <summary>
    /// Re-match the rows, rewrite the Matches column and the row colours, refresh the
    /// summary and the missing line, and enable Apply only when the rows can be applied.
    /// </summary>
    void UpdateState() {
        _rows = SheetIndexModel.Rematch(_rows, _sheets);
        _refreshing = true;
        for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++) {
            var row = _rows[i];
            var cell = _grid.Rows[i].Cells[MatchCol];
            cell.Value = SheetIndexText.MatchCell(row, _sheets, _set);
            cell.Style.ForeColor = !row.Use ? Chrome.TextMuted
                : row.Match is null ? Chrome.Hex(Theme.BuiltInHot[6].Item2) : Chrome.Text;
            foreach (int read in new[] { UseCol, NumberCol, TitleCol, RevCol })
                _grid.Rows[i].Cells[read].Style.ForeColor = row.Use ? Chrome.Text : Chrome.TextMuted;
        }
        _refreshing = false;

        int used = SheetIndexModel.UsedCount(_rows), matched = SheetIndexModel.MatchedCount(_rows);
        _summary.Text = SheetIndexText.Summary(_rows.Count, _foundOn, matched, used, _set);
        _missing.Text = SheetIndexText.Missing(_rows, _sheets, _set);
        _apply.Enabled = SheetIndexModel.CanApply(_rows);
    }

    void Apply() {
        _grid.EndEdit();
        Result = new SheetIndexChoice(_rows.ToList(), _titles.Checked, _reorder.Checked, Revisions: false);
        DialogResult = DialogResult.OK;
    }

    public static SheetIndexChoice Ask(IWin32Window? owner, IReadOnlyList<IndexRow> rows,
                                       IReadOnlyList<IndexSheet> sheets, bool set, string foundOn) {
        using var dlg = new SheetIndexDialog(rows, sheets, set, foundOn);
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Result : null;
    }
}
