/*
 * Partial form code for the editor's sidebar and menus. It covers saving or resetting a tool's
 * default look, the Position fields for the selection, timed status-bar notes, Excel and take-off
 * exports, and the markup exchange menu items. Most commands send a script to the page through
 * ExecAsync or PageAsync, decode the returned string and parse it with a helper type. The result
 * then updates settings, sidebar fields or a file. The Build methods create the rows and menu
 * items that the Show and Update methods later adjust. Shared state such as _positionShown,
 * _positionAsked and the note timers links the handlers across calls.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Web;

namespace Allelin;

/// <summary>The editor hosted in a real Chromium surface (WebView2).</summary>
sealed partial class MainForm
{
    /// <summary>Save the selected tool markups' look as what new ones start with, asking first which options to keep.</summary>
    async Task SetToolDefaultAsync(IReadOnlyList<string> ids = null)
    {
        // Quietly does nothing when edit operations aren't allowed. Otherwise the page evaluates
        // the expression built from ids (null passed through as given), and the decoded string is
        // parsed into a tool name and its look, or null.
        if (!Allowed(Command.EditOps)) return;
        var chosen = ToolStyleDefault.Parse(Js.DecodeString(await ExecAsync(ToolStyleDefault.FromExpression(ids))));
        // The await may outlast the form, so it stops before touching settings or controls.
        if (IsDisposed) return;
        // A null parse saves nothing and only beeps.
        if (chosen == null) { System.Media.SystemSounds.Beep.Play(); return; }
        (var tool, var look) = chosen.Value;
        TipsState.MarkSeen("setDefault");
        // Two stores change together: the session entry is merged from its current value (default
        // when the tool has none yet), and the persisted style is merged from what settings
        // already hold.
        _sessionStyles[tool] = ToolStyleDefault.ForSession(_sessionStyles.GetValueOrDefault(tool), look);
        AppSettings.SetToolStyle(tool, ToolStyleDefault.ForStorage(AppSettings.ToolStyle(tool), look));
        // With a markup selected, the style fields show that markup, not the tool's look.
        if (_selection.Count == 0 && _tool == tool) ShowStyle(ToolStyleView(tool));
        // Confirms in the status bar; ShowToolDefaultsNote clears it after a set time.
        ShowToolDefaultsNote(ToolStyleDefault.UpdatedNote(tool));
    }

    /// <summary>Put a tool's look back to its plain start and clear the saved default.</summary>
    void ResetToolDefault(string tool)
    {
        // An empty name is what callers pass when no single tool applies, so it is refused with a
        // beep like a disallowed edit.
        if (tool.Length == 0 || !Allowed(Command.EditOps))
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // The stored value is rebuilt from the current standard's entry for the tool, so a
        // standard's own style survives the reset.
        var store = ToolStyleDefault.ResetStorage(StandardRules.ToolEntry(Standards.Current, tool));
        // Dropping the session override before saving leaves only the reset value in effect.
        _sessionStyles.Remove(tool);
        AppSettings.SetToolStyle(tool, store);
        // The page is told only if it exposes resetToolStyle; the call is not awaited and its
        // result is ignored.
        if (HasPageFunction("resetToolStyle")) _ = ExecAsync(ToolStyleDefault.ResetExpression(tool, store));
        // When the reset tool is current, its style is pushed to the page so the next markup drawn
        // uses it.
        if (_tool == tool) Call("setStyle", new object[] { ToolStyle(tool) });
        // The fields are refreshed only with nothing selected, for the same reason as in
        // SetToolDefaultAsync.
        if (_selection.Count == 0 && _tool == tool) ShowStyle(ToolStyleView(tool));
        ShowToolDefaultsNote(ToolStyleDefault.ResetNote(tool));
    }

    /// <summary>Right-click items to set or reset the selected markups' tool look, Pro only.</summary>
    void AddToolDefaultItems(ContextMenuStrip menu, ContextRequest request)
    {
        // No items are added outside the Pro edition or when the right-click hit no markups.
        if (!Edition.IsPro || request.Ids.Count == 0) return;
        // Ids the model can't find, or that don't resolve to objects, drop out here.
        var selected = request.Ids.Select(_model.Find).OfType<JsonObject>().ToList();
        // A null tool disables both items below.
        var tool = ToolStyleDefault.ToolOf(selected);
        // Copies the ids so the handler acts on the markups chosen when the menu opened.
        var ids = request.Ids.ToList();
        // Setting also needs the page's toolStyleFrom function, which SetToolDefaultAsync's script
        // relies on.
        menu.Items.Add(new ToolStripMenuItem("Set as De&fault for Tool", null, (_, _) => _ = SetToolDefaultAsync(ids))
        {
            Enabled = tool != null && HasPageFunction("toolStyleFrom"),
            ToolTipText = tool != null
                ? "The next markup you draw with this tool looks like this one (its colours, line, text and ends; not its text, place or author)"
                : "Select markups of one kind.",
        });
        // The item is disabled when tool is null, and the "" fallback would make ResetToolDefault
        // beep anyway.
        menu.Items.Add(new ToolStripMenuItem("Reset Tool Defaults", null, (_, _) => ResetToolDefault(tool ?? ""))
        {
            Enabled = tool != null,
            ToolTipText = "Put this tool's look back to how it starts (a firm standard's style stays)",
        });
    }

    /// Two buttons under the drawing tools in the sidebar, shown while a drawing tool is current or markups of one kind
    /// are selected, so what they act on can be seen.
    void BuildToolDefaultsRow()
    {
        // The width cap is 220 logical units scaled to the screen, and a height of 0 leaves height
        // free, so narrow panes wrap the two buttons.
        _toolDefaultsRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true,
            Margin = Padding.Empty, MaximumSize = new Size(LogicalToDeviceUnits(220), 0) };
        // Leaves 4 logical units to the right of and below each button.
        var pad = new Padding(0, 0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(4));
        foreach (var button in new[] { _setDefaultButton, _resetDefaultButton })
        {
            PaneButton(button, pad);
            _toolDefaultsRow.Controls.Add(button);
        }
        var tips = new ThemedToolTip();
        tips.SetToolTip(_setDefaultButton, "The next markup you draw with this tool looks like this one (its colours, line, text and ends; not its text, place or author)");
        tips.SetToolTip(_resetDefaultButton, "Put this tool's look back to how it starts (a firm standard's style stays)");
        // Passes no ids, so the page's expression is built from null.
        _setDefaultButton.Click += (_, _) => _ = SetToolDefaultAsync();
        // Reads _toolDefaultsTool at click time; ShowToolDefaultsRow keeps it current.
        _resetDefaultButton.Click += (_, _) => ResetToolDefault(_toolDefaultsTool);
        // The row has no label of its own.
        AddRow("", _toolDefaultsRow);
    }

    /// Shows both buttons when markups are selected, or when one of the drawing tools is current
    /// (Set is then hidden: the next markup it draws starts that tool's look).
    void ShowToolDefaultsRow(IReadOnlyList<JsonObject> selected, bool any, bool toolDefaults, bool editable)
    {
        // With a selection the tool comes from the selected markups. Without one it is the current
        // tool, but only when toolDefaults is true and that tool isn't "place"; otherwise it is
        // null. For example, no selection with _tool "place" gives null and the row hides.
        var tool = any ? ToolStyleDefault.ToolOf(selected) : toolDefaults && _tool != "place" ? _tool : null;
        // Null is stored as "", so a Reset click with no tool beeps instead of resetting.
        _toolDefaultsTool = tool ?? "";
        // The row needs both an editable state and a tool.
        ShowRow(_toolDefaultsRow, editable && tool != null);
        // Set is offered only for a selection.
        _setDefaultButton.Visible = any;
        _setDefaultButton.Enabled = HasPageFunction("toolStyleFrom");
    }

    /// <summary>
    /// Holds the note for the status bar and clears it after NoteTime. The timer and its handlers
    /// are created once, on first use, and the timer is disposed with the form.
    /// </summary>
    void ShowToolDefaultsNote(string text)
    {
        _toolDefaultsNote = text;
        if (_toolDefaultsNoteTimer == null)
        {
            _toolDefaultsNoteTimer = new System.Windows.Forms.Timer { Interval = (int)ToolStyleDefault.NoteTime.TotalMilliseconds };
            _toolDefaultsNoteTimer.Tick += (_, _) =>
            {
                _toolDefaultsNoteTimer.Stop();
                _toolDefaultsNote = "";
                if (!IsDisposed) UpdateStatusBar();
            };
            Disposed += (_, _) => _toolDefaultsNoteTimer.Dispose();
        }
        // Stopping before starting restarts the count, so each new note gets the full time.
        _toolDefaultsNoteTimer.Stop();
        _toolDefaultsNoteTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>
    /// Move the selected markups to a layer: pick one that exists or type a new name.
    /// </summary>
    async Task MoveToLayerAsync()
    {
        // Existing layer names come from the page.
        var layers = LayerChoice.Names(Js.DecodeString(await ExecAsync(EditOps.LayersExpression)));
        if (IsDisposed) return;
        // The dialog starts from a name derived from the selected markups' layers.
        var initial = LayerChoice.Initial(LayerChoice.LayersOf(SelectedMarkups()));
        var name = MoveToLayerDialog.Ask(this, layers, initial);
        // Null means the dialog was cancelled.
        if (name == null || IsDisposed) return;
        // The move script's result is not checked.
        await ExecAsync(EditOps.MoveToLayerScript(name));
    }

    /// <summary>The Position section: a field per figure of where the selected markups sit or how big they are, in points.</summary>
    void BuildPositionRow()
    {
        // Each field commits on its own, and all of them share one tooltip component.
        AddSection("Position", "position");
        var tips = new ThemedToolTip();
        // Configures a pre-registered box for key and returns the control to place. Rotation gets
        // a wrapping up-down instead, whose inner text box replaces the registered one in
        // _positionBoxes.
        Control box(string key, TextBox t)
        {
            t.Width = LogicalToDeviceUnits(72);
            // The fields are kept out of the tab order.
            t.TabStop = false;
            t.Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(4));
            if (key == "rotation")
            {
                // The angle box wraps around with arrows, clockwise: up adds degrees, down takes them away.
                t.TextAlign = HorizontalAlignment.Right;
                var turn = new WrappingUpDown(t, NumberSpin.Turn)
                {
                    Margin = t.Margin, MaximumSize = new Size(PositionFields.ArrowFieldMaximum(ProductionLogical(this)), 0), Tag = key,
                    TabStop = false,
                };
                // Each arrow step commits at once, with no Enter or focus change needed.
                turn.ValueChanged += (_, _) => _ = CommitPositionAsync(key);
                _positionBoxes[key] = turn.InnerTextBox;
                return turn;
            }
            // Other fields commit on losing focus or on Enter, and Escape cancels.
            _positionBoxes[key] = t;
            t.Tag = key;
            t.LostFocus += (_, _) => _ = CommitPositionAsync(key);
            // On entry the shown text is swapped for PositionFields.Edited's form of it, for
            // typing.
            t.Enter += (_, _) => t.Text = PositionFields.Edited(t.Text);
            t.KeyDown += (_, ev) =>
            {
                if (ev.KeyCode == Keys.Enter)
                {
                    _ = CommitPositionAsync(key);
                    // Suppressing the key keeps Enter and Escape from reaching the form.
                    ev.Handled = ev.SuppressKeyPress = true;
                }
                else if (ev.KeyCode == Keys.Escape)
                {
                    // Escape restores the last shown value, or empty when none was recorded.
                    t.Text = _positionShown.GetValueOrDefault(key, "");
                    ev.Handled = ev.SuppressKeyPress = true;
                }
            };
            return t;
        }
        Control row(params (string key, string label, string)[] fields)
        {
            // One column per field; each field is a small one-column panel with the label above
            // the box.
            var inner = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = fields.Length,
                Margin = Padding.Empty,
            };
            foreach (var (key, label, _) in fields)
            {
                var panel = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    ColumnCount = 1, Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0) };
                var l = new Label { Text = label, AutoSize = true, Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(2)) };
                l.ForeColor = Theme.MutedText(l.ForeColor);
                panel.Controls.Add(l, 0, 0);
                panel.Controls.Add(box(key, _positionBoxes[key]), 0, 1);
                var tip = PositionFields.Explanation(key);
                // A tooltip is attached only where there is an explanation.
                if (tip.Length != 0) tips.SetToolTip(l, tip);
                inner.Controls.Add(panel);
            }
            inner.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            return inner;
        }
        var fields = PositionFields.Fields;
        // Fields go in pairs: the first two make the position row and the next two the size row,
        // each labelled with its first field's label (Item2). This needs at least four fields.
        _positionRow = row(fields[0], fields[1]);
        _positionSizeRow = row(fields[2], fields[3]);
        AddRow(fields[0].Item2, _positionRow);
        AddRow(fields[2].Item2, _positionSizeRow);
        // Holds the scaled note, capped at 200 logical units wide.
        _positionScaled.MaximumSize = new Size(LogicalToDeviceUnits(200), 0);
        AddRow("", _positionScaled);
    }

    /// <summary>Show the Position fields for the current selection (and, when it changes, fetch their true values).</summary>
    void ShowPositionRow(bool shown)
    {
        // The scaled note appears only when it has text.
        ShowRow(_positionRow, shown);
        ShowRow(_positionSizeRow, shown);
        ShowRow(_positionScaled, shown && _positionScaled.Text.Length > 0);
        // Refreshing with false leaves a focused field's typing alone.
        if (shown) _ = RefreshPositionAsync(false);
        else _positionAsked++; // a fetch already in flight must not land in the hidden row
    }

    /// Ask the page for the selection's geometry and put it in the fields; keep what's being typed in the field already focused.
    async Task RefreshPositionAsync(bool includeFocused)
    {
        // Each fetch takes a fresh token, and only the newest may write. For example, fetch 5 is
        // in flight, the row hides (counter 6), and when fetch 5 returns, 5 ≠ 6 so its values are
        // dropped.
        var token = ++_positionAsked;
        // Snapshot of the ids, so the result can be matched to what was asked.
        var ids = _selection.ToList();
        var editable = EditionRules.InspectorEditable(Edition.IsPro) && Allowed(Command.EditOps);
        // Until new geometry arrives, the boxes are enabled only if editing is allowed and the
        // last geometry is unlocked; with no geometry yet the pattern fails and they stay
        // disabled.
        foreach (var t in _positionBoxes.Values) t.Enabled = editable && _positionGeometry is { Locked: false };
        // With nothing selected, or no selectionGeometry in the page, the old texts stay in place.
        if (ids.Count == 0 || !HasPageFunction("selectionGeometry")) return;
        var g = PositionFields.Parse(Js.DecodeString(await ExecAsync(PositionFields.Expression(ids))));
        if (token != _positionAsked || IsDisposed || g == null) return;
        _positionGeometry = g;
        // Remembers which markups the fields describe, so commits go to them even if the selection
        // moves on.
        _positionIds = ids;
        var texts = PositionFields.Texts(g);
        // A focused box is skipped unless includeFocused, so typing isn't overwritten; commits
        // pass true to show corrected values. Texts must hold every registered key.
        foreach (var (key, t) in _positionBoxes)
            if (!t.Focused || includeFocused)
            {
                t.Text = texts[key];
                _positionShown[key] = texts[key];
                t.Enabled = PositionFields.Editable(editable, g);
            }
        // A null label hides the scaled row.
        var scaled = PositionFields.ScaledLabel(g);
        _positionScaled.Text = scaled ?? "";
        ShowRow(_positionScaled, scaled != null);
    }

    /// Move the selection to what's typed; reject what can't be read without moving anything.
    async Task CommitPositionAsync(string key)
    {
        // Needs a known field, geometry fetched at least once and edit rights; otherwise the typed
        // text is left as it is.
        if (!_positionBoxes.TryGetValue(key, out var box) || _positionIds.Count == 0 || !Allowed(Command.EditOps)) return;
        var typed = box.Text.Trim();
        var shown = _positionShown.GetValueOrDefault(key);
        // Plan compares the typed text with the shown text. Restore quietly puts back the shown
        // value, Nothing leaves the box alone and Reject beeps and restores. Any other result
        // falls through and sends the value.
        switch (PositionFields.Plan(typed, shown))
        {
            case PositionAction.Restore: box.Text = shown ?? ""; return;
            case PositionAction.Nothing: return;
            case PositionAction.Reject:
                System.Media.SystemSounds.Beep.Play();
                box.Text = shown ?? "";
                return;
        }
        // Recorded before the await, so the typed text counts as shown until the refresh replaces
        // it with the page's values.
        _positionShown[key] = typed;
        // The page answers with an error string. A non-empty one beeps, but the refresh still runs
        // and puts the true values back.
        var error = Js.DecodeString(await ExecAsync(PositionFields.SetExpression(key, typed, _positionIds)));
        if (IsDisposed) return;
        if (!string.IsNullOrEmpty(error)) System.Media.SystemSounds.Beep.Play();
        await RefreshPositionAsync(true);
    }

    // --- Editing the text: its status-bar note ---

    /// Show the note for what a text edit just did in the status bar, for a while.
    void OnEditText(System.Text.Json.JsonElement m)
    {
        // A null note leaves any earlier note showing.
        var note = EditTextNote.Note(m);
        if (note == null) return;
        _editTextNote = note;
        // Created once, then reused for each later note.
        _editTextNoteTimer ??= new System.Windows.Forms.Timer { Interval = (int)EditTextNote.Time.TotalMilliseconds };
        _editTextNoteTimer.Stop();
        // Removing before adding keeps exactly one Tick subscription however many notes arrive.
        _editTextNoteTimer.Tick -= EditTextNoteTick;
        _editTextNoteTimer.Tick += EditTextNoteTick;
        _editTextNoteTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>
    /// Stops the timer so each note clears once; the timer stays for reuse.
    /// </summary>
    void EditTextNoteTick(object sender, EventArgs e)
    {
        _editTextNoteTimer?.Stop();
        _editTextNote = "";
        if (!IsDisposed) UpdateStatusBar();
    }

    // --- Export to Excel ---

    /// The List menu's Excel item: the shown list, exactly as sorted, grouped and filtered.
    ToolStripMenuItem BuildExcelListItem() => _excelListItem = new ToolStripMenuItem("Export to E&xcel…", null,
        (_, _) => _ = ExportExcelAsync());

    /// The File menu's Excel item: the whole document, or the set the list is over.
    ToolStripMenuItem BuildExcelFileItem() => _excelFileItem = Gate(Doc(Feature(Item("Export Markups to Excel…".Replace("Excel", "&Excel"),
        Keys.None, (_, _) => _ = ExportExcelAsync(), null), "exportXlsx")), Command.ExportList);

    /// The File menu's take-off summary item (document or set).
    ToolStripMenuItem BuildTakeoffFileItem() => Gate(Doc(Feature(Item($"Export Take-off Summary…".Replace("Take-off", "&Take-off"),
        Keys.None, (_, _) => _ = ExportTakeoffAsync(), null), "exportTakeoff")), Command.ExportList);

    void UpdateExcelItems()
    {
        // Nothing to update until the list item has been built.
        if (_excelListItem == null) return;
        var allowed = Allowed(Command.ExportList);
        // Export needs the right, a ready page, an open document and the page's exportXlsx
        // function.
        var enabled = allowed && _ready && _docId != null && HasPageFunction("exportXlsx");
        _excelListItem.Enabled = enabled;
        _excelListItem.ToolTipText = allowed ? "Save the listed markups as an Excel workbook (.xlsx)" : "Buy JalneTro to export";
        // Only the tooltip of the File item changes here, and only when export isn't allowed.
        if (_excelFileItem != null && !allowed) _excelFileItem.ToolTipText = "Buy JalneTro to export";
    }

    /// The set viewer's Markups menu entry: load the set as the list does, then export it (its items are that folder's).
    async Task ExportSetExcelAsync()
    {
        // Shows the list if it is hidden, switches it to the set, and exports only if the scope
        // really became Set.
        if (!CanRunSetOp()) return;
        if (!_listShown) ToggleMarkupsList();
        await SetListScopeAsync(ListScope.Set);
        if (_listScope == ListScope.Set) await ExportExcelAsync();
    }

    async Task ExportSetTakeoffAsync()
    {
        // Same steps as ExportSetExcelAsync, ending in the take-off export.
        if (!CanRunSetOp()) return;
        if (!_listShown) ToggleMarkupsList();
        await SetListScopeAsync(ListScope.Set);
        if (_listScope == ListScope.Set) await ExportTakeoffAsync();
    }

    /// Save the take-off summary: the listed markups' measurements summed per subject, as a workbook or CSV, with a
    /// column per the chosen grouping.
    async Task ExportTakeoffAsync()
    {
        // Silently does nothing without a document, the export right or the page's exportTakeoff
        // function.
        if (_docId == null || !Allowed(Command.ExportList) || !HasPageFunction("exportTakeoff")) return;
        // Brings the rows up to date so they match the shown list.
        RefreshList();
        // Counts as a set export only while the list is over the set and a folder is open.
        var set = _listScope == ListScope.Set && _setFolder != null;
        var choices = ExcelText.TakeoffChoices(set, false);
        // The sheet-per-group arguments the Excel export fills are passed as null and false here.
        var chosen = ExcelOptionsDialog.Ask(this, null, false, null, "Group columns by:", choices,
            ExcelText.TakeoffIndex(AppSettings.TakeoffBy, set, false), "Export Take-off Summary",
            "The listed measurements, a row per subject with its units and totals, a column per:");
        // A null result means cancel; otherwise the first value is ignored and choice indexes
        // choices.
        if (chosen is not var (_, choice)) return;
        var groupBy = choices[choice].Key;
        // Remembered as the starting choice for next time.
        AppSettings.TakeoffBy = groupBy;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Take-off Summary",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx|CSV files (*.csv)|*.csv",
            FileName = ExcelExport.TakeoffFileName(_path, set ? _setFolder : null),
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // If the model is still loading after the dialog, the export waits, checks again that the
        // form and document remain, and refreshes the rows to include what loaded.
        if (_model.Loading != null)
        {
            await WhenModelLoadedAsync();
            if (IsDisposed || _docId == null) return;
            RefreshList();
        }
        var file = dialog.FileName;
        // Built from the list's rows, sort and columns. For a set it also lists each file's path
        // and name, with OpenKey or "".
        var request = ExcelExport.TakeoffRequest(_list.CsvRows, _list.Sort, _columns, ExcelExport.Title(_path, set ? _setFolder : null), groupBy,
            set ? new ExcelSet(_setFiles.Select(f => (f.Path, Path.GetFileName(f.Path))).ToList(), OpenKey ?? "") : null);
        // The page first runs ensureLabels when it defines it, then exportTakeoff on o, within
        // ExcelExport.Timeout.
        var work = PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportTakeoff(o)",
            new JsonObject { ["o"] = request }, ExcelExport.Timeout);
        // The busy dialog is shown only when the work hasn't already finished.
        if (!work.IsCompleted) BusyDialog.Run(this, "Exporting the take-off…", work);
        var result = await work;
        if (IsDisposed) return;
        var error = result.Error;
        // The file's extension decides CSV or workbook; error takes the message from whichever
        // stage failed.
        var bytes = result.Ok ? ExcelExport.TakeoffBytes(result.Value, ExcelExport.IsCsv(file), out error) : null;
        // A failure is reported both to ReportFailureMessage and in an alert, and nothing is
        // recorded as done.
        if (bytes == null || !ExcelExport.WriteBytes(file, bytes, out error))
        {
            ReportFailureMessage("export", error);
            Alert.Show(this, $"Couldn't export the take-off\n\n{error}", Edition.DisplayName);
            return;
        }
        // Telemetry is recorded only after the file is written.
        Telemetry.Capture("export_completed", new() { ["export_kind"] = "takeoff", ["file_count"] = 1 });
    }

    /// Save the listed markups as an Excel workbook: the document's, or the set's when the list is over the opened
    /// folder's PDFs, with an optional take-off sheet.
    async Task ExportExcelAsync()
    {
        // Same guards as the take-off, with exportXlsx.
        if (_docId == null || !Allowed(Command.ExportList) || !HasPageFunction("exportXlsx")) return;
        RefreshList();
        var set = _listScope == ListScope.Set && _setFolder != null;
        var choices = ExcelText.TakeoffChoices(set, true);
        // Sheet per group is offered only for a grouped list and starts from the saved preference.
        var chosen = ExcelOptionsDialog.Ask(this, _list.Grouped && AppSettings.XlsxSheetPerGroup, _list.Grouped,
            ExcelText.SheetPerGroupTip(_list.Sort), "Take-off sheet by:", choices,
            ExcelText.TakeoffIndex(AppSettings.XlsxTakeoffBy, set, true), "Export Markups to Excel",
            "Add a Take-off sheet after the Markups sheet (the measurements summed per subject)?");
        if (chosen is not var (sheets, choice)) return;
        // The preference is saved only when it was offered, so an ungrouped export leaves it as it
        // was.
        if (_list.Grouped) AppSettings.XlsxSheetPerGroup = sheets;
        var summary = choices[choice].Key;
        AppSettings.XlsxTakeoffBy = summary;
        using var dialog = new SaveFileDialog
        {
            Title = "Export Markups to Excel",
            Filter = "Excel workbooks (*.xlsx)|*.xlsx",
            FileName = set ? ExcelExport.SetFileName(_setFolder) : ExcelExport.FileName(_path),
            InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (_model.Loading != null)
        {
            await WhenModelLoadedAsync();
            if (IsDisposed || _docId == null) return;
            RefreshList();
        }
        var file = dialog.FileName;
        // Adds the list's groups, the sheets flag and the take-off choice to what the take-off
        // request carries.
        var request = ExcelExport.Request(_list.CsvRows, _list.CsvGroups, _list.Sort, _columns, sheets, ExcelExport.Title(_path, set ? _setFolder : null),
            set ? new ExcelSet(_setFiles.Select(f => (f.Path, Path.GetFileName(f.Path))).ToList(), OpenKey ?? "") : null, summary);
        var work = PageAsync(
            "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportXlsx(o)",
            new JsonObject { ["o"] = request }, ExcelExport.Timeout);
        if (!work.IsCompleted) BusyDialog.Run(this, "Exporting to Excel…", work);
        var result = await work;
        if (IsDisposed) return;
        var error = result.Error;
        // Parse turns the page's value into a built workbook, or null with error set.
        var built = result.Ok ? ExcelExport.Parse(result.Value, out error) : null;
        if (built == null || !ExcelExport.Write(file, built, out error))
        {
            ReportFailureMessage("export", error);
            Alert.Show(this, $"Couldn't export to Excel\n\n{error}", Edition.DisplayName);
            return;
        }
        Telemetry.Capture("export_completed", new() { ["export_kind"] = "xlsx", ["file_count"] = 1 });
        // After a successful write, a non-empty note about missing items is shown as information;
        // a null note shows nothing.
        var note = ExcelExport.MissingNote(built.Missing);
        if (note is { Length: > 0 }) Alert.Show(this, note, Edition.DisplayName, icon: MessageBoxIcon.Information);
    }

    /// Markups ▸ Export Markups… / Import Markups…
    void AddExchangeItems(ToolStripMenuItem markups)
    {
        markups.DropDownItems.Add(new ToolStripSeparator());
        // Both items are gated by the Exchange command.
        var export = Gate(Doc(Feature(Item("E&xport Markups…", Keys.None, (_, _) => _ = ExportMarkupsAsync(), null), "exportMarkups")), Command.Exchange);
        _exportMarkupsMenuItem = export;
        var import = Gate(Doc(Feature(Item("Im&port Markups…", Keys.None, (_, _) => _ = ImportMarkupsAsync(), null), "importMarkups")), Command.Exchange);
        _importMarkupsMenuItem = import;
        markups.DropDownItems.AddRange([export, import]);
        // Whether either can run is checked as the menu opens.
        markups.DropDownOpening += (_, _) => UpdateExchangeItems();
        // Lets the form accept dragged items.
        AllowDrop = true;
    }

    /// The Markups menu's entry for managing the tool chest.
    ToolStripMenuItem BuildManageToolChestItem()
        => Gate(Doc(Item("&Manage Tool Chest…", Keys.None, (_, _) => ManageToolChest(), null)), Command.ToolChest);

    void UpdateExchangeItems()
    {
        // Nothing to update before AddExchangeItems has run.
        if (_exportMarkupsMenuItem == null) return;
        // Both items need a ready page and an open document that has a file path.
        var opened = _ready && _docId != null && _path != null;
        var allowed = Allowed(Command.Exchange);
        // Export also needs at least one markup that MarkupExchange counts.
        _exportMarkupsMenuItem.Enabled = opened && allowed && HasPageFunction("exportMarkups") && MarkupExchange.Countable(_model.Markups) > 0;
        _importMarkupsMenuItem.Enabled = opened && allowed && HasPageFunction("importMarkups");
    }

    /// <summary>
    /// Managing the tool chest needs an open document with a path and the ToolChest right.
    /// </summary>
    bool CanManageToolChest => _docId != null && _path != null && Allowed(Command.ToolChest);
}
