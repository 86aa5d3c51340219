using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>The app window: the menu bar, and the document it's been asked to show.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>Closing a window whose cloud document has saved changes not yet
    /// uploaded: upload first, close anyway, or stay. True to go on closing.</summary>
    private bool ConfirmCloudClose()
    {
        TaskCompletionSource<bool> upload = _cloudUpload;
        if (upload != null && !upload.Task.IsCompleted)
            BusyDialog.Run(this, CloudWords.UploadingSheet(_cloudOrigin?.ProviderName ?? "", 0L, null, null),
                upload.Task);
        if (_cloudQuitAnswered || _path == null) return true;

        RefreshCloudOrigin(false);
        CloudOrigin origin = _cloudOrigin;
        if (origin is null || !origin.PendingUpload) return true;

        TaskDialogButton uploadButton = new("Upload");
        TaskDialogButton closeButton = new("Close Anyway");
        TaskDialogPage page = new()
        {
            Caption = Edition.DisplayName,
            Heading = CloudWords.CloseQuestion(origin.ProviderName),
            Text = DisplayName,
            Icon = TaskDialogIcon.Warning,
        };
        page.Buttons.Add(TaskDialogButton.Cancel);
        page.Buttons.Add(closeButton);
        page.Buttons.Add(uploadButton);
        page.DefaultButton = uploadButton;

        TaskDialogButton answer = Alert.ShowDialog(this, page);
        if (answer == closeButton) return true;
        if (answer != uploadButton) return false;

        Task<bool> uploading = UploadToCloudAsync(false);
        if (!uploading.IsCompleted)
            BusyDialog.Run(this, CloudWords.UploadingSheet(origin.ProviderName, 0L, null, null), uploading);
        return uploading.IsCompletedSuccessfully && uploading.Result;
    }

    /// <summary>Quitting with cloud documents whose saved changes are not yet uploaded:
    /// upload them all first, quit anyway, or stay. True to go on quitting.</summary>
    public static bool ConfirmCloudQuit(IReadOnlyList<MainForm> windows)
    {
        _cloudQuitAnswered = false;
        CloudCache cache = CloudCache.Shared;
        if (cache == null) return true;

        foreach (MainForm window in windows)
        {
            TaskCompletionSource<bool> upload = window._cloudUpload;
            if (upload != null && !upload.Task.IsCompleted)
                BusyDialog.Run(window,
                    CloudWords.UploadingSheet(window._cloudOrigin?.ProviderName ?? "", 0L, null, null),
                    upload.Task);
        }

        Dictionary<string, MainForm> byPath = windows
            .Where(w => w._path != null)
            .ToDictionary(w => Path.GetFullPath(w._path), w => w, CloudOrigins.PathComparer);
        IReadOnlyList<(string, CloudOrigin)> pending = CloudFlows.Pending(cache, byPath.Keys);
        if (pending.Count == 0) return true;

        MainForm owner = ActiveForm as MainForm ?? byPath[Path.GetFullPath(pending[0].Item1)];

        TaskDialogButton uploadButton = new("Upload");
        TaskDialogButton quitButton = new("Quit Anyway");
        TaskDialogPage page = new()
        {
            Caption = Edition.DisplayName,
            Heading = "Upload the saved changes before quitting?",
        };
        page.Text = CloudWords.QuitDetail(pending.Count) + "\n\n"
            + string.Join("\n", pending.Select(p => Path.GetFileName(p.Item1)));
        page.Icon = TaskDialogIcon.Warning;
        page.Buttons.Add(TaskDialogButton.Cancel);
        page.Buttons.Add(quitButton);
        page.Buttons.Add(uploadButton);
        page.DefaultButton = uploadButton;

        TaskDialogButton answer = Alert.ShowDialog(owner, page);
        if (answer == quitButton)
        {
            _cloudQuitAnswered = true;
            return true;
        }
        if (answer != uploadButton) return false;

        foreach ((string path, CloudOrigin _) in pending)
        {
            MainForm window = byPath[Path.GetFullPath(path)];
            Task<bool> uploading = window.UploadToCloudAsync(false);
            if (!uploading.IsCompleted)
                BusyDialog.Run(window,
                    CloudWords.UploadingSheet(window._cloudOrigin?.ProviderName ?? "", 0L, null, null),
                    uploading);
            if (!uploading.IsCompletedSuccessfully || !uploading.Result) return false;
        }
        _cloudQuitAnswered = true;
        return true;
    }

    /// <summary>The quit didn't go ahead after all: the next one asks again.</summary>
    public static void CloudQuitCancelled()
    {
        _cloudQuitAnswered = false;
    }

    private void ShowColumnsDialog()
    {
        List<ColumnDef> used = CustomColumns.Effective(_model.Columns,
            _model.Markups.SelectMany(m => Markup.Columns(m).Keys));
        List<ColumnDef> result = ColumnsDialog.Ask(this, used, CheckFormulaAsync);
        if (result is null) return;
        Call("setColumns", CustomColumns.ToJson(result));
    }

    /// <summary>Calc-the-draft-and-grade-it, asked of the page that is holding the
    /// draft (nothing is stored). Null when the responder cannot say.</summary>
    private async Task<string> CheckFormulaAsync(
        string formula, IReadOnlyList<ColumnDef> defs, string key)
    {
        if (!HasPageFunction("checkFormula")) return null;
        return Js.DecodeString(await ExecAsync(
            CustomColumns.CheckScript(formula, defs, key)));
    }

    /// <summary>The project's own columns under the properties grid, one row apiece,
    /// filled from the first selected markup.</summary>
    private void ShowColumnRows(IReadOnlyList<JsonObject> selected, bool show, bool editable, bool locked)
    {
        JsonObject first = selected.FirstOrDefault();
        IEnumerable<string> keys = first == null ? Array.Empty<string>() : Markup.Columns(first).Keys;
        List<ColumnDef> defs = CustomColumns.Effective(_model.Columns, keys);
        // The defs the rows were built from; a different set rebuilds them.
        if (_columnRowDefs == null || !defs.SequenceEqual(_columnRowDefs))
            RebuildColumnRows(defs);

        bool shown = show && first != null;
        foreach (ColumnRow row in _columnRows)
        {
            row.Label.Visible = row.Control.Visible = shown;
            if (!shown) continue;

            string key = row.Def.Key;
            string stored = ColumnValues.Stored(first, key);
            bool canEdit = editable && !locked;
            switch (row.Control)
            {
                case TextBox box:
                    ShowFieldText(box, stored);
                    box.ReadOnly = !editable;
                    box.Enabled = !locked || !editable;
                    break;
                case ComboBox combo:
                    combo.Items.Clear();
                    combo.Items.AddRange(ColumnValues.ChoiceItems(row.Def, stored).Cast<object>().ToArray());
                    combo.SelectedIndex = stored.Length == 0 ? 0 : Math.Max(0, combo.Items.IndexOf(stored));
                    combo.Enabled = canEdit;
                    break;
                case CheckBox check:
                    check.Checked = ColumnValues.IsChecked(stored);
                    check.Enabled = canEdit;
                    break;
                case Label label:
                    string text = ColumnValues.Shown(first, key);
                    label.Text = text;
                    label.ForeColor = text == "#ERR" ? Color.FromArgb(224, 0, 0) : Chrome.Text;
                    break;
            }
        }
    }

    /// <summary>Replace the column rows with one per def, placed right after the
    /// comments row.</summary>
    private void RebuildColumnRows(IReadOnlyList<ColumnDef> defs)
    {
        foreach (ColumnRow row in _columnRows)
        {
            _inspectorGrid.Controls.Remove(row.Label);
            _inspectorGrid.Controls.Remove(row.Control);
            _gridOrder.Remove(row.Label);
            _gridOrder.Remove(row.Control);
            row.Label.Dispose();
            row.Control.Dispose();
        }
        _columnRows.Clear();
        _columnRowDefs = defs.ToList();

        if (_columnTips == null)
        {
            _columnTips = new ThemedToolTip { ShowAlways = true };
            FormClosed += (_, _) => _columnTips.Dispose();
        }

        int childIndex = _inspectorGrid.Controls.GetChildIndex(_commentsBox) + 1;
        int orderIndex = _gridOrder.IndexOf(_commentsBox) + 1;
        foreach (ColumnDef def in defs)
        {
            Control control = ColumnControl(def);
            Label label = RowLabel(def.Name);
            _columnTips.SetToolTip(label, def.Name);
            ApplyRowMargins(control, label);
            if (control is TextBox or ComboBox)
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            _inspectorGrid.Controls.Add(label);
            _inspectorGrid.Controls.SetChildIndex(label, childIndex++);
            _inspectorGrid.Controls.Add(control);
            _inspectorGrid.Controls.SetChildIndex(control, childIndex++);
            if (orderIndex > 0)
            {
                if (control is ComboBox combo) WheelScrollsInspector(combo);
                _gridOrder.Insert(orderIndex++, label);
                _gridOrder.Insert(orderIndex++, control);
            }
            _columnRows.Add(new ColumnRow(def, label, control));
        }

        if (_gridOrder.Count > 0) PlaceGridRows();
        ApplyInspectorChrome();
    }

    /// <summary>The editor for one column: a bold label for a formula, a list for a
    /// choice, a check box, or a text box (numbers checked on commit).</summary>
    private Control ColumnControl(ColumnDef def)
    {
        Control control;
        switch (def.Type)
        {
            case "formula":
            {
                control = new Label
                {
                    AutoSize = true,
                    AutoEllipsis = true,
                    MaximumSize = new Size(LogicalToDeviceUnits(200), 0),
                    Font = new Font(this.Font, FontStyle.Bold),
                    Padding = new Padding(0, LogicalToDeviceUnits(4), 0, 0),
                };
                _columnTips.SetToolTip(control, ColumnValues.FormulaTipFor(def));
                break;
            }
            case "choice":
            {
                ComboBox combo = new() { DropDownStyle = ComboBoxStyle.DropDownList };
                combo.SelectedIndexChanged += (_, _) => CommitColumn(def, combo);
                control = combo;
                break;
            }
            case "checkbox":
            {
                CheckBox check = new() { AutoSize = true };
                check.CheckedChanged += (_, _) => CommitColumn(def, check);
                control = check;
                break;
            }
            default:
            {
                TextBox box = new();
                if (def.Type == "number")
                {
                    box.PlaceholderText = ColumnValues.NumberPlaceholder(def);
                    _columnTips.SetToolTip(box, ColumnValues.NumberTip(def));
                }
                box.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                    {
                        e.SuppressKeyPress = true;
                        CommitColumn(def, box);
                    }
                };
                box.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Escape) box.Modified = false;
                };
                RestoreOnEscape(box);
                box.Leave += (_, _) => CommitColumn(def, box);
                control = box;
                break;
            }
        }
        control.AccessibleName = def.Name;
        return control;
    }

    /// <summary>Write a column's edited value to every selected markup.</summary>
    private void CommitColumn(ColumnDef def, Control control)
    {
        if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        List<JsonObject> markups = SelectedMarkups();
        if (markups.Count == 0) return;

        string value;
        if (control is ComboBox combo)
        {
            value = combo.SelectedIndex > 0 ? combo.Items[combo.SelectedIndex]?.ToString() ?? "" : "";
        }
        else if (control is CheckBox check)
        {
            value = check.Checked ? "Yes" : "";
        }
        else
        {
            if (control is TextBox box) box.Modified = false;
            string text = control.Text.Trim();
            if (def.Type == "number")
            {
                if (!ColumnValues.TryParseNumber(text, out value))
                {
                    SystemSounds.Beep.Play();
                    control.Text = ColumnValues.Stored(markups[0], def.Key);
                    return;
                }
            }
            else
            {
                value = text;
            }
        }

        string key = def.Key;
        if (markups.All(m => ColumnValues.Stored(m, key) == value)) return;
        EditMarkupsAsync(_selection, m => ColumnValues.Set(m, key, value));
    }

    /// <summary>Commit the text boxes still being edited.</summary>
    private void FlushColumnEdits()
    {
        foreach (ColumnRow row in _columnRows)
        {
            if (row.Control is TextBox box && box.Modified)
                CommitColumn(row.Def, box);
        }
    }

    /// <summary>The area's cut-out rows in the inspector: the count with its buttons,
    /// and whether the cut-outs' edges count in the perimeter.</summary>
    private void BuildCutoutRows()
    {
        FlowLayoutPanel countRow = new()
        {
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        _cutoutCount.Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0);
        countRow.Controls.AddRange(new Control[] { _cutoutCount, _cutoutButton, _cutoutRemoveButton });
        AddRow("Cut-outs:", countRow);
        AddRow("", _cutoutEdgesBox);

        ThemedToolTip tips = new() { ShowAlways = true };
        FormClosed += (_, _) => tips.Dispose();
        tips.SetToolTip(_cutoutButton,
            "Draw a polygon to subtract from this area (Markups ▸ Cut Out from Area; Alt with the Area tool)");
        tips.SetToolTip(_cutoutRemoveButton, "Remove this area's cut-outs");
        tips.SetToolTip(_cutoutEdgesBox,
            "Count the cut-outs' edges in the perimeter (length) as well as the outline");

        _cutoutButton.Click += (_, _) => CutOutFromArea();
        _cutoutRemoveButton.Click += (_, _) =>
        {
            if (!Allowed(Command.EditProperties) || _selection.Count != 1) return;
            EditMarkupsAsync(_selection, Cutouts.Remove);
        };
        _cutoutEdgesBox.CheckedChanged += (_, _) =>
        {
            if (_syncingInspector || !Allowed(Command.EditProperties) || _selection.Count != 1) return;
            bool on = _cutoutEdgesBox.Checked;
            EditMarkupsAsync(_selection, m => Cutouts.SetIncludeEdges(m, on));
        };
    }

    /// <summary>Show the cut-out rows for a selected area (null hides them).</summary>
    private void ShowCutoutRows(JsonObject area, bool editable, bool locked)
    {
        ShowRow(_cutoutCount.Parent, area != null);
        int count = area != null ? Cutouts.Count(area) : 0;
        ShowRow(_cutoutEdgesBox, area != null && count > 0);
        if (area == null) return;

        _cutoutCount.Text = Cutouts.CountText(count);
        _cutoutRemoveButton.Visible = count > 0;
        _cutoutEdgesBox.Checked = Cutouts.IncludeEdges(area);
        _cutoutButton.Enabled = _cutoutRemoveButton.Enabled = _cutoutEdgesBox.Enabled =
            editable && !locked && Allowed(Command.CutOut);
    }

    /// <summary>Arm the page's cut-out tool for the selected area.</summary>
    private void CutOutFromArea()
    {
        if (_docId == null || !HasPageFunction("cutOut") || !RequirePro()) return;
        ExecAsync(Cutouts.ToolScript);
        _webView.Focus();
    }

    /// <summary>Markups ▸ Cut Out from Area, right after Insert Legend.</summary>
    private void AddCutOutItem(ToolStripMenuItem markups)
    {
        _cutOutMenuItem = this.Gate(this.Doc(this.Feature(
            Item("Cut &Out from Area", Keys.None, (_, _) => CutOutFromArea(), null),
            "cutOut")), Command.CutOut);
        markups.DropDownItems.Insert(markups.DropDownItems.IndexOf(_insertLegendMenuItem) + 1, _cutOutMenuItem);
    }

    /// <summary>The page's answer to a cut-out: say why when it was refused.</summary>
    private void OnCutout(CutoutResult result)
    {
        if (result.Ok || IsDisposed) return;
        SystemSounds.Beep.Play();
        Alert.Show(this, Cutouts.RefusedText(result.Reason), "Couldn't cut out",
            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
    }

    /// <summary>The Command Palette menu item (Ctrl+K).</summary>
    private ToolStripMenuItem BuildCommandPaletteItem()
    {
        return _commandPaletteMenuItem = Item("Command &Palette…", Keys.Control | Keys.K,
            (_, _) => ToggleCommandPalette(), null);
    }

    /// <summary>Everything the menus allow right now: command palette Ctrl+K.</summary>
    internal void ToggleCommandPalette(string query = null)
    {
        if (CommandPaletteForm.For(this) == null)
            // One interactive surface at a time.
            ShortcutsOverlay.For(this)?.CloseList();
        CommandPaletteForm.Toggle(this, BuildPaletteCatalog, SheetThumbnail, query);
    }

    /// <summary>The sheet's picture for a palette swatch, or null until the (lazy)
    /// thumbnails have been made — the strip falls back to the page number.</summary>
    private Image SheetThumbnail(int index)
    {
        string key = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return _thumbs.Images.ContainsKey(key) ? _thumbs.Images[key] : null;
    }

    /// <summary>What the palette may run right now: the menu commands, the settings,
    /// the tools, the tool chest's and the project's presets, the stamps, and — with
    /// a document open — its sheets and markups.</summary>
    private IReadOnlyList<PaletteEntry> BuildPaletteCatalog()
    {
        bool doc = _ready && _docId != null;
        bool pro = Edition.IsPro;

        List<PaletteEntry> entries = new();
        entries.AddRange(PaletteCatalog.Menu(PaletteMenuItems()));
        entries.AddRange(PaletteCatalog.Settings(
            SettingsCatalog.Shown,
            s => () => SettingsForm.ShowShared(this, s),
            s => s.On?.Invoke() ?? false));
        entries.AddRange(PaletteCatalog.Tools(_tool,
            t => _toolMenuItems.TryGetValue(t.Name, out ToolStripMenuItem item)
                ? item.Enabled : doc && EditionRules.ToolAllowed(t.Name, pro),
            t => () =>
            {
                // Through the Markups menu item when there is one, else arm the tool.
                if (_toolMenuItems.TryGetValue(t.Name, out ToolStripMenuItem item)) item.PerformClick();
                else SelectTool(t.Name, false);
            }));
        entries.AddRange(PaletteCatalog.Presets(
            AppSettings.ToolChestEntries, doc && Allowed(Command.ToolChest),
            p => () => UsePreset(p, true)));
        entries.AddRange(PaletteCatalog.ProjectToolEntries(
            _projectTools, doc && Allowed(Command.ToolChest),
            p => () => UsePreset(p, true)));
        entries.AddRange(PaletteCatalog.StampEntries(Stamps.Library, AppSettings.ToolChestEntries,
            doc && Allowed(Command.Stamps),
            p => () => { if (Allowed(Command.Stamps)) UsePreset(p, true); }));
        if (doc)
        {
            entries.AddRange(PaletteCatalog.Sheets(_model, _pageIndex,
                i => () => GoToSheet(i)));
            entries.AddRange(PaletteCatalog.Markups(_model,
                (page, id) => () =>
                {
                    if (_ready) ExecAsync(PaletteScripts.Reveal(page, _pageIndex, id));
                }));
        }
        return entries;
    }

    /// <summary>Every enabled item of the main menu that runs a command, with its menu
    /// path — bar the tools and stamps, which the palette lists on their own.</summary>
    private IEnumerable<PaletteMenuItem> PaletteMenuItems()
    {
        HashSet<ToolStripItem> skip = new(_toolMenuItems.Values) // listed as tools
        {
            _commandPaletteMenuItem,
            _stampsMenuItem, // listed with the stamps
        };
        List<PaletteMenuItem> found = new();

        void walk(ToolStripItemCollection items, List<string> path)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                // The dropdown's opening hook brings the items' state up to date
                // without showing the dropdown.
                try
                {
                    DropDownOpening?.Invoke(item, [EventArgs.Empty]);
                }
                catch (System.Reflection.TargetInvocationException)
                {
                    // A dropdown refusing the sweep leaves its last state.
                }
                if (item.HasDropDownItems) walk(item.DropDownItems, [.. path, item.Text ?? ""]);
                else if (item.Enabled && !skip.Contains(item) && !IsPlaceholder(item))
                    found.Add(new PaletteMenuItem(string.Join(" › ", path)
                            + (path.Count > 0 ? " › " : "") + (item.Text ?? ""),
                        MenuKeys(item), item.Checked, () => LetTheFormDraw(() => item.PerformClick())));
            }
        }

        foreach (ToolStripMenuItem top in MainMenuStrip.Items.OfType<ToolStripMenuItem>())
        {
            try
            {
                DropDownOpening?.Invoke(top, [EventArgs.Empty]);
            }
            catch (System.Reflection.TargetInvocationException)
            {
                // A dropdown refusing the sweep leaves its last state.
            }
            walk(top.DropDownItems, [top.Text ?? ""]);
        }
        return found;
    }

    /// <summary>The shortcut matching a menu item, human-readable — whether opening the
    /// dropdown has resolved it yet, or not.</summary>
    private static string MenuKeys(ToolStripMenuItem item)
    {
        if (!string.IsNullOrEmpty(item.ShortcutKeyDisplayString)) return item.ShortcutKeyDisplayString;
        return item.ShortcutKeys == Keys.None ? "" : KeysText(item.ShortcutKeys);
    }

    /// <summary>Greyed stand-ins like "No Recent Documents" aren't commands.</summary>
    private static bool IsPlaceholder(ToolStripMenuItem item)
    {
        return !item.Enabled
            && (item.Text is "No Recent Documents" or "No Layers"
                or "Open a document to list the stamps" or "My Stamps");
    }
}
