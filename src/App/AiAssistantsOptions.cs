/*
 * Builds the options pane for AI assistants and keeps it in step with the stored settings in both
 * directions. Build lays out a two-column grid of labelled rows and wires each control's change
 * event to write straight into AppSettings. It also subscribes Refresh to the AppSettings,
 * Standards and Edition change events until the owner form closes. Refresh reads the combined view
 * from McpApp.Settings and pushes it into the controls under the _loading flag, so its own writes
 * are not taken as user edits. Adding or removing a folder writes to AppSettings, and the list box
 * takes up the change through Refresh.
 */
using System.Media;

namespace Allelin;

/// <summary>The AI assistants options pane: whether assistants may connect, what they may see and change, the folders they may read, and the lines that connect them.</summary>
internal sealed class AiAssistantsOptions
{
    /// <summary>
    /// Disposed in the owner's FormClosed handler set up in Build.
    /// </summary>
    private readonly ToolTip _tips = new ThemedToolTip();
    /// <summary>
    /// The selected index maps by position to McpSettingsRules.Modes, and the items come from
    /// ModeTitles, so the two lists must stay in the same order.
    /// </summary>
    private readonly ComboBox _mode = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = Units.X(230),
        AccessibleName = "AI assistants",
        AccessibleDescription = "Off, Read only, or Read and propose changes",
    };
    private readonly CheckBox _pictures = new CheckBox
    {
        Text = "Let assistants see sheet pictures",
        AutoSize = true,
    };
    private readonly ComboBox _changes = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = Units.X(230),
        AccessibleName = "Changes from assistants",
        AccessibleDescription = "Ask each time, or collect an assistant's markups in a draft you review and accept",
    };
    /// <summary>
    /// Several folders can be selected, so Remove can drop them in one go.
    /// </summary>
    private readonly ListBox _folders = new ListBox
    {
        IntegralHeight = false,
        SelectionMode = SelectionMode.MultiExtended,
        Width = Units.X(300),
        Height = Units.X(90),
        AccessibleName = "Folders",
        AccessibleDescription = "Folders of PDFs assistants may read",
    };
    private readonly Button _add = new Button
    {
        Text = "Add…",
        AutoSize = true,
        AccessibleName = "Add folder",
    };
    private readonly Button _remove = new Button
    {
        Text = "Remove",
        AutoSize = true,
        AccessibleName = "Remove folder",
    };
    private readonly Button _setup = new Button
    {
        Text = "Copy Setup…",
        AutoSize = true,
        AccessibleName = "Copy Setup",
    };
    private readonly Label _status = new Label
    {
        AutoSize = true,
        ForeColor = Chrome.TextMuted,
    };
    /// <summary>
    /// The folder list last shown. Refresh compares against it so the list box is refilled only
    /// when the folders really change. RemoveFolders also maps the list box's selected indices back
    /// into it.
    /// </summary>
    private IReadOnlyList<string> _list = Array.Empty<string>();

    /// <summary>
    /// True while Refresh is writing into the controls; every change handler checks it so those
    /// writes are not saved back as user choices.
    /// </summary>
    private bool _loading;

    public Control Build(Form owner)
    {
        int fieldWidth = owner.LogicalToDeviceUnits(300);
        var grid = new TableLayoutPanel { ColumnCount = 2 };
        grid.AutoSize = true;
        grid.AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _mode.Items.AddRange([.. McpSettingsRules.ModeTitles]);

        int wrap = owner.LogicalToDeviceUnits(420);

        grid.Controls.Add(new Label
        {
            Text = "Assistants such as Claude can read the documents you have open. Nothing leaves this computer unless you connect an assistant that runs elsewhere.",
            AutoSize = true,
            MaximumSize = new Size(wrap, 0),
            Margin = new Padding(3, 3, 3, 8),
        });
        // Controls[^1] is the intro label just added; spanning both columns lets it run across the
        // label column too.
        grid.SetColumnSpan(grid.Controls[^1], 2);

        Row(grid, "Assistants:", _mode);
        Row(grid, "", _pictures);
        _pictures.Margin = new Padding(3, 5, 3, 5);

        _changes.Items.AddRange([.. McpSettingsRules.ChangesTitles]);
        Row(grid, "Changes:", _changes);

        var arrows = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            Margin = Padding.Empty,
        };
        arrows.Controls.AddRange([_add, _remove]);

        var folders = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        folders.Controls.AddRange([
            _folders,
            arrows,
            new Label
            {
                Text = "Assistants can also read the PDFs in these folders, besides the documents and sets open in windows.",
                AutoSize = true,
                MaximumSize = new Size(fieldWidth, 0),
                ForeColor = Chrome.TextMuted,
                Margin = new Padding(3, 3, 3, 3),
            },
        ]);
        // _folders sits inside the folders panel rather than going through Row, so its margin is
        // set here.
        _folders.Margin = new Padding(3, 5, 3, 3);
        Row(grid, "Folders:", folders);

        Row(grid, "Connect:", _setup);
        _setup.Margin = new Padding(3, 5, 3, 5);
        _tips.SetToolTip(_setup, "The lines that connect Claude Code, VS Code and other assistants");
        _status.MaximumSize = new Size(fieldWidth + owner.LogicalToDeviceUnits(100), 0);

        // An empty label fills the label column, so _status lands in the second column of its own
        // row.
        grid.Controls.Add(new Label());
        grid.Controls.Add(_status);

        _mode.SelectedIndexChanged += (_, _) =>
        {
            if (_loading || _mode.SelectedIndex < 0) return;
            // The old mode is kept so CountModeChange can tell whether assistants were switched on
            // or off.
            string was = AppSettings.AiAssistants;
            AppSettings.AiAssistants = McpSettingsRules.Modes[_mode.SelectedIndex];
            CountModeChange(was, AppSettings.AiAssistants);
        };

        _pictures.CheckedChanged += (_, _) =>
        {
            if (!_loading) AppSettings.AiAssistantsPictures = _pictures.Checked;
        };

        _changes.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading && _changes.SelectedIndex >= 0)
                AppSettings.AiAssistantsChanges = McpSettingsRules.ChangesValues[_changes.SelectedIndex];
        };

        // Only Remove's enabled state depends on the selection, and Refresh recomputes it.
        _folders.SelectedIndexChanged += (_, _) => Refresh();

        _add.Click += (_, _) => AddFolders(owner);

        _remove.Click += (_, _) => RemoveFolders();

        _setup.Click += (_, _) => CopySetupForm.ShowFor(owner);

        // These settings can change elsewhere while the pane is open; show them again when they do.
        AppSettings.Changed += Refresh;
        Standards.Changed += Refresh;
        Edition.Changed += Refresh;
        // The three change events outlive this form, so the handlers come off when it closes;
        // otherwise they would keep the pane reachable and go on calling Refresh.
        owner.FormClosed += (_, _) =>
        {
            AppSettings.Changed -= Refresh;
            Standards.Changed -= Refresh;
            Edition.Changed -= Refresh;
            _tips.Dispose();
        };

        // The first load also runs under _loading, so setting the initial selections writes
        // nothing back.
        Refresh();
        return grid;
    }

    private static void Row(TableLayoutPanel grid, string label, Control control)
    {
        // The grid has two columns and fills them in order, so each call makes one row. The
        // label's top margin of 8 lines its text up with the control's top margin of 5.
        grid.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Margin = new Padding(3, 8, 12, 3),
        });
        // The folder list and the folders panel keep their own margins; the panel's is set to
        // empty.
        if (control is not (ListBox or FlowLayoutPanel))
            control.Margin = new Padding(3, 5, 3, 5);
        grid.Controls.Add(control);
    }

    /// Shows the current settings, whichever part of the app changed them.
    private void Refresh()
    {
        if (_mode.IsDisposed) return;
        // A change event can fire on another thread. BeginInvoke posts Refresh to the UI thread
        // and returns at once.
        if (_mode.InvokeRequired) { _mode.BeginInvoke(Refresh); return; }

        _loading = true;
        try
        {
            McpSettingsView settings = McpApp.Settings;
            // IndexOf gives -1 for a mode not in Modes; Math.Max turns that into 0, the first
            // entry.
            _mode.SelectedIndex = Math.Max(0, McpSettingsRules.Modes.ToList().IndexOf(settings.Mode));
            _pictures.Checked = settings.Pictures;
            _changes.SelectedIndex = settings.ChangesToDraft ? 1 : 0;

            // Refilling the items clears the user's selection. Comparing first keeps the selection
            // through refreshes caused by other settings.
            bool foldersChanged = !_list.SequenceEqual(settings.Folders);
            _list = settings.Folders;
            if (foldersChanged)
            {
                _folders.Items.Clear();
                foreach (string s in _list) _folders.Items.Add(s);
            }

            bool pro = Edition.IsPro;
            bool locked = McpSettingsView.IsLocked;
            // A missing licence is reported ahead of a lock, and only one reason is shown.
            string? why = !pro ? "AI assistants work with a licence or during the trial"
                : locked ? Standards.LockTip
                : null;
            bool editable = pro && !locked;
            _mode.Enabled = _pictures.Enabled = _folders.Enabled = _add.Enabled = editable;
            // Remove also needs at least one folder selected.
            _remove.Enabled = editable && _folders.SelectedIndices.Count > 0;
            // Copy Setup needs only the licence, so it stays usable when the standard locks the
            // other settings.
            _setup.Enabled = pro;
            _tips.SetToolTip(_mode, why ?? "Off: no assistant can connect. Read only: assistants read documents, sheets and markups. Read and propose changes: they may also suggest markups for you to accept.");
            _tips.SetToolTip(_pictures, why ?? "Assistants may look at pictures of the sheets, not only their text and markups");
            // The draft choice only applies when the mode is "write".
            _changes.Enabled = editable && settings.Mode == "write";
            _tips.SetToolTip(_changes, why ?? (settings.Mode == "write"
                ? "Ask each time: every change shows the approval dialog. Collect in a draft: the dialog starts ticked to collect an assistant's markups in a draft; nothing more is asked until you Accept All or Discard."
                : "Choose Read and propose changes first"));
            _tips.SetToolTip(_add, why ?? "Add a folder of PDFs assistants may read");
            _tips.SetToolTip(_remove, why ?? (_remove.Enabled ? "Remove the selected folders from the list" : "Select a folder to remove"));

            // The buttons and the checkbox take the reason as their accessible description while
            // disabled. The combo boxes and the list keep their own descriptions, except that a
            // disabled _mode takes the reason instead.
            Control[] responding = [_mode, _pictures, _folders, _add, _remove, _setup];
            foreach (Control control in responding)
                if (control is not (ComboBox or ListBox))
                    control.AccessibleDescription = control.Enabled ? null : why;
            if (!_mode.Enabled)
                _mode.AccessibleDescription = why;

            // First match wins: no licence, then locked, then off. Otherwise the text is empty and
            // the label is hidden.
            _status.Text = !pro
                ? "AI assistants work with a licence or during the trial."
                : locked
                    ? Standards.LockTip + ": these settings come from the firm standard."
                    : settings.Mode == "off"
                        ? "Off: assistants can't connect until you choose Read only."
                        : "";
            _status.Visible = _status.Text.Length > 0;
        }
        finally
        {
            _loading = false;
        }
    }

    private void AddFolders(IWin32Window owner)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose a folder of PDFs that assistants may read.",
            UseDescriptionForTitle = true,
        };
        // A cancelled dialog or an empty path leaves the settings untouched.
        if (dialog.ShowDialog(owner) != DialogResult.OK || dialog.SelectedPath.Length == 0) return;

        var paths = AppSettings.AiAssistantsFolders.ToList();
        var folder = McpScope.Resolved(dialog.SelectedPath);
        // The path is resolved and then compared with SetPaths.Comparer, so the same folder chosen
        // twice is stored once.
        if (!paths.Contains(folder, SetPaths.Comparer)) paths.Add(folder);
        AppSettings.SetAiAssistantsFolders(paths);
    }

    private void RemoveFolders()
    {
        var gone = _folders.SelectedIndices.Cast<int>().ToHashSet();
        if (gone.Count == 0) { SystemSounds.Beep.Play(); return; }

        // The indices refer to _list, because the list box was filled from _list in order. Where
        // keeps every folder whose index was not selected.
        AppSettings.SetAiAssistantsFolders(_list.Where((_, i) => !gone.Contains(i)));
    }

    private static void CountModeChange(string was, string now)
    {
        // Only moves into or out of "off" are counted; changing from read to write sends nothing.
        // For example, off to write sends ai_assistants_enabled with mode "write".
        if (was == "off" && now != "off")
            Telemetry.Capture("ai_assistants_enabled", new() { ["mode"] = now });
        else if (was != "off" && now == "off")
            Telemetry.Capture("ai_assistants_disabled", null);
    }

}
