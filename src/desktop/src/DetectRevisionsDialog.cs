/*
 * Runs a supplied asynchronous scan once the modal dialog is shown, lists the proposed revisions
 * in an editable grid, and returns the confirmed ones as a JSON argument object. The scan result
 * is kept in _found and copied into _rows, a working list that each cell edit replaces entry by
 * entry through DetectRevisions helpers. After every change, UpdateState recomputes the labels,
 * the row colours and the Apply button. The _refreshing flag stops CellChanged from treating
 * code-written cells as user edits, and _running keeps Apply disabled and blocks a second scan
 * while one is pending.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

// Finds the revision history the title blocks already print, and lets the user confirm what was
// found before it is applied.
internal sealed class DetectRevisionsDialog : SheetForm
{
    /// <summary>
    /// Supplies the scan; the second value is an error message, or null when the scan succeeded.
    /// </summary>
    private readonly Func<Task<(DetectedRevisions Found, string? Error)>> _find;
    /// <summary>
    /// Starts as Empty so it is non-null before the scan returns.
    /// </summary>
    private DetectedRevisions _found = DetectedRevisions.Empty;
    /// <summary>
    /// Entry i matches grid row i, because FillGrid adds one grid row per entry in order and rows
    /// can't be added, deleted or sorted by the user.
    /// </summary>
    private List<RevisionProposal> _rows = new();
    /// <summary>
    /// True while code writes cells, so CellChanged ignores those writes.
    /// </summary>
    private bool _refreshing;
    private bool _running;
    /// <summary>
    /// When above zero, the waiting message reports this count and the Sheets column is 200 units
    /// wide instead of 110.
    /// </summary>
    private readonly int _setFiles;

    private readonly DataGridView _grid;
    private readonly Label _summary;
    private readonly Label _sheets;
    private readonly Button _apply;
    private readonly ToolTip _tips = new ThemedToolTip();

    // Sheets and Note are read-only; the other columns make up the revision.
    private const int UseCol = 0, NumberCol = 1, DescriptionCol = 2, DateCol = 3, SheetsCol = 4, NoteCol = 5;

    /// <summary>
    /// Set only by Apply, so it stays null when the dialog is closed any other way.
    /// </summary>
    public JsonObject? Result { get; private set; }

    private DetectRevisionsDialog(Func<Task<(DetectedRevisions, string?)>> find, int setFiles)
    {
        _find = find;
        _setFiles = setFiles;

        Text = "Detect Revisions";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        // Sizes are logical units scaled to the current DPI.
        ClientSize = new Size(LogicalToDeviceUnits(760), LogicalToDeviceUnits(480));
        MinimumSize = new Size(LogicalToDeviceUnits(600), LogicalToDeviceUnits(380));
        // If icon extraction throws, the dialog keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

        _grid = new DataGridView {
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
            EditMode = DataGridViewEditMode.EditOnKeystroke, BackgroundColor = Chrome.Surface, BorderStyle = BorderStyle.FixedSingle,
            AutoGenerateColumns = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(246, 247, 249) },
        };
        BuildGrid();

        _summary = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, MaximumSize = new Size(LogicalToDeviceUnits(720), 0) };
        _sheets = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, MaximumSize = new Size(LogicalToDeviceUnits(720), 0) };

        var heading = new Label { Text = "Detect Revisions", AutoSize = true, Font = new Font("Segoe UI Semibold", 11f),
            Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4)) };
        _summary.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(10));
        _sheets.Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0);

        // Disabled with a count of zero until the scan returns and UpdateState runs.
        _apply = new Button { Text = DetectRevisions.ApplyButton(0), AutoSize = true, Enabled = false };
        _apply.Click += (_, _) => Apply();
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(10), 0, 0) };
        buttons.Controls.AddRange(new Control[] { _apply, cancel });

        var body = new TableLayoutPanel { ColumnCount = 1, RowCount = 5, Dock = DockStyle.Fill,
            Padding = new Padding(LogicalToDeviceUnits(16)) };
        body.RowStyles.Add(new RowStyle(SizeType.Absolute));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize, 100));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute));
        _grid.Dock = DockStyle.Fill;
        body.Controls.Add(heading, 0, 0);
        body.Controls.Add(_summary, 0, 1);
        body.Controls.Add(_grid, 0, 2);
        body.Controls.Add(_sheets, 0, 3);
        body.Controls.Add(buttons, 0, 4);
        Controls.Add(body);

        // Enter triggers Apply and Esc closes with Cancel.
        AcceptButton = _apply;
        CancelButton = cancel;

        // The scan starts once the dialog is shown.
        Shown += (_, _) => FindAsync();
    }

    private void BuildGrid()
    {
        _grid.AccessibleName = "Proposed revisions";

        // Local helper that builds a non-sortable text column with its width scaled for DPI.
        DataGridViewTextBoxColumn Text(string header, int width, bool readOnly)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = header, Width = LogicalToDeviceUnits(width), ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable };
            return c;
        }

        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Use", Width = LogicalToDeviceUnits(44),
            Resizable = DataGridViewTriState.False, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(Text("No.", 52, readOnly: false));
        _grid.Columns.Add(Text("Description", 230, readOnly: false));
        _grid.Columns.Add(Text("Date", 96, readOnly: false));
        _grid.Columns.Add(Text("Sheets", _setFiles > 0 ? 200 : 110, readOnly: true));
        var note = Text("Note", 160, readOnly: true);
        // Note takes whatever width the other columns leave.
        note.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Columns.Add(note);
        _grid.RowTemplate.Height = LogicalToDeviceUnits(24);

        // A checkbox commits on the click itself, so the row updates at once.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Without this commit, a checkbox change reaches CellValueChanged only when the cell
            // loses focus.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) => CellChanged(e.RowIndex, e.ColumnIndex);
    }

    // --- finding

    private async Task FindAsync()
    {
        // Guards against a second scan while one is still awaiting.
        if (_running) return;
        _running = true;
        _apply.Enabled = false;
        _summary.Text = _setFiles > 0 ? DetectRevisions.LookingSet(_setFiles) : "Reading the title blocks…";

        var (found, error) = await _find();
        // The await resumes on the UI thread; if the dialog closed meanwhile, it returns before
        // touching disposed controls.
        if (IsDisposed) return;

        _running = false;
        _found = found;
        // A separate list lets edits replace entries while _found.Rows keeps the scan's originals,
        // which Apply also passes on.
        _rows = found.Rows.ToList();
        FillGrid();
        UpdateState(error);
    }

    private void FillGrid()
    {
        // Clearing and adding rows raises cell events, and this flag makes CellChanged ignore
        // them.
        _refreshing = true;
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            int row = _grid.Rows.Add(r.Use, r.Number, r.Description, r.Date, DetectRevisions.SheetNames(r, _found.Sheets), DetectRevisions.Note(r, _found.Sheets));
            _grid.Rows[row].Cells[UseCol].ToolTipText = DetectRevisions.UseLabel(r.Number);
            if (r.HasConflict)
            {
                _grid.Rows[row].Cells[NoteCol].ToolTipText = "The sheets that list this number describe or date it differently; the most common reading is proposed (edit it in place)";
                // Rows whose sheets disagree get a coloured note and an explanatory tooltip.
                _grid.Rows[row].Cells[NoteCol].Style.ForeColor = Chrome.Hex(Theme.BuiltInHot[6].Light);
            }
        }
        _refreshing = false;
    }

    // --- edits

    private void CellChanged(int row, int column)
    {
        // Ignores the header row (index -1), code-driven writes and any row beyond the working
        // list.
        if (_refreshing || row < 0 || row >= _rows.Count) return;
        // The edit is applied to the row's proposal, then the number is written back as the rule
        // settles it.
        var cells = _grid.Rows[row].Cells;
        string? Str(int c) => cells[c].Value as string;
        // Rows are replaced with new records rather than mutated; a change in the read-only Sheets
        // or Note column leaves the row as it was.
        _rows[row] = column switch
        {
            UseCol => _rows[row] with { Use = cells[UseCol].Value is true },
            NumberCol => DetectRevisions.Edited(_rows[row], "No.", Str(NumberCol)),
            DescriptionCol => DetectRevisions.Edited(_rows[row], "Description", Str(DescriptionCol)),
            DateCol => DetectRevisions.Edited(_rows[row], "Date", Str(DateCol)),
            _ => _rows[row],
        };
        // Edited may settle the number differently from what was typed, so it is written back
        // under the flag to avoid re-entering this method.
        _refreshing = true;
        cells[NumberCol].Value = _rows[row].Number;
        _refreshing = false;
        UpdateState();
    }

    private void UpdateState(string? error = null)
    {
        // Bounded by both counts so a mismatch can't index past either list; the editable cells of
        // unchecked rows are greyed.
        for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++)
            foreach (int c in new[] { NumberCol, DescriptionCol, DateCol })
                _grid.Rows[i].Cells[c].Style.ForeColor = _rows[i].Use ? Chrome.Text : Chrome.TextMuted;

        // A scan error replaces the summary text.
        _summary.Text = error is not null ? DetectRevisions.Failed(error) : DetectRevisions.Summary(_found, _rows);
        _sheets.Text = DetectRevisions.SheetsLine(_found.Sheets, _rows);
        _apply.Text = DetectRevisions.ApplyButton(DetectRevisions.UseCount(_rows));
        // Apply needs both a finished scan and CanApply on the current rows.
        _apply.Enabled = !_running && DetectRevisions.CanApply(_rows);
    }

    private void Apply()
    {
        // Commits an in-progress text edit first, so its CellChanged runs before the rows are
        // checked.
        _grid.EndEdit();
        if (!DetectRevisions.CanApply(_rows)) return;
        // Passes the edited rows together with the scan's original rows and sheets.
        Result = DetectRevisions.ApplyArgs(_rows, _found.Sheets, _found.Rows);
        DialogResult = DialogResult.OK;
    }

    /// <summary>Shows the dialog over <paramref name="owner"/>. Null when it was closed without
    /// applying.</summary>
    public static Task<JsonObject?> AskAsync(IWin32Window owner, Func<Task<(DetectedRevisions Found, string? Error)>> find, int setFiles = 0)
    {
        // Disposed when this method returns, after Result has been read.
        using var dialog = new DetectRevisionsDialog(find, setFiles);
        // ShowDialog blocks until the dialog closes, so the returned task is already complete.
        return dialog.ShowDialog(owner) == DialogResult.OK ? Task.FromResult<JsonObject?>(dialog.Result) : Task.FromResult<JsonObject?>(null);
    }
}
