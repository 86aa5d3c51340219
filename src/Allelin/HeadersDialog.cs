/*
 * Runs a modal editor for a HeadersSpec: six text zones (header and footer, each left, centre and
 * right), plus text size, margin, placement mode, Bates fields and sheet range. Each edit goes
 * through Changed, which copies all controls into the spec with ReadSpec, revalidates it to set
 * the problem label and the Apply button, and restarts a 200 ms timer. When the timer fires, the
 * spec is sent as JSON to the preview callback and the returned page image replaces the picture.
 * ShowSpec copies the other way under the _loading flag, so its own writes do not feed back into
 * Changed. Apply stores the spec in shared settings and closes with OK.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Allelin;

// Edit the layout's header/footer strips. Presets and a macro menu do the typing; the result is
// checked on a real page by handing the spec to the preview callback.
internal sealed class HeadersDialog : SheetForm
{
    /// <summary>
    /// The caller's object, edited in place: ReadSpec writes to it on every change, not only on
    /// Apply, and Spec returns this same instance.
    /// </summary>
    private readonly HeadersSpec _spec;
    /// <summary>
    /// Sheet count, at least 1; used for validation, the default "to" value and the JSON sent for
    /// preview.
    /// </summary>
    private readonly int _pages;
    /// <summary>
    /// Given the spec as JSON, returns the rendered page; RefreshPreviewAsync awaits it.
    /// </summary>
    private readonly Func<JsonObject, Task<PageCallResult>> _preview;

    /// <summary>
    /// True while ShowSpec fills the controls, so the TextChanged and SelectedIndexChanged events
    /// it raises neither rerun Changed nor tick the range radio.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Incremented for each preview request, and a reply whose number no longer matches is dropped.
    /// Example: if requests 3 and 4 are both pending and 3 returns last, 3 is ignored.
    /// </summary>
    private int _previewVersion;
    /// <summary>
    /// Indexed row*3+col: 0-2 are header left, centre and right, and 3-5 are the footer; 4 is
    /// footer centre, the default macro target.
    /// </summary>
    private readonly TextBox[] _zones = new TextBox[6];
    /// <summary>
    /// Zone the macro menu inserts into: the zone last focused, or footer centre after ShowSpec.
    /// </summary>
    private TextBox? _last;
    /// <summary>
    /// Set once any zone has had focus; until then macros are appended at the end of the text
    /// rather than at the caret.
    /// </summary>
    private bool _entered;

    private readonly Button _insert = new() { Text = "Insert ▾", AutoSize = true };
    private readonly ContextMenuStrip _macros = new();
    private readonly ComboBox _size = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _margin = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _batesStart = new() { Width = Units.X(70) };
    private readonly TextBox _batesDigits = new() { Width = Units.X(36) };
    private readonly TextBox _batesPrefix = new() { Width = Units.X(70) };
    private readonly TextBox _batesSuffix = new() { Width = Units.X(70) };
    private readonly RadioButton _all = new() { Text = "All sheets", AutoSize = true };
    private readonly RadioButton _range = new() { Text = "Sheets", AutoSize = true };
    private readonly TextBox _from = new() { Width = Units.X(44) };
    private readonly TextBox _to = new() { Width = Units.X(44) };
    private readonly Label _note = new() { AutoSize = true, ForeColor = Chrome.TextMuted };
    private readonly Label _problem = new() { AutoSize = true, ForeColor = Chrome.Hex(Theme.BuiltInHot[6].Item2) };
    private readonly PictureBox _picture = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.White,
    };
    private readonly Button _apply = new() { Text = "Apply", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
    /// <summary>
    /// Debounce: Changed restarts it, so a preview is requested only after 200 ms with no further
    /// edit.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    private readonly ToolTip _tips = new ThemedToolTip();

    public HeadersSpec Spec => _spec;

    public HeadersDialog(HeadersSpec spec, int pageCount, Func<JsonObject, Task<PageCallResult>> preview)
    {
        _spec = spec;
        // A zero or negative count becomes 1.
        _pages = Math.Max(1, pageCount);
        _preview = preview;

        Text = "Headers & Footers";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        BuildControls();
        BuildLayout();
        // Controls are filled and validated before the change handlers below are attached, so this
        // load starts no preview; the first one comes from the Shown handler.
        ShowSpec();
        UpdateState();

        AcceptButton = _apply;
        CancelButton = _cancel;
        _apply.Click += (_, _) => Apply();
        // Stopped before awaiting, so each tick makes at most one request and a slow preview does
        // not pile up ticks.
        _timer.Tick += async (_, _) => { _timer.Stop(); await RefreshPreviewAsync(); };
        Shown += (_, _) => Changed();
        // The timer, the menu and the current preview bitmap belong to the form and are released
        // here.
        FormClosed += (_, _) => { _timer.Dispose(); _macros.Dispose(); _picture.Image?.Dispose(); };

        foreach (var z in _zones)
        {
            // Remembers the zone for InsertMacro, which needs it because the Insert button takes
            // focus when clicked.
            z.Enter += (_, _) => { _last = z; _entered = true; };
            z.TextChanged += (_, _) => Changed();
        }
        foreach (var t in new[] { _batesStart, _batesDigits, _batesPrefix, _batesSuffix })
            t.TextChanged += (_, _) => Changed();
        foreach (var t in new[] { _from, _to })
            t.TextChanged += (_, _) => { if (!_loading) _range.Checked = true; Changed(); };
        foreach (var c in new ComboBox[] { _size, _margin, _mode })
            c.SelectedIndexChanged += (_, _) => Changed();
        _all.CheckedChanged += (_, _) => Changed();
        _range.CheckedChanged += (_, _) => Changed();
        // Opens the macro menu just below the button.
        _insert.Click += (_, _) => _macros.Show(_insert, new Point(0, _insert.Height));
    }

    /// <summary>
    /// Scales a logical pixel size to the form's current DPI.
    /// </summary>
    private int Dp(int v) => LogicalToDeviceUnits(v);

    private void BuildControls()
    {
        // Each placeholder also serves as the zone's accessible name.
        for (var i = 0; i < _zones.Length; i++)
            _zones[i] = new TextBox { Width = Dp(150), PlaceholderText = HeadersSpec.Placeholder(i), AccessibleName = HeadersSpec.Placeholder(i) };
        foreach (var (label, token) in HeadersSpec.Macros)
        {
            var t = token;
            // The item text shows the label and the token it inserts; clicking inserts the token
            // into the current zone.
            _macros.Items.Add(new ToolStripMenuItem(label + "    " + token, null, (_, _) => InsertMacro(t)));
        }
        _insert.AccessibleName = "Insert a macro";

        foreach (var s in HeadersSpec.Sizes) _size.Items.Add($"{s} pt");
        foreach (var (label, _) in HeadersSpec.Margins) _margin.Items.Add(label);
        foreach (var m in DocToolsText.ModeChoices) _mode.Items.Add(m);
        _size.Width = Dp(80);
        _margin.Width = Dp(80);
        _mode.Width = Dp(180);
        _size.AccessibleName = "Text size";
        _margin.AccessibleName = "Margin";
        _mode.AccessibleName = "Put them";
        _tips.SetToolTip(_mode, "Markups go on layer Header/Footer and can be edited or removed; drawn into the page they print everywhere and are removed only by JalneTro");

        foreach (var (b, name) in new (TextBox b, string name)[]
        {
            (_batesStart, "Bates start"), (_batesDigits, "Bates digits"),
            (_batesPrefix, "Bates prefix"), (_batesSuffix, "Bates suffix"),
            (_from, "From sheet"), (_to, "To sheet"),
        })
            b.AccessibleName = name;
        // The widths from the field initialisers are passed through Dp here so they follow the
        // form's DPI.
        foreach (var t in new[] { _batesStart, _batesDigits, _batesPrefix, _batesSuffix, _from, _to })
            t.Width = Dp(t.Width);

        _note.Text = "{page} {pages} {label} {title} {date} {file}, and {bates} or {bates:000123} for " +
            "Bates numbers counted over the sheets they go on.";
        _note.MaximumSize = new Size(Dp(480), 0);
        _problem.MaximumSize = new Size(Dp(480), 0);
        _picture.Size = new Size(Dp(300), Dp(230));
        _picture.AccessibleName = "Preview of the first sheet";
        _picture.AccessibleRole = AccessibleRole.Graphic;
    }

    private void BuildLayout()
    {
        Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Right };
        Label Small(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };

        // Four columns fill left to right: an empty corner and three headings, then for each row a
        // caption and three zones, so zone row*3+col lands under its heading.
        var grid = new TableLayoutPanel { ColumnCount = 4, AutoSize = true };
        grid.Controls.Add(new Label { AutoSize = true });
        foreach (var col in new[] { "LEFT", "CENTRE", "RIGHT" })
            grid.Controls.Add(new Label { Text = col, AutoSize = true, ForeColor = Chrome.TextMuted });
        for (var row = 0; row < 2; row++)
        {
            grid.Controls.Add(Caption(row == 0 ? "Header:" : "Footer:"));
            for (var col = 0; col < 3; col++)
                grid.Controls.Add(_zones[row * 3 + col]);
        }

        // Caption and control pairs, one pair per row.
        var options = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        options.Controls.Add(Caption("Macros:"));
        options.Controls.Add(_insert);
        options.Controls.Add(Caption("Text:"));
        options.Controls.Add(Dup(_size, Small("Margin:"), _margin));
        options.Controls.Add(Caption("Bates:"));
        options.Controls.Add(Dup(Small("start"), _batesStart, Small("digits"), _batesDigits));
        // Empty caption cell so the prefix and suffix line sits under the start and digits line.
        options.Controls.Add(new Label { AutoSize = true });
        options.Controls.Add(Dup(Small("prefix"), _batesPrefix, Small("suffix"), _batesSuffix));
        options.Controls.Add(Caption("Apply to:"));
        options.Controls.Add(Dup(_all, _range, _from, Small("to"), _to));
        options.Controls.Add(Caption("Put them:"));
        options.Controls.Add(_mode);

        var left = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        left.Controls.Add(grid);
        options.Margin = new Padding(3, Dp(10), 3, Dp(6));
        left.Controls.Add(options);
        left.Controls.Add(_note);
        left.Controls.Add(_problem);

        var cap = new Label { Text = "Preview".ToUpperInvariant(), AutoSize = true, ForeColor = Chrome.TextMuted };
        var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        right.Controls.Add(cap);
        right.Controls.Add(_picture);

        var row2 = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row2.Controls.Add(left);
        row2.Controls.Add(right);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, Dp(10), 0, 0),
        };
        buttons.Controls.Add(_apply);
        buttons.Controls.Add(_cancel);

        var main = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(Dp(16)) };
        main.Controls.Add(new Label { Text = "Headers & Footers", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 3, Dp(8)) });

        // Adds a preset row between the title and the editor, or nothing when no popup is made.
        AddStandardPresets(main);

        main.Controls.Add(row2);
        main.Controls.Add(buttons);
        Controls.Add(main);
    }

    // A preset row between the title and the header/footer grid; when the standard is locked,
    // the first preset is forced and the editing controls are locked once the dialog is shown.
    private void AddStandardPresets(TableLayoutPanel root)
    {
        var locked = Standards.IsLocked(StandardItem.Headers);
        var popup = StandardsPresetPopup.Make(Standards.HeaderPresets, locked, _tips, p =>
        {
            // A preset without a "spec" object is ignored.
            if (p?["spec"] is not JsonObject spec) return;
            // Loads the preset into the live spec, then refreshes the controls and runs Changed,
            // because ShowSpec suppresses it.
            StandardsHeaders.Load(_spec, spec);
            ShowSpec();
            Changed();
        }, false);
        if (popup is null) return;
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, Dp(8)) };
        row.Controls.Add(new Label { Text = "Preset:", AutoSize = true, Margin = new Padding(3, Dp(7), Dp(6), 3) });
        row.Controls.Add(popup);
        root.Controls.Add(row);
        if (!locked)
        {
            // When unlocked, the first preset is selected at once.
            popup.SelectedIndex = 0;
            return;
        }
        Shown += (_, _) =>
        {
            popup.SelectedIndex = 0;
            // The range radios and sheet boxes are not in this list, so they stay editable under a
            // locked standard.
            StandardsPresetPopup.Lock(
                _zones.Cast<Control>().Concat(new Control[] { _insert, _size, _margin, _mode, _batesStart, _batesDigits, _batesPrefix, _batesSuffix }),
                _tips);
        };
    }

    private void ShowSpec()
    {
        _loading = true;
        for (var i = 0; i < _zones.Length; i++)
            _zones[i].Text = _spec.Text[i];
        // An out-of-range stored index is clamped to the first or last choice.
        _size.SelectedIndex = Math.Clamp(_spec.SizeIndex, 0, HeadersSpec.Sizes.Count - 1);
        _margin.SelectedIndex = Math.Clamp(_spec.MarginIndex, 0, HeadersSpec.Margins.Count - 1);
        // A null IntoContent counts as drawn into the page (index 1); ReadSpec writes back only
        // true or false.
        _mode.SelectedIndex = _spec.IntoContent != false ? 1 : 0;
        _batesStart.Text = _spec.BatesStart;
        _batesDigits.Text = _spec.BatesDigits;
        _batesPrefix.Text = _spec.BatesPrefix;
        _batesSuffix.Text = _spec.BatesSuffix;
        _from.Text = _spec.From;
        // "To" is reset to the last sheet rather than taken from the stored To value.
        _to.Text = _pages.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _all.Checked = !_spec.Range;
        _range.Checked = _spec.Range;
        // The macro target goes back to footer centre.
        _last = _zones[4];
        _loading = false;
    }

    private void ReadSpec()
    {
        for (var i = 0; i < _zones.Length; i++)
            _spec.Text[i] = _zones[i].Text;
        // A combo with no selection (-1) is stored as 0.
        _spec.SizeIndex = Math.Max(0, _size.SelectedIndex);
        _spec.MarginIndex = Math.Max(0, _margin.SelectedIndex);
        _spec.IntoContent = _mode.SelectedIndex == 1;
        _spec.BatesStart = _batesStart.Text;
        _spec.BatesDigits = _batesDigits.Text;
        _spec.BatesPrefix = _batesPrefix.Text;
        _spec.BatesSuffix = _batesSuffix.Text;
        _spec.Range = _range.Checked;
        _spec.From = _from.Text;
        _spec.To = _to.Text;
    }

    private void InsertMacro(string token)
    {
        var box = _last ?? _zones[4];
        // Uses the caret if a zone has been entered, else the end of the text; the helper returns
        // the new text and the caret position after the token.
        var (text, at) = HeadersSpec.InsertMacro(box.Text, _entered ? box.SelectionStart : box.TextLength, token);
        // Setting Text raises TextChanged, so Changed runs and a preview is scheduled.
        box.Text = text;
        box.SelectionStart = at;
        // Returning focus raises Enter, which marks _entered and keeps _last on this box.
        box.Focus();
    }

    private void Changed()
    {
        if (_loading) return;
        ReadSpec();
        // UpdateState calls ReadSpec again, so it also works when the constructor calls it
        // directly.
        UpdateState();
        _timer.Stop();
        _timer.Start();
    }

    private void UpdateState()
    {
        ReadSpec();
        var problems = _spec.Problems(_pages);
        var warnings = _spec.Warnings();
        // Problems block Apply and show in the alert colour; warnings show in muted text only when
        // there are no problems.
        _problem.Text = problems.Count > 0 ? string.Join("\n", problems) : string.Join("\n", warnings);
        _problem.ForeColor = problems.Count > 0 ? Chrome.Hex(Theme.BuiltInHot[6].Item2) : Chrome.TextMuted;
        _problem.Visible = _problem.Text.Length > 0;
        _apply.Enabled = problems.Count == 0;
    }

    private async Task RefreshPreviewAsync()
    {
        if (IsDisposed) return;
        // An invalid spec is never sent, and the last good preview stays.
        if (_spec.Problems(_pages).Count > 0) return;
        var version = ++_previewVersion;
        var r = await _preview(_spec.ToJson(_pages));
        // Dropped if the form closed while waiting, a newer request started, or rendering failed.
        if (IsDisposed || version != _previewVersion || !r.Ok) return;
        // PreviewPng can return null, in which case the picture is left as it is.
        var png = DocToolsPage.PreviewPng(r.Value);
        if (png is null) return;
        // Undecodable data raises ArgumentException, which is swallowed, leaving the previous
        // preview.
        try
        {
            using var ms = new MemoryStream(png);
            using var image = Image.FromStream(ms);
            // Copied into a standalone Bitmap because an Image loaded from a stream needs that
            // stream kept open, and this one is disposed at the end of the block.
            var bitmap = new Bitmap(image);
            var old = _picture.Image;
            _picture.Image = bitmap;
            // The old image is disposed only after the swap, so the PictureBox never holds a
            // disposed image.
            old?.Dispose();
        }
        catch (ArgumentException) { }
    }

    private void Apply()
    {
        ReadSpec();
        // Checked again before storing, independent of the Apply button's enabled state.
        if (_spec.Problems(_pages).Count > 0) return;
        // Shared settings get the same instance the dialog edited, not a copy.
        DocToolsSettings.Shared.Headers = _spec;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Puts controls in one non-wrapping row with no outer margin, to fill a single cell of a
    /// TableLayoutPanel.
    /// </summary>
    internal static FlowLayoutPanel Dup(params Control[] controls)
    {
        var f = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 0) };
        f.Controls.AddRange(controls);
        return f;
    }
}
