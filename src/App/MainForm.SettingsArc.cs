/*
 * Builds and drives the inspector's measurement and slope rows. BuildMeasureLookRows and
 * BuildSlopeRow fill the boxes, set tooltips and accessible names, and wire the events.
 * ShowMeasureLookRows and ShowSlopeRow set which rows are visible and what they show, reading the
 * style through MeasureLookStyle. Each measurement control turns its value into a JSON patch for
 * ApplyMeasureStyle, which with a selection also merges the patch into a local overlay tied to the
 * selection and model version. Slope edits go through CommitSlope or CommitSlopeSegments, which
 * validate the text, beep on bad input and change the markups through EditMarkupsAsync.
 */
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    // The measurement rows of the Properties group: pen type, Style / Text / Ends,
    // dimension offset, radius show / pick and the straighten arcs row.
    private void BuildMeasureLookRows()
    {
        // Items are added in list order, so a box's SelectedIndex is a position in its
        // MeasureLooks list: CommitMeasureStyle indexes Looks with it, and the other handlers pass
        // it to the patch helpers.
        _measureLookBox.Items.AddRange(MeasureLooks.Looks.Select(l => (object)l.Name).ToArray());
        _labelPlaceBox.Items.AddRange(MeasureLooks.LabelPlaces.Select(l => (object)l.Name).ToArray());
        _radiusShowBox.Items.AddRange(MeasureLooks.RadiusShows.Select(l => (object)l.Name).ToArray());
        _radiusPickBox.Items.AddRange(MeasureLooks.RadiusPicks.Select(l => (object)l.Name).ToArray());
        // The start and end boxes share the Endings list, so the same EndingIndex value fits
        // either box.
        foreach (var box in new[] { _lineStartBox, _lineEndBox })
            box.Items.AddRange(MeasureLooks.Endings.Select(l => (object)l.Name).ToArray());
        _penTypeBox.Items.AddRange(PenRules.Types.Select(t => (object)t.Name).ToArray());
        var tips = new ThemedToolTip();
        tips.SetToolTip(_penTypeBox,
            "Pen type: a technical pen, fineliner, pencil, marker, charcoal or brush pen. " +
            "Each type keeps its own width, colour and opacity");
        A11y.Name(_penTypeBox, "Pen type", "Pen type: a technical pen, fineliner, pencil, marker, charcoal or brush pen. " +
            "Each type keeps its own width, colour and opacity");
        _penTypeBox.SelectedIndexChanged += (_, _) =>
        {
            // Nothing is committed while _syncingInspector is set, or when the box has no entry
            // selected (index -1).
            if (_syncingInspector || _penTypeBox.SelectedIndex < 0) return;
            string id = PenRules.Types[_penTypeBox.SelectedIndex].Id;
            // The sample is the active tool's style with nothing selected, else the first selected
            // markup's style with any matching local overlay.
            var sample = MeasureLookStyle(_selection.Count > 0, SelectedMarkups().FirstOrDefault());
            // Picking the type the sample already has sends no patch.
            if (id == PenRules.TypeId(sample)) return;
            // With a selection only the penType id is patched; with nothing selected
            // AppSettings.PenTypePatch builds the patch from the id and the sample.
            var patch = _selection.Count > 0
                ? new JsonObject { ["penType"] = id }
                : AppSettings.PenTypePatch(id, sample);
            ApplyMeasureStyle(patch);
        };
        tips.SetToolTip(_measureLookBox,
            "Dimension: extension lines at both ends, ticks or arrows (Start / End), " +
            "the value on or above the line");
        tips.SetToolTip(_radiusPickBox,
            "How the Radius tool takes its points: the centre then a point on the circle, " +
            "or three points on an arc");
        tips.SetToolTip(_dimOffsetUpDown,
            "How far the dimension line sits from the measured points, in points (negative: the other side)");
        tips.SetToolTip(_straightenButton,
            "Make every arc segment straight again (Option-click while drawing makes one)");
        A11y.Name(_measureLookBox, "Measurement style", "Dimension: extension lines at both ends, ticks or arrows (Start / End), the value on or above the line");
        A11y.Name(_labelPlaceBox, "Dimension text");
        A11y.Name(_dimOffsetUpDown, "Dimension offset", "How far the dimension line sits from the measured points, in points (negative: the other side)");
        A11y.Name(_radiusShowBox, "Show radius or diameter");
        A11y.Name(_radiusPickBox, "Radius pick", "How the Radius tool takes its points: the centre then a point on the circle, or three points on an arc");
        A11y.Name(_lineStartBox, "Start ending");
        A11y.Name(_lineEndBox, "End ending");
        A11y.Name(_straightenButton, "Straighten arcs", "Make every arc segment straight again (Option-click while drawing makes one)");
        // The arcs label and the straighten button share one unwrapped row, so ShowMeasureLookRows
        // shows or hides both through _arcsRow.
        var arcsRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        arcsRow.Controls.Add(_arcsLabel);
        arcsRow.Controls.Add(_straightenButton);
        // Logical units are scaled to the form's DPI; at 150 % the top margin of 6 becomes 9
        // pixels and the right margin of 8 becomes 12.
        _arcsLabel.Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0);
        _arcsRow = arcsRow;
        // The style box goes through CommitMeasureStyle rather than a direct patch, because its
        // patch also needs the current line ends.
        _measureLookBox.SelectedIndexChanged += (_, _) =>
        { if (!_syncingInspector && _measureLookBox.SelectedIndex >= 0) CommitMeasureStyle(); };
        _labelPlaceBox.SelectedIndexChanged += (_, _) =>
        { if (!_syncingInspector && _labelPlaceBox.SelectedIndex >= 0)
            ApplyMeasureStyle(MeasureLooks.LabelPlacePatch(_labelPlaceBox.SelectedIndex)); };
        // The up-down always has a value, so only the sync flag is checked; its decimal is
        // converted to double for the JSON patch.
        _dimOffsetUpDown.ValueChanged += (_, _) =>
        { if (!_syncingInspector) ApplyMeasureStyle(new() { ["dimOffset"] = (double)_dimOffsetUpDown.Value }); };
        _radiusShowBox.SelectedIndexChanged += (_, _) =>
        { if (!_syncingInspector && _radiusShowBox.SelectedIndex >= 0)
            ApplyMeasureStyle(MeasureLooks.ShowPatch(_radiusShowBox.SelectedIndex)); };
        _radiusPickBox.SelectedIndexChanged += (_, _) =>
        { if (!_syncingInspector && _radiusPickBox.SelectedIndex >= 0)
            ApplyMeasureStyle(MeasureLooks.PickPatch(_radiusPickBox.SelectedIndex)); };
        _lineStartBox.SelectedIndexChanged += (_, _) =>
        { if (!_syncingInspector && _lineStartBox.SelectedIndex >= 0)
            ApplyMeasureStyle(MeasureLooks.EndPatch("lineStart", _lineStartBox.SelectedIndex)); };
        _lineEndBox.SelectedIndexChanged += (_, _) =>
        { if (!_syncingInspector && _lineEndBox.SelectedIndex >= 0)
            ApplyMeasureStyle(MeasureLooks.EndPatch("lineEnd", _lineEndBox.SelectedIndex)); };
        _straightenButton.Click += (_, _) => StraightenSelection();
    }

    // The style the measure rows show (and commits patch): the current tool's style
    // when nothing is selected, else the selection's first markup. A managed local
    // overlays the selection's style, so the rows can show a change the server
    // hasn't answered yet.
    private JsonObject MeasureLookStyle(bool any, JsonObject? first)
    {
        // Nothing selected: the rows show and edit the active tool's defaults.
        if (!any) return ToolStyle(_tool);
        // Fallback order: the first markup's style, else the summary's style, else an empty
        // object.
        var style = first != null ? Markup.Style(first) : _summary?.Style ?? new JsonObject();
        // A local whose key no longer matches is ignored here rather than cleared, so a changed
        // selection or model version shows the model's style.
        return _measureLocal != null && _measureLocalKey == MeasureLocalKey()
            ? Styles.Merge(new[] { style, _measureLocal })
            : style;
    }

    // Ties a managed local to the selection AND the model version it was pressed
    // against, so it can't outlive either (ApplyMeasureStyle).
    private string MeasureLocalKey() => string.Join(",", _selection) + "#" + _modelVersion;

    private void ShowMeasureLookRows(string type, bool any, bool toolDefaults, JsonObject? first,
        bool editable, bool locked)
    {
        // The style counts as a dimension only when "dimension" is a JSON boolean set to true; a
        // missing, non-boolean or false value does not.
        var m = MeasureLookStyle(any, first);
        bool dim = m["dimension"] is JsonValue dv && dv.TryGetValue(out bool b) && b;
        // The arc count comes from the first markup's bulges; with no markup, as for tool
        // defaults, it is 0.
        int arcs = first != null ? Measure.ArcCount(Markup.Bulges(first)) : 0;
        // With neither a selection nor tool defaults an empty type is passed, so RowsFor gets no
        // markup type.
        var rows = MeasureLooks.RowsFor(any | toolDefaults ? type : "", dim, arcs, toolDefaults);
        // The pen type row appears only for the pen type, and for a selection not when its blend
        // is "multiply".
        bool showPen = (any | toolDefaults) && type == "pen" &&
            (!any || Styles.Text(m["blend"]) != "multiply"); // a highlighter shows its type in the tool rows
        ShowRow(_penTypeBox, showPen);
        if (showPen)
        {
            _penTypeBox.SelectedIndex = PenRules.TypeIndex(m);
            _penTypeBox.Enabled = editable && !locked;
        }
        ShowRow(_measureLookBox, rows.Style);
        ShowRow(_labelPlaceBox, rows.Text);
        ShowRow(_dimOffsetUpDown, rows.Offset);
        ShowRow(_radiusShowBox, rows.Show);
        ShowRow(_radiusPickBox, rows.Pick);
        ShowRow(_lineStartBox, rows.Ends);
        ShowRow(_lineEndBox, rows.Ends);
        ShowRow(_arcsRow, rows.Arcs);
        // When RowsFor shows no measurement row, the values below are left as they were.
        if (!rows.Any) return;
        _measureLookBox.SelectedIndex = MeasureLooks.StyleIndex(dim);
        _labelPlaceBox.SelectedIndex = MeasureLooks.LabelPlaceIndex(Styles.Text(m["labelPlace"]));
        // A missing offset shows 0, and a stored value outside ±2000 is clamped, so 5000 shows as
        // 2000.
        _dimOffsetUpDown.Value = (decimal)Math.Clamp(Styles.Number(m["dimOffset"]) ?? 0, -2000d, 2000d);
        // Index 1 means diameter; a missing, non-boolean or false "diameter" selects 0.
        _radiusShowBox.SelectedIndex = m["diameter"] is JsonValue dv1 && dv1.TryGetValue(out bool diameter) && diameter ? 1 : 0;
        _radiusPickBox.SelectedIndex = MeasureLooks.RadiusPickIndex(Styles.Text(m["radiusPick"]));
        _lineStartBox.SelectedIndex = MeasureLooks.EndingIndex(Styles.Text(m["lineStart"]));
        _lineEndBox.SelectedIndex = MeasureLooks.EndingIndex(Styles.Text(m["lineEnd"]));
        _arcsLabel.Text = Measure.ArcText(arcs);
        // Every measurement control, including the straighten button, is enabled only when the
        // inspector is editable and the item is not locked.
        bool on = editable && !locked;
        foreach (var c in new Control[] { _measureLookBox, _labelPlaceBox, _dimOffsetUpDown,
            _radiusShowBox, _radiusPickBox, _lineStartBox, _lineEndBox, _straightenButton }) c.Enabled = on;
    }

    // Applies the picked measurement style, keeping the current line ends.
    private void CommitMeasureStyle()
    {
        // The line ends are read from the same style the rows show, so switching the style keeps
        // the ends the user sees.
        var m = MeasureLookStyle(_selection.Count > 0, SelectedMarkups().FirstOrDefault());
        ApplyMeasureStyle(MeasureLooks.StylePatch(
            MeasureLooks.Looks[_measureLookBox.SelectedIndex].Dimension,
            Styles.Text(m["lineStart"]), Styles.Text(m["lineEnd"])));
    }

    // Applies the looks rows' style. With a selection it also keeps a managed local
    // that overlays the inspector while the selection and model version stay the same.
    private void ApplyMeasureStyle(JsonObject patch)
    {
        // With nothing selected the EditProperties check is skipped, so the tool defaults can
        // still be edited; otherwise the patch is dropped before the form is ready, when the
        // edition doesn't allow inspector edits, or when editing properties isn't allowed.
        if (!_ready || !EditionRules.InspectorEditable(Edition.IsPro) ||
            (_selection.Count > 0 && !Allowed(Command.EditProperties))) return;
        if (_selection.Count > 0)
        {
            string key = MeasureLocalKey();
            // With a matching key the new patch is merged onto the existing local, so two quick
            // changes to the same selection both stay visible; with a stale key the null entry
            // leaves the local as this patch alone.
            _measureLocal = Styles.Merge(new[] { _measureLocalKey == key ? _measureLocal : null, patch });
            _measureLocalKey = key;
        }
        ApplyStyle(patch);
        // The inspector refresh then reads the updated local through MeasureLookStyle.
        UpdateInspector();
    }

    // The arc row's straighten button.
    private void StraightenSelection()
    {
        if (_selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        // Straightening applies to every selected markup, not only the first one the rows
        // describe.
        EditMarkupsAsync(_selection, MeasureLooks.Straighten);
    }

    // The slope rows: the Slope box for the whole run and the Segments table;
    // ShowSlopeRow shows one or the other.
    private void BuildSlopeRow()
    {
        new ThemedToolTip().SetToolTip(_slopeBox,
            "A slope (1:12, 8 %, 4.5°) or a rise (3'-6\"): the measurement shows its true " +
            "3D length too, and the list and totals use it");
        A11y.Name(_slopeBox, "Slope", "A slope (1:12, 8 %, 4.5°) or a rise (3'-6\"): the measurement shows its true " +
                "3D length too, and the list and totals use it");
        AddRow("Slope:", _slopeBox);
        _slopeBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                // Suppressing the key press stops Return from reaching the text box as a typed
                // key.
                e.SuppressKeyPress = true;
                // Return only applies a changed field.
                if (_slopeBox.Modified)
                    CommitSlope();
            }
        };
        // Leaving the box also commits; CommitSlope clears Modified, so Return followed by Leave
        // commits only once.
        _slopeBox.Leave += (_, _) => { if (_slopeBox.Modified) CommitSlope(); };
        new ThemedToolTip().SetToolTip(_slopeAllBox,
            "Give every segment the slope or rise typed here (blank makes the whole run flat)");
        A11y.Name(_slopeAllBox, "Apply to all", "Give every segment the slope or rise typed here (blank makes the whole run flat)");
        // Apply and Return share one path (like the per-segment cells below).
        _slopeAllButton.Click += (_, _) => CommitSlopeSegments(-1, _slopeAllBox.Text);
        _slopeAllBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                // Unlike the segment cells, the apply box commits on Return without checking
                // Modified.
                CommitSlopeSegments(-1, _slopeAllBox.Text);
            }
        };
        AddRow("Segments:", _slopeTable);
    }

    // Rebuilds the Segments table for the selection's first markup when its segment
    // count has changed, then fills the plan lengths and slopes; the apply-to-all
    // box, its button and the total line are appended last.
    private void FillSlopeTable(IReadOnlyList<MeasureSlope.Segment> rows, JsonObject markup, bool enabled)
    {
        // Controls are rebuilt only when the segment count changes; with the same count the
        // existing cells are reused and only their texts are refreshed.
        if (_slopeCells.Count != rows.Count)
        {
            _slopeTable.SuspendLayout();
            // The shared apply box, apply button and total line are taken out and kept, not
            // disposed, because they are added back after the new cells.
            _slopeTable.Controls.Remove(_slopeAllBox);
            _slopeTable.Controls.Remove(_slopeAllButton);
            _slopeTable.Controls.Remove(_slopeTotal);
            foreach (var (l, c, l3) in _slopeCells)
            {
                // The cell's tooltip is cleared before disposal, so _slopeCellTips no longer holds
                // an entry for it.
                _slopeCellTips.SetToolTip(c, null);
                l.Dispose(); c.Dispose(); l3.Dispose();
            }
            _slopeTable.Controls.Clear();
            _slopeCells.Clear();
            _slopeTable.RowStyles.Clear();
            // One row per segment plus three for the apply box, the apply button and the total;
            // four segments give seven rows, with the box at row 4, the button at 5 and the total
            // at 6.
            _slopeTable.RowCount = rows.Count + 3;
            // Half the properties row gap, in device units, becomes the top and bottom margin of
            // each cell and of the apply controls.
            int gap = LogicalToDeviceUnits((int)RightColumnRules.PropertiesRowGap(AppSettings.RowPitch) / 2);
            for (int i = 0; i < rows.Count; i++)
            {
                // The index is copied so each handler keeps its own segment number; the loop
                // variable is shared across iterations.
                int index = i;
                var lengthLabel = new Label
                {
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0)
                };
                var cell = new TextBox { Width = LogicalToDeviceUnits(70), PlaceholderText = "flat", Margin = new Padding(0, gap, 0, gap) };
                var totalLabel = new Label
                {
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Tag = Chrome.MutedTag,
                    Margin = new Padding(LogicalToDeviceUnits(6), 0, 0, 0)
                };
                _slopeCellTips.SetToolTip(cell,
                    "This segment's slope (1:12, 8 %, 4.5°) or rise (3'-6\"); blank is flat");
                A11y.Name(cell, $"Segment {i + 1} slope", "This segment's slope (1:12, 8 %, 4.5°) or rise (3'-6\"); blank is flat");
                cell.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Return)
                    {
                        e.SuppressKeyPress = true;
                        if (cell.Modified)
                            CommitSlopeSegments(index, cell.Text);
                    }
                };
                cell.Leave += (_, _) => { if (cell.Modified) CommitSlopeSegments(index, cell.Text); };
                _slopeTable.Controls.Add(lengthLabel, 0, i);
                _slopeTable.Controls.Add(cell, 1, i);
                _slopeTable.Controls.Add(totalLabel, 2, i);
                _slopeCells.Add((lengthLabel, cell, totalLabel));
            }
            _slopeAllBox.Width = LogicalToDeviceUnits(70);
            _slopeAllBox.Margin = new Padding(0, gap, 0, gap);
            _slopeTable.Controls.Add(_slopeAllBox, 1, rows.Count);
            _slopeTable.Controls.Add(_slopeAllButton, 1, rows.Count + 1);
            _slopeTable.SetColumnSpan(_slopeAllButton, 2);
            _slopeAllButton.Margin = new Padding(0, gap, 0, gap);
            _slopeTable.Controls.Add(_slopeTotal, 0, rows.Count + 2);
            _slopeTable.SetColumnSpan(_slopeTotal, 3);
            _slopeTable.ResumeLayout(true);
            Chrome.Style(_slopeTable, Chrome.Surface, FormGridStyle.Pane);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            var (l, c, l3) = _slopeCells[i];
            l.Text = $"{i + 1}.  {rows[i].Plan}";
            // Don't clobber what the user is typing.
            if (!c.Focused || !c.Modified) { c.Text = rows[i].Slope; c.Modified = false; }
            // The 3D length appears only for segments with a slope; flat segments leave the third
            // column blank.
            l3.Text = rows[i].Slope.Length > 0 ? "3D " + rows[i].Length3D : "";
            c.Enabled = enabled;
        }
        _slopeAllBox.Enabled = _slopeAllButton.Enabled = enabled;
        // The total line wraps at half the inspector's width.
        _slopeTotal.MaximumSize = new Size(_inspectorGrid.ClientSize.Width / 2, 0);
        _slopeTotal.Text = MeasureSlope.TotalLine(markup);
    }

    // Applies one commit to the single selected markup: a segment's own slope
    // (index >= 0, from its cell) or the whole run (-1).
    private void CommitSlopeSegments(int index, string text)
    {
        // Segment slopes need exactly one selected markup, because the table and its indices come
        // from a single markup.
        if (_syncingInspector || !EditionRules.InspectorEditable(Edition.IsPro) || _selection.Count != 1 || !Allowed(Command.EditProperties)) return;
        // Invalid text leaves Modified set, so the typed text stays in the cell.
        if (!MeasureSlope.Valid(text)) { System.Media.SystemSounds.Beep.Play(); return; }  // leave the cell in error
        if (index >= 0 && index < _slopeCells.Count)
            _slopeCells[index].Cell.Modified = false;
        EditMarkupsAsync(_selection.ToList(), m =>
        {
            if (index < 0) MeasureSlope.ApplyToAll(m, text);
            else MeasureSlope.SetSegment(m, index, text);
        });
    }

    // Shows the Segments table when the selection uses it, else the Slope box.
    private void ShowSlopeRow(IReadOnlyList<JsonObject> selected, bool editable, bool locked)
    {
        // The rows show only when every selected item resolved to a markup (the counts match) and
        // each markup's type accepts a slope.
        bool some = selected.Count > 0 && selected.Count == _selection.Count &&
                    selected.All(m => MeasureSlope.Applies(Markup.Type(m)));
        bool table = some && MeasureSlope.UsesTable(selected);
        ShowRow(_slopeTable, table);
        if (table)
            FillSlopeTable(MeasureSlope.Segments(selected[0]), selected[0], editable && !locked);
        bool boxRow = some && !table;
        ShowRow(_slopeBox, boxRow);
        if (!boxRow) return;
        // When Common returns no shared text, the box is left blank.
        _slopeBox.Text = Common(selected, MeasureSlope.Text) ?? "";
        // Modified is reset so the refreshed text is not taken as a user edit on the next Leave.
        _slopeBox.Modified = false;
        _slopeBox.Enabled = editable && !locked;
    }

    // Commits the whole-run slope to every selected markup.
    private void CommitSlope()
    {
        if (_syncingInspector || !EditionRules.InspectorEditable(Edition.IsPro) || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        _slopeBox.Modified = false;   // accepted — don't let the other commit sites resend it
        string text = _slopeBox.Text;
        if (text.Trim() == "mixed") return;   // someone typed the summary word back — leave it
        // Modified is already cleared, so an invalid entry is not retried when the box loses
        // focus.
        if (!MeasureSlope.Valid(text)) { System.Media.SystemSounds.Beep.Play(); return; }
        // Every selected markup gets the same whole-run slope text.
        EditMarkupsAsync(_selection.ToList(), m => MeasureSlope.Set(m, text));
    }

    private void OnTypedLength(TypedLengthMessage m)
    {
        // The message is used only to decide whether to beep.
        if (m.ShouldBeep) System.Media.SystemSounds.Beep.Play();
    }
}
