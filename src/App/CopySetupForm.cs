/*
 * Shows a modal dialog with one block per setup snippet from McpSetup: a bold heading, a muted
 * hint, a Copy button and a read-only box holding the text. ShowFor creates, shows and disposes
 * the form, and the constructor builds everything. The Copy buttons share _copies, so pressing one
 * resets every button to "Copy" before marking itself "Copied".
 */
using System.Media;

namespace Allelin;

/// <summary>
/// The Options window for connecting an assistant: the lines for each assistant,
/// each with its own Copy button, so what to paste is never only something to read.
/// </summary>
internal sealed class CopySetupForm : SheetForm
{
    /// <summary>
    /// Every Copy button in the dialog; each click handler walks the list to reset the others'
    /// labels.
    /// </summary>
    private readonly List<(Button copy, string text)> _copies = [];

    public static void ShowFor(IWin32Window owner)
    {
        using var dialog = new CopySetupForm();
        dialog.ShowDialog(owner);
    }

    private CopySetupForm()
    {
        Text = "Copy Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        int width = LogicalToDeviceUnits(520);
        const int pad = 12, gap = 8;

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(pad)),
        };

        layout.Controls.Add(new Label
        {
            Text = "Paste one of these into the assistant you use. Each starts JalneTro on this computer; AI assistants must be on in Options.",
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Margin = new Padding(0, 0, 0, gap),
        });

        foreach (McpSetup.Snippet snippet in McpSetup.Snippets(McpApp.ExecutablePath, true))
        {
            var head = new Label
            {
                Text = snippet.Title,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                Anchor = AnchorStyles.Left,
            };
            // Each heading gets its own bold font, which is disposed when the form is.
            Disposed += (_, _) => head.Font.Dispose();

            var hint = new Label
            {
                Text = snippet.Hint,
                AutoSize = true,
                ForeColor = Chrome.TextMuted,
                Anchor = AnchorStyles.Left,
            };

            var copy = new Button
            {
                Text = "Copy",
                AutoSize = true,
                AccessibleName = "Copy " + snippet.Title,
            };

            var headerRow = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Margin = new Padding(0, gap, 0, 2) };
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            headerRow.Controls.Add(head);
            headerRow.Controls.Add(hint);
            headerRow.Controls.Add(copy);

            // The line count sets wrapping and height. One-line text wraps; longer text keeps its
            // lines. At 100% scaling, three lines give 18 × 3 + 6 = 60 pixels, and one line still
            // gets two rows, 42 pixels.
            int lines = snippet.Text.Split('\n').Length;
            var box = new TextBox
            {
                Text = snippet.Text.Replace("\n", "\r\n"),
                Multiline = true,
                ReadOnly = true,
                WordWrap = lines == 1,
                ScrollBars = ScrollBars.None,
                Font = new Font("Consolas", 9f),
                Width = width,
                Height = LogicalToDeviceUnits(18) * Math.Max(lines, 2) + LogicalToDeviceUnits(6),
                AccessibleName = snippet.Title,
                AccessibleDescription = snippet.Hint,
                TabStop = true,
            };
            Disposed += (_, _) => box.Font.Dispose();

            _copies.Add((copy, snippet.Text));
            copy.Click += (_, _) =>
            {
                // SetText throws ExternalException when the clipboard can't be opened; the dialog
                // then beeps and leaves the button labels as they were.
                try { Clipboard.SetText(snippet.Text); }
                catch (System.Runtime.InteropServices.ExternalException) { SystemSounds.Beep.Play(); return; }
                foreach ((Button b, _) in _copies) b.Text = "Copy";
                copy.Text = "Copied";
            };

            headerRow.Width = width;
            layout.Controls.Add(headerRow);
            layout.Controls.Add(box);
        }

        var done = new Button
        {
            Text = "Done",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 10, 0, 0),
        };
        layout.Controls.Add(done);

        Controls.Add(layout);
        // Done is both the Cancel and the Accept button, so Esc and Enter each close the dialog.
        CancelButton = AcceptButton = done;
    }
}
