/*
 * Builds a fixed-size sheet that collects a note and a starting status for a new inspection item,
 * with a caption giving the photo count. Once the sheet closes, the caller reads Note and Status;
 * OK comes from the Add Item button, the Enter key or Ctrl+Enter in the note.
 */
namespace Allelin;

/// <summary>The sheet an inspection item is added through: a note for the item and the
/// status it opens with.</summary>
internal sealed class SiteItemDialog : SheetForm
{
    private readonly TextBox _note;
    private readonly ComboBox _status;
    private readonly IReadOnlyList<string> _statuses;

    public SiteItemDialog(string heading, IReadOnlyList<string> statuses, int photos)
    {
        _note = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Width = 360, Height = 96 };
        _status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _statuses = statuses;

        Text = heading;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _status.Items.AddRange([.. statuses.Cast<object>()]);
        // The statuses list must hold at least one entry, because setting index 0 on an empty list
        // throws.
        _status.SelectedIndex = 0;
        _note.AccessibleName = "Note";
        _status.AccessibleName = "Status";

        var ok = new Button { Text = "Add Item", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        AcceptButton = ok;
        CancelButton = cancel;

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)),
        };
        panel.Controls.Add(new Label { Text = heading, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4)) });
        panel.Controls.Add(new Label { Text = SitePhotosText.PhotosCount(photos), AutoSize = true, ForeColor = Chrome.TextMuted, Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(8)) });
        // The two columns fill row by row, so each label sits beside the control added right after
        // it.
        var fields = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill };
        fields.Controls.Add(new Label { Text = "Note:", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right });
        fields.Controls.Add(_note);
        fields.Controls.Add(new Label { Text = "Status:", AutoSize = true, Anchor = AnchorStyles.Right });
        fields.Controls.Add(_status);
        panel.Controls.Add(fields);
        // The panel lays out right to left, so the first button added (OK) ends up rightmost with
        // Cancel to its left.
        var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0) };
        row.Controls.Add(ok);
        row.Controls.Add(cancel);
        panel.Controls.Add(row);
        Controls.Add(panel);

        // Plain Enter adds a new line because AcceptsReturn is set. Ctrl+Enter accepts the sheet
        // instead, and suppressing the key press keeps that new line out of the note.
        _note.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; DialogResult = DialogResult.OK; } };
        // Focus is set once the form is shown, because a control that is not yet visible cannot
        // take focus.
        Shown += (_, _) => _note.Focus();
    }

    public string? Note => _note.Text;

    /// <summary>
    /// If no valid entry is selected, the status falls back to "Open".
    /// </summary>
    public string Status => _status.SelectedIndex >= 0 && _status.SelectedIndex < _statuses.Count
        ? _statuses[_status.SelectedIndex] : "Open";
}
