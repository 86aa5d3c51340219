/*
 * Sizes, places, spaces and shows the inspector's property rows, and refills them whenever the
 * selection changes. OnSelection commits pending typing for the old selection, records the new
 * selection and its style, then calls UpdateInspector. UpdateInspector decides each row's
 * visibility through ShowRow, which records the choice in _rowShown. UpdateInspectorSections then
 * reads _rowShown to settle section captions and hidden rows. UpdateInspector ends by storing the
 * selection it filled in _inspectorFilledFor, and Editing compares against it so a refresh never
 * overwrites typing that belongs to the current selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

internal sealed partial class MainForm
{
    // The inspector's grid: rows -----------------------------------------------------------

    // Holds a row to one line. An auto-sized label takes the line height. Pill rows,
    // non-wrapping flow rows and single-row tables are clamped to the line, and their
    // controls lose their vertical margins.
    private void OneLineRow(Control row)
    {
        // The single line height in device pixels. Auto-sized labels, whether the row itself or
        // its children, take it as their minimum height.
        int height = LogicalToDeviceUnits(FormGridStyle.Pane.FieldHeight);

        // A label on a taller line keeps its side and is centred vertically.
        void AsLabelLine(Label r, int h)
        {
            // Only the minimum height changes, so a label can still grow wider or taller but never
            // shorter than the line.
            r.MinimumSize = new Size(r.MinimumSize.Width, h);
            // TopRight and MiddleRight become MiddleRight. Every other alignment, including
            // TopCenter or BottomRight, becomes MiddleLeft.
            r.TextAlign = r.TextAlign is ContentAlignment.TopRight or ContentAlignment.MiddleRight
                ? ContentAlignment.MiddleRight
                : ContentAlignment.MiddleLeft;
        }

        // A row that is itself an auto-sized label needs nothing else, so its children and size
        // limits are left alone.
        if (row is Label own && own.AutoSize)
        {
            AsLabelLine(own, height);
            return;
        }

        // Undocked auto-sized labels inside the row take the line height too.
        foreach (Control child in row.Controls)
            if (child is Label childLabel && childLabel.AutoSize && child.Dock == DockStyle.None)
            {
                AsLabelLine(childLabel, height);
                // With zero vertical margins the label's line height fits the row exactly.
                childLabel.Margin = new Padding(childLabel.Margin.Left, 0, childLabel.Margin.Right, 0);
            }

        // After the label pass, every other kind of row keeps its own height. A table with
        // RowCount 0 counts as single-row here.
        if (row is not PillHost && row is not FlowLayoutPanel { WrapContents: false } &&
            row is not TableLayoutPanel { RowCount: <= 1 }) return;

        int rowHeight = LogicalToDeviceUnits(FormGridStyle.Pane.FieldHeight);
        // Setting both minimum and maximum pins the height exactly, while each width limit is
        // kept.
        row.MinimumSize = new Size(row.MinimumSize.Width, rowHeight);
        row.MaximumSize = new Size(row.MaximumSize.Width, rowHeight);
        // Controls inside a pill host keep their margins, anchors and sizes.
        if (row is PillHost) return;

        foreach (Control child in row.Controls)
        {
            child.Margin = new Padding(child.Margin.Left, 0, child.Margin.Right, 0);

            // Undocked controls drop their vertical anchors so the row's height holds them.
            if (child.Dock == DockStyle.None) child.Anchor &= ~(AnchorStyles.Top | AnchorStyles.Bottom);

            // Auto-sized buttons are given a fixed size that fits their text.
            if (child is Button button && button.AutoSize) PaneButton(button, child.Margin);

            // Only fixed-size children are shrunk. Auto-sized ones are still held by the row's
            // maximum height.
            if (child.Height > rowHeight && !child.AutoSize) child.Height = rowHeight;
        }
    }

    // A pane button as wide as its text in the inspector's font, at the pane's button height.
    private void PaneButton(Button button, Padding margin)
    {
        // Example: text measuring 40 px at 100% scaling gives a 56 px button.
        int width =
            TextRenderer.MeasureText(button.Text, _inspector.Font).Width +
            LogicalToDeviceUnits(16);
        // AutoSize must be off first, or the fixed Size below would be recalculated away.
        button.AutoSize = false;
        button.Size = new Size(width, LogicalToDeviceUnits(FormGridStyle.Pane.ButtonHeight));
        button.Margin = margin;
    }

    // Places the rows in two columns, moving to a new row before a span that doesn't fit.
    private void PlaceGridRows()
    {
        // Suspending layout means moving every cell costs one relayout on resume.
        _inspectorGrid.SuspendLayout();
        int row = 0, column = 0;
        foreach (Control control in _gridOrder)
        {
            // Example: spans 1, 2, 1 place at (0,0), then (0,1) after wrapping because 1+2 > 2,
            // then (0,2). That gives RowCount 3.
            int span = _inspectorGrid.GetColumnSpan(control);
            if (column + span > 2) { row++; column = 0; }
            _inspectorGrid.SetCellPosition(control, new TableLayoutPanelCellPosition(column, row));
            column += span;
            // A full row, at column 2, starts the next one at once, so the next control begins at
            // column 0.
            if (column >= 2) { row++; column = 0; }
        }
        // A partly filled last row is counted. An empty _gridOrder still yields one row.
        _inspectorGrid.RowCount = Math.Max(1, row + (column > 0 ? 1 : 0));
        _inspectorGrid.ResumeLayout();
    }

    // The label of a property row, right-aligned at the pane's label size, with its text
    // as its tooltip.
    private Label RowLabel(string label)
    {
        FormGridStyle style = FormGridStyle.Pane;
        // FormGridLayout prepares the text for the pane style. An empty result gets no tooltip.
        string text = FormGridLayout.LabelText(style, label);
        var control = new Label
        {
            Text = text, AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
            TextAlign = ContentAlignment.MiddleRight, Anchor = AnchorStyles.Top | AnchorStyles.Left,
            Tag = Chrome.MutedTag,
            Size = new Size(LogicalToDeviceUnits(style.LabelWidth), LogicalToDeviceUnits(style.FieldHeight))
        };
        // The tooltip shows the whole text, which AutoEllipsis may cut in the label.
        if (text.Length > 0) _rowTips.SetToolTip(control, text);
        return control;
    }

    // Splits the row gap for the current pitch between a row's top and bottom. The label
    // gets the same, plus the gutter on its right.
    internal void ApplyRowMargins(Control control, Label label)
    {
        int gap = RightColumnRules.PropertiesRowGap(AppSettings.RowPitch);
        // An odd gap puts the extra unit on top. For example, a gap of 5 gives 3 above and 2
        // below, before scaling.
        int top = LogicalToDeviceUnits((gap + 1) / 2), bottom = LogicalToDeviceUnits(gap / 2);
        control.Margin = new Padding(0, top, 0, bottom);
        // The label's right gutter separates it from its field.
        label.Margin = new Padding(0, top, LogicalToDeviceUnits(FormGridStyle.Pane.Gutter), bottom);
    }

    // Reapplies the current pitch to every row and its label.
    private void ApplyInspectorPitch()
    {
        _inspectorGrid.SuspendLayout();
        // Fixed rows and column rows are held in separate collections, so both are walked.
        foreach (var (control, label) in _rowLabels)
            ApplyRowMargins(control, label);
        foreach (ColumnRow row in _columnRows)
            ApplyRowMargins(row.Control, row.Label);
        // performLayout: true lays out at once, so the new spacing shows without waiting for
        // another change.
        _inspectorGrid.ResumeLayout(performLayout: true);
    }

    // Shows or hides a row with its label. A control that is not a row itself but sits
    // in a pill host stands for that host's row.
    private void ShowRow(Control control, bool visible)
    {
        // The control, or its pill host, must be a key of _rowLabels, otherwise the lookup below
        // throws.
        if (!_rowLabels.ContainsKey(control) && control.Parent is PillHost pill) control = pill;
        control.Visible = visible;
        _rowLabels[control].Visible = visible;
        // _rowShown keeps the requested state. The section pass may hide a row without changing
        // this record.
        _rowShown[control] = visible;
    }

    // Section headers decide, through PropertiesSections, whether their caption and each
    // of their shown rows stays visible; other headers show when any of their rows does.
    private void UpdateInspectorSections()
    {
        // Centring is queued until after the current layout pass. Before the handle exists, it is
        // skipped.
        if (IsHandleCreated) BeginInvoke(new Action(CentreInspectorLabels));
        var markups = SelectedMarkups();
        foreach (var (header, rows) in _inspectorSections)
        {
            // Rows never passed to ShowRow read as hidden.
            List<Control> shown = rows.Where(row => _rowShown.GetValueOrDefault(row)).ToList();
            if (header is not SectionHeader section)
            {
                // Sections not shaped for the pane keep the blanket rule.
                header.Visible = shown.Count > 0;
                continue;
            }

            // Each shown row needs an entry in _sectionRowNames. Names compare ordinally.
            PropertiesSections.Outcome outcome = PropertiesSections.Evaluate(
                section.Section, new HashSet<string>(shown.Select(row => _sectionRowNames[row]), StringComparer.Ordinal),
                AppSettings.PropertiesCollapsed, AppSettings.PropertiesShowEmpty, markups);
            section.Apply(outcome);
            // A section whose caption is hidden is hidden as a whole, whatever its rows.
            section.Visible = outcome.CaptionVisible;
            foreach (Control row in shown)
            {
                // Only rows that are already shown can be hidden here. Rows ShowRow hid stay
                // hidden.
                bool visible = !outcome.HiddenRows.Contains(_sectionRowNames[row]);
                row.Visible = visible;
                if (_rowLabels.TryGetValue(row, out Label? label)) label.Visible = visible;
            }
        }
    }

    // The inspector frame takes the canvas style and repaints.
    private void ApplyInspectorChrome()
    {
        // Passing true to Invalidate also repaints the frame's child controls.
        Chrome.Style(_inspectorFrame, Chrome.Canvas);
        _inspectorFrame.Invalidate(true);
    }

    // Selection / inspector ----------------------------------------------------------------

    private void OnSelection(SelectionChanged s)
    {
        // Pending typing commits to the old selection before _selection is replaced. A selection
        // raised while the inspector fills skips this, and so does an unchanged id list.
        if (!_syncingInspector && _selection.Count > 0 && !s.Ids.SequenceEqual(_selection)) FlushInspectorEdits();
        _selection = s.Ids;
        _summary = s.Summary;
        // With no summary style and a non-empty selection, the shown style stays as it was.
        JsonObject? style = _summary?.Style;
        if (style != null)
            ShowStyle(StyleView.From(style));
        else if (_selection.Count == 0)
            // Deselecting falls back to the current tool's defaults.
            ShowStyle(ToolStyleView(_tool));
        // The inspector is refilled before commands, status bar and lists, all of which read the
        // new _selection.
        UpdateInspector();
        UpdateCommands();
        UpdateStatusBar();
        SyncListSelection();
        LayersSelectionChanged();
    }

    // The selected markups as the model holds them; ids it doesn't find are left out.
    private List<JsonObject> SelectedMarkups() =>
        _selection.Select(_model.Find).OfType<JsonObject>().ToList();

    /// <summary>
    /// Each box commits only if the user changed it. Column edits are flushed last.
    /// </summary>
    private void FlushInspectorEdits()
    {
        if (_subjectBox.Modified) CommitSubject();
        if (_commentsBox.Modified) CommitComments();
        if (_depthBox.Modified) CommitDepth();
        FlushColumnEdits();
    }

    // Only when the filled selection is still selected: an unsaved edit to an earlier
    // selection commits on selection changed and must not land on this one.
    private bool Editing(TextBox box) =>
        box.ContainsFocus && box.Modified && _selection.SequenceEqual(_inspectorFilledFor);

    // The inspector fields are typing surfaces as well as read-outs: a refresh must never
    // overwrite an edit in progress. A fill clears the modified flag so it isn't taken for
    // an edit to the new selection.
    private void ShowFieldText(TextBox box, string text)
    {
        // While the user is typing in this box for this selection, the refresh leaves it alone.
        if (Editing(box)) return;
        box.Text = text;
        // Setting Text programmatically would otherwise leave Modified set, and it would commit as
        // an edit.
        box.Modified = false;
    }

    /// <summary>
    /// Works out the context (selection, new-markup defaults or nothing), sets title and hint,
    /// shows or hides each row, then fills values and enabled states.
    /// </summary>
    private void UpdateInspector()
    {
        // The options bar updates outside the try block, so an early return below doesn't skip it.
        UpdateOptionsBar();
        // OnSelection checks this flag, so a selection event raised during the fill doesn't flush
        // edits.
        _syncingInspector = true;
        _inspectorGrid.SuspendLayout();
        try
        {
            // The form-field and link inspectors take over completely. The finally block still
            // resumes layout and records the selection.
            if (ShowFormFieldInspector()) return;
            if (ShowLinkInspector()) return;
            List<JsonObject> markups = SelectedMarkups();
            bool edit = EditionRules.InspectorEditable(Edition.IsPro);
            bool hasSelection = _selection.Count > 0;
            // Tool defaults show only with nothing selected, an editable edition and a tool that
            // creates markups.
            bool forNewMarkups = !hasSelection && edit && Tools.CreatesMarkups(_tool);
            bool single = markups.Count == 1;
            JsonObject? firstMarkup = markups.FirstOrDefault();
            // The summary's type wins, then the first found markup's type, then "".
            string type = _summary?.Type ?? (firstMarkup != null ? Markup.Type(firstMarkup) : "");
            bool measure = hasSelection && Measure.IsMeasureType(type);
            bool locked = markups.Any(Markup.Locked);
            JsonObject? revisionTag = Revisions.Tag(markups);

            if (hasSelection)
            {
                // The title checks in order: revision tag, then more than one selected (for
                // example, 3 selected gives "3 markups"), then legend title, then a non-empty
                // subject, then "Markup".
                _inspectorTitle.Text = revisionTag is { } revision
                    ? Revisions.InspectorTitle(revision, _selection.Count)
                    : _selection.Count != 1
                        ? $"{_selection.Count} markups"
                        : firstMarkup is { } legend && type == "legend"
                            ? Legends.InspectorTitle(legend)
                            : (firstMarkup != null ? Markup.Subject(firstMarkup) : _summary?.Subject) is { Length: > 0 } subject ? subject
                            : "Markup";
                // A hint appears only for a locked selection in an editable edition.
                _inspectorHint.Text = !edit ? "" : locked ? "Locked (Markups ▸ Unlock to edit)" : "";
            }
            else if (forNewMarkups)
            {
                _inspectorTitle.Text = (Tools.Find(_tool)?.Label ?? _tool) + " tool";
                _inspectorHint.Text = "Style for new markups";
            }
            else
            {
                _inspectorTitle.Text = "No selection";
                _inspectorHint.Text = _docId == null ? "Open a drawing to see its markups." : "Select a markup to see its properties.";
            }
            // An empty hint takes no space.
            _inspectorHint.Visible = _inspectorHint.Text.Length > 0;

            ShowRow(_subjectBox, hasSelection);
            ShowRow(_statusBox, hasSelection);
            // Measurements, legends and revision tags have no comments row.
            ShowRow(_commentsBox, hasSelection && !measure && type != "legend" && revisionTag == null);
            ShowSpaceRow(markups, hasSelection && type is not "unknown" and not "legend" and not "revtag",
                edit, locked);
            ShowRow(_measureBox, measure);
            // The depth row shows for volume measurements, or for the volume tool's defaults.
            bool stackMeasurements = markups.Count > 1 && markups.Count == _selection.Count && markups.All(Markup.IsVolume);
            ShowRow(_depthRow,
                hasSelection ? type == "measureVolume" || stackMeasurements
                             : forNewMarkups && _tool == "measureVolume");
            // The scale row is the parent of the scale label. Angle measurements have no scale.
            ShowRow(_scaleLabel.Parent!,
                measure && type != "measureAngle" ||
                forNewMarkups && _tool.StartsWith("measure", StringComparison.Ordinal) && _tool != "measureAngle");
            // Both scale buttons follow the same SetScale permission.
            _setScaleButton.Visible = _calibrateButton.Visible = Allowed(Command.SetScale);
            foreach (Control row in new Control[] { _colourButton, _fillColourButton.Parent!, _widthUpDown, _opacityUpDown, _fontSizeUpDown })
                ShowRow(row, hasSelection || forNewMarkups);
            bool showHatch = hasSelection || forNewMarkups
                ? Hatches.Applies(hasSelection ? type : _tool) && revisionTag == null
                : false;
            // The hatch detail rows show only when the shown style carries a hatch.
            _hatchRowsSet = _shownStyle.Hatch != null;
            ShowRow(_hatchBox, showHatch);
            foreach (Control row in new Control[] { _hatchScaleBox, _hatchAngleUpDown, _hatchColourButton, _hatchWidthUpDown })
                ShowRow(row, showHatch && _hatchRowsSet);
            // The font size row was shown by the loop above. This later call decides it again, for
            // text types and stamps.
            ShowRow(_fontSizeUpDown, (hasSelection || forNewMarkups) && IsTextType(hasSelection ? type : _tool) && revisionTag == null
                || hasSelection && type == "stamp");
            ShowMeasureLookRows(hasSelection ? type : _tool, hasSelection, forNewMarkups, firstMarkup, edit, locked);
            bool textBox = hasSelection || forNewMarkups
                ? IsTextBoxType(hasSelection ? type : _tool) : false;
            foreach (Control row in new Control[] { _alignBox, _valignBox, _marginUpDown, _borderBox })
                ShowRow(row, textBox);
            // A stamp counts as text only when its markup has a "stamp" object.
            bool textStampOnly = hasSelection && type == "stamp"
                && firstMarkup?["stamp"] is JsonObject;
            _textStampShown = textStampOnly;
            ShowRow(_textStyleRow, textBox || textStampOnly);
            // Toggles 2 and 3 are hidden for text stamps, so _textStyleToggles needs at least four
            // entries.
            _textStyleToggles[2].Visible = !textStampOnly;
            _textStyleToggles[3].Visible = !textStampOnly;
            bool cloudCallout = single ? CloudCallouts.Has(firstMarkup) : forNewMarkups && _tool == "cloudCallout";
            ShowRow(_cloudSizeBox, cloudCallout);
            ShowSequenceRows(markups, hasSelection, forNewMarkups, textBox, edit, locked);
            ShowPositionRow(hasSelection && PositionFields.Applies(type));
            ShowToolDefaultsRow(markups, hasSelection, forNewMarkups, edit);
            ShowStampRows(single ? Stamps.Template(firstMarkup) : null, edit, locked);
            ShowStencilRows(single ? firstMarkup : null);
            ShowLegendRows(single ? Legends.Definition(firstMarkup) : null, edit, locked);
            ShowRevisionRows(revisionTag, edit, locked);
            ShowRow(_layerLabel, hasSelection && type != "unknown");
            // Different layers show "Various". A single markup without a layer, or no markups,
            // shows "".
            _layerLabel.Text = Common(markups, Markup.Layer)
                ?? (markups.Count > 1 ? "Various" : "");
            ShowRow(_authorLabel, single);
            ShowRow(_createdLabel, single);
            ShowRow(_modifiedLabel, single);
            ShowRow(_repliesLabel, single);
            ShowRow(_replyBox.Parent!, single && edit && Allowed(Command.Reply));
            ShowHistoryRows(single && type != "unknown" ? firstMarkup : null);
            ShowPhotoRows(single ? firstMarkup : null, edit && !locked);
            ShowColumnRows(markups, hasSelection && type != "unknown" && type != "legend", edit, locked);
            ShowCutoutRows(single && Cutouts.Applies(type) ? firstMarkup : null, edit, locked);
            ShowSlopeRow(markups, edit, locked);
            ShowRedactionRows(markups, edit, locked);
            // Sections are evaluated only after every ShowRow call, so _rowShown is complete.
            UpdateInspectorSections();

            if (hasSelection)
            {
                ShowFieldText(_subjectBox, Common(markups, Markup.Subject) ?? _summary?.Subject ?? "");
                // The summary's comments are used only when no selected id resolved to a markup.
                ShowFieldText(_commentsBox, Common(markups, Markup.Contents) ?? (markups.Count == 0 ? _summary?.Contents ?? "" : ""));
                // A markup without a status counts as "None". Mixed statuses, or a name missing
                // from StatusNames, clear the selection to -1.
                string? status = Common(markups, m => Markup.Status(m) ?? "None");
                _statusBox.SelectedIndex = status != null ? Array.IndexOf(StatusNames, status) : -1;
                _measureBox.Text = _summary?.Measure ?? (firstMarkup != null ? Markup.MeasureText(firstMarkup, _model) : "");
                if (firstMarkup != null)
                {
                    _authorLabel.Text = Markup.Author(firstMarkup);
                    // Times use the local zone and the culture's short "g" pattern. A missing time
                    // shows "".
                    _createdLabel.Text = Markup.Created(firstMarkup)?.ToLocalTime()
                        .ToString("g", CultureInfo.CurrentCulture) ?? "";
                    _modifiedLabel.Text = Markup.Modified(firstMarkup)?.ToLocalTime()
                        .ToString("g", CultureInfo.CurrentCulture) ?? "";
                    _repliesLabel.Text = Replies.Text(firstMarkup, CultureInfo.CurrentCulture);
                }
            }
            // The volume row follows the measured solids; the new-markup row follows the default.
            List<JsonObject> volumes = [.. markups.Where(Markup.IsVolume)];
            // With a selection, depth is the common depth of the volumes, or "" when they differ.
            // Otherwise it is the saved default.
            ShowFieldText(_depthBox, hasSelection
                ? Common(volumes, m => Measure.DepthText(Markup.Depth(m), null)) ?? ""
                : Measure.DepthText(AppSettings.VolumeDepth, null));
            string unit = (hasSelection ? Common(volumes, m => Markup.DepthUnit(m) ?? AppSettings.VolumeDepthUnit) : null) ?? AppSettings.VolumeDepthUnit;
            // An unknown unit falls back to the first entry rather than -1.
            _depthUnitBox.SelectedIndex = Math.Max(0, Measure.DepthUnits.ToList().IndexOf(unit));
            int inspectorPage = firstMarkup != null ? Markup.Page(firstMarkup) : _pageIndex;
            _scaleLabel.Text = (firstMarkup != null ? Markup.ScaleOf(firstMarkup, _model) : _model.ScaleFor(inspectorPage)).Label;
            _subjectBox.ReadOnly = _commentsBox.ReadOnly = !edit;
            // Locking disables the boxes only in an editable edition. A read-only edition leaves
            // them enabled but read-only.
            _subjectBox.Enabled = _commentsBox.Enabled = !locked || !edit;
            foreach (Control row in new Control[] { _statusBox, _colourButton, _fillColourButton, _noFillBox,
                        _borderBox, _widthUpDown, _opacityUpDown, _fontSizeUpDown, _alignBox, _valignBox,
                        _marginUpDown,
                        _depthBox, _depthUnitBox, _cloudSizeBox,
                        _hatchBox, _hatchScaleBox, _hatchAngleUpDown, _hatchColourButton, _hatchWidthUpDown })
                row.Enabled = edit && !locked;
            foreach (GlyphToggle toggle in _textStyleToggles) toggle.Enabled = edit && !locked;
            // The style is shown after the blanket enabling, so the two overrides below win.
            ShowInspectorStyle(_shownStyle);
            // Text without a box has no outline to set.
            if ((hasSelection ? type : _tool) == "text" && !_shownStyle.Border) _widthUpDown.Enabled = false;
            // Cloud callouts are excluded, so their border stays free to change.
            bool fixedBorder = (hasSelection ? type : _tool) == "callout" && !cloudCallout;
            if (fixedBorder)
            {
                _borderBox.Checked = true;
                _borderBox.Enabled = false;
            }
            // A null tip clears one left from an earlier callout.
            _rowTips.SetToolTip(_borderBox, fixedBorder
                ? "A callout always has its border, as other PDF apps draw it. For text without a box, use a text box and an arrow."
                : null);
            ApplyStandardsInspectorLocks(edit && !locked);
            // The found markups give the types. Otherwise the summary type stands in, and with no
            // selection the list is empty.
            FollowSelectionSection(hasSelection
                ? markups.Count > 0 ? markups.Select(Markup.Type) : new[] { type }
                : Array.Empty<string>());
        }
        finally
        {
            _inspectorGrid.ResumeLayout();
            _syncingInspector = false;
            // Editing compares against this, so typing counts as an edit only for the selection
            // that was filled.
            _inspectorFilledFor = _selection;
        }
    }

    /// <summary>
    /// Measurement types also count as text, so they get the font size row.
    /// </summary>
    private static bool IsTextType(string type) =>
        type is "text" or "callout" or "cloudCallout" or "note" or "multiple" || Measure.IsMeasureType(type);

    // Types whose text sits in a box.
    private static bool IsTextBoxType(string type) =>
        type is "text" or "callout" or "cloudCallout";

    /// <summary>
    /// Returns the field when all markups agree, otherwise null. Null also comes back for an empty
    /// list or when all values are null. For example, "A","A" gives "A", and "A","B" gives null.
    /// </summary>
    private static string? Common(IReadOnlyList<JsonObject> markups, Func<JsonObject, string?> field)
    {
        if (markups.Count == 0) return null;
        string? first = field(markups[0]);
        return markups.All(m => field(m) == first) ? first : null;
    }

    private static ComboBox DropDownList(string[] items)
    {
        // DropDownList allows picking only from the items, not typing.
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items);
        return box;
    }

    /// <summary>
    /// Over a closed combo box, the wheel scrolls the pane instead of changing the item.
    /// </summary>
    private void WheelScrollsInspector(ComboBox box)
    {
        box.MouseWheel += (_, e) =>
        {
            // An open list keeps normal wheel behaviour. Only HandledMouseEventArgs can be marked
            // handled.
            if (box.DroppedDown || e is not HandledMouseEventArgs handled) return;
            handled.Handled = true;
            // Example: Delta 120, 3 scroll lines and a delta of 120 give 3 lines. Scrolling down
            // gives negative Delta and negative lines.
            int lines = e.Delta * SystemInformation.MouseWheelScrollLines / SystemInformation.MouseWheelScrollDelta;
            Point pos = _inspector.AutoScrollPosition;
            // The getter returns negative offsets and the setter takes positive ones, hence the
            // negation. For example, Y of -200, 3 lines and a 15 px font give 155.
            _inspector.AutoScrollPosition = new Point(-pos.X, -pos.Y - lines * _inspector.Font.Height);
        };
    }
}
