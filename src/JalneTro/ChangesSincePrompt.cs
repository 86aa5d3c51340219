using System.Globalization;
using System.Windows.Forms.Automation;

namespace Allelin;

/// <summary>The changed-markups dialog's ask: the time to show changes since, from a picker.</summary>
internal sealed class ChangesSincePrompt : SheetForm
{
    private readonly ComboBox _choice;
    private readonly DateTimePicker _picker;
    private readonly DateTimeOffset? _lastRevision;

    private ChangesSincePrompt(string title, DateTimeOffset? previous, DateTimeOffset? lastRevision)
    {
        _choice = new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
        _picker = new DateTimePicker
        {
            Format=DateTimePickerFormat.Custom, CustomFormat="d MMM yyyy  HH:mm", ShowUpDown=false };
        _lastRevision = lastRevision;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // The revision entry says when the sheet was last changed, which a picker alone
        // reads as "nothing happened after it" when the last revision is the thing that
        // happened.
        var culture = CultureInfo.CurrentCulture;
        _choice.Items.AddRange(["Since a date and time", ChangesSince.RevisionChoice(lastRevision, culture)]);
        _choice.SelectedIndex = 0;
        _choice.Width = _picker.Width = LogicalToDeviceUnits(320);
        _picker.Value = ChangesSince.Start(previous, lastRevision, DateTime.Now);
        _choice.SelectedIndexChanged += (_, _) =>
        {
            if (_choice.SelectedIndex == 1)
            {
                if (_lastRevision is { } at)
                    _picker.Value = at.LocalDateTime;
                else
                    _choice.SelectedIndex = 0;
            }
            _picker.Enabled = _choice.SelectedIndex == 0;
        };

        var grid = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new(LogicalToDeviceUnits(12)) };
        grid.Controls.Add(new Label
        {
            Text = "Markups created or modified at or after this time.",
            AutoSize = true, MaximumSize = new(LogicalToDeviceUnits(320), 0),
        });
        grid.Controls.Add(_choice);
        grid.Controls.Add(_picker);
        var show = new Button { Text = "Show", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
            Dock = DockStyle.Fill };
        buttons.Controls.AddRange([cancel, show]);
        grid.Controls.Add(buttons);
        Controls.Add(grid);
        AcceptButton = show;
        CancelButton = cancel;
    }

    /// <summary>The time to show changes since, or <c>null</c> on cancel.</summary>
    public static DateTimeOffset? Ask(
        IWin32Window owner, string title, DateTimeOffset? previous, DateTimeOffset? lastRevision)
    {
        using var dialog = new ChangesSincePrompt(title, previous, lastRevision);
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return null;
        // The entry carries its instant's own offset, which a picker's local reading
        // does not.
        return dialog._choice.SelectedIndex == 1 && dialog._lastRevision is { } last
            ? last
            : new DateTimeOffset(dialog._picker.Value);
    }
}
