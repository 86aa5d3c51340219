/*
 * Adds four cells to the settings grid: a caption, a drop-down of compaction choices tied to
 * AppSettings.CompactAfter, a blank label, and muted help text. Picking an item writes the
 * matching Compaction.Choices entry straight to the setting.
 */
using System.Linq;
using System.Windows.Forms;

namespace Allelin;

/// <summary>
/// The Settings dialog's compaction row.
/// </summary>
internal static class CompactSettingsRow
{
    public static void Add(TableLayoutPanel grid)
    {
        ComboBox combo = new()
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = Units.X(230),
            Margin = new System.Windows.Forms.Padding(3, 5, 3, 5),
            AccessibleName = "Compact files",
            AccessibleDescription = "Saves add to the file; after this many, the next one rewrites it whole to fold them in. Signed files are never rewritten.",
        };
        combo.Items.AddRange(Compaction.Labels.ToArray<object>());
        // Labels and Choices are read by the same index, so the current setting's position selects
        // its label.
        combo.SelectedIndex = Compaction.IndexOf(AppSettings.CompactAfter);
        combo.SelectedIndexChanged += (_, _) =>
        {
            // SelectedIndex can be -1 when nothing is selected, and Choices[-1] would throw.
            if (combo.SelectedIndex >= 0)
            {
                AppSettings.CompactAfter = Compaction.Choices[combo.SelectedIndex];
            }
        };
        grid.Controls.Add(new Label { Text = "Compact files:", AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new System.Windows.Forms.Padding(3, 8, 12, 3) });
        grid.Controls.Add(combo);
        // The blank label takes a grid cell so the help text lands in the cell after it.
        grid.Controls.Add(new Label());
        grid.Controls.Add(new Label
        {
            Text = "Saves add to the file; after this many, the next one rewrites it whole to fold them in. Signed files are never rewritten.",
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(combo.LogicalToDeviceUnits(260), 0),
            ForeColor = Chrome.TextMuted,
        });
    }
}
