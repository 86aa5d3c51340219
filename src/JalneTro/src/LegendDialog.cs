/*
 * Modal dialog that gathers legend settings: a title, a grouping, a scope and a set of column
 * checkboxes, all prefilled from the last-used settings. Ask shows it and, on OK, passes the
 * entered values to Legends.FromDialog; any other result gives null. When standard legend
 * templates exist, a template row at the top lets a preset overwrite every field. If standards are
 * locked, the first preset is applied once the form is shown, and the fields are then locked. Each
 * checkbox keeps its column key in Tag, which both the preset handler and Ask read back.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// Set legends: choose the columns and the grouping, get a table of the
/// markups on the sheet.
internal sealed class LegendDialog : SheetForm
{
    private LegendDialog(LegendSettings last)
    {
        _title = new TextBox { Width = Units.X(220) };
        _group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(140) };
        _scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(140) };
        _columns = new List<CheckBox>();

        Text = "Insert Legend";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _title.Text = last.Title;
        _group.Items.AddRange(Legends.Groups.Select(g => (object)g.Title).ToArray());
        // Items are added in Legends.Groups order, so the stored index maps straight onto them; an
        // index outside the list makes the ComboBox throw.
        _group.SelectedIndex = last.GroupIndex;
        _scope.Items.AddRange(Legends.Scopes.Select(s => (object)s.Title).ToArray());
        _scope.SelectedIndex = last.ScopeIndex;

        var columns = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        const int perRow = 3;
        // Two rows of three, so only the first six Legends.Columns get a checkbox; e.g. columns
        // 0–2 fill row 0 and 3–5 fill row 1, and any seventh column can never be chosen here.
        for (int r = 0; r < 2; r++)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (var c in Legends.Columns.Skip(r * perRow).Take(perRow))
            {
                // The Tag key is cast back to string later, so it must stay a string.
                var box = new CheckBox { Text = c.Title, Tag = c.Key, AutoSize = true, Checked = last.Has(c.Key) };
                _columns.Add(box);
                row.Controls.Add(box);
            }
            columns.Controls.Add(row);
        }

        var grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)),
        };
        // The two-column grid fills left to right, so each call adds one label/control row, and
        // the call order sets the row order.
        void Row(string label, Control control)
        {
            grid.Controls.Add(new Label
            {
                Text = label + ":",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0),
            });
            control.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(control);
        }

        // Called first so the template row, when present, sits above the other fields.
        AddStandardTemplates(Row);
        Row("Title", _title);
        Row("Group by", _group);
        Row("Scope", _scope);
        Row("Columns", columns);

        var insert = new Button { Text = "Insert", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };
        // RightToLeft flow puts the first-added Cancel at the far right, with Insert to its left.
        buttons.Controls.AddRange(new Control[] { cancel, insert });

        var outer = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        outer.Controls.Add(new Label
        {
            Text = "A table of the markups by subject (or status, author, layer) with their " +
                "counts and measurement totals, placed at the top right of the sheet. It " +
                "updates as the markups change.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(340), 0),
        });
        outer.Controls.Add(grid);
        outer.Controls.Add(buttons);
        Controls.Add(outer);
        AcceptButton = insert;
        CancelButton = cancel;
        Shown += (_, _) => { _title.Focus(); _title.SelectAll(); };
    }

    private readonly TextBox _title;
    private readonly ComboBox _group;
    private readonly ComboBox _scope;
    private readonly List<CheckBox> _columns;
    private void AddStandardTemplates(System.Action<string, Control> row)
    {
        var presets = Standards.LegendTemplates;
        bool locked = Standards.IsLocked(StandardItem.Legends);
        var tips = new ThemedToolTip();
        // The tooltip lives as long as the form and is released with it.
        Disposed += (_, _) => tips.Dispose();
        var popup = StandardsPresetPopup.Make(presets, locked, tips, preset =>
        {
            // A null preset leaves the current fields untouched.
            if (preset == null) return;
            var legend = LegendSettings.Parse(preset.ToJsonString());
            _title.Text = legend.Title;
            _group.SelectedIndex = legend.GroupIndex;
            _scope.SelectedIndex = legend.ScopeIndex;
            foreach (var box in _columns) box.Checked = legend.Has((string)box.Tag);
        }, true);
        if (popup == null) return;
        // The colon is trimmed because Row adds its own.
        row("Template:".TrimEnd(':'), popup);
        // Locked standards defer the selection until Shown, then lock the title, group, scope and
        // every column checkbox.
        if (!locked) popup.SelectedIndex = 0;
        else Shown += (_, _) =>
        {
            popup.SelectedIndex = 0;
            StandardsPresetPopup.Lock(new Control[] { _title, _group, _scope }
                .Concat(_columns), tips);
        };
    }

    public static LegendSettings? Ask(IWin32Window owner, LegendSettings last)
    {
        using var dialog = new LegendDialog(last);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        // Only checked boxes contribute keys, in checkbox order; no checked boxes passes an empty
        // sequence.
        return Legends.FromDialog(dialog._title.Text, dialog._group.SelectedIndex,
            dialog._scope.SelectedIndex,
            dialog._columns.Where(c => c.Checked).Select(c => (string)c.Tag));
    }
}
