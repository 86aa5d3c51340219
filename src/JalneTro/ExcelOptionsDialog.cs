/*
 * Shows a modal options dialog before the Excel export and turns the answer into a nullable tuple.
 * Ask builds the form, shows it over the owner, and reads the two controls only once the dialog
 * closes with OK; Cancel or closing the window yields null. The constructor stacks a wrapped
 * prompt, an optional checkbox, a labelled drop-down of grouping labels and the button row in a
 * one-column table. The drop-down holds only the labels, so the caller maps the returned index
 * back onto its own choices list.
 */
using System.Windows.Forms.Automation;

namespace Allelin;

/// <summary>The Export-Markups-to-Excel options: the take-off tab, and how it groups its columns.</summary>
internal sealed class ExcelOptionsDialog : SheetForm
{
    /// <summary>
    /// Null when the constructor gets no initial value, and Ask then reads it as an unchecked box.
    /// </summary>
    private readonly CheckBox? _box;
    private readonly ComboBox _choice;

    private ExcelOptionsDialog(
        bool? initial, bool boxEnabled, string? tip,
        string choiceLabel, IReadOnlyList<(string Value, string Label)> choices, int selected,
        string title, string prompt)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var export = new Button { Text = "Continue…", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
        };
        // The panel lays out right to left, so Cancel, added first, sits at the far right with
        // Continue to its left.
        buttons.Controls.AddRange([cancel, export]);

        var grid = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new(LogicalToDeviceUnits(12)) };
        grid.Controls.Add(new Label
        {
            Text = prompt,
            AutoSize = true, MaximumSize = new(LogicalToDeviceUnits(340), 0),
        });

        if (initial is { } y)
        {
            _box = new CheckBox
            {
                Text = "One worksheet per group", Checked = y, Enabled = boxEnabled, AutoSize = true,
            };
            if (tip is not null)
                new ThemedToolTip().SetToolTip(_box, tip);

            grid.Controls.Add(_box);
        }

        _choice = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = LogicalToDeviceUnits(160) };
        // The items are the labels in the caller's order, so an item's position is its index into
        // choices.
        _choice.Items.AddRange(choices.Select(c => (object)c.Label).ToArray());
        ComboBoxes.SelectClamped(_choice, selected);
        new ThemedToolTip().SetToolTip(_choice, "Group the take-off's columns by the markups' space, layer, sheet or status");

        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false };
        row.Controls.Add(new Label
        {
            Text = choiceLabel, AutoSize = true, Anchor = AnchorStyles.Left,
            Padding = new(0, LogicalToDeviceUnits(4), 0, 0),
        });
        row.Controls.Add(_choice);
        grid.Controls.Add(row);
        grid.Controls.Add(buttons);
        Controls.Add(grid);

        // Enter closes with OK and Escape closes with Cancel, matching the two buttons'
        // DialogResults.
        AcceptButton = export;
        CancelButton = cancel;
    }

    /// <summary>
    /// The take-off sheet choice, or <c>null</c> on cancel: whether to add it, and the selected
    /// grouping's index. Each caller supplies its own columns and its own default selection;
    /// <paramref name="initial"/> null hides the checkbox.
    /// </summary>
    public static (bool TakeOff, int By)? Ask(
        IWin32Window owner, bool? initial, bool boxEnabled, string? tip,
        string choiceLabel, IReadOnlyList<(string Value, string Label)> choices, int selected,
        string title = "Export Markups to Excel",
        string prompt = "Add a Take-off sheet after the Markups sheet (the measurements summed per subject)?")
    {
        using var dialog = new ExcelOptionsDialog(initial, boxEnabled, tip, choiceLabel, choices, selected, title, prompt);
        // TakeOff is true only when the box exists, is checked and boxEnabled was passed. By is
        // SelectedIndex floored at 0, so an empty selection (index -1) gives 0.
        return dialog.ShowDialog(owner) == DialogResult.OK
            ? (dialog._box?.Checked == true && boxEnabled, Math.Max(0, dialog._choice.SelectedIndex))
            : null;
    }
}
