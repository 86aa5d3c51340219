/*
 * Hosts the profile library window and the Settings window's profile readouts. ProfilesManagerForm
 * is kept as one shared instance. ShowShared creates it when it is absent or disposed, points it
 * at the current main form, reloads it and brings it forward. Closing the window clears that
 * instance and unsubscribes from AppSettings.Changed. Each action reads the selected entry and
 * calls ProfileService, or the main form for Set Active. IO failures are reported in an alert, and
 * the list is then reloaded, which rebuilds the rows and restores the selection.
 * ProfileSettingsRows adds readout rows with Choose and Clear buttons to a caller's grid and
 * refreshes them on settings changes until the grid is disposed.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using Microsoft.VisualBasic.FileIO;

namespace Allelin;

/// <summary>The File ▸ Profiles window: the local library, its actions and the active profile's
/// Standards. One window per process.</summary>
internal sealed class ProfilesManagerForm : SheetForm
{
    /// <summary>
    /// Cleared in FormClosed, so the next ShowShared builds a fresh window.
    /// </summary>
    private static ProfilesManagerForm? _shared;

    /// <summary>The window for File ▸ Profiles: brought to the front when it is open.</summary>
    public static void ShowShared(MainForm owner)
    {
        if (_shared == null || _shared.IsDisposed) _shared = new ProfilesManagerForm(owner);
        // Reassigned on every call, so the actions and the Standards section, which reads the
        // owner through a lambda, use the latest main form.
        _shared._owner = owner;
        _shared.Reload();
        // Show is modeless, so the main window stays usable while this window is open.
        if (!_shared.Visible) _shared.Show(owner);
        _shared.Activate();
    }

    private MainForm _owner;
    private readonly StandardsSection _standards;
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false,
        MultiSelect = false, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
    };
    private readonly Label _status = new()
    {
        AutoSize = false, AutoEllipsis = true, ForeColor = Chrome.TextMuted, Dock = DockStyle.Bottom,
    };
    private readonly Button _new = new() { Text = "New from Current…", AutoSize = true };
    private readonly Button _duplicate = new() { Text = "Duplicate", AutoSize = true };
    private readonly Button _rename = new() { Text = "Rename…", AutoSize = true };
    private readonly Button _delete = new() { Text = "Delete", AutoSize = true };
    private readonly Button _setActive = new() { Text = "Set Active", AutoSize = true };
    private readonly Button _reveal = new() { Text = ProfileText.RevealTitle(true), AutoSize = true };
    private List<ProfileEntry> _entries = [];
    private readonly ToolTip _tips = new ThemedToolTip() { ShowAlways = true };

    private ProfilesManagerForm(MainForm owner)
    {
        _owner = owner;
        Text = "Profiles";
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9);
        ClientSize = new Size(LogicalToDeviceUnits(760), LogicalToDeviceUnits(720));
        MinimumSize = SizeFromClientSize(new Size(LogicalToDeviceUnits(720), LogicalToDeviceUnits(600)));
        // The owner is passed as a lambda rather than as a value, so a later reassignment of
        // _owner is seen.
        _standards = new StandardsSection(() => _owner) { Dock = DockStyle.Bottom };
        Padding = new Padding(LogicalToDeviceUnits(14));
        // This unlabeled narrow column holds the check mark for the active profile.
        _list.Columns.Add("", LogicalToDeviceUnits(24), HorizontalAlignment.Center);
        _list.Columns.Add("Profile", LogicalToDeviceUnits(170));
        _list.Columns.Add("Firm", LogicalToDeviceUnits(140));
        _list.Columns.Add("Modified", LogicalToDeviceUnits(150));
        _list.AccessibleName = "Profiles";
        // A selection change updates the buttons and shows the Standards for the selected path, or
        // for null when nothing is selected.
        _list.SelectedIndexChanged += (_, _) =>
        {
            UpdateButtons();
            _standards.ShowProfile(Selected?.Path);
        };
        _list.DoubleClick += (_, _) => SetActive();
        Disposed += (_, _) => _tips.Dispose();
        _new.Click += (_, _) => NewFromCurrent();
        _duplicate.Click += (_, _) => Duplicate();
        _rename.Click += (_, _) => Rename();
        _delete.Click += (_, _) => Delete();
        _setActive.Click += (_, _) => SetActive();
        _reveal.Click += (_, _) => Reveal();
        var actions = new FlowLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Bottom, WrapContents = true,
            Padding = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(4)),
        };
        actions.Controls.AddRange([_new, _duplicate, _rename, _delete, _setActive, _reveal]);
        _status.Height = LogicalToDeviceUnits(20);
        // Docked controls added later claim their edge first. So the status line is bottom-most,
        // the Standards section sits above it, the actions sit above that, and the list fills what
        // is left.
        Controls.Add(_list);
        Controls.Add(actions);
        Controls.Add(_standards);
        Controls.Add(_status);
        // KeyPreview lets Escape close the window even while the list has focus.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); }
        };
        // AppSettings.Changed is static, so the handler is removed in FormClosed to stop it from
        // keeping a closed form alive.
        AppSettings.Changed += OnSettingsChanged;
        FormClosed += (_, _) =>
        {
            AppSettings.Changed -= OnSettingsChanged;
            if (_shared == this) _shared = null;
        };
    }

    /// <summary>
    /// Changed may be raised off the UI thread. BeginInvoke moves Reload onto the UI thread, and
    /// the IsDisposed check skips a form that is already gone.
    /// </summary>
    private void OnSettingsChanged()
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(Reload);
        else Reload();
    }

    private static ProfileService Service => ProfileService.Default;

    /// <summary>
    /// The bounds check guards against the list rows and _entries being out of step.
    /// </summary>
    private ProfileEntry? Selected =>
        _list.SelectedIndices.Count > 0 && _list.SelectedIndices[0] < _entries.Count
            ? _entries[_list.SelectedIndices[0]] : null;

    private void Reload()
    {
        // The selection is remembered by name before the rebuild. If that profile has been
        // deleted, FindIndex returns -1 and nothing is selected. With no prior selection, the
        // active profile is selected.
        var keep = Selected?.Name;
        _entries = Service.Library.Entries();
        var active = AppSettings.ActiveProfile;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var entry in _entries)
        {
            var item = new ListViewItem(entry.Name == active ? "✓" : "");
            item.SubItems.Add(entry.Name);
            item.SubItems.Add(entry.Firm);
            item.SubItems.Add(entry.Modified.ToString("g", CultureInfo.CurrentCulture));
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        var selectIndex = _entries.FindIndex(e => e.Name == (keep ?? active));
        if (selectIndex >= 0) _list.Items[selectIndex].Selected = true;
        _status.Text = ProfileText.ManagerStatus(AppSettings.ActiveProfile, AppSettings.ProfileFirm,
            AppSettings.FirmProfilePath, Service.Library.Directory);
        // The buttons and Standards are refreshed directly for the rebuilt list instead of waiting
        // for selection events.
        UpdateButtons();
        _standards.ShowProfile(Selected?.Path);
    }

    /// <summary>
    /// Without Pro, every button except Reveal is disabled. With Pro, New is always enabled, and
    /// Duplicate, Rename, Delete and Set Active also need a selection.
    /// </summary>
    private void UpdateButtons()
    {
        var one = Selected != null;
        var pro = Edition.IsPro;
        _new.Enabled = pro;
        foreach (var button in new[] { _duplicate, _rename, _delete, _setActive }) button.Enabled = pro && one;
        _reveal.Enabled = true; // the library can always be opened, even with no profiles
        // When ProChrome returns null, the fallback text or null is passed on; SetToolTip with
        // null leaves the button without a tip.
        _tips.SetToolTip(_new, ProChrome(false) ?? "Save your current tool sets, columns and settings as a profile");
        _tips.SetToolTip(_setActive, ProChrome(true) ?? "Apply this profile (your current setup is kept as Previous Settings)");
        foreach (var button in new[] { _duplicate, _rename, _delete })
            _tips.SetToolTip(button, ProChrome(true));

        // Returns the purchase text without Pro, "Select a profile" when an action needs a
        // selection and none exists, and null otherwise.
        string? ProChrome(bool needsOne) => !pro
            ? "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings."
            : needsOne && !one ? "Select a profile" : null;
    }

    private void NewFromCurrent()
    {
        var service = Service;
        // The suggested name comes from the export name, made unique within the library.
        var suggest = service.Library.UniqueName(service.ExportName());
        var name = InputDialog.Ask(this, "Save the current setup as a profile", "Name:", suggest)?.Trim();
        // A cancelled or blank input becomes null or empty here, and nothing is saved.
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            // Columns come from the main form's document unless that form has been disposed, in
            // which case null is passed.
            service.NewFromCurrent(name,
                _owner.IsDisposed ? null : _owner.DocumentProfileColumns());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Fail("Couldn't export the profile", ex.Message); }
        // Reloads after both success and failure.
        Reload();
    }

    private void Duplicate()
    {
        if (Selected is not { } entry) return;
        try
        {
            // A null result from Duplicate only beeps, with no message.
            if (Service.Library.Duplicate(entry) == null) System.Media.SystemSounds.Beep.Play();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { Fail("Couldn't read the profile", ex.Message); }
        Reload();
    }

    private void Rename()
    {
        if (Selected is not { } entry) return;
        var name = InputDialog.Ask(this, ProfileText.RenamePrompt(entry.Name), "Name:", entry.Name)?.Trim();
        // A blank name or an unchanged name does nothing. A false result from Rename only beeps.
        if (string.IsNullOrEmpty(name) || name == entry.Name) return;
        try
        {
            if (!Service.Rename(entry, name)) System.Media.SystemSounds.Beep.Play();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { Fail("Couldn't read the profile", ex.Message); }
        Reload();
    }

    private void Delete()
    {
        if (Selected is not { } entry) return;
        // Button2 makes Cancel the default, so pressing Enter does not delete.
        if (Alert.Show(this, ProfileText.DeleteTitle(entry.Name) + "\n\n" + ProfileText.DeleteBody(true),
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        try
        {
            // The service is given a callback that sends the file to the Recycle Bin, showing only
            // error dialogs.
            Service.Delete(entry, path => FileSystem.DeleteFile(
                path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Fail(ProfileText.DeleteTitle(entry.Name), ex.Message); }
        Reload();
    }

    private void SetActive()
    {
        // Double-click also reaches this method and is not blocked by the disabled button, so the
        // Pro check is repeated here.
        if (!Edition.IsPro || Selected is not { } entry) return;
        // The main form applies the profile; Reload then moves the check mark to it.
        _owner.ChooseProfile(entry.Name, entry.Path);
        Reload();
    }

    private void Reveal()
    {
        try
        {
            // If the selected file exists, Explorer opens with that file selected. Otherwise the
            // library folder is created if needed and opened through the shell.
            if (Selected is { } entry && File.Exists(entry.Path))
                Process.Start("explorer.exe", $"/select,\"{entry.Path}\"");
            else
            {
                Directory.CreateDirectory(Service.Library.Directory);
                Process.Start(new ProcessStartInfo(Service.Library.Directory) { UseShellExecute = true });
            }
        }
        catch (Exception ex) when (ex is IOException or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
        { /* best effort */ }
    }

    private void Fail(string title, string message) =>
        Alert.Show(this, $"{title}\n\n{message}", Edition.DisplayName);
}

/// <summary>The Settings window's Profile and Firm profile readouts.</summary>
internal static class ProfileSettingsRows
{
    /// <summary>
    /// Appends four cells to the caller's grid: a "Profile:" label, the active-profile readout, a
    /// "Firm profile:" label and the path row with its buttons.
    /// </summary>
    public static void Add(TableLayoutPanel grid)
    {
        var active = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 3),
            MaximumSize = Units.Size(260, 0) };
        // The path label has a fixed size with an ellipsis; its tooltip, set in Refresh, carries
        // the full path.
        var path = new Label { AutoSize = false, AutoEllipsis = true,
            Width = Units.X(150), Height = Units.X(20), TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(3, 6, 3, 3) };
        var clear = new Button { Text = "Clear", AutoSize = true };
        var tips = new ThemedToolTip();
        var choose = new Button { Text = "Choose…", AutoSize = true };
        tips.SetToolTip(choose, "A profile on a shared drive: JalneTro reads it again at launch whenever it has changed");
        var pathRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = default };
        pathRow.Controls.AddRange([path, choose, clear]);
        choose.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Choose the firm's profile on the shared drive. It is applied now and again whenever it changes.",
                Filter = "JalneTro profiles (*.allelin-profile.json)|*.allelin-profile.json|JSON files (*.json)|*.json",
            };
            if (dialog.ShowDialog(grid.FindForm()) != DialogResult.OK) return;
            // Only the Unreadable outcome shows an alert; every other outcome just refreshes the
            // readouts.
            var result = ProfileService.Default.UseFirmProfile(dialog.FileName);
            if (result.Outcome == FirmOutcome.Unreadable)
                Alert.Show(grid.FindForm()!, result.Text, "Couldn't read the firm profile");
            Refresh();
        };
        clear.Click += (_, _) =>
        {
            ProfileService.Default.ClearFirmProfile();
            Refresh();
        };
        // Refresh stays subscribed until the grid is disposed, and it also returns early once the
        // readout label is disposed.
        AppSettings.Changed += Refresh;
        grid.Disposed += (_, _) =>
        {
            AppSettings.Changed -= Refresh;
            tips.Dispose();
        };
        grid.Controls.Add(new Label { Text = "Profile:", AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(active);
        grid.Controls.Add(new Label { Text = "Firm profile:", AutoSize = true, Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 12, 3) });
        grid.Controls.Add(pathRow);
        void Refresh()
        {
            if (active.IsDisposed) return;
            // When Description returns null, the readout falls back to pointing at File ▸
            // Profiles.
            active.Text = ProfileText.Description(AppSettings.ActiveProfile, AppSettings.ProfileFirm)
                ?? "None (File ▸ Profiles)";
            path.Text = ProfileText.FirmPathText(AppSettings.FirmProfilePath, "", false);
            active.ForeColor = ProfileText.ReadoutMuted(ProfileText.Description(
                AppSettings.ActiveProfile, AppSettings.ProfileFirm)) ? Chrome.TextMuted : Chrome.Text;
            path.ForeColor = ProfileText.ReadoutMuted(AppSettings.FirmProfilePath) ? Chrome.TextMuted : Chrome.Text;
            // Clear is enabled only when the firm path readout is not muted.
            clear.Enabled = !ProfileText.ReadoutMuted(AppSettings.FirmProfilePath);
            tips.SetToolTip(clear, ProfileText.ClearTip(AppSettings.FirmProfilePath));
            tips.SetToolTip(path, AppSettings.FirmProfilePath);
        }
        // Fills the readouts once at build time, before any settings change arrives.
        Refresh();
    }
}
