/*
 * Prompts for one line or a block of text in a modal dialog and returns what was typed. Ask builds
 * the form, shows it modally over the owner, and returns the box text only when the result is OK,
 * otherwise null. The constructor stacks the prompt, the box, an optional hint and the buttons in
 * a one-column auto-sized table. Closing by button, key or Ctrl+Enter all end in the form's
 * DialogResult.
 */
namespace Allelin;

/// <summary>A themed text prompt in place of a blocking Win32 <see cref="Microsoft.VisualBasic.Interaction.InputBox"/>.</summary>
internal sealed class InputDialog : SheetForm
{
    private readonly TextBox _box;

    private InputDialog(string title, string prompt, string initial, bool multiline)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // Scale with the monitor (see AppWindow.cs::PerMonitorScale).
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Sizes are given in logical pixels and converted with LogicalToDeviceUnits, so 320 grows
        // at higher DPI. Multiline mode takes Enter as a newline.
        _box = new TextBox
        {
            Text = initial,
            Multiline = multiline,
            AcceptsReturn = multiline,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            Width = LogicalToDeviceUnits(320),
            Height = multiline ? LogicalToDeviceUnits(96) : 0,
            // The prompt names exactly this box for screen readers, without its trailing colon.
            AccessibleName = prompt.Trim().TrimEnd(':').Trim(),
        };

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // The RightToLeft flow puts the first control added, Cancel, at the right edge, with OK to
        // its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        layout.Controls.Add(new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(320), 0) });
        layout.Controls.Add(_box);
        if (multiline)
        {
            layout.Controls.Add(new Label { Text = "Ctrl+Enter to send.", AutoSize = true, ForeColor = Chrome.TextMuted });
        }

        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // Enter presses OK, except in a multiline box, which keeps Enter for itself. Escape
        // presses Cancel, so Ask returns null.
        AcceptButton = ok;
        CancelButton = cancel;
        if (multiline)
        {
            _box.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter && e.Control)
                {
                    // Suppressing the key stops Ctrl+Enter from inserting a newline. Setting
                    // DialogResult closes the modal dialog as OK.
                    e.SuppressKeyPress = true;
                    DialogResult = DialogResult.OK;
                }
            };
        }

        // Selecting all on first display means typing replaces the initial text.
        Shown += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }

    /// <summary>Shows the prompt over <paramref name="owner"/>; null when they back out.</summary>
    public static string? Ask(IWin32Window owner, string title, string prompt, string initial, bool multiline = false)
    {
        using var dialog = new InputDialog(title, prompt, initial, multiline);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._box.Text : null;
    }
}
