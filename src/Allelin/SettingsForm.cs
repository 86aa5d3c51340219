/*
 * Builds one page per settings pane inside a host panel, with a row of button-styled radio buttons
 * above it that chooses which page is visible. Each control writes its value to AppSettings from
 * its own change handler, and `_loading` is raised whenever code rather than the user sets a
 * control, so filling the rows never writes them back. AppSettings change events call Fill again,
 * so the rows follow changes made elsewhere. Closing commits any pending author name and tool
 * style, then unsubscribes from the static events and releases the shared instance. Find opens a
 * pane on one setting and tints it until the highlight timer fires.
 */
using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Options window (Settings on macOS): a row of buttons for its panes, General, Tools,
/// AI Assistants and Connected Accounts, each built from the settings sections. Every change
/// is written to <see cref="AppSettings"/> as it is made. One window for the whole program,
/// brought forward when it is open.
/// </summary>
internal sealed class SettingsForm : SheetForm
{
    /// <summary>
    /// The single window. It is set to null on FormClosed and replaced whenever it is found
    /// disposed, so opening after a close builds a fresh window.
    /// </summary>
    private static SettingsForm? _shared;

    /// <summary>The style box's type, so a style's fields line up.</summary>
    private static readonly Font Monospace = new(FontFamily.GenericMonospace, 9f);

    /// <summary>
    /// File ▸ Options… (Ctrl+,): the window, brought forward when it is open. Given an
    /// <paramref name="entry"/> — the command palette's way in — it opens on the setting's pane
    /// with the setting highlighted for <see cref="SettingsCatalog.HighlightMs"/>.
    /// </summary>
    public static void ShowShared(IWin32Window owner, SettingEntry? entry = null)
    {
        if (_shared == null || _shared.IsDisposed) _shared = new SettingsForm();
        var form = _shared;
        // A visible window is only brought forward; Show with the owner happens only while it is
        // hidden.
        if (!form.Visible) form.Show(owner);
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
        // Find runs after Show because it keeps only captions whose Visible is true, and WinForms
        // reports children of a hidden form as not visible.
        if (entry != null) form.Find(entry);
    }

    /// <summary>
    /// Both dictionaries share the same keys, one per pane that was built. ConnectedAccounts is
    /// present only when CloudFeature.Shown was true at construction.
    /// </summary>
    private readonly Dictionary<SettingsPane, Panel> _panes = [];
    private readonly Dictionary<SettingsPane, RadioButton> _paneButtons = [];
    private readonly ToolTip _tips = new ThemedToolTip();
    /// <summary>
    /// Its Tick calls Unlight, which stops the timer, so each Start fires once after HighlightMs.
    /// </summary>
    private readonly System.Windows.Forms.Timer _highlight = new() { Interval = SettingsCatalog.HighlightMs };
    /// <summary>
    /// Each tinted control paired with the back colour it had before, which Unlight puts back.
    /// </summary>
    private readonly List<(Control Control, Color Back)> _lit = [];
    /// <summary>
    /// True while code fills controls. Every change handler checks it, so programmatic selections
    /// are not stored as user choices.
    /// </summary>
    private bool _loading;

    // General
    private readonly ComboBox _appearance = Choice(AppearanceChoice.Choices.Select(c => c.Title), 230);
    /// <summary>
    /// With the box empty, the placeholder shows the account's user name. CommitAuthor stores the
    /// trimmed text, so spaces alone store an empty name.
    /// </summary>
    private readonly TextBox _author = new() { Width = Units.X(230), PlaceholderText = Environment.UserName };
    private readonly ComboBox _scale = Choice(Measure.Presets.Select(p => p.Name), 230);
    /// <summary>
    /// Starts empty. FillPrecision fills it with fractions or decimals, depending on the default
    /// scale.
    /// </summary>
    private readonly ComboBox _precision = Choice([], 120);
    /// <summary>
    /// Limited to 0–60. Fill clamps a larger stored value to 60.
    /// </summary>
    private readonly NumericUpDown _autosave = new() { Minimum = 0, Maximum = 60, Width = Units.X(60) };
    private readonly ComboBox _rightColumn = Choice(RightColumnRules.OrderChoices.Select(c => c.Item1), 230);
    private readonly ComboBox _panelRows = Choice(RightColumnRules.PitchChoices.Select(c => c.Item1), 230);
    private readonly ComboBox _wheel = Choice(WheelRules.Choices.Select(c => c.Label), 230);
    private readonly CheckBox _reopen = Check("Reopen documents from last session");
    private readonly CheckBox _tabs = Check("Open documents in tabs");
    private readonly CheckBox _spelling = Check("Check spelling while typing");
    private readonly CheckBox _updates = Check("Automatically check for updates");
    private readonly CheckBox _usage = Check("Share usage statistics");
    private readonly ComboBox _touch = Choice(TouchRules.Choices.Select(c => c.Label), 230);
    private readonly CheckBox _touchPen = Check(TouchRules.PenLabel);
    private readonly CheckBox _showTips = Check(TipsState.ShowTipsLabel);
    private readonly Button _resetTips = new() { Text = TipsState.ResetLabel, AutoSize = true };

    // Tools
    private readonly ListBox _toolList = new() { IntegralHeight = false, Width = Units.X(190) };
    private readonly TextBox _styleBox = new()
    {
        Multiline = true,
        AcceptsReturn = true,
        ScrollBars = ScrollBars.Vertical,
        WordWrap = true,
        Font = Monospace,
    };
    private readonly Label _styleStatus = new() { AutoSize = true, ForeColor = Chrome.TextMuted, UseMnemonic = false };
    /// <summary>
    /// Only tools whose Creates is true. Their order is the order of _toolList's rows, so a list
    /// index is also an index into this list.
    /// </summary>
    private readonly List<ToolInfo> _tools = Tools.Listed.Where(t => t.Creates).ToList();

    private SettingsForm()
    {
        Text = SettingsCatalog.WindowTitle;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        // Sizes are given in logical pixels and scaled to the device's DPI.
        ClientSize = new Size(LogicalToDeviceUnits(640), LogicalToDeviceUnits(600));
        MinimumSize = SizeFromClientSize(new Size(LogicalToDeviceUnits(520), LogicalToDeviceUnits(420)));

        // This order sets both the page order and the button order.
        var panes = new List<SettingsPane> { SettingsPane.General, SettingsPane.Tools, SettingsPane.AiAssistants };
        if (CloudFeature.Shown) panes.Add(SettingsPane.ConnectedAccounts);

        var host = new Panel { Dock = DockStyle.Fill };
        foreach (var pane in panes)
        {
            // The Tools page does not scroll, because its table fills the page and the style box
            // stretches with it. The other pages scroll their rows.
            var page = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = pane != SettingsPane.Tools,
                Padding = new Padding(LogicalToDeviceUnits(16), LogicalToDeviceUnits(12), LogicalToDeviceUnits(16), LogicalToDeviceUnits(12)),
                Visible = false,
                AccessibleName = SettingsCatalog.PaneTitle(pane),
            };
            // The default arm is reached only by ConnectedAccounts, since the list holds no other
            // pane.
            var content = pane switch
            {
                SettingsPane.General => BuildGeneral(),
                SettingsPane.Tools => BuildTools(),
                SettingsPane.AiAssistants => new AiAssistantsOptions().Build(this),
                _ => new CloudAccountsOptions().Build(this),
            };
            // A pane's rows run down from the top of the page, inside its padding.
            if (content.Dock == DockStyle.None) content.Dock = DockStyle.Top;
            page.Controls.Add(content);
            _panes[pane] = page;
            host.Controls.Add(page);
        }

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(LogicalToDeviceUnits(12), LogicalToDeviceUnits(10), LogicalToDeviceUnits(12), 0),
        };
        foreach (var pane in panes)
        {
            var button = new RadioButton
            {
                Text = SettingsCatalog.PaneTitle(pane),
                Appearance = Appearance.Button,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0),
                Padding = new Padding(LogicalToDeviceUnits(8), LogicalToDeviceUnits(2), LogicalToDeviceUnits(8), LogicalToDeviceUnits(2)),
            };
            // Radio buttons in one container uncheck each other, so only the newly checked
            // button's pane is shown.
            button.CheckedChanged += (_, _) => { if (button.Checked) ShowPane(pane); };
            _paneButtons[pane] = button;
            buttons.Controls.Add(button);
        }

        var done = new Button { Text = "Done", AutoSize = true };
        done.Click += (_, _) => Close();
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(LogicalToDeviceUnits(12), 0, LogicalToDeviceUnits(12), LogicalToDeviceUnits(12)),
        };
        footer.Controls.Add(done);
        // Escape closes the window through Done, and that close still commits pending edits in
        // FormClosing.
        CancelButton = done;

        // The host is added first, so it is docked last and fills whatever the footer and the
        // button row leave.
        Controls.Add(host);
        Controls.Add(footer);
        Controls.Add(buttons);

        _highlight.Tick += (_, _) => Unlight();
        // Fill runs before the first pane is chosen, so General opens showing the stored values.
        Fill();
        // Checking General raises CheckedChanged, which is what shows its page.
        _paneButtons[SettingsPane.General].Checked = true;

        // Settings can change elsewhere while the window is open — the View menu's
        // Appearance, a profile, the Mouse Wheel Zooms item: show them again when they do.
        AppSettings.Changed += OnSettingsChanged;
        AppSettings.WheelModeChanged += OnSettingsChanged;
        AppSettings.TouchPlacingChanged += OnSettingsChanged;
        AppSettings.CheckSpellingChanged += OnSettingsChanged;
        // Leave may not fire when the window closes, so a name or style still being typed is
        // committed here.
        FormClosing += (_, _) =>
        {
            CommitAuthor();
            CommitStyle();
        };
        // AppSettings' events are static. Without removing the handlers, a closed window would
        // stay reachable and keep being refilled.
        FormClosed += (_, _) =>
        {
            AppSettings.Changed -= OnSettingsChanged;
            AppSettings.WheelModeChanged -= OnSettingsChanged;
            AppSettings.TouchPlacingChanged -= OnSettingsChanged;
            AppSettings.CheckSpellingChanged -= OnSettingsChanged;
            _highlight.Dispose();
            _tips.Dispose();
            // Only clears the shared field when it still points at this window.
            if (_shared == this) _shared = null;
        };
    }

    private static ComboBox Choice(IEnumerable<string> items, int width)
    {
        // DropDownList lets the user pick only the listed items. Handlers still guard against
        // SelectedIndex -1, which means nothing is selected.
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Units.X(width) };
        box.Items.AddRange([.. items]);
        return box;
    }

    private static CheckBox Check(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(3, 5, 3, 5) };

    // ——— General ———————————————————

    private Control BuildGeneral()
    {
        // Two columns, caption then field. Each Row adds two controls, which fill one grid row
        // from left to right.
        var grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };

        Row(grid, "Appearance:", _appearance);
        _tips.SetToolTip(_appearance, "The colours of the panels, bars and menus. The drawing keeps its own colours: "
                                      + "View ▸ Invert Drawing turns the sheet dark");
        _appearance.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _appearance.SelectedIndex >= 0) AppSettings.Theme = AppearanceChoice.KeyAt(_appearance.SelectedIndex);
        };

        Row(grid, "Author name:", _author);
        _tips.SetToolTip(_author, "Shown on markups you add");
        _author.Leave += (_, _) => CommitAuthor();
        // Enter commits the name without waiting for the focus to leave. Suppressing the key press
        // keeps the single-line box from handling Return itself.
        _author.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Return) return;
            e.SuppressKeyPress = true;
            CommitAuthor();
        };
        StandardsSettingsRows.AddAuthorRow(grid, _scale);

        Row(grid, "Default scale:", _scale);
        // DefaultScale must be stored before FillPrecision, because FeetInches reads it. For
        // example, with decimal precision 3 stored, switching to an architectural scale finds no 3
        // in Fractions. The list then picks index 3, 1/16", and PrecisionAt(3) gives 16, which
        // differs from 3 and so is stored.
        _scale.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _scale.SelectedIndex < 0) return;
            AppSettings.DefaultScale = Measure.Presets[_scale.SelectedIndex].Name;
            // Between fractions of an inch and decimals, the precision follows the new system.
            FillPrecision();
            var precision = PrecisionAt(_precision.SelectedIndex);
            // Written only when the value differs. For example, stored 2 (0.00) under an
            // architectural scale maps to Fractions index 0, 1/2", whose precision is also 2, so
            // nothing is written.
            if (precision != AppSettings.DefaultPrecision) AppSettings.DefaultPrecision = precision;
        };
        Row(grid, "Precision:", _precision);
        _precision.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _precision.SelectedIndex >= 0) AppSettings.DefaultPrecision = PrecisionAt(_precision.SelectedIndex);
        };
        // A firm standard that locks the scale locks its precision with it.
        _scale.EnabledChanged += (_, _) => _precision.Enabled = _scale.Enabled;

        var autosave = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        autosave.Controls.AddRange([_autosave, new Label { Text = "minutes (0 turns it off)", AutoSize = true, Margin = new Padding(3, 6, 3, 3) }]);
        Row(grid, "Autosave:", autosave);
        _autosave.AccessibleName = "Autosave minutes";
        _tips.SetToolTip(_autosave, "How often unsaved changes are kept aside, so they can be recovered after a crash");
        // The NumericUpDown holds a decimal, stored here as whole minutes.
        _autosave.ValueChanged += (_, _) => { if (!_loading) AppSettings.AutosaveMinutes = (int)_autosave.Value; };
        CompactSettingsRow.Add(grid);

        Row(grid, "Right column:", _rightColumn);
        _rightColumn.SelectedIndexChanged += (_, _) =>
        {
            // Each choice is a caption and its stored value. The selected index picks the value.
            if (!_loading && _rightColumn.SelectedIndex >= 0) AppSettings.RightColumnOrder = RightColumnRules.OrderChoices[_rightColumn.SelectedIndex].Item2;
        };
        Row(grid, "Panel rows:", _panelRows);
        _panelRows.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _panelRows.SelectedIndex >= 0) AppSettings.RowPitch = RightColumnRules.PitchChoices[_panelRows.SelectedIndex].Item2;
        };

        Row(grid, WheelRules.SettingLabel, _wheel);
        Note(grid, WheelRules.Help);
        _wheel.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _wheel.SelectedIndex >= 0) AppSettings.WheelMode = WheelRules.Choices[_wheel.SelectedIndex].Value;
        };

        OcrSettingsRows.Add(grid);

        // Check boxes get an empty caption; for Find they are their own caption and field.
        Row(grid, "", _reopen);
        _reopen.CheckedChanged += (_, _) => { if (!_loading) AppSettings.ReopenDocuments = _reopen.Checked; };
        Row(grid, "", _tabs);
        _tabs.CheckedChanged += (_, _) => { if (!_loading) AppSettings.OpenInTabs = _tabs.Checked; };
        Row(grid, "", _spelling);
        _spelling.CheckedChanged += (_, _) => { if (!_loading) AppSettings.CheckSpelling = _spelling.Checked; };
        Row(grid, "", _updates);
        _updates.CheckedChanged += (_, _) => { if (!_loading) AppSettings.AutoCheckUpdates = _updates.Checked; };
        Row(grid, "", _usage);
        _usage.CheckedChanged += (_, _) => { if (!_loading) AppSettings.ShareUsageStatistics = _usage.Checked; };

        ProfileSettingsRows.Add(grid);
        ShortcutsSettingsRows.Add(grid);
        StandardsSettingsRows.AddReadout(grid);

        // The group caption spans both columns, so the next Row starts on a fresh grid row.
        var touch = new Label { Text = TouchRules.GroupTitle, AutoSize = true, Tag = Chrome.CaptionTag, Margin = new Padding(3, 14, 3, 3) };
        grid.Controls.Add(touch);
        grid.SetColumnSpan(touch, 2);
        Row(grid, TouchRules.SettingLabel, _touch);
        _touch.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _touch.SelectedIndex >= 0) AppSettings.TouchPlacing = TouchRules.Choices[_touch.SelectedIndex].Value;
        };
        Row(grid, "", _touchPen);
        _touchPen.CheckedChanged += (_, _) => { if (!_loading) AppSettings.TouchLoupePen = _touchPen.Checked; };
        Note(grid, TouchRules.Help);

        Row(grid, "Tips:", _showTips);
        _showTips.CheckedChanged += (_, _) => { if (!_loading) AppSettings.ShowTips = _showTips.Checked; };
        Row(grid, "", _resetTips);
        _tips.SetToolTip(_resetTips, TipsState.ResetNote);
        _resetTips.Click += (_, _) =>
        {
            TipsState.Reset();
            // Fill never re-enables the button, so it stays off for the rest of this window's
            // life.
            _resetTips.Enabled = false;
        };

        return grid;
    }

    /// <summary>A caption and its field, on a row of the grid.</summary>
    private static void Row(TableLayoutPanel grid, string label, Control field)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 12, 3) });
        // Caption and field margins differ so a caption lines up with the text of the field beside
        // it.
        if (field is ComboBox or TextBox or NumericUpDown) field.Margin = new Padding(3, 5, 3, 5);
        grid.Controls.Add(field);
    }

    /// <summary>A muted line of help under the row above it.</summary>
    private void Note(TableLayoutPanel grid, string text)
    {
        // An empty label fills the caption column, which puts the help text in the field column,
        // under the field above it.
        grid.Controls.Add(new Label());
        grid.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(360), 0),
            ForeColor = Chrome.TextMuted,
            Tag = Chrome.MutedTag,
        });
    }

    /// <summary>Whether the default scale counts in fractions of an inch rather than decimals.</summary>
    private static bool FeetInches =>
        (Measure.FindPreset(AppSettings.DefaultScale) ?? Measure.Presets[2]).Kind == "architectural";

    /// <summary>
    /// Denominators of an inch. For architectural scales the precision is stored as one of these;
    /// otherwise it is the count of decimal places.
    /// </summary>
    private static readonly int[] Fractions = [2, 4, 8, 16, 32, 64];

    /// <summary>The precision at a place in the Precision list, as the scale stores it.</summary>
    private static double PrecisionAt(int index) => FeetInches ? Fractions[index] : index;

    /// <summary>Fills Precision for the default scale's system, the stored precision picked, or
    /// the usual one (1/16", 0.00) when it has none in this system.</summary>
    private void FillPrecision()
    {
        // The flag is saved and restored rather than cleared. Clearing the items and setting
        // SelectedIndex raise SelectedIndexChanged, and the Precision handler must not store
        // those.
        bool was = _loading;
        _loading = true;
        _precision.Items.Clear();
        _precision.Items.AddRange(FeetInches
            ? [.. Fractions.Select(n => $"1/{n}\"")]
            : ["0", "0.0", "0.00", "0.000", "0.0000"]);
        var stored = AppSettings.DefaultPrecision;
        // In decimal mode the stored value is truncated to a place count, so 2 selects "0.00". In
        // fraction mode it must match a denominator exactly.
        var index = FeetInches ? Array.IndexOf(Fractions, (int)stored) : (int)stored;
        // A value outside the list falls back to 1/16" (index 3) or 0.00 (index 2). For example,
        // stored 16 under a decimal scale is out of range and gives 0.00.
        _precision.SelectedIndex = index >= 0 && index < _precision.Items.Count ? index : FeetInches ? 3 : 2;
        _loading = was;
    }

    private void CommitAuthor()
    {
        // Modified marks edits by the user. Clearing it first means a second Leave, Enter or close
        // stores nothing more.
        if (!_author.Modified) return;
        _author.Modified = false;
        AppSettings.AuthorName = _author.Text.Trim();
    }

    // ——— Tools —————————————————————

    private Control BuildTools()
    {
        // Row 0 holds the intro, row 1 the list and the style box taking the remaining height, and
        // row 2 the status line.
        var pane = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Margin = Padding.Empty };
        pane.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        pane.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pane.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pane.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        pane.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var intro = new Label
        {
            Text = "The style a new markup drawn with the tool starts with, as JSON. Empty: the tool's own look.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(560), 0),
            Margin = new Padding(3, 3, 3, LogicalToDeviceUnits(8)),
        };
        foreach (var tool in _tools) _toolList.Items.Add(tool.Title);
        _toolList.Dock = _styleBox.Dock = DockStyle.Fill;
        _styleStatus.Margin = new Padding(3, LogicalToDeviceUnits(6), 3, 3);
        _styleStatus.MaximumSize = new Size(LogicalToDeviceUnits(560), 0);
        pane.Controls.Add(intro, 0, 0);
        pane.SetColumnSpan(intro, 2);
        pane.Controls.Add(_toolList, 0, 1);
        pane.Controls.Add(_styleBox, 1, 1);
        pane.Controls.Add(_styleStatus, 0, 2);
        pane.SetColumnSpan(_styleStatus, 2);

        _toolList.SelectedIndexChanged += (_, _) => ShowStyle();
        // Typing only validates and updates the status line. Saving waits for Leave, a tool switch
        // or the close.
        _styleBox.TextChanged += (_, _) => { if (!_loading) CheckStyle(); };
        _styleBox.Leave += (_, _) => CommitStyle();
        // Selecting the first row runs ShowStyle. Nothing is committed yet, because _styleTool is
        // still null.
        if (_tools.Count > 0) _toolList.SelectedIndex = 0;
        return pane;
    }

    /// <summary>
    /// Name of the tool whose style the box holds; null when no tool is selected.
    /// </summary>
    private string? _styleTool;

    /// <summary>Shows the chosen tool's stored default, after keeping the one being left.</summary>
    private void ShowStyle()
    {
        // Must run before _styleTool changes, so edits are saved under the tool they were typed
        // for.
        CommitStyle();
        _styleTool = _toolList.SelectedIndex >= 0 ? _tools[_toolList.SelectedIndex].Name : null;
        // Loading keeps TextChanged from validating the replaced text twice. Clearing Modified
        // means switching tools without typing saves nothing.
        _loading = true;
        _styleBox.Text = _styleTool is null ? "" : Indented(AppSettings.ToolDefault(_styleTool));
        _styleBox.Modified = false;
        _loading = false;
        CheckStyle();
    }

    /// <summary>Says what is wrong with the style as typed, or where it stands.</summary>
    private void CheckStyle()
    {
        // Validate returns null for acceptable text. The parsed style is not needed here.
        var problem = Styles.Validate(_styleBox.Text, out _);
        _styleStatus.ForeColor = problem is null ? Chrome.TextMuted : Chrome.Text;
        // The status line shows, in order of priority: the problem, the notice of a locked
        // standard, the empty-style note, or nothing.
        _styleStatus.Text = problem
            ?? (Standards.IsLocked(StandardItem.ToolStyles) ? Standards.LockTip + ": its locked fields keep the standard's values."
                : _styleBox.Text.Trim().Length == 0 ? "No default: the tool draws with its own look." : "");
    }

    /// <summary>Saves the typed style as the tool's default once it validates; a style that does
    /// not stays in the box, unsaved, with what is wrong under it.</summary>
    private void CommitStyle()
    {
        if (_styleTool is null || !_styleBox.Modified) return;
        // On invalid text nothing is stored and Modified stays set, so the next Leave or switch
        // tries again.
        if (Styles.Validate(_styleBox.Text, out var style) is not null)
        {
            SystemSounds.Beep.Play();
            return;
        }
        _styleBox.Modified = false;
        AppSettings.SetToolStyle(_styleTool, style);
        // The box is rewritten below, which is not possible once it is disposed.
        if (_styleBox.IsDisposed) return;
        // What was kept: a firm standard's locked fields read the firm's values.
        _loading = true;
        // The box is reloaded from what was stored, so the user sees any locked fields replaced by
        // the standard's values.
        _styleBox.Text = Indented(AppSettings.ToolDefault(_styleTool));
        _styleBox.Modified = false;
        _loading = false;
        CheckStyle();
    }

    /// <summary>A stored style laid out one field a line for editing; text that does not parse as it is.</summary>
    private static string Indented(string json)
    {
        // An empty stored style shows an empty box, meaning the tool uses its own look.
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            // Each "\n" in the indented text becomes Environment.NewLine. A parse result of null
            // falls back to the stored text.
            return JsonNode.Parse(json)?.ToJsonString(new JsonSerializerOptions { WriteIndented = true })
                .Replace("\n", Environment.NewLine) ?? json;
        }
        catch (JsonException)
        {
            // Text that does not parse as JSON is shown exactly as stored.
            return json;
        }
    }

    // ——— Panes and Find ———————————————

    private void ShowPane(SettingsPane pane)
    {
        // A pane that was not built, such as ConnectedAccounts when cloud features are hidden, is
        // ignored.
        if (!_panes.TryGetValue(pane, out var page)) return;
        // Layout is suspended so hiding and showing all the pages costs one layout pass.
        SuspendLayout();
        foreach (var (other, p) in _panes) p.Visible = other == pane;
        ResumeLayout(true);
        // The chosen tool in sight, whatever the list's scroll was while the pane was hidden.
        if (pane == SettingsPane.Tools && _toolList.SelectedIndex >= 0 && _toolList.TopIndex > _toolList.SelectedIndex)
            _toolList.TopIndex = _toolList.SelectedIndex;
        // Keeps the buttons in step when Find opens a pane. If this button was not yet checked, it
        // calls ShowPane once more; the inner call finds it already checked and raises nothing.
        _paneButtons[pane].Checked = true;
    }

    /// <summary>Opens <paramref name="entry"/>'s pane and highlights the setting that the
    /// catalogue's names find among the pane's captions, moving the focus to its field.</summary>
    private void Find(SettingEntry entry)
    {
        if (!_panes.TryGetValue(entry.Pane, out var page)) return;
        ShowPane(entry.Pane);
        Unlight();
        // Candidates are visible labels and buttons, including check boxes, but not controls
        // inside a text box.
        var captions = A11y.Descendants(page)
            .Where(c => c is Label or ButtonBase && c.Visible && c.Parent is not TextBoxBase)
            .Select(c => (view: c, text: c.Text));
        if (SettingsCatalog.Pick(entry, captions) is not { } found) return;

        var field = FieldOf(found);
        // The caption is scrolled to last, so when the two cannot both fit, the caption is the one
        // left in view.
        page.ScrollControlIntoView(field);
        page.ScrollControlIntoView(found);
        // Distinct matters for check boxes, where caption and field are the same control. A second
        // entry would record the tint as the colour to restore.
        foreach (var c in new[] { found, field }.Distinct())
        {
            _lit.Add((c, c.BackColor));
            c.BackColor = Chrome.AccentTint;
        }
        // A composite field, such as the autosave row's panel, cannot take focus itself, so its
        // first focusable child gets it instead.
        if (field.CanFocus) field.Focus();
        else if (field.Controls.Cast<Control>().FirstOrDefault(c => c.CanFocus) is { } inner) inner.Focus();
        // Restarting gives a second Find the full highlight time.
        _highlight.Stop();
        _highlight.Start();
    }

    /// <summary>The field a caption names: the control beside it on its row, or the caption
    /// itself when it is a check box or a button.</summary>
    private static Control FieldOf(Control caption)
    {
        // Only a Label placed in a grid has a field beside it; anything else is its own field.
        if (caption is not Label || caption.Parent is not TableLayoutPanel grid) return caption;
        var at = grid.GetPositionFromControl(caption);
        // The field is the control in the next column of the same row. For a caption at (0, 4),
        // that is whatever sits at (1, 4), or the caption itself if that cell is empty.
        return at.Column >= 0 && grid.GetControlFromPosition(at.Column + 1, at.Row) is { } field ? field : caption;
    }

    private void Unlight()
    {
        _highlight.Stop();
        foreach (var (control, back) in _lit)
            if (!control.IsDisposed) control.BackColor = back;
        _lit.Clear();
    }

    // ——— Showing the settings ——————————

    private void OnSettingsChanged()
    {
        if (IsDisposed) return;
        // A settings event may be raised on another thread, so the refill is posted to the
        // window's thread.
        if (InvokeRequired) BeginInvoke(Fill);
        else Fill();
    }

    /// <summary>Shows the stored settings in the window's own rows; a name being typed is left alone.</summary>
    private void Fill()
    {
        if (IsDisposed) return;
        _loading = true;
        try
        {
            _appearance.SelectedIndex = AppearanceChoice.IndexOf(AppSettings.Theme);
            // A name the user is typing in the focused box is kept, so a change made elsewhere
            // does not overwrite it.
            if (!(_author.Focused && _author.Modified))
            {
                _author.Text = AppSettings.AuthorName;
                _author.Modified = false;
            }
            // An unknown scale falls back to preset 2, the same fallback FeetInches uses, and
            // Math.Max turns a missing preset into index 0.
            _scale.SelectedIndex = Math.Max(0, Measure.Presets.ToList().IndexOf(
                Measure.FindPreset(AppSettings.DefaultScale) ?? Measure.Presets[2]));
            _autosave.Value = Math.Min(_autosave.Maximum, AppSettings.AutosaveMinutes);
            _rightColumn.SelectedIndex = RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder) ? 0 : 1;
            _panelRows.SelectedIndex = RightColumnRules.IsCompact(AppSettings.RowPitch) ? 1 : 0;
            _wheel.SelectedIndex = WheelRules.IndexOf(AppSettings.WheelMode);
            _reopen.Checked = AppSettings.ReopenDocuments;
            _tabs.Checked = AppSettings.OpenInTabs;
            _spelling.Checked = AppSettings.CheckSpelling;
            _updates.Checked = AppSettings.AutoCheckUpdates;
            _usage.Checked = AppSettings.ShareUsageStatistics;
            _touch.SelectedIndex = TouchRules.IndexOf(AppSettings.TouchPlacing);
            _touchPen.Checked = AppSettings.TouchLoupePen;
            _showTips.Checked = AppSettings.ShowTips;
        }
        finally
        {
            _loading = false;
        }
        // Called after _loading is cleared, because FillPrecision manages the flag itself and
        // rebuilds Precision for the scale just shown.
        FillPrecision();
    }
}
