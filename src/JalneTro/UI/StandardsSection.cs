/*
 * Shows one profile file's standards in a three-column grid (name, value summary, lock) and offers
 * buttons to edit, capture, remove and apply them. ShowProfile reads the file and calls Fill,
 * which rebuilds the grid together with the parallel _rows list, so a grid row index also indexes
 * _rows. Every change goes through Save, which writes the profile and then reads the file again
 * through ShowProfile, so the grid is rebuilt from the saved file. The _filling flag keeps the
 * lock handler quiet while Fill adds rows.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Standards group of a selected profile's Properties page: a table of what it gives a seat — one
/// row a tool, one a colour, one a list, one the default scale — and the buttons that act on it.</summary>
internal sealed class StandardsSection : Panel
{
    /// <summary>
    /// Called at the moment of each action rather than stored as a form, so the capture and apply
    /// actions can check that the main form still exists and is not disposed.
    /// </summary>
    readonly Func<MainForm> _owner;
    // What this section shows: a profile file's path and the profile JSON, which the list is computed from.
    string? _path;
    JsonObject? _profile;
    /// <summary>
    /// True only while Fill runs, so values written into the Locked column by AddRow are not taken
    /// as user toggles that would save the profile.
    /// </summary>
    bool _filling;
    readonly Label _caption = new() { Text = "STANDARDS", AutoSize = true, ForeColor = Chrome.TextMuted };
    readonly Label _info = new() { AutoSize = true, ForeColor = Chrome.TextMuted };
    readonly DataGridView _grid = new()
    {
        Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        AllowUserToResizeRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        BackgroundColor = Chrome.Surface, BorderStyle = BorderStyle.FixedSingle,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
        CellBorderStyle = DataGridViewCellBorderStyle.None,
        EditMode = DataGridViewEditMode.EditOnEnter,
    };
    readonly Button _edit = new() { Text = "Edit…", AutoSize = true };
    readonly Button _capture = new() { Text = "Capture Current Defaults", AutoSize = true };
    readonly Button _remove = new() { Text = "Remove Standards", AutoSize = true };
    readonly Button _toDocument = new() { Text = "Apply to Document", AutoSize = true };
    readonly Button _toComputer = new() { Text = StandardsText.ApplyToComputer(true), AutoSize = true };
    readonly ToolTip _tips = new ThemedToolTip();
    // The row each grid line stands for: the item it edits, and the tool for a tool's style row.
    readonly List<(StandardItem?, string?)> _rows = [];

    public StandardsSection(Func<MainForm> owner)
    {
        _owner = owner;
        Height = Units.X(330);
        Padding = new Padding(0, 10, 0, 0);
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Standard", Width = Units.X(190), ReadOnly = true,
        });
        _grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            HeaderText = "Value", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true,
        });
        // Column index 2 is the Locked column; the handlers below and AddRow rely on that
        // position.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Locked", Width = Units.X(62) });
        _grid.RowTemplate.Height = Units.X(24);
        _grid.AccessibleName = "Standards";
        _grid.CellValueChanged += (_, e) =>
        {
            if (!_filling && e.ColumnIndex == 2 && e.RowIndex >= 0)
                LockChanged(e.RowIndex);
        };
        // A checkbox edit stays pending until the cell is left; committing it as soon as it is
        // dirty makes CellValueChanged fire on the click itself.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellDoubleClick += (_, e) =>
        {
            // Double-clicks on the Locked column are excluded so toggling a lock does not also
            // open the editor.
            if (e.RowIndex >= 0 && e.ColumnIndex != 2) Edit();
        };
        _tips.SetToolTip(_edit, "Change the selected item");
        _tips.SetToolTip(_capture,
            "Put this computer's tool styles, colours, lists, scale, author rule and stamps into the profile's standards");
        _tips.SetToolTip(_remove, "Take the standards out of this profile");
        _tips.SetToolTip(_toDocument,
            "Add the profile's custom columns to the document and give sheets without a scale the default scale");
        _tips.SetToolTip(_toComputer, StandardsText.ApplyToComputerTip);
        _edit.Click += (_, _) => Edit();
        _capture.Click += (_, _) => CaptureDefaults();
        _remove.Click += (_, _) => RemoveAll();
        _toDocument.Click += (_, _) => ToDocument();
        _toComputer.Click += (_, _) => ToComputer();
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        top.Controls.Add(_caption);
        top.Controls.Add(_info);
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Left };
        actions.Controls.AddRange([_edit, _capture, _remove]);
        var apply = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Right };
        apply.Controls.AddRange([_toDocument, _toComputer]);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = Units.X(36) };
        bottom.Controls.Add(actions);
        bottom.Controls.Add(apply);
        // The Fill grid is added first and the docked strips after it, so the top and bottom
        // strips take their space and the grid gets what is left.
        Controls.Add(_grid);
        Controls.Add(bottom);
        Controls.Add(top);
        Disposed += (_, _) => _tips.Dispose();
        // Starts with no profile: the group headings and item rows still show, but the grid and
        // every button are disabled.
        ShowProfile(null);
    }

    /// <summary>The standards of the profile being reported on, or none.</summary>
    JsonObject? Std => _profile?["standards"] as JsonObject;

    /// <summary>
    /// Empty when nothing is loaded, which never matches a real installed source name in Fill.
    /// </summary>
    string ProfileName => _profile is null ? "" : ProfileFile.Name(_profile);

    /// <summary>Points the section at a profile file (or empty) and fills the list.</summary>
    public void ShowProfile(string? path)
    {
        _path = path;
        _profile = null;
        if (path is not null)
        {
            // A file that can't be read or parsed leaves the section showing no profile; other
            // exception types are not caught here.
            try { _profile = ProfileFile.Read(path); }
            catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException) { _profile = null; }
        }
        Fill();
    }

    /// <summary>Fills the list and the buttons' state from the shown profile and whether Pro is here.</summary>
    void Fill()
    {
        // Remembered so saving an edit selects the row it was edited in rather than the row that happens to sit at
        // that number in the rebuilt list.
        int selected = _grid.CurrentCell?.RowIndex ?? -1;
        _filling = true;
        try
        {
            _grid.Rows.Clear();
            _rows.Clear();
            var std = Std;
            bool has = _profile is not null;
            bool pro = Edition.IsPro;
            // " · in use here" is added only when the installed standards came from a source with
            // this profile's name.
            _info.Text = StandardsText.SectionInfo(has ? ProfileName : null, std)
                + (has && Standards.SourceName == ProfileName && Standards.Installed is not null ? " · in use here" : "");
            // One heading row per group, then a row for each of its items.
            foreach (var (name, items) in StandardItems.Groups)
            {
                // Heading rows carry a null item; AddRow styles them and LockChanged ignores them.
                AddRow(null, null, name.ToUpperInvariant(), "", null);
                foreach (var item in items)
                {
                    if (item == StandardItem.ToolStyles)
                    {
                        var styled = StandardRules.StyledTools(std);
                        // With no styled tools a placeholder row still carries ToolStyles, so
                        // double-clicking it opens the tool-style editor with no tool chosen.
                        if (styled.Count == 0) AddRow(StandardItem.ToolStyles, null, "  No tool styles", "", false);
                        foreach (string name2 in styled)
                        {
                            var t = StandardRules.ToolEntry(std, name2);
                            AddRow(item, name2, "  " + (Tools.Find(name2)?.Title ?? name2),
                                StandardRules.StyleSummary(t?["style"] as JsonObject ?? []),
                                t?["locked"] is JsonValue v && v.TryGetValue<bool>(out var lk) && lk);
                        }
                    }
                    else
                    {
                        // A lock checkbox appears only for items that have a value, plus ToolSets;
                        // other rows get null, which AddRow turns into a blank, read-only cell.
                        bool has2 = StandardRules.Item(std, item) is not null;
                        AddRow(item, null, "  " + StandardItems.Title(item),
                            StandardRules.Summary(item, std ?? []), has2 || item == StandardItem.ToolSets
                                ? StandardRules.IsLocked(std, item) : null);
                    }
                }
            }
            // Editing and capturing need both a loaded profile and the Pro edition.
            foreach (var b in new Button[] { _edit, _capture })
                b.Enabled = has && pro;
            _remove.Enabled = has && pro && std is not null;
            // Applying to the computer also needs at least one entry in the standards object.
            _toComputer.Enabled = has && pro && std is { Count: > 0 };
            _toDocument.Enabled = has && pro;
            _grid.Enabled = has;
            // Selection is restored by position; the guard covers a rebuilt list that came out
            // shorter.
            if (selected >= 0 && selected < _grid.Rows.Count)
                _grid.CurrentCell = _grid.Rows[selected].Cells[0];
        }
        finally { _filling = false; }
    }

    void AddRow(StandardItem? item, string? tool, string title, string value, bool? locked)
    {
        // The grid row and its _rows entry are appended together, keeping both lists the same
        // length and in the same order.
        int i = _grid.Rows.Add(title, value, locked == true);
        var row = _grid.Rows[i];
        _rows.Add((item, tool));
        if (item is null) // a group heading
        {
            row.DefaultCellStyle.ForeColor = Chrome.TextMuted;
            row.DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
            row.Height = Units.X(30);
            // Heading rows swap the checkbox for an empty text cell so no lock can be shown or
            // toggled there.
            row.Cells[2] = new DataGridViewTextBoxCell { Value = "" };
            row.ReadOnly = true;
        }
        else if (locked is null) // nothing set for it
        {
            row.Cells[2] = new DataGridViewTextBoxCell { Value = "" };
            row.Cells[2].ReadOnly = true;
            // An item whose summary is "—" is shown in the muted colour.
            if (value == "—") row.Cells[1].Style.ForeColor = Chrome.TextMuted;
        }
    }

    /// <summary>
    /// A null argument removes the standards from the profile, as RemoveAll does.
    /// </summary>
    void Save(JsonObject? std)
    {
        if (_path is null) return;
        try { Standards.WriteToProfile(_path, std); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Alert.Show(FindForm(), "Couldn't save the profile\n\n" + e.Message, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // Runs even after a failed write, so the grid is rebuilt from whatever the file now holds.
        ShowProfile(_path);
    }

    /// <summary>Locks or unlocks one item as it stands now, and saves.</summary>
    void LockChanged(int row)
    {
        // Heading rows, which have no item, and indexes past _rows are ignored.
        if (row >= _rows.Count || _rows[row].Item1 is not StandardItem item) return;
        // Reads the checkbox value as it stands after the commit triggered in the constructor.
        bool locked = _grid.Rows[row].Cells[2].Value is true;
        var std = Std;
        var (_, tool) = _rows[row];
        // Each row of a tool's style carries its own lock.
        std = tool is not null && StandardRules.ToolEntry(std, tool) is not null
            ? StandardRules.WithToolStyle(std, tool, StandardRules.ToolEntry(std, tool)?["style"] as JsonObject ?? [], locked)
            : StandardRules.WithLock(std, item, locked);
        // Saved after this handler returns, once the grid has finished showing the new value.
        BeginInvoke(() => Save(std));
    }

    void Edit()
    {
        // Double-clicking can reach here even when the Edit button is disabled, so the same
        // conditions are checked again and a beep is given instead.
        if (_profile is null || !Edition.IsPro) { System.Media.SystemSounds.Beep.Play(); return; }
        // With no current row the dialog opens on tool styles with no tool; a heading row's null
        // item reaches the dialog as the enum's default value.
        var (item, tool) = _grid.CurrentCell?.RowIndex is int row && row >= 0 && row < _rows.Count
            ? _rows[row] : ((StandardItem?)StandardItem.ToolStyles, null);
        var edited = StandardEditDialog.Ask(FindForm(), item.GetValueOrDefault(), tool, Std, ProfileName);
        // A cancelled dialog returns null and nothing is written.
        if (edited is not null) Save(edited);
    }

    void CaptureDefaults()
    {
        if (_profile is null) return;
        if (Alert.Show(FindForm(),
                "Replace the standards with this computer's current defaults?\n\nThe locks stay as they are.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        // If the main form is gone or disposed, the capture runs with no document subjects.
        var main = _owner();
        var subjects = main is null || main.IsDisposed ? [] : main.StandardsDocumentSubjects();
        // The current standards are passed in alongside this computer's captured input, and the
        // result replaces them in the file.
        Save(StandardRules.Capture(Std, Standards.CaptureInput(subjects)));
    }

    void RemoveAll()
    {
        if (_profile is null) return;
        // Cancel is the default button, so pressing Enter does not remove anything.
        if (Alert.Show(FindForm(),
                "Remove the standards from this profile?\n\nSeats that use it keep the defaults it wrote, unlocked.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        Save(null);
    }

    void ToComputer()
    {
        if (_profile is null) return;
        // Installs the profile's standards on this computer without writing to the profile file.
        var notes = Standards.InstallFromProfile(_profile);
        // Refilled so the section header can pick up the "in use here" mark for the newly
        // installed source.
        Fill();
        Alert.Show(FindForm(),
            (notes.Count > 0 ? string.Join("\n", notes) + "\n\n" : "")
            + "Locked items show disabled in Properties, the options row and the tool palette, marked “"
            + Standards.LockTip + "”.",
            "“" + ProfileName + "” standards in use on this PC", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    void ToDocument()
    {
        if (_profile is null) return;
        // Null comes back both when no usable main form exists and when ApplyStandardsToDocument
        // itself returns null; either case shows the "Open a document first" notice.
        string? done = _owner() is { IsDisposed: false } main
            ? main.ApplyStandardsToDocument(Std, ProfileFile.Columns(_profile))
            : null;
        if (done is null) { Alert.Show(FindForm(), "Apply to Document writes the profile's custom columns and the default scale into the document in front.",
            "Open a document first", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The text returned by the document apply step is shown as the summary of what was done.
        Alert.Show(FindForm(), done, "Applied to the document", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
