/*
 * Adds the OCR rows to a settings grid and keeps the check box and AppSettings.OcrAutomatic in
 * step in both directions. The box is disabled outside the Pro edition.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The OCR rows of the settings grid.</summary>
internal static class OcrSettingsRows
{
    public static void Add(TableLayoutPanel grid)
    {
        var box = new CheckBox
        {
            Text = "Recognize text on scanned sheets automatically" + (Edition.IsPro ? "" : "  (Buy Allelin PDF to use this)"),
            AutoSize = true,
            Checked = AppSettings.OcrAutomatic,
            Enabled = Edition.IsPro,
            Margin = new Padding(3, 5, 3, 5)
        };
        box.CheckedChanged += (_, _) => AppSettings.OcrAutomatic = box.Checked;
        // Follows a change of the setting made elsewhere.
        Action changed = () =>
        {
            // Comparing first skips a redundant set when the change came from this box itself.
            if (!box.IsDisposed && box.Checked != AppSettings.OcrAutomatic) box.Checked = AppSettings.OcrAutomatic;
        };
        AppSettings.OcrAutomaticChanged += changed;
        // The handler is removed when the box goes, so the AppSettings event no longer holds or
        // updates a disposed control.
        box.Disposed += (_, _) => AppSettings.OcrAutomaticChanged -= changed;

        grid.Controls.Add(new Label { Text = "Scanned sheets:", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(box);
        // An empty label takes up a cell, so the explanatory note lands on the next grid position.
        grid.Controls.Add(new Label());
        grid.Controls.Add(new Label
        {
            Text = "Allelin PDF reads the title block of a scanned sheet that has no text, to find its sheet number.",
            AutoSize = true,
            MaximumSize = new Size(box.LogicalToDeviceUnits(260), 0),
            ForeColor = Chrome.TextMuted
        });
    }
}
