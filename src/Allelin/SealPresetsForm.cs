/*
 * Edits a working list of seal presets in a modal dialog and hands it back through Presets. Load
 * copies the shown preset into the controls, and Store copies the controls back into it. Switching
 * presets, adding one, choosing a file and closing with OK each call Store before the controls are
 * refilled, so edits to the shown preset are kept. While code fills controls, the _loading flag
 * makes the change handlers return early, so refilling is not taken for user edits. The statement
 * preview is rebuilt through a caller-supplied async function whenever the statement or a licensee
 * field changes.
 */
using System.Globalization;

namespace Allelin;

/// <summary>The seal presets: pick stamps from the Tool Chest, name the licensee and edit the statement, and where it
/// lands on each sheet. Each preset keeps everything a project's seal set chose.</summary>
sealed class SealPresetsForm : SheetForm
{
    /// <summary>
    /// Clones of the presets passed in, so the dialog edits only these copies. The list is never
    /// empty: the constructor and Remove each add a fresh preset when it would be.
    /// </summary>
    readonly List<SealPreset> _list;
    /// <summary>
    /// Position in _list of the preset shown in the controls. The constructor, New and Remove keep
    /// it within the list's range.
    /// </summary>
    int _index;
    readonly ComboBox _preset;
    readonly ComboBox _seal;
    readonly ComboBox _signature;
    readonly ComboBox _template;
    readonly ComboBox _corner;
    readonly ComboBox _certificate;
    readonly ComboBox _appearance;
    readonly TextBox _name;
    readonly TextBox _licName, _license, _state, _firm;
    readonly TextBox _statement;
    readonly Label _preview;
    readonly TextBox _dx, _dy, _width, _fontSize;
    readonly CheckBox _signOn;
    readonly TextBox _reason, _location, _contact;
    readonly CheckBox _lock;
    // The seal's choices, found on each load: the Tool Chest entries that are images, and the signatures.
    List<(string Label, string Name)> _sealChoices = new();
    List<string> _signatureChoices = new();
    // The statement templates to pick from, and the signing identities for the certificate list.
    readonly IReadOnlyList<(string Name, string Label, string Text)> _templates;
    readonly IReadOnlyList<SigningIdentity> _ids;
    /// <summary>
    /// Caller-supplied function that turns a statement and a sample preset into preview text.
    /// Preview awaits it.
    /// </summary>
    readonly Func<(string Text, SealPreset Sample), Task<string>> _preview_;
    /// <summary>
    /// Caller-supplied file picker, given this form as owner. When it returns a name rather than
    /// null, that name becomes the shown preset's SealName.
    /// </summary>
    readonly Func<IWin32Window, Task<string>> _chooseFile;
    readonly ThemedToolTip _tips;
    /// <summary>
    /// True while code is writing the controls. The SelectedIndexChanged and TextChanged handlers
    /// check it, so they neither Store a half-filled preset nor start a preview mid-load.
    /// </summary>
    bool _loading;

    public SealPresetsForm(List<SealPreset> presets, IReadOnlyList<(string Name, string Label, string Text)> templates,
        IReadOnlyList<SigningIdentity> ids, string select, Func<(string Text, SealPreset Sample), Task<string>> preview,
        Func<IWin32Window, Task<string>> chooseFile)
    {
        _preset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(300), AccessibleName = "Preset" };
        _seal = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(300), AccessibleName = "Seal picture",
            AccessibleDescription = "A picture stamp or signature from the Tool Chest" };
        _signature = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(420), AccessibleName = "Signature picture",
            AccessibleDescription = "A signature from Tools ▸ Signatures, placed beside the seal" };
        _template = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(420), AccessibleName = "Template" };
        _corner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(420), AccessibleName = "Corner" };
        _certificate = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(420), AccessibleName = "Certificate" };
        _appearance = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(420), AccessibleName = "Appearance" };
        _name = new TextBox { Width = Units.X(420), PlaceholderText = "e.g. Washington · Firm seal", AccessibleName = "Name" };
        _licName = new TextBox { Width = Units.X(420), PlaceholderText = "Full name as licensed", AccessibleName = "Licensee" };
        _license = new TextBox { Width = Units.X(420), PlaceholderText = "e.g. 12345", AccessibleName = "License No." };
        _state = new TextBox { Width = Units.X(420), PlaceholderText = "e.g. Washington", AccessibleName = "State / jurisdiction" };
        _firm = new TextBox { Width = Units.X(420), AccessibleName = "Firm" };
        _statement = new TextBox
        {
            Width = Units.X(420),
            Height = Units.X(84),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            AcceptsReturn = true,
            AccessibleName = "Statement",
            AccessibleDescription = "Placeholders: {name}, {license}, {state}, {firm}, {date}, {sheet}, {file}",
        };
        _preview = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(Units.X(420), 0),
            ForeColor = Chrome.TextMuted,
            AccessibleName = "Statement preview",
        };
        _dx = new TextBox { Width = Units.X(56), TextAlign = HorizontalAlignment.Right, AccessibleName = "Inches in from the side" };
        _dy = new TextBox { Width = Units.X(56), TextAlign = HorizontalAlignment.Right, AccessibleName = "Inches in from the top or bottom" };
        _width = new TextBox { Width = Units.X(56), TextAlign = HorizontalAlignment.Right, AccessibleName = "Seal width in inches" };
        _fontSize = new TextBox { Width = Units.X(56), TextAlign = HorizontalAlignment.Right, AccessibleName = "Statement text size in points" };
        _signOn = new CheckBox { Text = "Sign each file digitally", AutoSize = true };
        _reason = new TextBox { Width = Units.X(420), PlaceholderText = "e.g. I am the architect of record", AccessibleName = "Reason" };
        _location = new TextBox { Width = Units.X(420), PlaceholderText = "e.g. Seattle, WA", AccessibleName = "Location" };
        _contact = new TextBox { Width = Units.X(420), PlaceholderText = "e.g. phone or email", AccessibleName = "Contact" };
        _lock = new CheckBox { Text = "Lock the document after signing", AutoSize = true };
        _tips = new ThemedToolTip();
        // With no presets given, one new preset is made, so _index 0 always points at a preset.
        _list = presets.Count > 0 ? presets.Select(p => p.Clone()).ToList() : new List<SealPreset> { SealPreset.New(AppSettings.Author, 0) };
        // FindIndex gives -1 when no name equals select, and Math.Max turns that into 0, the first
        // preset. With duplicate names, the first match wins.
        _index = Math.Max(0, _list.FindIndex(p => p.Name == select));
        _templates = templates;
        _ids = ids;
        _preview_ = preview;
        _chooseFile = chooseFile;

        Text = "Seal Presets";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // The tooltip component is not in Controls, so it is disposed along with the form here.
        Disposed += (_, _) => _tips.Dispose();

        var add = new Button { Text = "New", AutoSize = true, AccessibleDescription = "Adds a preset" };
        var remove = new Button { Text = "Remove", AutoSize = true, AccessibleDescription = "Removes the preset shown" };
        add.Click += (_, _) =>
        {
            // Stores first so edits to the preset being left are kept. The new preset gets the
            // next count: with 2 presets it is passed 3.
            Store();
            _list.Add(SealPreset.New(AppSettings.Author, _list.Count + 1));
            _index = _list.Count - 1;
            FillPresets();
            Load();
            _name.Focus();
        };
        remove.Click += (_, _) =>
        {
            // No Store here, since the shown preset is the one dropped. Math.Min clamps the index:
            // removing index 2 of 3 shows the new last preset at index 1, while removing index 0
            // shows the next one at index 0.
            _list.RemoveAt(_index);
            if (_list.Count == 0) _list.Add(SealPreset.New(AppSettings.Author, 0));
            _index = Math.Min(_index, _list.Count - 1);
            FillPresets();
            Load();
        };
        _preset.SelectedIndexChanged += (_, _) =>
        {
            // FillPresets sets SelectedIndex under _loading, so it does not reach this handler. An
            // index of -1 appears while Items are cleared.
            if (_loading || _preset.SelectedIndex < 0) return;
            // Store must run before _index moves, or the edits would be written into the newly
            // picked preset.
            Store();
            _index = _preset.SelectedIndex;
            Load();
        };

        var presetLine = Line(_preset, add, remove);

        var choose = new Button { Text = "Choose File…", AutoSize = true };
        _tips.SetToolTip(choose, "A PNG, JPEG or PDF of the seal, added to the Tool Chest as a picture stamp");
        choose.Click += async (_, _) =>
        {
            // The picker is awaited, so the dialog may have closed meanwhile; hence the IsDisposed
            // check.
            var file = await _chooseFile(this);
            if (file == null || IsDisposed) return;
            // Store keeps the other edits, which the following Load would otherwise overwrite.
            // Load re-reads the Tool Chest, so the seal list selects the chosen file if it is
            // listed there.
            Store();
            _list[_index].SealName = file;
            Load();
        };
        var sealLine = Line(_seal, choose);

        // Item 0 is Custom and template i sits at item i + 1, which is why every lookup subtracts
        // one.
        _template.Items.Add("Custom");
        foreach (var (_, label, _) in templates) _template.Items.Add(label);
        _template.SelectedIndexChanged += (_, _) =>
        {
            // Picking Custom leaves the statement text as it is.
            if (_loading || _template.SelectedIndex <= 0) return;
            _statement.Text = templates[_template.SelectedIndex - 1].Text;
            _ = Preview();
        };
        _statement.TextChanged += (_, _) =>
        {
            if (_loading) return;
            // Once the user's text no longer equals the selected template's text, the combo falls
            // back to Custom. For example, typing one extra word after picking a template shows
            // Custom. _loading is raised so this switch is not taken as a pick.
            if (_template.SelectedIndex > 0 && templates[_template.SelectedIndex - 1].Text != _statement.Text)
            {
                _loading = true;
                _template.SelectedIndex = 0;
                _loading = false;
            }
            _ = Preview();
        };
        // The preview fills in the licensee's details, so it is redrawn when one of them changes.
        foreach (var licence in new[] { _licName, _license, _state, _firm })
            licence.TextChanged += (_, _) => { if (!_loading) _ = Preview(); };
        // Corner items follow the order of SealPreset.Corners, so Load and Store map a combo index
        // straight to a corner value.
        foreach (var (label, _) in SealPreset.Corners) _corner.Items.Add(label);
        var position = Line(_dx, Caption("in from the side"), _dy, Caption("in from the edge"));
        var size = Line(_width, Caption("in seal width"), _fontSize, Caption("pt statement"));
        // With no identities, a single disabled message item is shown. Load and Store then skip
        // the certificate, so the preset's Certificate is left unchanged.
        if (ids.Count == 0)
        {
            _certificate.Items.Add("No signing certificate in your certificate store");
            _certificate.Enabled = false;
            _tips.SetToolTip(_certificate, "Import a signing certificate (an identity with its private key) into your certificate store first");
        }
        else foreach (var i in ids) _certificate.Items.Add(i.Title);
        _signOn.CheckedChanged += (_, _) => SyncSign();
        foreach (var (label, _) in SealPreset.Appearances) _appearance.Items.Add(label);
        _tips.SetToolTip(_lock, "Certifies an unsigned file with no changes allowed after signing; on a file already signed it locks this signature's field.");

        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = "Done", AutoSize = true, DialogResult = DialogResult.OK };
        _tips.SetToolTip(ok, "Saves the presets");
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { ok, cancel });

        // Two columns: Field puts a caption in the left column and its control in the right. Items
        // that span both columns fill a whole row.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        var heading = new Label
        {
            Text = "Seal Presets",
            AutoSize = true,
            Font = new Font(Font, FontStyle.Bold),
        };
        var intro = new Label
        {
            Text = "A preset is the seal and signature pictures, the licensee, the statement and where the block goes on " +
                   "each sheet, with the certificate to sign with. Document ▸ Seal Set… applies one.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(560), 0),
            Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(8)),
        };
        var guidance = new Label
        {
            Text = "The templates are generic wording to start from, not any board's rule: check your jurisdiction's " +
                   "requirements and edit the statement.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(560), 0),
            ForeColor = Chrome.TextMuted,
            Margin = new Padding(3, LogicalToDeviceUnits(8), 3, 3),
        };
        foreach (Control c in new Control[] { heading, intro })
        {
            grid.Controls.Add(c);
            grid.SetColumnSpan(c, 2);
        }

        // A row's field: a label on the left of its control.
        void Field(string label, Control c)
        {
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 8, 3),
            });
            grid.Controls.Add(c);
        }

        Field("Preset:", presetLine);
        Field("Name:", _name);
        Field("Seal picture:", sealLine);
        Field("Signature:", _signature);
        Field("Licensee:", _licName);
        Field("License No.:", _license);
        Field("Jurisdiction:", _state);
        Field("Firm:", _firm);
        Field("Template:", _template);
        Field("Statement:", _statement);
        Field("", _preview);
        Field("Corner:", _corner);
        Field("Offset:", position);
        Field("Size:", size);
        Field("", _signOn);
        Field("Certificate:", _certificate);
        Field("Reason:", _reason);
        Field("Location:", _location);
        Field("Contact:", _contact);
        Field("Appearance:", _appearance);
        Field("", _lock);
        grid.Controls.Add(guidance);
        grid.SetColumnSpan(guidance, 2);
        // An empty label fills the left cell, so the buttons land in the right column.
        grid.Controls.Add(new Label());
        grid.Controls.Add(buttons);
        Controls.Add(grid);

        AcceptButton = ok;
        CancelButton = cancel;
        // Only OK stores the shown preset's last edits; Cancel leaves them out of the list.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK) Store(); };

        // FillPresets must come first, because Load reads _list[_index], which it shows selected.
        FillPresets();
        Load();
    }

    /// <summary>A small line of text kept beside an inch box.</summary>
    static Label Caption(string text) => new() { Text = text, AutoSize = true, ForeColor = Chrome.TextMuted };

    /// <summary>Controls laid across a row, the field row's two boxes and dimension captions among them.</summary>
    static FlowLayoutPanel Line(params Control[] controls)
    {
        // WrapContents is off, so a row stays on one line. Captions are anchored left with a top
        // margin so they line up with the text boxes.
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        foreach (Control c in controls)
        {
            if (c is Label caption) { caption.Anchor = AnchorStyles.Left; caption.Margin = new Padding(4, 6, 8, 0); }
            p.Controls.Add(c);
        }
        return p;
    }

    /// <summary>The presets the dialog holds when it closes with OK.</summary>
    public IReadOnlyList<SealPreset> Presets => _list;

    void FillPresets()
    {
        _loading = true;
        // Clearing and refilling the combo would otherwise fire SelectedIndexChanged and Store the
        // preset into the wrong slot.
        _preset.Items.Clear();
        foreach (var p in _list) _preset.Items.Add(p.Name);
        _preset.SelectedIndex = _index;
        _loading = false;
    }

    void Load()
    {
        _loading = true;
        var p = _list[_index];
        _name.Text = p.Name;
        // The Tool Chest is read again on each load, so entries added since the last load, such as
        // one from Choose File, show up.
        _sealChoices = SealPreset.SealChoices(AppSettings.ToolChestEntries);
        _signatureChoices = SealPreset.SignatureChoices(AppSettings.ToolChestEntries);
        _seal.Items.Clear();
        _seal.Items.Add("None");
        foreach (var (label, _) in _sealChoices) _seal.Items.Add(label);
        // Item 0 is None. A name not found gives -1 + 1 = 0, so a seal no longer among the choices
        // shows None, and the next Store sets SealName to null. A name matching choice 2 selects
        // item 3.
        _seal.SelectedIndex = p.SealName is { } name ? _sealChoices.FindIndex(c => c.Name == name) + 1 : 0;
        _signature.Items.Clear();
        _signature.Items.Add("None");
        foreach (var signature in _signatureChoices) _signature.Items.Add(signature);
        _signature.SelectedIndex = p.SignatureName is { } picked ? _signatureChoices.IndexOf(picked) + 1 : 0;
        _licName.Text = p.LicenseeName;
        _license.Text = p.License;
        _state.Text = p.State;
        _firm.Text = p.Firm;
        _statement.Text = p.Statement;
        // The template is matched by exact text. No match gives -1 + 1 = 0, which is Custom.
        _template.SelectedIndex = _templates.ToList().FindIndex(t => t.Text == p.Statement) + 1;
        // An unknown corner value falls back to the first corner, and Store will then save that
        // one.
        _corner.SelectedIndex = Math.Max(0, SealPreset.Corners.ToList().FindIndex(c => c.Value == p.Corner));
        _dx.Text = SealPreset.Inches(p.Dx);
        _dy.Text = SealPreset.Inches(p.Dy);
        _width.Text = SealPreset.Inches(p.Width);
        // Invariant culture with "0.#": 8 shows as "8" and 7.5 as "7.5".
        _fontSize.Text = p.FontSize.ToString("0.#", CultureInfo.InvariantCulture);
        // The box is never shown checked when there is no identity to sign with.
        _signOn.Checked = p.SignOn && _ids.Count > 0;
        if (_ids.Count > 0) _certificate.SelectedIndex = Math.Max(0, _ids.ToList().FindIndex(i => i.Name == p.Certificate));
        _reason.Text = p.Reason;
        _location.Text = p.Location;
        _contact.Text = p.Contact;
        _appearance.SelectedIndex = Math.Max(0, SealPreset.Appearances.ToList().FindIndex(a => a.Value == p.Appearance));
        _lock.Checked = p.Lock;
        _loading = false;
        // SyncSign runs after _loading is cleared so that the enabled states follow the new
        // checkbox value. The preview is started without waiting for it.
        SyncSign();
        _ = Preview();
    }

    /// <summary>Copies the controls into the preset shown.</summary>
    void Store()
    {
        // This guards against an index outside the list, in which case nothing is stored.
        if (_index < 0 || _index >= _list.Count) return;
        var p = _list[_index];
        // A blank or whitespace-only name is saved as "Untitled seal".
        p.Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "Untitled seal";
        // Item 0 is None and maps to null; any other item k maps to choice k - 1.
        p.SealName = _seal.SelectedIndex > 0 ? _sealChoices[_seal.SelectedIndex - 1].Name : null;
        p.SignatureName = _signature.SelectedIndex > 0 ? _signatureChoices[_signature.SelectedIndex - 1] : null;
        p.LicenseeName = _licName.Text;
        p.License = _license.Text;
        p.State = _state.Text;
        p.Firm = _firm.Text;
        p.Statement = _statement.Text;
        p.Corner = SealPreset.Corners[Math.Max(0, _corner.SelectedIndex)].Value;
        p.Dx = SealPreset.Points(_dx.Text, 36);
        p.Dy = SealPreset.Points(_dy.Text, 36);
        p.Width = SealPreset.Points(_width.Text, 108);
        // A comma is turned into a point, so "7,5" reads as 7.5. Values are clamped to 4–36, so
        // "50" becomes 36. Text that does not parse becomes 7.
        p.FontSize = double.TryParse(_fontSize.Text.Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var f) ? Math.Clamp(f, 4, 36) : 7;
        p.SignOn = _signOn.Checked;
        // With no identities, the preset keeps whatever Certificate it already had.
        if (_ids.Count > 0) p.Certificate = _ids[Math.Max(0, _certificate.SelectedIndex)].Name;
        p.Reason = _reason.Text;
        p.Location = _location.Text;
        p.Contact = _contact.Text;
        p.Lock = _lock.Checked;
        p.Appearance = SealPreset.Appearances[Math.Max(0, _appearance.SelectedIndex)].Value;
    }

    /// <summary>The signing choices hang off the Sign checkbox: off, the preset does not sign, so there is nothing
    /// chosen about how it would.</summary>
    void SyncSign()
    {
        // The signing fields are enabled only when the box is checked and at least one identity
        // exists.
        bool on = _signOn.Checked && _ids.Count > 0;
        _signOn.Enabled = _ids.Count > 0;
        _tips.SetToolTip(_signOn, _ids.Count == 0
            ? "Import a signing certificate (an identity with its private key) into your certificate store first"
            : "Seal Set… signs each file once with this certificate after the seals go on");
        foreach (Control c in new Control[] { _certificate, _reason, _location, _contact, _appearance, _lock })
            c.Enabled = on && (c != _certificate || _ids.Count > 0);
    }

    /// <summary>The statement with its placeholders filled in from the preset being edited.</summary>
    async Task Preview()
    {
        // A blank statement skips the caller's function and shows a fixed note.
        if (_statement.Text.Trim().Length == 0)
        {
            _preview.Text = "No statement: only the pictures go on the sheets.";
            return;
        }
        // The sample carries only the four licensee fields; its other properties keep the values a
        // new SealPreset starts with.
        var sample = new SealPreset
        {
            LicenseeName = _licName.Text,
            License = _license.Text,
            State = _state.Text,
            Firm = _firm.Text,
        };
        // While this is awaited, the form may close, so the label is written only if the form is
        // not disposed.
        string text = await _preview_((_statement.Text, sample));
        // An empty result clears the label; any other text is passed through SealText.Preview
        // first.
        if (!IsDisposed) _preview.Text = text.Length > 0 ? SealText.Preview(text) : "";
    }
}
