/*
 * Collects a bug report in a modal dialog and hands the result back through Draft. The constructor
 * receives screenshots the caller already took, a capture callback and the crash and document
 * context; it builds the controls, lays them out with BuildLayout and wires every input change to
 * Refresh2. Refresh2 recomputes the preview, the "What is sent" note and whether Send is enabled.
 * RetakeAsync swaps in a fresh capture from the callback, and Send copies the controls into Draft
 * only once the email check passes, then closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>Help menu → Report a Bug: describe it, review what we'd send, then hand it to
/// <see cref="BugReporter"/>. The main window takes a screenshot when the dialog opens (before
/// this window exists, so it shows the bug); from here if it shows the wrong window, a
/// "Retake" button captures the screen under this window while it's faded out (WYSIWYS).</summary>
internal sealed class BugReportForm : SheetForm
{
    private readonly ComboBox _kind;
    private readonly TextBox _title, _happened, _expected, _steps, _email;
    private readonly CheckBox _shot, _diag, _doc;
    private readonly ComboBox _source;
    private readonly Button _retake;
    private readonly PictureBox _preview;
    private readonly Label _docNote, _sent, _status;
    private readonly CheckBox _disclose;
    private readonly Button _send, _cancel;
    private readonly ToolTip _tips = new ThemedToolTip();
    /// <summary>
    /// Capture callback; the bool is true for the whole screen and false for this window, matching
    /// the source choice in RetakeAsync.
    /// </summary>
    private readonly Func<bool, byte[]> _capture;
    /// <summary>
    /// Encoded image buffers, one per screenshot source; Refresh2 decodes the selected one with
    /// Image.FromStream.
    /// </summary>
    private byte[]? _windowShot, _screenShot;
    private readonly string? _documentPath;
    private readonly DocumentCheck _check;
    /// <summary>
    /// Non-null when the dialog reports a crash: it sets a default title, names the crash in the
    /// "What is sent" note and is copied into Draft.
    /// </summary>
    private readonly BugCrash? _crash;

    /// <summary>
    /// Filled only by Send just before the dialog closes with OK, so callers should read it only
    /// after an OK result.
    /// </summary>
    public BugReportDraft Draft { get; } = new();

    /// <summary>
    /// The height given here is replaced in BuildLayout by a DPI-scaled value.
    /// </summary>
    private static TextBox Multi(string name, int height) => new()
    {
        Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
        AccessibleName = name, Height = height,
    };

    public BugReportForm(byte[]? windowShot, byte[]? screenShot, Func<bool, byte[]?> capture,
        string? documentPath, bool hasDocument, BugCrash? crash, string email)
    {
        _windowShot = windowShot;
        _screenShot = screenShot;
        _capture = capture!;
        _documentPath = documentPath;
        _crash = crash;
        // Checked once at construction; its Allowed, Refusal and Bytes decide the document
        // checkbox state and feed the "What is sent" note for the dialog's lifetime.
        _check = BugReportBundle.CheckDocument(documentPath, null);

        _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Type" };
        foreach (string kind in BugReportText.Kinds) _kind.Items.Add(kind);
        _kind.SelectedIndex = 0;
        _title = new TextBox { AccessibleName = "Title", PlaceholderText = "One line: what went wrong" };
        _happened = Multi("What happened", 64);
        _expected = Multi("What you expected", 40);
        _steps = Multi("Steps", 52);
        _email = new TextBox { AccessibleName = "Your email", PlaceholderText = "So we can reply (optional)" };

        _shot = new CheckBox { Text = "Include a screenshot", AutoSize = true, Checked = true };
        _source = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Screenshot of", Width = Units.X(120) };
        _source.Items.Add("This window");
        _source.Items.Add("Whole screen");
        // Starts on "This window" when that capture exists, otherwise on "Whole screen".
        _source.SelectedIndex = windowShot != null ? 0 : 1;
        // Overrides the Checked = true above: the box starts ticked only if at least one capture
        // exists.
        _shot.Checked = (windowShot ?? screenShot) != null;
        _retake = new Button { Text = "Retake", AutoSize = true };
        _preview = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle,
            AccessibleName = "Screenshot preview" };

        _diag = new CheckBox { Text = "Include diagnostics", AutoSize = true, Checked = true };
        _doc = new CheckBox { Text = "Include this document", AutoSize = true };
        _docNote = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };

        _disclose = new CheckBox { Text = "▸ What is sent", AutoSize = true, Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat,
            AccessibleName = "What is sent" };
        _sent = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, Visible = false, AccessibleName = "What is sent" };

        _status = new Label { AutoSize = true, ForeColor = Chrome.TextMuted };
        _send = new Button { Text = "Send", AutoSize = true };
        _cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        _tips.SetToolTip(_diag, "Allelin PDF's version and edition, the computer's system and displays, the document's name, size and sheet sizes (never its content), your settings and recent logs");
        _tips.SetToolTip(_retake, "Take the screenshot again, with this dialog out of the way");
        _tips.SetToolTip(_send, "Send the report (Ctrl+Enter)");

        // A crash report frames itself: we already have the diagnostics, so default the title.
        if (crash != null) _title.Text = "Allelin PDF crashed";
        _email.Text = email;

        // Three document states: no document hides the checkbox and note, a refused document
        // disables the box and shows the reason, an allowed one labels the box with the file name
        // and size.
        if (!hasDocument) { _doc.Visible = _docNote.Visible = false; }
        else if (!_check.Allowed)
        {
            _doc.Enabled = false;
            _docNote.Text = _check.Refusal ?? "";
        }
        else
        {
            _doc.Text = BugReportText.DocumentBox(System.IO.Path.GetFileName(documentPath!), _check.Bytes);
            _doc.AccessibleName = "Include this document";
            _docNote.Text = "The drawing itself goes with the report. Include it only if you may share it with ElvaNor; we use it to find the bug and delete it after.";
        }

        Text = "Report a Bug";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Lets the form see Ctrl+Enter before the focused text box handles it.
        KeyPreview = true;

        BuildLayout();
        CancelButton = _cancel;
        AcceptButton = null; // Enter inside the multiline fields makes a new line

        // Only these three fields feed the note and the send check; edits to expected and steps
        // need no refresh.
        foreach (Control c in new Control[] { _title, _happened, _email })
            c.TextChanged += (_, _) => Refresh2();
        foreach (CheckBox c in new[] { _shot, _diag, _doc })
            c.CheckedChanged += (_, _) => Refresh2();
        _source.SelectedIndexChanged += (_, _) => Refresh2();
        _disclose.CheckedChanged += (_, _) =>
        {
            _sent.Visible = _disclose.Checked;
            _disclose.Text = (_disclose.Checked ? "▾ " : "▸ ") + "What is sent";
        };
        _retake.Click += async (_, _) => await RetakeAsync();
        _send.Click += (_, _) => Send();
        KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Send(); }
        };
        // Runs once so the preview, note and Send state are correct before any event fires.
        Refresh2();
    }

    /// <summary>96dpi reference metric, DPI-scaled.</summary>
    private int Dp(int v) => LogicalToDeviceUnits(v);

    private void BuildLayout()
    {
        const int fieldWidthRef = 400;
        // Reference widths are 96-dpi values; at 144 dpi, Dp(400) gives 600 pixels.
        int fw = Dp(fieldWidthRef);
        foreach (Control c in new Control[] { _title, _happened, _expected, _steps, _email }) c.Width = fw;
        _happened.Height = Dp(64);
        _expected.Height = Dp(40);
        _steps.Height = Dp(52);
        _preview.Size = new Size(Dp(132), Dp(82));
        _sent.MaximumSize = new Size(fw, 0);
        _docNote.MaximumSize = new Size(fw, 0);

        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(Dp(16)) };
        root.Controls.Add(new Label { Text = "Report a Bug", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 3, Dp(4)) });
        root.Controls.Add(new Label { Text = BugReportText.Note, AutoSize = true, MaximumSize = new Size(Dp(540), 0), ForeColor = Chrome.TextMuted, Margin = new Padding(3, 3, 3, Dp(8)) });

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dp(124)));
        grid.ColumnStyles.Add(new ColumnStyle());
        // Adds a caption and its control as consecutive cells of the two-column grid; a null
        // caption still adds an empty label so the control stays in the second column.
        void Row(string? caption, Control c)
        {
            var l = new Label { Text = caption ?? "", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, Margin = new Padding(3, Dp(6), 3, 3) };
            grid.Controls.Add(l);
            grid.Controls.Add(c);
        }
        Row("Type:", _kind);
        Row("Title:", _title);
        Row("What happened:", _happened);
        Row("What you expected:", _expected);
        Row("Steps:", _steps);
        Row("Your email:", _email);

        var shotRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        shotRow.Controls.Add(_shot);
        shotRow.Controls.Add(_source);
        shotRow.Controls.Add(_retake);
        var shotCol = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
        shotCol.Controls.Add(shotRow);
        shotCol.Controls.Add(_preview);
        Row("Include:", shotCol);
        Row(null, _diag);
        Row(null, _doc);
        Row(null, _docNote);
        root.Controls.Add(grid);

        root.Controls.Add(_disclose);
        root.Controls.Add(_sent);

        // With right-to-left flow, Send sits rightmost, Cancel to its left, and the status text
        // left of both.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, Dp(10), 0, 0) };
        buttons.Controls.Add(_send);
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_status);
        root.Controls.Add(buttons);

        Controls.Add(root);
    }

    /// <summary>The screenshot to send right now: the Retake'n one if it's being used.</summary>
    private byte[]? CurrentShot => _shot.Checked ? (_source.SelectedIndex == 1 ? _screenShot : _windowShot) : null;

    /// <summary>Everything that's derived from the dialog's state: the preview image, the hint,
    /// the "What is sent" note. Called from every control's changed event.</summary>
    private void Refresh2()
    {
        // The preview follows the selected source even when the screenshot box is unticked; only
        // shotSize passed to the note depends on the box.
        var shot = _source.SelectedIndex == 1 ? _screenShot : _windowShot;
        var old = _preview.Image;
        (int w, int h)? shotSize = null;
        try
        {
            if (shot != null)
            {
                using var ms = new System.IO.MemoryStream(shot);
                using var raw = Image.FromStream(ms);
                // Copies the decoded image into a new Bitmap so the stream and raw image can be
                // disposed at the end of the block.
                _preview.Image = new Bitmap(raw);
                shotSize = (raw.Width, raw.Height);
            }
            else _preview.Image = null;
        }
        catch (ArgumentException)
        {
            _preview.Image = null; // a corrupt buffer: an empty preview, not a crash
        }
        // The previous preview image is disposed only after the PictureBox has its replacement.
        old?.Dispose();
        _source.Enabled = _retake.Enabled = _shot.Checked;
        string? docName = _doc.Checked && _check.Allowed && _documentPath != null
            ? System.IO.Path.GetFileName(_documentPath) : null;
        // WhatIsSent returns the note's lines, joined here into one multi-line label.
        _sent.Text = string.Join("\n", BugReportText.WhatIsSent(
            _email.Text.Trim().Length > 0,
            _shot.Checked ? shotSize : null, _source.SelectedIndex == 1,
            _diag.Checked, _doc.Visible, docName, _check.Bytes, _crash?.Name, BugReportConfig.Enabled, "Windows"));
        // A report needs a non-blank title or description; whitespace alone does not count.
        bool sendable = _title.Text.Trim().Length > 0 || _happened.Text.Trim().Length > 0;
        _send.Enabled = sendable;
        _status.Text = sendable ? "" : "Give it a title or say what happened.";
    }

    /// <summary>"Retake": step back (fade the window out), let the frame paint, grab the whole
    /// screen (so whatever's under this window is included — WYSIWYS), step back in.</summary>
    private async System.Threading.Tasks.Task RetakeAsync()
    {
        bool whole = _source.SelectedIndex == 1;
        // Fades out and waits 250 ms so the screen repaints without this dialog before the
        // capture.
        Opacity = 0;
        await System.Threading.Tasks.Task.Delay(250);
        byte[]? fresh = _capture(whole);
        // Replaces only the buffer for the selected source; the other capture is kept.
        if (whole) _screenShot = fresh; else _windowShot = fresh;
        Opacity = 1;
        Refresh2();
    }

    private void Send()
    {
        // Ctrl+Enter reaches Send even while the button is disabled, so the check is repeated
        // here.
        if (!_send.Enabled) { System.Media.SystemSounds.Beep.Play(); return; } // nothing to send yet
        string email = _email.Text.Trim();
        // The email is checked after trimming; on failure the dialog stays open with focus on the
        // email box.
        if (!BugReportText.EmailLooksRight(email))
        {
            _status.Text = "That email address doesn't look right.";
            _email.Focus();
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // Falls back to the first kind if nothing is selected.
        Draft.Kind = _kind.SelectedItem as string ?? BugReportText.Kinds[0];
        Draft.Title = _title.Text.Trim();
        Draft.Happened = _happened.Text.Trim();
        Draft.Expected = _expected.Text.Trim();
        Draft.Steps = _steps.Text.Trim();
        Draft.Email = email;
        Draft.Screenshot = CurrentShot;
        Draft.Diagnostics = _diag.Checked ? "" : null;
        // The path is kept only when the box is ticked and the document passed the check.
        Draft.DocumentPath = _doc.Checked && _check.Allowed ? _documentPath : null;
        Draft.Crash = _crash;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The PictureBox does not dispose its Image, and the tooltip is not part of the control
        // tree, so both are released here.
        if (disposing) { _preview.Image?.Dispose(); _tips.Dispose(); }
        base.Dispose(disposing);
    }
}
