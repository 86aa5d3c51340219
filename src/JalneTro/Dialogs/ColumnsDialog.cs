/*
 * A modal editor for a list of column definitions. Ask builds the form, and on OK it returns the
 * edited list with blank names filled in. Every field edit goes through Changed, which writes a
 * new record into _defs, refills the list box when the column's list text changes and reloads the
 * fields when the type changes. The _loading flag is set while code writes to the controls, so
 * their change events aren't read back into _defs. UpdateCheck runs the supplied check delegate
 * asynchronously, and _checkVersion lets only the newest result reach the label.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// The custom column editor. Every markup gets these columns in the Markups List, the
/// Properties pane and the PDF's custom column data. The dialog works on its own copy of
/// the definitions and hands them back only on Save Columns.
/// </summary>
internal sealed class ColumnsDialog : SheetForm
{
    /// <summary>
    /// Returns null unless the dialog closes with OK. The check delegate receives the formula, the
    /// current definitions and the column's key, and its string result goes to CustomColumns.Check.
    /// </summary>
    public static List<ColumnDef>? Ask(IWin32Window? owner, IEnumerable<ColumnDef> defs,
                                       Func<string, IReadOnlyList<ColumnDef>, string, Task<string>?> check)
    {
        // The return expression is evaluated inside the using scope, so _defs is read before the
        // form is disposed.
        using var dialog = new ColumnsDialog(defs, check);
        // The index is zero-based, so a third column whose name is "  " is saved as "Column 3".
        // The invariant culture keeps the number's format independent of the user's locale.
        return dialog.ShowDialog(owner) != DialogResult.OK
            ? null
            : dialog._defs.Select((d, i) => // never save a blank name
                d.Name.Trim().Length > 0 ? d : d with { Name = "Column " + (i + 1).ToString(CultureInfo.InvariantCulture) }).ToList();
    }

    private readonly ListBox _list = new() { IntegralHeight = false, Width = Units.X(170), Height = Units.X(210) };
    private readonly Button _add = new() { Text = "+", Width = Units.X(32), Height = Units.X(24) };
    private readonly Button _remove = new() { Text = "−", Width = Units.X(32), Height = Units.X(24) };
    private readonly TextBox _name = new() { Width = Units.X(280), PlaceholderText = "Column name" };
    private readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(120) };
    private readonly TextBox _choices = new() { Width = Units.X(280), PlaceholderText = "Tile, Carpet, Vinyl" };
    private readonly TextBox _formula = new() { Width = Units.X(196), PlaceholderText = "area * [Unit Cost]" };
    private readonly Button _insert = new() { Text = "Insert ▾", Width = Units.X(78) };
    private readonly Label _checkLabel = new() { AutoSize = true, MaximumSize = Units.Size(280, 0) };
    private readonly ComboBox _unit = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = Units.X(80) };
    private readonly ComboBox _decimals = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(80) };
    /// <summary>
    /// Each entry maps a row key to its caption and control, so ShowField can hide both together.
    /// Keys exist only for the Row calls made in the constructor, and any other key throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, (Label Label, Control Control)> _rows = new();

    private List<ColumnDef> _defs;
    private readonly Func<string, IReadOnlyList<ColumnDef>, string, Task<string>?> _check;
    /// <summary>
    /// While true, the change and selection handlers ignore events, because the code rather than
    /// the user is setting the values.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented by each UpdateCheck call. A check that finishes after a newer one has started
    /// sees a different value and discards its result.
    /// </summary>
    private int _checkVersion;

    private ColumnsDialog(IEnumerable<ColumnDef> defs,
                          Func<string, IReadOnlyList<ColumnDef>, string, Task<string>?> check)
    {
        _defs = defs.ToList();
        _check = check;
        Text = "Custom Columns";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _type.Items.AddRange(CustomColumns.Types.Select(t => (object)t.Label).ToArray());
        // Empty unit strings are skipped so the list shows no blank item. The style is DropDown,
        // so any typed unit is still accepted.
        _unit.Items.AddRange(CustomColumns.Units.Where(u => u.Length > 0).Cast<object>().ToArray());
        _decimals.Items.AddRange(CustomColumns.DecimalsChoices.Cast<object>().ToArray());
        _checkLabel.ForeColor = Chrome.TextMuted;

        var tips = new ThemedToolTip { ShowAlways = true };
        // The tooltip is not in Controls, so the form's disposal does not reach it without this
        // handler.
        Disposed += (_, _) => tips.Dispose();
        tips.SetToolTip(_add, "Add a column");
        tips.SetToolTip(_remove, "Remove the selected column and its values");
        tips.SetToolTip(_choices, "The choices, separated by commas");
        tips.SetToolTip(_formula, "length, area, volume, count; other columns as [Name]; + − * / ( ); round(x, n), if(cond, a, b), comparisons");
        tips.SetToolTip(_unit, "Shown with the value: a currency sign before it ($1,250.00), anything else after it (12 LF)");
        _name.AccessibleName = "Column name";
        _type.AccessibleName = "Column type";
        _choices.AccessibleName = "Choices";
        _formula.AccessibleName = "Formula";
        _unit.AccessibleName = "Unit";
        _decimals.AccessibleName = "Decimals";
        _list.AccessibleName = "Columns";

        // Left: the list and the add/remove buttons.
        var leftColumn = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
            Margin = new Padding(0, 0, LogicalToDeviceUnits(12), 0) };
        leftColumn.Controls.Add(_list);
        leftColumn.Controls.Add(new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, LogicalToDeviceUnits(4), 0, 0),
            Controls = { _add, _remove },
        });

        // Right: the type-specific fields, each possibly hidden while its type isn't
        // picked.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        // Adds the caption and then the control, so in the two-column grid each pair fills one
        // row, in call order.
        void Row(string key, string label, Control control)
        {
            var caption = new Label
            {
                Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Margin = new Padding(3, LogicalToDeviceUnits(6), 6, 3), UseMnemonic = false,
            };
            control.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(caption);
            grid.Controls.Add(control);
            _rows[key] = (caption, control);
        }
        _insert.Margin = new Padding(LogicalToDeviceUnits(4), 0, 0, 0);
        Row("name", "Name:", _name);
        Row("type", "Type:", _type);
        Row("options", "Choices:", _choices);
        Row("formula", "Formula:", new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = Padding.Empty,
            Controls = { _formula, _insert },
        });
        // The empty caption places the check message directly under the formula field.
        Row("check", "", _checkLabel);
        Row("unit", "Unit:", new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = Padding.Empty,
            Controls = { _unit },
        });
        Row("decimals", "Decimals:", _decimals);

        // The list on the left, the fields beside it.
        var row = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)),
        };
        row.Controls.Add(leftColumn);
        row.Controls.Add(grid);

        // Each button's DialogResult closes the form with that result, and Ask treats only OK as a
        // save.
        var save = new Button { Text = "Save Columns", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var bottom = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom,
            Controls = { cancel, save },
        };

        var page = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        page.Controls.Add(new Label
        {
            Text = "Every markup gets these columns in the Markups List, the Properties pane and the "
                 + "PDF's custom column data. Formula columns are computed from the markup's length, "
                 + "area, volume and count and the other columns. Removing a column drops its values.",
            AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(500), 0),
        });
        page.Controls.Add(row);
        page.Controls.Add(bottom);
        Controls.Add(page);
        AcceptButton = save;
        CancelButton = cancel;

        // The list is filled before the handlers are attached, so setting SelectedIndex here does
        // not run LoadSelected. The explicit call still runs when there are no columns, which
        // disables the fields.
        RefillList();
        if (_defs.Count > 0) _list.SelectedIndex = 0;
        LoadSelected();

        _list.SelectedIndexChanged += (_, _) => { if (!_loading) LoadSelected(); };
        _add.Click += (_, _) => AddColumn();
        _remove.Click += (_, _) => RemoveColumn();
        foreach (Control c in new Control[] { _name, _choices, _formula })
            c.TextChanged += (_, _) => Changed();
        _unit.TextChanged += (_, _) => Changed();
        _unit.SelectedIndexChanged += (_, _) => Changed();
        _type.SelectedIndexChanged += (_, _) => Changed();
        _decimals.SelectedIndexChanged += (_, _) => Changed();
        _insert.Click += (_, _) => ShowInsertMenu();
        // Focus must wait for Shown, because controls cannot take focus before the form is
        // visible.
        Shown += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    /// <summary>
    /// Returns -1 whenever the list's selection does not match an entry in _defs, so callers can
    /// index _defs without a range check.
    /// </summary>
    private int Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _defs.Count
        ? _list.SelectedIndex : -1;

    private void RefillList()
    {
        // Restores the previous value instead of false, so a call made inside another _loading
        // section does not end it early.
        bool was = _loading;
        _loading = true;
        try
        {
            int index = _list.SelectedIndex;
            _list.Items.Clear();
            _list.Items.AddRange(_defs.Select(d => (object)CustomColumns.ListText(d)).ToArray());
            // Items.Clear resets the selection, so the old index is restored. _loading stops the
            // resulting event from reloading the fields, which would overwrite text the user is
            // typing.
            if (index >= 0 && index < _list.Items.Count) _list.SelectedIndex = index;
        }
        finally { _loading = was; }
    }

    // Fill every field from the selected column, hide the type-specific rows its
    // type doesn't use, and enable it all (or nothing, when the list is empty).
    private void LoadSelected()
    {
        _loading = true;
        try
        {
            int index = Selected;
            // With nothing selected, a blank text column fills the fields so they all show empty.
            var def = index >= 0 ? _defs[index] : new ColumnDef("", "", "text");
            foreach (Control c in new Control[] { _name, _type, _choices, _formula, _insert,
                                                  _unit, _decimals, _remove })
                c.Enabled = index >= 0;
            _name.Text = def.Name;
            // An unknown type gives -1 from FindIndex, which falls back to the first type.
            _type.SelectedIndex = Math.Max(0, CustomColumns.Types.ToList()
                .FindIndex(t => t.Type == def.Type));
            _choices.Text = CustomColumns.ChoicesText(def);
            _formula.Text = def.Formula;
            _unit.Text = def.Unit;
            _decimals.SelectedIndex = CustomColumns.DecimalsIndex(def.Decimals);
            ShowField("options", CustomColumns.UsesOptions(def.Type));
            ShowField("formula", CustomColumns.UsesFormula(def.Type));
            ShowField("check", CustomColumns.UsesFormula(def.Type));
            ShowField("unit", CustomColumns.UsesUnit(def.Type));
            ShowField("decimals", CustomColumns.UsesUnit(def.Type));
        }
        finally { _loading = false; }
        // Runs after _loading is cleared, because UpdateCheck sets label text and is not a field
        // edit.
        UpdateCheck();
    }

    private void ShowField(string key, bool visible)
        => _rows[key].Label.Visible = _rows[key].Control.Visible = visible;

    // Any edit to the selected row lands in _defs at once (so the list preview is
    // live); the list is refilled only when its text changed.
    private void Changed()
    {
        int index = Selected;
        if (_loading || index < 0) return;
        ColumnDef old = _defs[index];
        // A SelectedIndex of -1 is treated as the first type.
        string type = CustomColumns.Types[Math.Max(0, _type.SelectedIndex)].Type;
        var def = old with
        {
            Name = _name.Text.Trim(),
            Type = type,
            Options = CustomColumns.ParseChoices(_choices.Text),
            Formula = _formula.Text,
            Unit = _unit.Text.Trim(),
            Decimals = CustomColumns.DecimalsFromIndex(_decimals.SelectedIndex),
        };
        _defs[index] = def;
        // The list is rebuilt only when this edit changes what ListText gives for the column, for
        // example a rename. Other edits leave the list box untouched.
        if (CustomColumns.ListText(old) != CustomColumns.ListText(def)) RefillList();
        // LoadSelected also calls UpdateCheck, so returning here avoids starting a second check.
        if (old.Type != def.Type) { LoadSelected(); return; } // the type switched the fields around
        UpdateCheck();
    }

    // The live formula check; a result is dropped when a newer edit has started
    // another check meanwhile.
    private async void UpdateCheck()
    {
        // The version is captured before any await, so later calls can tell that this check is
        // stale.
        int version = ++_checkVersion;
        int index = Selected;
        if (index < 0 || !CustomColumns.UsesFormula(_defs[index].Type))
        {
            _checkLabel.Text = "";
            return;
        }
        var def = _defs[index];
        // A blank formula skips the delegate and passes an empty string to Check. Only the two
        // caught exception types turn the result into null.
        string? compiled = "";
        if (def.Formula.Trim().Length > 0)
        {
            try { compiled = await _check(def.Formula, _defs, def.Key); }
            catch (Exception ex) when (ex is InvalidOperationException or COMException)
            { compiled = null; }
        }
        // After the await the form may be closed or a newer edit may have started a check. Either
        // way, this result is dropped.
        if (version != _checkVersion || IsDisposed) return;
        var check = CustomColumns.Check(def.Formula, compiled);
        _checkLabel.Text = check.Text;
        // An error shows in red, and any other result in the muted colour.
        _checkLabel.ForeColor = check.IsError ? Color.FromArgb(0xE0, 0x00, 0x00) : Chrome.TextMuted;
    }

    // Insert ▾: the formula pieces for the selected column, a separator between groups.
    private void ShowInsertMenu()
    {
        int index = Selected;
        if (index < 0) return;
        var menu = new ContextMenuStrip();
        // Disposal is deferred through BeginInvoke, so the menu is not disposed while its own
        // Closed event is still running.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        int lastGroup = 0;
        foreach (var item in FormulaInserts.Items(_defs, _defs[index].Key))
        {
            // lastGroup starts at 0, so a separator comes before every group change. For example,
            // groups 0, 0, 1 give one separator before the third item, and a first item in group 1
            // gets one at the top.
            if (item.Group != lastGroup) menu.Items.Add(new ToolStripSeparator());
            lastGroup = item.Group;
            // Copied into a local that the click handler captures.
            string token = item.Insert;
            // Doubling "&" stops the menu from reading it as a mnemonic prefix.
            menu.Items.Add(new ToolStripMenuItem(item.Title.Replace("&", "&&"), null, (_, _) =>
            {
                _formula.Text = FormulaInserts.Append(_formula.Text, token);
                _formula.Focus();
                // Moves the caret to the end of the appended token so typing continues after it.
                _formula.SelectionStart = _formula.TextLength;
            }));
        }
        menu.Show(_insert, new Point(0, _insert.Height));
    }

    private void AddColumn()
    {
        _defs.Add(CustomColumns.NewColumn(_defs));
        RefillList();
        // _loading is false here, so the selection change runs LoadSelected for the new column
        // before the name field takes focus.
        _list.SelectedIndex = _defs.Count - 1;
        _name.Focus();
        _name.SelectAll();
    }

    private void RemoveColumn()
    {
        int index = Selected;
        if (index < 0) return;
        // _defs shrinks first so it matches the list when RemoveAt runs. The list changes happen
        // under _loading, so the fields reload only once, at the end.
        _defs.RemoveAt(index);
        _loading = true;
        try
        {
            _list.Items.RemoveAt(index);
            // Removing index 2 of three selects index 1. Removing the only column leaves nothing
            // selected, so LoadSelected disables the fields.
            if (_defs.Count > 0) _list.SelectedIndex = Math.Min(index, _defs.Count - 1);
        }
        finally { _loading = false; }
        LoadSelected();
    }
}
