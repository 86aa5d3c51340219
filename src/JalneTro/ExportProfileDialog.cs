/*
 * A modal form that asks for a profile name, a firm and two include flags, laid out as a
 * two-column grid that fills its cells in the order controls are added. Ask shows the form, reads
 * the controls after it closes and returns them as a Choice, or null on cancel.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

/// <summary>Profile export's chooser: the profile's name, its firm, and whether signatures and the
/// installed standards go in the file.</summary>
internal sealed class ExportProfileDialog : SheetForm
{
    private readonly TextBox _name = new();
    private readonly TextBox _firm = new() { PlaceholderText = ProfileText.FirmPlaceholder };
    private readonly CheckBox _signatures = new() { Text = ProfileText.IncludeSignatures, AutoSize = true };
    /// <summary>
    /// This box starts checked and is only added to the form when standards are installed;
    /// otherwise it keeps that value, so Ask then reports true.
    /// </summary>
    private readonly CheckBox _standards = new() { Text = StandardsText.IncludeStandards(Standards.SourceName), AutoSize = true, Checked = true };

    private ExportProfileDialog(string name, string firm)
    {
        Text = ProfileText.ExportTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _name.Text = name;
        _firm.Text = firm;
        // Logical widths are scaled by the DPI, so 260 becomes 390 pixels at 144 DPI.
        foreach (var c in new TextBox[] { _name, _firm }) c.Width = LogicalToDeviceUnits(260);
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        grid.Controls.Add(new Label
        {
            Text = ProfileText.ExportInfo,
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(340), 0),
            Margin = new Padding(3, 0, 3, 8),
        });
        // Controls[0] is the info label just added; spanning both columns keeps it above the label
        // and field columns.
        grid.SetColumnSpan(grid.Controls[0], 2);
        Row(grid, ProfileText.NameLabel, _name);
        Row(grid, ProfileText.FirmLabel, _firm);
        // Blank labels fill the left cell so the checkbox and note that follow land in the right
        // column.
        grid.Controls.Add(new Label());
        grid.Controls.Add(_signatures);
        grid.Controls.Add(new Label());
        grid.Controls.Add(new Label
        {
            Text = ProfileText.SignaturesNote,
            AutoSize = true,
            ForeColor = Chrome.TextMuted,
            MaximumSize = new Size(LogicalToDeviceUnits(260), 0),
            Margin = new Padding(3, 0, 3, 8),
        });
        if (Standards.Installed is not null)
        {
            grid.Controls.Add(new Label());
            grid.Controls.Add(_standards);
        }
        var export = new Button { Text = ProfileText.ExportButton, DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // With right-to-left flow, cancel is placed rightmost and export sits to its left.
        buttons.Controls.AddRange(new Control[] { cancel, export });
        grid.Controls.Add(new Label());
        grid.Controls.Add(buttons);
        Controls.Add(grid);
        // Enter presses export and Escape presses cancel; each button's DialogResult closes the
        // form.
        AcceptButton = export;
        CancelButton = cancel;
        // Selecting the name on show lets typing replace it.
        Shown += (_, _) => { _name.Focus(); _name.SelectAll(); };
    }

    /// <summary>The name and firm the chooser went with, or null when it was cancelled. A blank name becomes
    /// “My Profile”.</summary>
    public static Choice? Ask(IWin32Window owner, string name, string firm)
    {
        using var dialog = new ExportProfileDialog(name, firm);
        // The controls are read after the form closes but before it is disposed at the end of this
        // method.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        var n = dialog._name.Text.Trim();
        // A name of only spaces trims to empty and becomes “My Profile”; the firm may stay empty.
        return new Choice(n.Length == 0 ? "My Profile" : n, dialog._firm.Text.Trim(), dialog._signatures.Checked, dialog._standards.Checked);
    }

    /// <summary>
    /// Adds a label then its control, filling exactly one grid row.
    /// </summary>
    private static void Row(TableLayoutPanel grid, string label, Control c)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 8, 3) });
        c.Margin = new Padding(3, 3, 3, 3);
        grid.Controls.Add(c);
    }
    public sealed record Choice(string Name, string Firm, bool IncludeSignatures, bool IncludeStandards = true);
}
