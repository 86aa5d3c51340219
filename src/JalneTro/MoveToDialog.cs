/*
 * Shows a modal chooser with a prompt, a drop-down list of destination names and Move/Cancel
 * buttons, then reports which entry was picked. Ask builds the form, shows it over the owner,
 * reads the combo box's selected index, and disposes the form before returning. The index lines up
 * with the order of the choices passed in.
 */
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The "Move to..." chooser, shared by the two-step sheet moves: a dropdown of destinations with a
/// prompt over it. Each caller pairs the chosen index with its own list.
/// </summary>
sealed class MoveToDialog : SheetForm
{
    private readonly ComboBox _where;

    private MoveToDialog(string title, string prompt, IReadOnlyList<string> choices, int selected)
    {
        // DropDownList allows only listed entries, so the selected index always points into the
        // caller's list.
        _where = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _where.Width = LogicalToDeviceUnits(320);
        _where.Items.AddRange(choices.ToArray());
        ComboBoxes.SelectClamped(_where, selected);

        var move = new Button { Text = "Move", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
        };
        // RightToLeft flow puts the first control added, Cancel, at the far right, so Move sits to
        // its left.
        buttons.Controls.AddRange([cancel, move]);

        Controls.Add(new TableLayoutPanel
        {
            ColumnCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(12)),
            AutoSize = true,
            Controls =
            {
                new Label { Text = prompt, AutoSize = true },
                _where,
                buttons,
            },
        });

        // Enter presses Move and Escape presses Cancel; their DialogResult values close the form.
        AcceptButton = move;
        CancelButton = cancel;
        Shown += (_, _) => _where.Focus();
    }

    /// <summary>The chosen index into the caller's list, or null when cancelled.</summary>
    public static int? Ask(IWin32Window? owner, string title, string prompt,
        IReadOnlyList<string> choices, int selected)
    {
        using var dialog = new MoveToDialog(title, prompt, choices, selected);
        // An empty choice list leaves SelectedIndex at -1, so pressing Move still returns null,
        // just as cancelling does.
        return dialog.ShowDialog(owner) == DialogResult.OK && dialog._where.SelectedIndex >= 0
            ? dialog._where.SelectedIndex : null;
    }
}
