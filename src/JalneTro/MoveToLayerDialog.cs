/*
 * Asks, through an editable drop-down of the layer names already in use, which layer the selection
 * should move to. Ask shows the dialog modally and returns the typed or picked text, trimmed, on
 * OK. Cancel or closing the window gives null.
 */
using System.Windows.Forms.Automation;

namespace Allelin;

/// <summary>Modal "Move to Layer": the selected markups to a layer, or none.</summary>
internal sealed class MoveToLayerDialog : SheetForm
{
    /// <summary>
    /// DropDown style allows typing a name that is not in the list, while SuggestAppend completes
    /// the typed text from the listed names.
    /// </summary>
    private readonly ComboBox _layer = new()
    {
        DropDownStyle = ComboBoxStyle.DropDown,
        AutoCompleteMode = AutoCompleteMode.SuggestAppend,
        AutoCompleteSource = AutoCompleteSource.ListItems,
    };

    private MoveToLayerDialog(IReadOnlyList<string> used, string current)
    {
        Text = "Move to Layer";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _layer.Items.AddRange(used.Cast<object>().ToArray());
        // This is set after the items are added, and the current layer's name shows even when it
        // is not among them.
        _layer.Text = current;
        _layer.Width = LogicalToDeviceUnits(260);
        A11y.Name(_layer, "Layer");

        var move = new Button { Text = "Move", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
        };
        buttons.Controls.AddRange([cancel, move]);

        var grid = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new(LogicalToDeviceUnits(12)) };
        grid.Controls.Add(new Label
        {
            Text = "The selected markups go on this layer; a new name makes a new layer. " +
                "Leave it empty for no layer. View ▸ Layers ▸ Layers Panel lists, shows " +
                "and hides the layers.",
            AutoSize = true, MaximumSize = new(LogicalToDeviceUnits(320), 0),
        });
        grid.Controls.Add(_layer);
        grid.Controls.Add(buttons);
        Controls.Add(grid);
        AcceptButton = move;
        CancelButton = cancel;
        // Focus and select-all wait for Shown, when the box is visible, so typing replaces the
        // current name at once.
        Shown += (_, _) => { _layer.Focus(); _layer.SelectAll(); };
    }

    /// <summary>The layer to give the selection (blank clears it) or <c>null</c> on cancel.</summary>
    public static string? Ask(IWin32Window owner, IReadOnlyList<string> used, string current)
    {
        using var dialog = new MoveToLayerDialog(used, current);
        // Trimming turns a whitespace-only entry into an empty string, which is the no-layer case,
        // and turns "  Walls " into "Walls".
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._layer.Text.Trim() : null;
    }
}
