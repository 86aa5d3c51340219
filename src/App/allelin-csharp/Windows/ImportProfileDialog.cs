/*
 * Builds a modal dialog with one row per content group in a profile file. Each row has a checkbox
 * and a muted detail label. Available tool, column, shortcut and view groups also get a
 * Replace/Merge combo. Ask builds the dialog and shows it against the owner. Only when the user
 * confirms with Import does Ask read the checkboxes and combos into a ProfileOptions; any other
 * close returns null.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Import profile dialog: a choice per content plus the merge options.</summary>
internal sealed class ImportProfileDialog : SheetForm
{
    /// <summary>
    /// Keyed by group, so a group that Contents yields twice keeps only its last checkbox. Ask
    /// reads this map after the dialog closes.
    /// </summary>
    private readonly Dictionary<ProfileGroup, CheckBox> _boxes = new();
    /// <summary>
    /// The Units width given here is replaced in the constructor by LogicalToDeviceUnits(80), like
    /// the other three combos.
    /// </summary>
    private readonly ComboBox _toolMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(80) };
    private readonly ComboBox _columnMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(80) };
    private readonly ComboBox _shortcutMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(80) };
    private readonly ComboBox _viewMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(80) };

    private ImportProfileDialog(JsonObject profile)
    {
        Text = ProfileText.ImportTitle(ProfileFile.Name(profile));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Every combo gets the same two items in the same order, so index 0 means Replace and
        // index 1 means Merge. Ask depends on that mapping.
        foreach (var combo in new[] { _toolMode, _columnMode, _shortcutMode, _viewMode })
        {
            combo.Items.AddRange(["Replace", "Merge"]);
            combo.Width = LogicalToDeviceUnits(80);
        }
        // Tools start on Replace; columns, shortcuts and views start on Merge.
        _toolMode.SelectedIndex = 0;
        _columnMode.SelectedIndex = 1;
        _shortcutMode.SelectedIndex = 1;
        _viewMode.SelectedIndex = 1;
        var tips = new ThemedToolTip();
        tips.SetToolTip(_toolMode, "Replace: your tool sets become the profile's (stamps and signatures stay). Merge: yours stay, the profile's new tools are added.");
        tips.SetToolTip(_columnMode, "Replace: the profile's columns only. Merge: your profile columns stay, new names are added.");
        tips.SetToolTip(_shortcutMode, "Replace: only the profile's shortcut changes. Merge: your changes stay, the profile's win where both change a command.");
        tips.SetToolTip(_viewMode, "Replace: the profile's Markups List views only. Merge: the profile's views first, then yours with other names.");
        Disposed += (_, _) => tips.Dispose();
        // Three columns: checkbox, detail and mode. The intro row and the button row span all
        // three.
        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        var intro = new Label
        {
            Text = ProfileText.ImportInfo(profile, CultureInfo.CurrentCulture),
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(460), 0),
            Margin = new Padding(3, 0, 3, 8),
        };
        grid.Controls.Add(intro);
        grid.SetColumnSpan(intro, 3);
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        foreach (var content in ProfileFile.Contents(profile))
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, LogicalToDeviceUnits(28)));
            // Unavailable content is shown unchecked and disabled, and Ask filters on Enabled as
            // well as Checked, so it is never imported.
            var box = new CheckBox
            {
                Text = ProfileGroups.Title(content.Group),
                AutoSize = true,
                Checked = content.Available,
                Enabled = content.Available,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 0, 12, 0),
            };
            _boxes[content.Group] = box;
            var detail = new Label
            {
                Text = content.Detail,
                AutoSize = true,
                ForeColor = Chrome.TextMuted,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Left,
                MaximumSize = new Size(LogicalToDeviceUnits(260), 0),
                Margin = new Padding(3, 0, 12, 0),
            };
            grid.Controls.Add(box);
            grid.Controls.Add(detail);
            // A group with no mode choice, or one that is not available, gets an empty Label. This
            // fills the third cell, so the next row's checkbox still flows into the first column.
            Control mode = content.Group switch
            {
                ProfileGroup.Tools when content.Available => _toolMode,
                ProfileGroup.Columns when content.Available => _columnMode,
                ProfileGroup.Shortcuts when content.Available => _shortcutMode,
                ProfileGroup.Views when content.Available => _viewMode,
                _ => new Label(),
            };
            mode.Margin = new Padding(3, 0, 3, 0);
            mode.Anchor = AnchorStyles.Left;
            grid.Controls.Add(mode);
        }
        // Setting DialogResult on the buttons closes the modal dialog with that result, and
        // ShowDialog then returns it.
        var ok = new Button { Text = "Import", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 12, 3, 3),
        };
        // With right-to-left flow, Cancel is added first and sits at the right edge, with Import
        // to its left.
        buttons.Controls.AddRange([cancel, ok]);
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(buttons);
        grid.SetColumnSpan(buttons, 3);
        Controls.Add(grid);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>Ask what to import from a chosen profile, or null if dismissed.</summary>
    public static ProfileOptions? Ask(IWin32Window owner, JsonObject profile)
    {
        // The using scope keeps the hidden form alive after ShowDialog returns, so its controls
        // can still be read, and disposes it afterwards.
        using var dialog = new ImportProfileDialog(profile);
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        // The tool combo maps to a ToolMode value; the other three become booleans where true
        // means Merge. With the defaults untouched this gives Replace, true, true, true.
        return new ProfileOptions(
            dialog._boxes.Where(kv => kv.Value.Checked && kv.Value.Enabled).Select(kv => kv.Key).ToHashSet(),
            dialog._toolMode.SelectedIndex == 1 ? ToolMode.Merge : ToolMode.Replace,
            dialog._columnMode.SelectedIndex == 1,
            dialog._shortcutMode.SelectedIndex == 1,
            dialog._viewMode.SelectedIndex == 1);
    }
}
