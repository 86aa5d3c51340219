using System.Windows.Forms.Automation;

namespace Allelin;

/// <summary>
/// The markup exchange export's two asks, on one dialog: what to write, and of what.
/// </summary>
internal sealed class ExportMarkupsDialog : SheetForm
{
    private readonly ComboBox _format = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _scope = new() { DropDownStyle = ComboBoxStyle.DropDownList };

    private ExportMarkupsDialog(int all, int selected)
    {
        Text = "Export Markups";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _format.Items.AddRange([MarkupExchange.FormatName(MarkupFormat.Bax), MarkupExchange.FormatName(MarkupFormat.Json)]);
        _format.SelectedIndex = 0;
        _scope.Items.AddRange([MarkupExchange.AllLabel(all), MarkupExchange.SelectedLabel(selected)]);
        _scope.SelectedIndex = selected > 0 ? 1 : 0;
        if (selected == 0)
        {
            // An empty selection leaves that option nothing to export; choosing it reads as
            // asking for nothing, so it walks back to the one that means something.
            _scope.SelectedIndexChanged += (_, _) => _scope.SelectedIndex = 0;
        }

        foreach (var combo in new[] { _format, _scope })
            combo.Width = LogicalToDeviceUnits(240);

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new(LogicalToDeviceUnits(12)) };
        Row("Format:", _format);
        Row("Markups:", _scope);
        var note = new Label
        {
            Text = "A .bax goes to any app that imports .bax markups. The JalneTro file keeps " +
                "everything, for another JalneTro user.",
            AutoSize = true, ForeColor = Chrome.TextMuted,
            MaximumSize = new(LogicalToDeviceUnits(330), 0), Margin = new(3, 8, 3, 8),
        };
        grid.Controls.Add(new Label());
        grid.Controls.Add(note);

        var export = new Button { Text = "Export…", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill,
        };
        buttons.Controls.AddRange([cancel, export]);
        grid.Controls.Add(new Label());
        grid.Controls.Add(buttons);
        Controls.Add(grid);

        AcceptButton = export;
        CancelButton = cancel;

        void Row(string label, Control c)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new(3, 6, 8, 3) });
            c.Margin = new(3, 3, 3, 3);
            grid.Controls.Add(c);
        }
    }

    /// <summary>The choice, or <c>null</c> on cancel: the format and whether only the selection.</summary>
    public static Choice? Ask(IWin32Window owner, int all, int selected)
    {
        using var dialog = new ExportMarkupsDialog(all, selected);

        return dialog.ShowDialog(owner) == DialogResult.OK
            ? new Choice(dialog._format.SelectedIndex == 1 ? MarkupFormat.Json : MarkupFormat.Bax,
                dialog._scope.SelectedIndex == 1)
            : null;
    }

    /// <summary>What to write, and whether of the chosen markups or of the whole sheet.</summary>
    public sealed record Choice(MarkupFormat Format, bool SelectedOnly);
}
