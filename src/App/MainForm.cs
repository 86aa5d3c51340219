/*
 * Builds the Properties inspector pane: section headers and label/control rows go into a
 * two-column table, sizes are scaled from logical units to device pixels, and each editor's events
 * are wired to commit calls or JSON style patches. BuildInspector adds everything in display order
 * through AddSection and AddRow. Those two methods record which controls belong to each section in
 * _inspectorSections and each control's label in _rowLabels. Once every row exists, the grid's
 * children are copied into _gridOrder before PlaceGridRows and UpdateInspector run. Most handlers
 * do nothing while _syncingInspector is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    void BuildInspector()
    {
        // The margins in g are logical units, cast to int and then scaled, so a MarginLeft of 8
        // becomes 12 device pixels at 150% scaling.
        var g = FormGridStyle.Pane;
        // This font and the title font created below are disposed by the Disposed handler at the
        // end of this method.
        _inspector.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _inspector.Padding = new Padding(LogicalToDeviceUnits((int)g.MarginLeft), LogicalToDeviceUnits((int)g.MarginTop), LogicalToDeviceUnits((int)g.MarginRight), LogicalToDeviceUnits((int)g.MarginBottom));

        // The first column sizes to the widest label and the second takes all remaining width, so
        // editors stretch with the pane.
        _inspectorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _inspectorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _inspectorTitle.Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.15f, FontStyle.Bold);
        _inspectorTitle.Margin = new Padding(0, 0, 3, LogicalToDeviceUnits(2));
        _inspectorHint.Margin = new Padding(0, 0, 3, LogicalToDeviceUnits(8));
        _inspectorGrid.Controls.Add(_inspectorTitle);
        // The title and hint span both columns so they sit above the label/control pairs.
        _inspectorGrid.SetColumnSpan(_inspectorTitle, 2);
        _inspectorGrid.Controls.Add(_inspectorHint);
        _inspectorGrid.SetColumnSpan(_inspectorHint, 2);

        // The status handler maps SelectedIndex back through StatusNames, so the item order here
        // must match that array.
        _statusBox.Items.AddRange(StatusNames);
        _commentsBox.Height = LogicalToDeviceUnits(72);

        // Fill colour and the No-fill toggle share a row.
        var fillRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        fillRow.Controls.Add(_fillColourButton);
        fillRow.Controls.Add(_noFillBox);
        _noFillBox.Anchor = AnchorStyles.Left;
        _noFillBox.Margin = new Padding(LogicalToDeviceUnits((int)g.PairGap), 0, 0, 0);

        // A maximum height of 0 means no height limit; with wrapping on, the buttons drop below
        // the scale label once the row would pass 200 logical units.
        var scaleRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Padding.Empty, MaximumSize = new Size(LogicalToDeviceUnits(200), 0) };
        scaleRow.Controls.Add(_scaleLabel);
        scaleRow.Controls.Add(_calibrateButton);
        scaleRow.Controls.Add(_setScaleButton);
        _scaleLabel.Margin = new Padding(0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(6), 0);
        // The right and bottom gaps keep the buttons apart when they wrap onto a new line.
        foreach (var button in new[] { _calibrateButton, _setScaleButton })
            PaneButton(button, new Padding(0, 0, LogicalToDeviceUnits(4), LogicalToDeviceUnits(4)));

        _depthUnitBox.Items.AddRange(Measure.DepthUnits.ToArray());
        _depthUnitBox.Width = LogicalToDeviceUnits(56);
        _depthUnitBox.Margin = new Padding(LogicalToDeviceUnits(4), 0, 0, 0);
        var depthRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        depthRow.Controls.Add(new PillHost(_depthBox, 56));
        depthRow.Controls.Add(_depthUnitBox);
        _depthRow = depthRow;

        // Rows are added in display order, and each AddRow attaches its control to the most recent
        // section, so every row must follow its own AddSection.
        AddSection("Markup");
        AddRow("Subject:", _subjectBox);
        AddRow("Status:", _statusBox);
        AddRow("Comments:", _commentsBox);
        BuildPhotoRows();
        BuildLegendRows();
        BuildRevisionRows();
        BuildLinkRows();
        BuildSpacesRows();
        BuildFormRows();
        BuildRedactionRows();
        BuildMeasureLookRows();
        BuildSequenceRows();
        BuildStampRows();
        BuildStencilRows();

        // An entry with this id must exist, because .Title is read from the result of Find without
        // a null check.
        AddSection(PropertiesSections.Find("style")!.Title, "style");
        AddRow("Colour:", _colourButton);
        AddRow("Fill:", fillRow);
        AddRow("Hatch:", _hatchBox);
        AddRow("Hatch scale:", _hatchScaleBox);
        AddRow("Hatch angle:", new PillHost(_hatchAngleUpDown, 64));
        AddRow("Hatch colour:", _hatchColourButton);
        AddRow("Hatch weight:", new PillHost(_hatchWidthUpDown, 64));
        AddRow("Width (pt):", new PillHost(_widthUpDown, 64));
        AddRow("", _borderBox);
        AddRow("Cloud intensity:", _cloudSizeBox);
        AddRow("Opacity (%):", new PillHost(_opacityUpDown, 64));
        AddRow("Font size:", new PillHost(_fontSizeUpDown, 64));
        AddLineEndRows();
        BuildToolDefaultsRow();
        AddSection(PropertiesSections.Find("text")!.Title, "text");
        _textStyleRow.Controls.AddRange(_textStyleToggles);
        AddRow("Style:", _textStyleRow);
        AddRow("Align:", _alignBox);
        AddRow("Vertical:", _valignBox);
        AddRow("Margin (pt):", new PillHost(_marginUpDown, 64));
        AddSequenceRows();
        AddSection(PropertiesSections.Find("measurement")!.Title, "measurement");
        AddMeasureLookRows();
        AddCountRows();
        AddRow("Depth:", depthRow);
        BuildSlopeRow();
        BuildCutoutRows();
        AddArcsRow();
        AddRow("Measurement:", _measureBox);
        AddRow("Scale:", scaleRow);
        BuildPositionRow();
        AddSection(PropertiesSections.Find("organise")!.Title, "organise");
        AddRow("Layer:", _layerLabel);
        _rowKeys[_layerLabel] = "layer";
        AddSpaceRow();
        _rowKeys[_spaceBox] = "space";
        AddSection(PropertiesSections.Find("people")!.Title, "people");
        AddRow("Author:", _authorLabel);
        AddRow("Created:", _createdLabel);
        AddRow("Modified:", _modifiedLabel);
        // Capping only the width makes the replies label wrap onto more lines instead of widening
        // the pane.
        _repliesLabel.MaximumSize = new Size(LogicalToDeviceUnits(200), 0);
        AddRow("Replies:", _repliesLabel);
        _rowKeys[_repliesLabel] = "replies";

        // The Reply button keeps its width and the row fills beside it.
        var replyRow = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = Padding.Empty, Dock = DockStyle.Fill };
        replyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        replyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _replyBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _replyBox.Margin = new Padding(0, 0, LogicalToDeviceUnits(4), 0);
        replyRow.Controls.Add(_replyBox);
        replyRow.Controls.Add(_replyButton);
        AddRow("", replyRow);
        BuildHistoryRows();
        // This runs after all rows are built, so it reaches combo boxes nested inside row panels,
        // but not any added to the grid later.
        foreach (var combo in A11y.Descendants(_inspectorGrid).OfType<ComboBox>()) WheelScrollsInspector(combo);
        _inspector.Controls.Add(_inspectorGrid);
        _inspectorCaption.Text = Theme.Caption("Properties");
        _inspectorCaption.Font = Chrome.CaptionFont;
        _inspectorCaption.Height = LogicalToDeviceUnits(32);
        _inspectorCaption.Padding = new Padding(LogicalToDeviceUnits((int)g.MarginLeft), 0, 0, 0);
        _inspectorFrame.Controls.Add(_inspector);
        _inspectorFrame.Controls.Add(_inspectorCaption);
        // The caption shows only while the frame is hosted in a SplitterPanel, and it is checked
        // again on every parent change.
        _inspectorFrame.ParentChanged += (_, _) => _inspectorCaption.Visible = _inspectorFrame.Parent is SplitterPanel;
        ApplyInspectorPitch();
        // The handler is removed again in FormClosed, and OnSectionsChanged also checks
        // IsDisposed.
        AppSettings.SectionsChanged += OnSectionsChanged;

        // SuppressKeyPress keeps Enter from reaching the box. Leaving the box also commits, so
        // both paths end in CommitSubject.
        _subjectBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSubject(); } };
        _subjectBox.Leave += (_, _) => CommitSubject();
        // Clearing Modified on Escape means the depth box's Leave handler then skips CommitDepth.
        // Subject and comments commit on Leave whatever Modified says.
        foreach (var box in new[] { _subjectBox, _commentsBox, _depthBox })
            box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) box.Modified = false; };
        foreach (var box in new[] { _subjectBox, _commentsBox, _depthBox, _revDescriptionBox })
            RestoreOnEscape(box);
        // Escape discards the draft reply without sending it.
        _replyBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _replyBox.Text = ""; } };
        // Comments can hold several lines, so Ctrl+Enter commits while plain Enter
        // keeps inserting one.
        _commentsBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; CommitComments(); } };
        _commentsBox.Leave += (_, _) => CommitComments();
        // Enter commits only an edited depth, so pressing Enter on an unchanged value does
        // nothing.
        _depthBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_depthBox.Modified) CommitDepth(); } };
        _depthBox.Leave += (_, _) => { if (_depthBox.Modified) CommitDepth(); };
        // A unit change commits at once, even when the number itself was not edited.
        _depthUnitBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector) CommitDepth(); };
        // An index of -1 (nothing selected) is ignored. The returned task is discarded, so this
        // handler does not wait for the status change.
        _statusBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _statusBox.SelectedIndex >= 0) _ = SetStatusAsync(_selection, StatusNames[_statusBox.SelectedIndex]); };

        // Only a non-null colour from the picker is applied.
        _colourButton.Click += (_, _) => { if (ChooseColour(_shownStyle.Stroke) is { } hex) SetStroke(hex); };
        _fillColourButton.Click += (_, _) => { if (ChooseColour(_shownStyle.Fill) is { } hex) ApplyStyle(new JsonObject { ["fill"] = hex }); };
        // Checking No fill writes a JSON null for fill. Unchecking restores the shown fill, or
        // #FFFFFF when there is none.
        _noFillBox.CheckedChanged += (_, _) => { if (!_syncingInspector && !_syncingStyle) ApplyStyle(new JsonObject { ["fill"] = _noFillBox.Checked ? null : _shownStyle.Fill ?? "#FFFFFF" }); };
        // The upper bound check ignores any index past the known hatch titles.
        _hatchBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _hatchBox.SelectedIndex >= 0 && _hatchBox.SelectedIndex < Hatches.Titles.Count) ApplyStyle(Hatches.PatternPatch(_hatchBox.SelectedIndex)); };
        _hatchScaleBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _hatchScaleBox.SelectedIndex >= 0) ApplyStyle(Hatches.ScalePatch(_hatchScaleBox.SelectedIndex)); };
        _hatchAngleUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(Hatches.AnglePatch((double)_hatchAngleUpDown.Value)); };
        _hatchWidthUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(Hatches.WidthPatch((double)_hatchWidthUpDown.Value)); };
        // The picker starts from the hatch colour, or from the stroke colour while no hatch colour
        // is set.
        _hatchColourButton.Click += (_, _) => { if (ChooseColour(_shownStyle.HatchColor ?? _shownStyle.Stroke) is { } hex) ApplyStyle(Hatches.ColourPatch(hex)); };
        _rowTips.SetToolTip(_hatchBox, "Hatch over the fill");
        _rowTips.SetToolTip(_hatchScaleBox, "The hatch's size");
        _rowTips.SetToolTip(_hatchAngleUpDown, "The hatch's angle in degrees, 0 to 180");
        _rowTips.SetToolTip(_hatchColourButton, "Hatch colour (until set, the stroke colour)");
        _rowTips.SetToolTip(_hatchWidthUpDown, "The hatch's line weight in points, 0.05 to 6");
        // The border patch is given the stroke colour, falling back to Color when there is no
        // stroke.
        _borderBox.CheckedChanged += (_, _) => { if (!_syncingInspector && !_syncingStyle) ApplyStyle(OptionsBarRules.BorderPatch(_borderBox.Checked, _shownStyle.Stroke ?? _shownStyle.Color)); };
        // SelectedIndex indexes CloudCallouts.Intensities directly, so the box's items must line
        // up with that list.
        _cloudSizeBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _cloudSizeBox.SelectedIndex >= 0) ApplyStyle(new JsonObject { ["cloudIntensity"] = CloudCallouts.Intensities[_cloudSizeBox.SelectedIndex].Value }); };
        _rowTips.SetToolTip(_cloudSizeBox, "How big the cloud's scallops are (the PDF's cloud intensity; other PDF markup apps' cloud callouts use 2)");
        _widthUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["width"] = (double)_widthUpDown.Value }); };
        // The box shows a percentage but a fraction is stored, so 50 becomes 0.5.
        _opacityUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["opacity"] = (double)_opacityUpDown.Value / 100d }); };
        _fontSizeUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["fontSize"] = (double)_fontSizeUpDown.Value }); };
        // Toggle i pairs with TextStyles.Items[i]. Key and toggle are copied into locals so each
        // lambda captures its own values rather than the shared loop variable.
        for (int i = 0; i < _textStyleToggles.Length; i++)
        {
            var key = TextStyles.Items[i].Key;
            _rowTips.SetToolTip(_textStyleToggles[i], TextStyles.Tip(key));
            var toggle = _textStyleToggles[i];
            toggle.Toggled += () => { if (!_syncingInspector) ApplyStyle(TextStyles.Patch(key, toggle.On)); };
        }
        // SelectedIndex indexes Styles.Aligns, and Styles.Valigns on the next line, so each box's
        // item order must match its array.
        _alignBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _alignBox.SelectedIndex >= 0) ApplyStyle(new JsonObject { ["align"] = Styles.Aligns[_alignBox.SelectedIndex] }); };
        _valignBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _valignBox.SelectedIndex >= 0) ApplyStyle(new JsonObject { ["valign"] = Styles.Valigns[_valignBox.SelectedIndex] }); };
        _marginUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["margin"] = (double)_marginUpDown.Value }); };
        _replyBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitReply(); } };
        _replyButton.Click += (_, _) => CommitReply();
        _calibrateButton.Click += (_, _) => SelectTool("calibrate", false);
        _setScaleButton.Click += (_, _) => SetScaleDialog();
        FormClosed += (_, _) => AppSettings.SectionsChanged -= OnSectionsChanged;

        // Frees the two fonts created at the top of this method and the swatch images.
        Disposed += (_, _) =>
        {
            _inspectorTitle.Font.Dispose(); _inspector.Font.Dispose();
            foreach (var image in _inspectorSwatches) image.Dispose();
        };

        // This snapshot of the grid's children in insertion order is taken only after every row
        // exists, and PlaceGridRows works from it.
        _gridOrder.AddRange(_inspectorGrid.Controls.Cast<Control>());
        PlaceGridRows();
        UpdateInspector();
    }

    /// <summary>Refreshes the inspector when the sections' settings change.</summary>
    void OnSectionsChanged()
    {
        // The settings event can fire after the form is disposed, so this returns without touching
        // any controls.
        if (IsDisposed) return;
        UpdateInspector();
    }

    /// <summary>
    /// Adds a header spanning both columns: a collapsible SectionHeader when id names a known
    /// section, otherwise a plain caption label. Each SectionHeader toggle passes the current
    /// setting and the section id to PropertiesSections.Toggle and stores the result back in
    /// AppSettings. Every call opens a new entry in _inspectorSections with an empty control list,
    /// which the following AddRow calls fill. An id that is given but not found falls back to a
    /// plain caption.
    /// </summary>
    void AddSection(string title, string? id = null)
    {
        Control header;
        if (id is not null && PropertiesSections.Find(id) is { } section)
        {
            var toggle = new SectionHeader(section);
            toggle.Toggled += () =>
            {
                AppSettings.PropertiesCollapsed = PropertiesSections.Toggle(AppSettings.PropertiesCollapsed, section.Id);
            };
            toggle.EmptyToggled += () =>
            {
                AppSettings.PropertiesShowEmpty = PropertiesSections.Toggle(AppSettings.PropertiesShowEmpty, section.Id);
            };
            // Left, right and bottom margins are zeroed while the header's existing top margin is
            // kept.
            toggle.Margin = new Padding(0, toggle.Margin.Top, 0, 0);
            header = toggle;
        }
        else
        {
            header = new CaptionLabel
            {
                Text = Theme.Caption(title),
                AutoSize = true,
                Font = Chrome.CaptionFont,
                Tag = Chrome.CaptionTag,
                UseMnemonic = false,
                Margin = new Padding(0, LogicalToDeviceUnits(9), 3, 0),
            };
        }
        _inspectorGrid.Controls.Add(header);
        _inspectorGrid.SetColumnSpan(header, 2);
        // Only the dedicated section header fills the section's full width.
        if (header is SectionHeader) header.Dock = DockStyle.Top;
        _inspectorSections.Add((header, []));
    }

    /// <summary>
    /// Puts a label in the first column and the control in the second, and adds the control to the
    /// current section's list. Rows added before the first AddSection belong to no section. An
    /// empty label string still adds a label cell, so the control stays in the second column.
    /// </summary>
    void AddRow(string label, Control control)
    {
        var captionLabel = RowLabel(label);
        if (_inspectorSections.Count > 0)
            _inspectorSections[^1].Controls.Add(control);
        // Text-like editors stretch across their cell. Other controls are left-aligned unless
        // already docked, so a Dock set earlier, such as the reply row's Fill, is kept.
        if (control is TextBox or ComboBox or NumericUpDown) control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        else if (control.Dock == DockStyle.None) control.Anchor = AnchorStyles.Left;
        // Auto-sized buttons get pane button styling with their current margin.
        if (control is Button pane && pane.AutoSize) PaneButton(pane, control.Margin);
        OneLineRow(control);
        _inspectorGrid.Controls.Add(captionLabel);
        _inspectorGrid.Controls.Add(control);
        _rowLabels[control] = captionLabel;
        ApplyRowMargins(control, captionLabel);
        A11y.NameField(control, label);
    }
}
