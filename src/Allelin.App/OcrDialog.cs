/*
 * Builds a modal dialog that asks which sheets to run text recognition on and how, then turns the
 * user's picks into an OcrChoice. Ask is the only way in: it constructs the dialog, shows it over
 * the owner and, on OK, maps the checked radio button to an OcrScope and reads both check boxes.
 * Any other way of closing yields null. The three radio buttons share one layout panel, so
 * checking one clears the others.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>Asks which sheets to recognize and whether to write an invisible text layer into the file.</summary>
internal sealed class OcrDialog : SheetForm
{
    readonly RadioButton _untexted, _current, _all;
    readonly CheckBox _embed, _keep;
    OcrDialog(string label, int sheets, int untexted, string body)
    {
        Text = "Recognize Text (OCR)…".TrimEnd('…');
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);

        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // This is 400 logical pixels scaled to the current DPI. With a MaximumSize height of 0,
        // the labels wrap at this width and grow downward.
        var width = LogicalToDeviceUnits(400);
        var heading = new Label
        {
            Text = "Recognize text on scanned sheets?",
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Font = new Font(Font, FontStyle.Bold),
            Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(6))
        };
        // The bold font is created here rather than shared, so it is disposed together with the
        // dialog.
        Disposed += (_, _) => heading.Font.Dispose();
        var intro = new Label
        {
            Text = body,
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(10))
        };

        // With no picture-only sheets, the option is still shown but cannot be picked.
        _untexted = new RadioButton { Text = OcrText.Untexted(untexted), AutoSize = true, Enabled = untexted > 0 };
        _untexted.AccessibleDescription = untexted > 0
            ? "Sheets that are pictures only, with no text to search"
            : "Every sheet already has text";
        _current = new RadioButton { Text = OcrText.ThisSheet(label), AutoSize = true };
        _all = new RadioButton { Text = OcrText.AllSheets(sheets), AutoSize = true, Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(10)) };
        (OcrScopes.Default(untexted) == OcrScope.Untexted ? _untexted : _current).Checked = true;

        _embed = new CheckBox { Text = "Also write an invisible text layer into the file", AutoSize = true };
        new ThemedToolTip().SetToolTip(_embed, "Other apps can then search and select the text too. The file is rewritten when it is saved.");
        _embed.AccessibleDescription = "Other apps can then search and select the text too. The file is rewritten when it is saved.";
        _keep = new CheckBox { Text = "Keep my corrections", AutoSize = true, Checked = true };
        new ThemedToolTip().SetToolTip(_keep, "A word you corrected or removed stays so when the new run finds a word in the same place.");
        _keep.AccessibleDescription = "A word you corrected or removed stays so when the new run finds a word in the same place.";
        var ok = new Button { Text = "Recognize Text", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, LogicalToDeviceUnits(10), 0, 0)
        };
        // The panel flows right to left, so Cancel ends up at the right edge and Recognize Text to
        // its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        var panel = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(14)) };
        panel.Controls.AddRange(new Control[] { heading, intro, _untexted, _current, _all, _embed, _keep, buttons });
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public static OcrChoice? Ask(IWin32Window owner, string label, int sheets, int untexted, string body)
    {
        using var d = new OcrDialog(label, sheets, untexted, body);
        // The controls must be read here, before the using declaration disposes the dialog at the
        // end of the method.
        if (d.ShowDialog(owner) != DialogResult.OK) return null;
        // Untexted wins over All, which wins over Current. Current is also the result when neither
        // of the other two is checked.
        var scope = d._untexted.Checked ? OcrScope.Untexted : d._all.Checked ? OcrScope.All : OcrScope.Current;
        return new OcrChoice(scope, d._embed.Checked, d._keep.Checked);
    }
}
