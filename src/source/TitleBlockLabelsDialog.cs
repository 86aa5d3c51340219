/*
 * Shows each sheet's number and title read from the title block in an editable grid, beside the
 * label they would produce, which the injected preview function works out asynchronously. Edits go
 * into _rows and are also kept in _edited by sheet index, so a fresh read through the injected
 * reread function can put them back. Preview runs are numbered so that only the newest one updates
 * the grid. _refreshing makes the grid's change event ignore cells written by code. Apply or
 * Change Boxes turns the current rows and check boxes into a TitleBlockChoice, which Ask returns,
 * or null when the dialog is cancelled.
 */
namespace Allelin;

/// <summary>The choice made in the <see cref="TitleBlockLabelsDialog"/>.</summary>
/// <param name="Rows">The sheets, with any edited numbers or titles.</param>
/// <param name="Format">How the labels are built.</param>
/// <param name="MakeLabels">Whether the sheets get the new names, and the strip in the PDF.</param>
/// <param name="MakeBookmarks">Whether there are bookmarks taking the sheets there.</param>
/// <param name="Replace">Whether a bookmark naming a whole sheet gets renamed instead.</param>
/// <param name="Range">The page range to read, or "" for the whole PDF.</param>
/// <param name="PickAgain">Whether to go back and read a different set of sheets.</param>

/// <summary>
/// Sheet labels made from the title block: each sheet's number and title, which can be edited,
/// side by side with a preview of the label they give.
/// </summary>
internal sealed class TitleBlockLabelsDialog : SheetForm {
	/// <summary>
	/// Column positions in the grid. BuildGrid adds the columns in this same order, so the two must
	/// stay in step.
	/// </summary>
	private const int SheetCol = 0;
	private const int NumberCol = 1;
	private const int TitleCol = 2;
	private const int LabelCol = 3;
	private const int FlagCol = 4;

	/// <summary>
	/// Works out labels for the given rows and format. It runs on every edit, format change, fresh
	/// read and first show.
	/// </summary>
	private readonly Func<IReadOnlyList<TitleBlockRow>, LabelFormat, Task<LabelPreview>> _preview;
	/// <summary>
	/// Reads the sheets again for a range text, where "" means the whole PDF. On failure it returns
	/// a null Read with the reason.
	/// </summary>
	private readonly Func<string, Task<(TitleBlockRead? Read, string Why)>> _reread;
	/// <summary>
	/// The latest successful read. When Rows.Count is below Count, only part of the PDF was read.
	/// </summary>
	private TitleBlockRead _read;
	/// <summary>
	/// One entry per grid row, in grid order, with edits applied. FillGrid rebuilds the grid from
	/// this list, so grid row i matches _rows[i].
	/// </summary>
	private List<TitleBlockRow> _rows;
	/// <summary>
	/// The last preview applied. It feeds the summary and decides whether Apply is enabled.
	/// </summary>
	private LabelPreview _labels = LabelPreview.Empty;
	/// <summary>
	/// True while code writes cells, so CellChanged doesn't treat those writes as user edits and
	/// start another preview.
	/// </summary>
	private bool _refreshing;
	/// <summary>
	/// Raised by each preview request. A finished preview is applied only if no newer one started:
	/// if gen 3 and then gen 4 start and gen 3 finishes last, gen 3's result is dropped.
	/// </summary>
	private int _previewGen;
	/// <summary>
	/// Keyed by the row's Index, not by grid position, so edits survive a fresh read that changes
	/// which sheets are listed. A later edit to the same sheet replaces the earlier one.
	/// </summary>
	private readonly Dictionary<int, TitleBlockRow> _edited = [];

	/// <summary>
	/// Editing starts only from code, on a double-click or typing in Number or Title, so a single
	/// click just selects a cell.
	/// </summary>
	private readonly DataGridView _grid = new() {
		AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
		RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
		MultiSelect = false, EditMode = DataGridViewEditMode.EditProgrammatically,
		BackgroundColor = Chrome.Surface, BorderStyle = BorderStyle.FixedSingle,
		AutoGenerateColumns = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
		AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(246, 247, 249) },
	};
	private readonly Label _summary = new() { AutoSize = true, ForeColor = Chrome.TextMuted };
	private readonly RadioButton _all = new() { Text = "All sheets", AutoSize = true };
	private readonly RadioButton _some = new() { Text = "Sheets:", AutoSize = true };
	private readonly TextBox _range = new() { PlaceholderText = "1-3, 7 or A-101" };
	private readonly Button _readButton = new() { Text = "Read", AutoSize = true };
	private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList };
	private readonly CheckBox _labelsBox = new() {
		Text = "Name the sheets (the Sheets list, the strip and page labels in the PDF)",
		AutoSize = true, Checked = true,
	};
	private readonly CheckBox _bookmarksBox = new() {
		Text = "Make a bookmark for each sheet, named “Number - Title”",
		AutoSize = true, Checked = true,
	};
	private readonly CheckBox _replaceBox = new() {
		Text = "Rename each sheet’s existing bookmark instead of adding new ones", AutoSize = true,
	};
	private readonly Button _apply = new() { Text = "Apply", AutoSize = true };
	private readonly ToolTip _tips = new ThemedToolTip();

	/// <summary>What was chosen, with any edits to the numbers and titles.</summary>
	public TitleBlockChoice Result { get; private set; } = null!;

	private TitleBlockLabelsDialog(TitleBlockRead read, string range,
		Func<IReadOnlyList<TitleBlockRow>, LabelFormat, Task<LabelPreview>> preview,
		Func<string, Task<(TitleBlockRead? Read, string Why)>> reread) {
		_read = read;
		_rows = [.. read.Rows];
		_preview = preview;
		_reread = reread;

		Text = "Sheet Labels from Title Block";
		FormBorderStyle = FormBorderStyle.Sizable;
		MaximizeBox = false;
		MinimizeBox = false;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.CenterParent;
		AutoScaleMode = AutoScaleMode.Dpi;
		Font = new Font("Segoe UI", 9f);
		// Sizes are given in logical units and scaled for the form's DPI.
		ClientSize = new Size(LogicalToDeviceUnits(820), LogicalToDeviceUnits(600));
		MinimumSize = new Size(LogicalToDeviceUnits(660), LogicalToDeviceUnits(460));
		// If the icon can't be taken from the executable, the dialog shows without one.
		try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); } catch { }

		BuildGrid();
		_summary.MaximumSize = new Size(LogicalToDeviceUnits(780), 0);
		foreach (var f in TitleBlockLabels.Formats) _format.Items.Add(TitleBlockLabels.FormatName(f));
		// Items were added in Formats order, so the default's position in Formats is its index in
		// the box. If it isn't found, IndexOf gives -1, nothing is selected, and Format falls back
		// to the default.
		_format.SelectedIndex = TitleBlockLabels.Formats.ToList().IndexOf(TitleBlockLabels.DefaultFormat);
		_format.Width = LogicalToDeviceUnits(150);
		_format.SelectedIndexChanged += (_, _) => _ = RefreshPreviewAsync();

		_range.Width = LogicalToDeviceUnits(160);
		_range.AccessibleName = _some.Text.TrimEnd(':');
		_format.AccessibleName = "Label:".TrimEnd(':');
		_range.Text = range;
		// A caller range that is only whitespace counts as all sheets.
		_some.Checked = range.Trim().Length > 0;
		_all.Checked = !_some.Checked;
		_range.TextChanged += (_, _) => {
			// Only typing by the user, with the box focused, switches to Sheets mode. Text set by
			// code leaves the radio buttons alone.
			if (_range.Focused && _range.Text.Length > 0) _some.Checked = true;
		};
		_range.KeyDown += (s, e) => {
			// Enter in the range box reads the typed sheets at once.
			if (e.KeyCode != Keys.Enter) return;
			e.SuppressKeyPress = true;
			_ = ReadAgainAsync();
		};
		_all.CheckedChanged += (_, _) => {
			// Choosing All reads again only when the last read covered fewer sheets than the PDF
			// has. Otherwise the rows already hold every sheet.
			if (_all.Checked && _read.Rows.Count < _read.Count) _ = ReadAgainAsync();
		};
		_readButton.Click += (_, _) => _ = ReadAgainAsync();

		// Renaming needs bookmarks to exist and bookmark making to be on. Choice also checks
		// Enabled, so a box that is checked but disabled doesn't count.
		_replaceBox.Enabled = _bookmarksBox.Checked && read.Bookmarks > 0;
		_tips.SetToolTip(_replaceBox,
			"A bookmark that goes to the whole sheet takes the new name in place; bookmarks to a " +
			"place on a sheet keep theirs");
		_bookmarksBox.CheckedChanged += (_, _) => {
			_replaceBox.Enabled = _bookmarksBox.Checked && _read.Bookmarks > 0;
			UpdateApply();
		};
		_labelsBox.CheckedChanged += (_, _) => UpdateApply();

		var heading = new Label {
			Text = "Sheet Labels from Title Block", AutoSize = true,
			Font = new Font("Segoe UI Semibold", 11f),
		};
		var options = new FlowLayoutPanel { AutoSize = true, WrapContents = false,
			Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)) };
		var label = new Label { Text = "Label:", AutoSize = true,
			Margin = new Padding(LogicalToDeviceUnits(24), LogicalToDeviceUnits(6), 0, 0) };
		var gap = new Padding(0, LogicalToDeviceUnits(3), LogicalToDeviceUnits(8), 0);
		_some.Margin = gap;
		_all.Margin = gap;
		options.Controls.AddRange([_all, _some, _range, _readButton, label, _format]);

		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
		var again = new Button { Text = "Change Boxes…", AutoSize = true };
		again.Click += (_, _) => {
			// Commits a cell still being edited, so CellChanged puts the edit into _rows before
			// the choice is built.
			_grid.EndEdit();
			// This button also closes with OK, but with PickAgain set, which is how the caller
			// tells it apart from Apply.
			Result = Choice(true);
			DialogResult = DialogResult.OK;
		};
		_apply.Click += (_, _) => {
			_grid.EndEdit();
			Result = Choice();
			DialogResult = DialogResult.OK;
		};
		var buttons = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Dock = DockStyle.Fill,
			Margin = new Padding(0, LogicalToDeviceUnits(10), 0, 0) };
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		buttons.Controls.Add(again, 0, 0);
		buttons.Controls.Add(cancel, 1, 0);
		buttons.Controls.Add(_apply, 2, 0);

		var body = new TableLayoutPanel { ColumnCount = 1, RowCount = 8, Dock = DockStyle.Fill,
			Padding = new Padding(LogicalToDeviceUnits(16)) };
		// Row 3, which holds the grid, takes all spare height. The other rows size to their
		// content.
		for (int i = 0; i < 8; i++)
			body.RowStyles.Add(i == 3
				? new RowStyle(SizeType.Percent, 100)
				: new RowStyle(SizeType.AutoSize));
		heading.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
		_summary.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8));
		_grid.Dock = DockStyle.Fill;
		_labelsBox.Margin = new Padding(0, LogicalToDeviceUnits(8), 0, 0);
		_replaceBox.Margin = new Padding(LogicalToDeviceUnits(20), 0, 0, 0);
		body.Controls.Add(heading, 0, 0);
		body.Controls.Add(_summary, 0, 1);
		body.Controls.Add(options, 0, 2);
		body.Controls.Add(_grid, 0, 3);
		body.Controls.Add(_labelsBox, 0, 4);
		body.Controls.Add(_bookmarksBox, 0, 5);
		body.Controls.Add(_replaceBox, 0, 6);
		body.Controls.Add(buttons, 0, 7);
		Controls.Add(body);

		AcceptButton = _apply;
		CancelButton = cancel;
		// The grid is filled before the form appears, with empty Label cells. The first preview
		// fills them once the form is shown.
		FillGrid();
		Shown += (_, _) => _ = RefreshPreviewAsync();
	}

	// ---- Construction -------------------------------------------------------------------------

	/// <summary>Shows the dialog, or returns null if it is cancelled.</summary>
	public static TitleBlockChoice? Ask(IWin32Window owner, TitleBlockRead read, string range,
		Func<IReadOnlyList<TitleBlockRow>, LabelFormat, Task<LabelPreview>> preview,
		Func<string, Task<(TitleBlockRead? Read, string Why)>> reread) {
		using var dialog = new TitleBlockLabelsDialog(read, range, preview, reread);
		// Result is read before the using block disposes the dialog.
		return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null;
	}

	/// <summary>The format chosen, else the default one.</summary>
	private LabelFormat Format =>
		_format.SelectedIndex >= 0 && _format.SelectedIndex < TitleBlockLabels.Formats.Count
			? TitleBlockLabels.Formats[_format.SelectedIndex]
			: TitleBlockLabels.DefaultFormat;

	/// <summary>
	/// Copies the rows, so later changes to _rows can't alter the result. The range is "" when All
	/// sheets is chosen.
	/// </summary>
	private TitleBlockChoice Choice(bool pickAgain = false) => new([.. _rows], Format,
		_labelsBox.Checked, _bookmarksBox.Checked, _replaceBox.Enabled && _replaceBox.Checked,
		_some.Checked ? _range.Text : "", pickAgain);

	// ---- Layout -------------------------------------------------------------------------------

	private void BuildGrid() {
		_grid.AccessibleName = "Sheets and the labels they get";
		_grid.Columns.Add(Column("Sheet", 110, readOnly: true));
		var numberColumn = Column("Number", 96);
		numberColumn.DefaultCellStyle.Font = new Font("Segoe UI Semibold", 9f);
		_grid.Columns.Add(numberColumn);
		_grid.Columns.Add(Column("Title", 240, fill: true));
		_grid.Columns.Add(Column("Label", 200, readOnly: true));
		// An unnamed column for the text from FlagCell.
		_grid.Columns.Add(Column("", 140, readOnly: true));
		_grid.Columns[SheetCol].DefaultCellStyle.ForeColor = Chrome.TextMuted;
		_grid.Columns[FlagCol].DefaultCellStyle.ForeColor = Chrome.Hex(Theme.BuiltInHot[6].Item2);
		_grid.RowTemplate.Height = LogicalToDeviceUnits(24);
		// Every committed value change comes here, including writes made by code, which
		// _refreshing filters out.
		_grid.CellValueChanged += (_, e) => CellChanged(e.RowIndex, e.ColumnIndex);
		_grid.CellDoubleClick += (_, e) => {
			// Only Number and Title open an editor. Header clicks, with a row index of -1, are
			// ignored.
			if (e.RowIndex >= 0 && e.ColumnIndex is NumberCol or TitleCol) _grid.BeginEdit(true);
		};
		_grid.KeyPress += (_, e) => {
			// A printable key starts editing when a Number or Title cell is current and not
			// already being edited.
			if (!char.IsControl(e.KeyChar) && _grid.CurrentCell?.ColumnIndex is NumberCol or TitleCol
				&& !_grid.IsCurrentCellInEditMode) _grid.BeginEdit(false);
		};
	}

	private void FillGrid() {
		// Guards the rebuild so filling cells isn't taken for user edits.
		_refreshing = true;
		_grid.Rows.Clear();
		foreach (var r in _rows) {
			var index = _grid.Rows.Add(TitleBlockLabels.SheetCell(r), r.Number, r.Title,
				"", TitleBlockLabels.FlagCell(r, null));
			_grid.Rows[index].Cells[SheetCol].ToolTipText = TitleBlockLabels.SheetCell(r);
		}
		_refreshing = false;
		// Uses _labels from the previous preview, which may not match the new rows until
		// RefreshPreviewAsync replaces it.
		_summary.Text = TitleBlockLabels.Summary(_read, _labels);
	}

	// ---- Behaviour ----------------------------------------------------------------------------

	private void CellChanged(int row, int column) {
		// Skips header and out-of-range rows.
		if (_refreshing || row < 0 || row >= _rows.Count) return;
		var cells = _grid.Rows[row].Cells;
		// A value that isn't a string reaches WithNumber or WithTitle as null. Other columns leave
		// the row unchanged, though it is still recorded and previewed.
		_rows[row] = column switch {
			NumberCol => TitleBlockLabels.WithNumber(_rows[row], cells[NumberCol].Value as string),
			TitleCol => TitleBlockLabels.WithTitle(_rows[row], cells[TitleCol].Value as string),
			_ => _rows[row],
		};
		_edited[_rows[row].Index] = _rows[row];
		_ = RefreshPreviewAsync();
	}

	private async Task RefreshPreviewAsync() {
		// Takes a new number before awaiting, so any preview already running becomes stale.
		int gen = ++_previewGen;
		var labels = await _preview([.. _rows], Format);
		// Drops the result if the dialog has closed or a newer preview has started meanwhile.
		if (IsDisposed || gen != _previewGen) return;
		_labels = labels;
		_refreshing = true;
		for (int i = 0; i < _rows.Count && i < _grid.Rows.Count; i++) {
			// Preview rows are matched by Index, not by position. A sheet with no preview row gets
			// an empty label.
			var row = labels.Rows.FirstOrDefault(x => x.Index == _rows[i].Index);
			var cells = _grid.Rows[i].Cells;
			cells[LabelCol].Value = row?.Label ?? "";
			cells[LabelCol].ToolTipText = row?.Label ?? "";
			cells[FlagCol].Value = TitleBlockLabels.FlagCell(_rows[i], row);
			// Blank labels are shown in the muted colour.
			cells[LabelCol].Style.ForeColor = row is { Blank: true } ? Chrome.TextMuted : Chrome.Text;
		}
		_refreshing = false;
		_summary.Text = TitleBlockLabels.Summary(_read, labels);
		UpdateApply();
	}

	private void UpdateApply() =>
		_apply.Enabled = TitleBlockLabels.CanApply(_labels, _labelsBox.Checked, _bookmarksBox.Checked);

	/// <summary>Reads the chosen sheets again, keeping any edits made to them.</summary>
	private async Task ReadAgainAsync() {
		// Commits an open edit first, so it reaches _edited and KeepEdits carries it into the new
		// rows.
		_grid.EndEdit();
		_readButton.Enabled = false;
		try {
			// Uses the same range rule as Choice: "" unless Sheets is chosen.
			var (read, why) = await _reread(_some.Checked ? _range.Text : "");
			// The dialog may have closed while the read was running.
			if (IsDisposed) return;
			if (read is null) {
				Alert.Show(this, "Couldn't read the sheets\n\n" + why, Edition.DisplayName,
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			_read = read;
			// Puts the remembered edits back onto the freshly read rows, matched through _edited.
			_rows = [.. TitleBlockLabels.KeepEdits(read.Rows, _edited)];
			_replaceBox.Enabled = _bookmarksBox.Checked && read.Bookmarks > 0;
			FillGrid();
			await RefreshPreviewAsync();
		} finally {
			// Re-enabled whether the read succeeded, failed or threw, unless the dialog is gone.
			if (!IsDisposed) _readButton.Enabled = true;
		}
	}

	/// <summary>A text column that can't be sorted, its width scaled to the screen.</summary>
	private DataGridViewTextBoxColumn Column(string header, int width, bool readOnly = false,
		bool fill = false) => new() {
		HeaderText = header, Width = LogicalToDeviceUnits(width), ReadOnly = readOnly,
		SortMode = DataGridViewColumnSortMode.NotSortable,
		AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None,
	};
}
