/*
 * A modal dialog that asks an injected search delegate for room proposals, shows them in an
 * editable grid and hands back the edited list when the user confirms. A search starts once the
 * form is on screen and again whenever the scope box changes. Edits to the tick and name cells are
 * written back into the parallel _rows list, and each edit then recolours rows, rewrites the
 * summary and decides whether Create is enabled. The _running, _stop and _refreshing flags keep a
 * search in progress, a cancel during that search and code-driven grid refills from setting each
 * other off.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The list of spaces read off the drawing's rooms, edited before any are created.</summary>
internal sealed class SpacesFromRoomsDialog : SheetForm {
    private readonly DataGridView _grid;
    private readonly Label _summary;
    private readonly ComboBox _scope;
    private readonly Button _create;
    private readonly ToolTip _tips = new ThemedToolTip();
    /// <summary>
    /// Search delegate from the caller, taking whether to search every sheet, a sink for progress
    /// text and a poll that says whether to stop. Its Search result carries Rows, Error and
    /// Stopped.
    /// </summary>
    private readonly Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> _find;

    /// <summary>
    /// Matches the grid rows index for index, because CellChanged and CellPainting look rows up by
    /// grid index. FillGrid must run after each replacement.
    /// </summary>
    private List<RoomProposal> _rows = [];
    private readonly bool _multi;
    /// <summary>
    /// _refreshing mutes CellChanged while code writes cells, _running holds while a search is
    /// awaited, and _stop is set by Cancel and read through the search's poll.
    /// </summary>
    private bool _refreshing, _running, _stop;

    private SpacesFromRoomsDialog(int sheetCount,
        Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> find) {
        _find = find;
        _multi = sheetCount > 1;
        Text = "Create Spaces from Rooms";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = UiFonts.Ui();
        ClientSize = new(LogicalToDeviceUnits(660), LogicalToDeviceUnits(460));
        MinimumSize = new(LogicalToDeviceUnits(560), LogicalToDeviceUnits(380));
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { }

        _grid = new DataGridView {
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
            BackgroundColor = Chrome.Surface, BorderStyle = BorderStyle.FixedSingle, AutoGenerateColumns = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AlternatingRowsDefaultCellStyle = { BackColor = System.Drawing.Color.FromArgb(246, 247, 249) },
        };
        BuildGrid();
        _summary = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, MaximumSize = new(LogicalToDeviceUnits(620), 0) };
        // Reuses the visible label text without its colon as the accessible name.
        _scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Find rooms on:".TrimEnd(':') };
        _scope.Items.AddRange(["This Sheet", "All Sheets"]);
        _scope.SelectedIndex = 0;
        // With a single sheet the box stays fixed on "This Sheet".
        _scope.Enabled = sheetCount > 1;
        _tips.SetToolTip(_scope, sheetCount > 1 ? "Look for rooms on the sheet on screen or on every sheet" : "This document has one sheet");
        A11y.Why(_scope, sheetCount > 1, "This document has one sheet", "Look for rooms on the sheet on screen or on every sheet");
        // Changing scope starts a fresh search. The returned task is discarded, so FindAsync
        // reports its own errors through the summary.
        _scope.SelectedIndexChanged += (_, _) => _ = FindAsync();
        _create = new Button { Text = RoomSpaces.CreateButton(0), AutoSize = true, Enabled = false };

        Button cancel = new() { Text = "Cancel", AutoSize = true };
        _tips.SetToolTip(cancel, "Stop looking for rooms");
        // Cancel has two roles. When no search is running it closes the dialog. During a search it
        // only asks the search to stop and leaves the dialog open. Escape reaches this handler
        // too, through CancelButton.
        cancel.Click += (_, _) => {
            if (!_running) { DialogResult = DialogResult.Cancel; return; }
            _stop = true;
            _summary.Text = "Stopping after this sheet…";
        };
        _create.Click += (_, _) => Create();

        Label title = new() { Text = "Create Spaces from Rooms", AutoSize = true, Font = UiFonts.Ui(bold: true) };
        FlowLayoutPanel scopeRow = new() { AutoSize = true, WrapContents = false, Margin = new(0, 0, 0, LogicalToDeviceUnits(8)) };
        scopeRow.Controls.Add(new Label { Text = "Find rooms on:", AutoSize = true, Margin = new(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(6), 0) });
        scopeRow.Controls.Add(_scope);
        FlowLayoutPanel buttons = new() { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new(0, LogicalToDeviceUnits(10), 0, 0) };
        buttons.Controls.AddRange([_create, cancel]);

        // The five rows are the title, the summary, the scope row, the grid taking all leftover
        // height, and the buttons.
        TableLayoutPanel root = new() { ColumnCount = 1, RowCount = 5, Dock = DockStyle.Fill, Padding = new(LogicalToDeviceUnits(16)) };
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.AutoSize));
        root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.AutoSize));
        title.Margin = new(0, 0, 0, LogicalToDeviceUnits(4));
        _summary.Margin = new(0, 0, 0, LogicalToDeviceUnits(10));
        _grid.Dock = DockStyle.Fill;
        root.Controls.Add(title, 0, 0);
        root.Controls.Add(_summary, 0, 1);
        root.Controls.Add(scopeRow, 0, 2);
        root.Controls.Add(_grid, 0, 3);
        root.Controls.Add(buttons, 0, 4);
        Controls.Add(root);
        AcceptButton = _create;
        CancelButton = cancel;
        // The search waits for Shown so its progress text lands in a summary label that is already
        // visible.
        Shown += (_, _) => _ = FindAsync();
    }

    public IReadOnlyList<RoomProposal>? Result { get; private set; }

    /// <summary>
    /// These indices must match both the order in which BuildGrid adds the columns and the order of
    /// the values FillGrid passes to Rows.Add.
    /// </summary>
    const int UseCol = 0, NameCol = 1, AreaCol = 2, SheetCol = 3, NoteCol = 4;

    private void BuildGrid() {
        _grid.AccessibleName = "Proposed spaces";
        _grid.Columns.Add(new DataGridViewCheckBoxColumn {
            HeaderText = "Create", Width = LogicalToDeviceUnits(52), Resizable = DataGridViewTriState.False,
            SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Name", Width = LogicalToDeviceUnits(230), SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Padding = new(LogicalToDeviceUnits(18), 0, 0, 0) },
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Area", Width = LogicalToDeviceUnits(100), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Sheet", Width = LogicalToDeviceUnits(80), ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn {
            HeaderText = "Note", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable,
        });
        _grid.RowTemplate.Height = LogicalToDeviceUnits(24);
        // Commit the tick the moment the box flips; nobody should have to click somewhere else to make the row count.
        _grid.CurrentCellDirtyStateChanged += (_, _) => {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => CellChanged(e.RowIndex, e.ColumnIndex);
        // Only the tick and Name columns can be edited. A double-click on a name opens it with the
        // text already selected.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == NameCol) _grid.BeginEdit(selectAll: true); };
        _grid.CellPainting += (_, e) => {
            // Header cells (index -1), other columns and any row index beyond _rows fall back to
            // default painting.
            if (e.RowIndex < 0 || e.ColumnIndex != NameCol || e.RowIndex >= _rows.Count || e.Graphics is null) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            // A row whose colour gives no RGB value gets this blue instead.
            var (r, g, b) = Styles.Rgb(_rows[e.RowIndex].Colour) ?? (37, 99, 201);
            int d = LogicalToDeviceUnits(10);
            using SolidBrush ink = new(System.Drawing.Color.FromArgb(_rows[e.RowIndex].Use ? 255 : 80, r, g, b));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The dot is 10 logical units wide, inset 5 and centred vertically. In a 24-unit row
            // at 100% scale its top sits (24 - 10) / 2 = 7 units down.
            e.Graphics.FillEllipse(ink, e.CellBounds.X + LogicalToDeviceUnits(5), e.CellBounds.Y + (e.CellBounds.Height - d) / 2, d, d);
            e.Handled = true;
        };
    }

    /// <summary>Walk every sheet (or this one) and turn what is there into rows to confirm.</summary>
    private async Task FindAsync() {
        if (_running) return;
        _running = true;
        _scope.Enabled = false;
        _create.Enabled = false;
        // Emptying the list and the grid before searching leaves no stale rows to tick while
        // Create is disabled.
        _rows = [];
        FillGrid();
        bool everySheet = _scope.SelectedIndex == 1;
        _summary.Text = RoomSpaces.Looking(everySheet);
        _stop = false;

        // Progress text is dropped once a stop is asked for, so "Stopping after this sheet…" stays
        // on screen. The poll also returns true once the form is disposed, so closing the dialog
        // ends the search.
        RoomSpaces.Search found = await _find(everySheet,
            text => { if (!IsDisposed && !_stop) _summary.Text = text; },
            () => _stop || IsDisposed);
        // If the dialog closed during the await, its controls are gone, so nothing more is
        // touched.
        if (IsDisposed) return;

        _running = false;
        _scope.Enabled = _multi;                       // a stopped "All Sheets" can be widened or narrowed again
        _rows = [.. found.Rows];
        FillGrid();
        UpdateState(found.Error);
        // After a clean stop, the stopped summary replaces the normal summary written by
        // UpdateState.
        if (found.Stopped && found.Error is null) _summary.Text = RoomSpaces.StoppedSummary(_rows);
    }

    private void FillGrid() {
        _refreshing = true;
        _grid.Rows.Clear();
        foreach (RoomProposal row in _rows) {
            int added = _grid.Rows.Add(row.Use, row.Name, row.AreaText, row.Label, RoomSpaces.Note(row));
            _grid.Rows[added].Cells[UseCol].ToolTipText = RoomSpaces.UseLabel(row.Name);
            // A non-null Skip marks a room that already has a space, and only those rows get this
            // note tooltip.
            if (row.Skip is not null) _grid.Rows[added].Cells[NoteCol].ToolTipText = "A space already covers more than half of this room; tick it to make another anyway";
        }
        _refreshing = false;
    }

    private void CellChanged(int row, int column) {
        if (_refreshing || row < 0 || row >= _rows.Count) return;
        DataGridViewCellCollection cells = _grid.Rows[row].Cells;
        switch (column) {
            case UseCol:
                // A null cell value counts as unticked.
                _rows[row] = _rows[row] with { Use = cells[UseCol].Value is true };
                break;
            case NameCol:
                // Renamed may normalise the typed name, so the stored name is copied back into the
                // cell.
                _rows[row] = RoomSpaces.Renamed(_rows[row], cells[NameCol].Value as string);
                _refreshing = true;                    // putting a normalised name back must not re-enter this handler
                cells[NameCol].Value = _rows[row].Name;
                _refreshing = false;
                break;
            default:
                // The other columns are read-only, so there is no state to refresh.
                return;
        }
        UpdateState(null);
    }

    /// <summary>Say exactly what the selection will do, and whether Create is allowed at all.</summary>
    private void UpdateState(string? error) {
        for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
            foreach (int column in (int[])[NameCol, AreaCol])
                _grid.Rows[i].Cells[column].Style.ForeColor = _rows[i].Use ? Chrome.Text : Chrome.TextMuted;
        // Repaints every cell so the dot alpha follows the new ticks.
        _grid.Invalidate();
        _summary.Text = error is not null ? RoomSpaces.Failed(error) : RoomSpaces.Summary(_rows);
        _create.Text = RoomSpaces.CreateButton(RoomSpaces.UseCount(_rows));
        // Create stays disabled while a search runs, even when the current rows would allow it.
        _create.Enabled = !_running && RoomSpaces.CanCreate(_rows);
    }

    private void Create() {
        // Commits a name still being typed. That raises CellChanged, which updates _rows before
        // the check and the copy below.
        _grid.EndEdit();
        if (!RoomSpaces.CanCreate(_rows)) return;
        // Result gets its own copy of the list, so later edits to _rows cannot reach it.
        Result = [.. _rows];
        DialogResult = DialogResult.OK;
    }

    public static Task<IReadOnlyList<RoomProposal>?> AskAsync(IWin32Window owner, int sheetCount,
        Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> find) {
        using SpacesFromRoomsDialog dialog = new(sheetCount, find);
        // ShowDialog blocks until the dialog closes, so the task is already complete when
        // returned. It is null unless Create closed the dialog with OK. Result is read before the
        // using statement disposes the dialog.
        return Task.FromResult(dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null);
    }
}
