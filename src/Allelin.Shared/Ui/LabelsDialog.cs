/*
 * Asks the operator a three-way question in a modal dialog and returns which button they clicked.
 * Ask builds the dialog from a LabelsQuestion, shows it over the owner and reads back the choice
 * that the button click handlers recorded.
 */
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>A dialog small enough to just build: three buttons, no designer.</summary>
internal sealed class LabelsDialog : SheetForm
{
    /// <summary>
    /// Stays Cancel unless a button is clicked, so closing from the title bar also reports Cancel;
    /// Escape clicks the cancel button and reports the same.
    /// </summary>
    private LabelsChoice _choice = LabelsChoice.Cancel;

    private LabelsDialog(LabelsQuestion q)
    {
        Text = q.Title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var title = new Label { Text = q.Title, AutoSize = true, Font = new Font(Font.FontFamily, 11f, FontStyle.Bold), Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)) };
        // A MaximumSize height of 0 leaves the height unlimited, so long body text wraps at 380
        // logical units and grows downward.
        var body = new Label { Text = q.Body, AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(380), 0) };

        Button Make(string text, LabelsChoice choice, DialogResult result)
        {
            // Setting DialogResult makes a click close the modal dialog, and the Click handler
            // records the choice before ShowDialog returns.
            var b = new Button { Text = text, AutoSize = true, DialogResult = result };
            b.Click += (_, _) => _choice = choice;
            return b;
        }
        var replace = Make(q.Replace, LabelsChoice.Replace, DialogResult.OK);
        var cancel = Make(q.Cancel, LabelsChoice.Cancel, DialogResult.Cancel);
        var add = Make(q.AddAfter, LabelsChoice.AddAfter, DialogResult.Yes);

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, LogicalToDeviceUnits(12), 0, 0) };
        // In a right-to-left flow the first control sits at the right edge, so the buttons read
        // replace, cancel, add from left to right.
        buttons.Controls.AddRange(new Control[] { add, cancel, replace });

        var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(LogicalToDeviceUnits(14)) };
        content.Controls.Add(title);
        content.Controls.Add(body);
        content.Controls.Add(buttons);
        buttons.Width = LogicalToDeviceUnits(380);
        Controls.Add(content);

        AcceptButton = replace;
        CancelButton = cancel;
    }

    /// <summary>Shows the question and returns what the operator chose.</summary>
    public static LabelsChoice Ask(IWin32Window owner, LabelsQuestion question)
    {
        using var dialog = new LabelsDialog(question);
        dialog.ShowDialog(owner);
        // Returns the recorded choice rather than the dialog's DialogResult.
        return dialog._choice;
    }
}
