using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin;

// ── Options bar and properties panel ────────────────────────────────────
// When a tool is chosen the left edge shows the options for what it draws — the
// size, opacity and measurement settings — bound to the document's style, so
// the next markup takes them. When something is selected it shows its properties
// instead, and those change the selection.

internal sealed partial class MainForm : Form
{
    void ShowInspectorStyle(StyleView style)
    {
        var prev = _syncingInspector;
        _syncingInspector = true;
        try
        {
            _colourButton.Text = style.Stroke ?? "None";
            _colourButton.Hex = style.Stroke;
            _fillColourButton.Text = style.Fill ?? "Choose…";
            _fillColourButton.Hex = style.Fill;
            _noFillBox.Checked = style.Fill == null;
            ShowInspectorHatch(style);
            _borderBox.Checked = style.Border;
            if (!Editing(_widthUpDown)) _widthUpDown.Value = (decimal)Math.Clamp(style.Width, 0, 144);
            if (!Editing(_opacityUpDown))
                _opacityUpDown.Value = (decimal)Math.Clamp(Math.Round(style.Opacity * 100), 0, 100);
            if (!Editing(_fontSizeUpDown)) _fontSizeUpDown.Value = (decimal)Math.Clamp(style.FontSize, 4, 400);
            ComboBoxes.SelectClamped(_alignBox, Array.IndexOf(Styles.Aligns, style.Align));
            ComboBoxes.SelectClamped(_valignBox, Array.IndexOf(Styles.Valigns, style.Valign));
            _textStyleToggles[0].On = OptionsBarRules.BoldShown(style.BoldGiven, style.Bold, _textStampShown);
            _textStyleToggles[1].On = style.Italic;
            _textStyleToggles[2].On = style.Underline;
            _textStyleToggles[3].On = style.Strike;
            if (!Editing(_marginUpDown)) _marginUpDown.Value = (decimal)Math.Clamp(style.Margin, 0, 72);
            ComboBoxes.SelectClamped(_cloudSizeBox, CloudCallouts.IntensityIndex(style.CloudIntensity));
            ShowSequenceStyle(style);
        }
        finally { _syncingInspector = prev; }
    }

    void ShowInspectorHatch(StyleView style)
    {
        while (_hatchBox.Items.Count > Hatches.Titles.Count) _hatchBox.Items.RemoveAt(_hatchBox.Items.Count - 1);
        var index = Hatches.Index(style.Hatch);
        if (index < 0)
        {
            _hatchBox.Items.Add(Hatches.PatternTitle(style.Hatch));
            index = _hatchBox.Items.Count - 1;
        }
        _hatchBox.SelectedIndex = index;
        ComboBoxes.SelectClamped(_hatchScaleBox, Hatches.ScaleIndex(style.HatchScale));
        if (!Editing(_hatchAngleUpDown))
            _hatchAngleUpDown.Value = (decimal)Hatches.ClampAngle(style.HatchAngle);
        if (!Editing(_hatchWidthUpDown))
            _hatchWidthUpDown.Value = (decimal)Hatches.ClampWidth(style.HatchWidth);
        var lines = style.HatchColor ?? style.Stroke ?? "#000000";
        _hatchColourButton.Text = lines;
        _hatchColourButton.Hex = lines;
        if (style.Hatch != null != _hatchRowsSet && _rowLabels.ContainsKey(_hatchScaleBox) &&
            IsHandleCreated && !IsDisposed)
        {
            _hatchRowsSet = style.Hatch != null;
            BeginInvoke(() => { if (!IsDisposed) UpdateInspector(); });
        }
    }

    Image InspectorSwatch(string hex)
    {
        var image = Swatch(hex);
        _swatches.Remove(image);
        _inspectorSwatches.Add(image);
        return image;
    }

    void ReleaseInspectorSwatch(Image? image)
    {
        if (image != null && _inspectorSwatches.Remove(image)) image.Dispose();
    }

    void CommitSubject()
    {
        if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        _subjectBox.Modified = false;
        var text = _subjectBox.Text.Trim();
        if (!StandardsSubjectAllowed(text)) return;
        var markups = SelectedMarkups();
        if (text.Length == 0 || markups.All(m => Markup.Subject(m) == text)) return;
        _ = EditMarkupsAsync(_selection, m =>
        {
            m["subject"] = text;
        });
    }

    void CommitComments()
    {
        if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        _commentsBox.Modified = false;
        var text = _commentsBox.Text.Replace("\r\n", "\n");
        var markups = SelectedMarkups();
        if (markups.All(m => Markup.Contents(m) == text) || text.Length == 0 && Common(markups, Markup.Contents) == null)
            return;
        _ = EditMarkupsAsync(_selection, m => m["contents"] = text);
    }

    void CommitDepth()
    {
        if (_syncingInspector || !EditionRules.InspectorEditable(Edition.IsPro)) return;
        _depthBox.Modified = false;
        // Hold the unit across a retype, so "0.25 in" does not read as 0.25 m (MPC1921).
        var unit = Measure.DepthUnits[Math.Max(0, _depthUnitBox.SelectedIndex)];
        var typed = Measure.ParseDepth(_depthBox.Text, ref unit, null);
        if (typed is not { } depth) return;
        if (_selection.Count > 0)
        {
            if (!Allowed(Command.EditProperties)) return;
            var hurt = _selection.Where(id =>
            {
                var m = _model.Find(id);
                return m is null || Markup.IsVolume(m)
                    && (Markup.Depth(m) != depth || Markup.DepthUnit(m) != unit);
            }).ToList();
            if (hurt.Count > 0)
                _ = EditMarkupsAsync(hurt, m => { if (Markup.IsVolume(m)) Markup.SetDepth(m, depth, unit); });
        }
        if (depth > 0) AppSettings.SetVolumeDepth(depth, unit);
    }

    void CommitReply()
    {
        var text = _replyBox.Text;
        if (_syncingInspector || _selection.Count != 1 || string.IsNullOrWhiteSpace(text) || !Allowed(Command.Reply))
            return;
        _replyBox.Clear();
        _ = AddReplyAsync(_selection[0], text);
    }

    // A reply is a separate object appended to the markup's thread. The comment is never
    // replaced, so the review history the reviewer made is kept and the reviewer still sees
    // their own words beside ours.
    Task AddReplyAsync(string id, string text)
    {
        var reply = Replies.New(Standards.Author(AppSettings.Author), DateTimeOffset.UtcNow, text);
        return EditMarkupsAsync([id], m => Replies.Append(m, reply));
    }

    Task SetStatusAsync(IReadOnlyList<string> ids, string status)
    {
        if (!Allowed(Command.SetStatus)) return Task.CompletedTask;
        return EditMarkupsAsync(ids, m =>
        {
            // Setting None on a markup with no status would still record the change, and so
            // mark the file dirty, without changing anything a reviewer can see.
            if (status == "None" && Markup.Status(m) == null) return;
            m["status"] = status;
        });
    }

    // ── Revision tag properties ─────────────────────────────────────────
    // Revision, Description and Tag appear in the properties panel when the
    // selection has a revision tag — a band across a revised area, or a cloud
    // that closes that band. The Revisions segment of the Markups menu makes the
    // bands; these items change one afterwards.

    void BuildRevisionRows()
    {
        _revShapeBox.Items.AddRange([.. Revisions.Shapes.Select(s => (object)s.Item2)]);
        _revisionBox.DropDownWidth = LogicalToDeviceUnits(320);
        new ThemedToolTip().SetToolTip(_revisionBox,
            "The revision this change belongs to (Markups ▸ Revision Schedule… lists them)");
        AddSection("Revision");
        AddRow("Revision:", _revisionBox);
        AddRow("Description:", _revDescriptionBox);
        AddRow("Tag:", _revShapeBox);

        _revisionBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector) CommitRevisionChoice(); };
        _revDescriptionBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            CommitRevisionDescription();
        };
        // Commit on Leave as well; a box that waited for Enter would forget a
        // typed change taken with Tab or a click instead (MPC1921).
        _revDescriptionBox.Leave += (_, _) => CommitRevisionDescription();
        _revShapeBox.SelectedIndexChanged += (_, _) =>
        {
            if (!_syncingInspector && _revShapeBox.SelectedIndex >= 0)
                SetTagRevision(Revisions.ShapePatch(_revShapeBox.SelectedIndex));
        };
    }

    void ShowRevisionRows(JsonObject? tag, bool editable, bool locked)
    {
        foreach (var row in new Control[] { _revisionBox, _revDescriptionBox, _revShapeBox })
            ShowRow(row, tag is not null && HasPageFunction("setTagRevision"));
        if (tag is null) return;
        var number = Revisions.NumberOf(tag);
        _revDescriptionBox.Text = Revisions.DescriptionOf(tag);
        _revShapeBox.SelectedIndex = Revisions.ShapeIndex(tag);
        SetRevisionChoices(Revisions.Choices(null, number), number);
        _ = LoadRevisionChoicesAsync(number);
        var edits = editable && !locked;
        _revisionBox.Enabled = _revShapeBox.Enabled = edits;
        _revDescriptionBox.ReadOnly = !editable;
        _revDescriptionBox.Enabled = !locked || !editable;
    }

    // The menu shows the schedule merged over the tag it already on it —
    // tagging must stay possible while the web half is away.
    void SetRevisionChoices(IReadOnlyList<RevisionChoice> choices, string number)
    {
        var prev = _syncingInspector;
        _syncingInspector = true;
        try
        {
            _revisionChoices = [.. choices.Where(c => c.Kind != RevisionChoiceKind.Separator)];
            _revisionBox.Items.Clear();
            _revisionBox.Items.AddRange([.. _revisionChoices.Select(c => (object)c.Title)]);
            _revisionBox.SelectedIndex = Revisions.Selected(_revisionChoices, number);
        }
        finally { _syncingInspector = prev; }
    }

    async Task LoadRevisionChoicesAsync(string number)
    {
        if (!HasPageFunction("revisions")) return;
        var schedule = await LoadRevisionsAsync();
        if (IsDisposed || Revisions.Tag(SelectedMarkups()) is not { } tag
            || !Revisions.SameNumber(Revisions.NumberOf(tag), number))
            return;
        SetRevisionChoices(Revisions.Choices(schedule, number), number);
    }

    void CommitRevisionChoice()
    {
        if (_revisionBox.SelectedIndex < 0 || _revisionBox.SelectedIndex >= _revisionChoices.Count) return;
        var choice = _revisionChoices[_revisionBox.SelectedIndex];
        if (choice.Kind == RevisionChoiceKind.New)
        {
            // Open the dialog after this event: the combo is still pulling
            // its drop-down closed, and a modal form on top of that fights
            // it for the second click (MPC1904).
            BeginInvoke(() => { UpdateInspector(); _ = NewRevisionForSelectionAsync(); });
            return;
        }
        if (Revisions.Tag(SelectedMarkups()) is { } tag && Revisions.SameNumber(Revisions.NumberOf(tag), choice.Number))
            return;
        SetTagRevision(Revisions.NumberPatch(choice.Number));
    }

    void CommitRevisionDescription()
    {
        if (_syncingInspector || Revisions.Tag(SelectedMarkups()) is not { } tag) return;
        var patch = Revisions.DescriptionPatch(_revDescriptionBox.Text);
        if (Revisions.DescriptionOf(tag) == patch["description"]!.GetValue<string>()) return;
        SetTagRevision(patch);
    }

    void FollowSelectionSection(IEnumerable<string> types)
    {
        if (_sectionFollow.Next(types, AppSettings.PropertiesCollapsed, PaneFieldHasKeyboard()) is { } id
            && IsHandleCreated)
            BeginInvoke(() => RevealSection(id, !Chrome.ReduceMotion));
    }

    // Whether the keyboard is in a text, list or number field of the properties pane.
    bool PaneFieldHasKeyboard()
    {
        Control focused = this;
        while (focused is ContainerControl { ActiveControl: { } inner }) focused = inner;
        return focused is TextBoxBase or ComboBox or NumericUpDown && _inspector.Contains(focused);
    }

    void RevealSection(string id, bool animate)
    {
        if (IsDisposed) return;
        var row = _inspectorSections.FirstOrDefault(p => p.Header is SectionHeader { Key: var key } && key == id);
        if (row.Header is not SectionHeader header || !header.Visible) return;
        _inspectorGrid.PerformLayout();
        double Top(Control c) => c.Bounds.Top - _inspectorGrid.Padding.Top;
        var start = Top(header);
        var content = start;
        var end = start + header.Height;
        foreach (var section in row.Rows.Where(r => r.Visible))
        {
            var top = Top(section);
            content = Math.Min(content, top);
            end = Math.Max(end, top + section.Height);
        }
        var from = -_inspector.AutoScrollPosition.Y;
        var margin = LogicalToDeviceUnits(4);
        if (PropertiesSections.ScrollTarget(start, content, end, from,
            _inspector.ClientSize.Height, _inspector.DisplayRectangle.Height, margin) is not { } to) return;
        _sectionScroll?.Dispose();
        _sectionScroll = null;
        if (!animate) { Scroll(to); return; }
        var motion = new Tween(140, v => Scroll(v), () => { });
        _sectionScroll = motion;
        motion.Start();
    }

    // ── Inverted drawing ──────────────────────────────────────────────────
    // Inverted drawing is a reading preference and a presentation state, so it is one toggle read by View▸Invert
    // Drawing, by the band's moon and, after a new view loads, by the PDF viewer itself.

    ToolStripMenuItem BuildInvertDrawingItem()
    {
        _invertMenuItem = Item("Inv&ert Drawing", Keys.Control | Keys.Alt | Keys.I, (_, _) => ToggleInvertDrawing());
        _invertMenuItem.Checked = AppSettings.InvertDrawing;
        return _invertMenuItem;
    }

    // The appearance of the app, not of the drawing: the drawing keeps its own colours, because View ▸ Invert
    // Drawing turns the sheet dark in both appearances.

    ToolStripMenuItem BuildAppearanceMenu()
    {
        var menu = new ToolStripMenuItem("&Appearance")
        {
            ToolTipText = "The colours of the panels, bars and menus. The drawing keeps its own colours: "
                          + "View ▸ Invert Drawing turns the sheet dark",
        };
        var labels = new[] { "Match &System", "&Light", "&Dark" };
        for (int i = 0; i < AppearanceChoice.Choices.Count; i++)
        {
            var key = AppearanceChoice.Choices[i].Key;
            var item = new ToolStripMenuItem(labels[i], null, (_, _) => AppSettings.Theme = key)
            {
                Tag = key,
                ToolTipText = "The colours of the panels, bars and menus. The drawing keeps its own colours: "
                              + "View ▸ Invert Drawing turns the sheet dark",
            };
            menu.DropDownItems.Add(item);
        }
        menu.DropDownOpening += (_, _) =>
        {
            foreach (var item in menu.DropDownItems.OfType<ToolStripMenuItem>())
                item.Checked = Equals(item.Tag, AppearanceChoice.KeyAt(AppearanceChoice.IndexOf(AppSettings.Theme)));
        };
        return menu;
    }

    void BuildInvertBandButton()
    {
        _invertBandButton = new MoonButton
        {
            On = AppSettings.InvertDrawing,
        };
        _invertBandButton.Click += (_, _) =>
        {
            Telemetry.Command("view.invertDrawing", null, "toolbar");
            ToggleInvertDrawing();
        };
        var help = _statusBar.Items.IndexOf(_shortcutsBandButton);
        _statusBar.Items.Insert(help < 0 ? _statusBar.Items.Count : help, _invertBandButton);
    }

    void ToggleInvertDrawing()
    {
        AppSettings.InvertDrawing = !AppSettings.InvertDrawing;
    }

    void ApplyInvertDrawing()
    {
        var on = AppSettings.InvertDrawing;
        _invertMenuItem!.Checked = on;
        _invertBandButton!.On = on;
        if (HasPageFunction("setInvertDrawing")) Call("setInvertDrawing", on);
    }

    // ── Layers panel ──────────────────────────────────────────────────────
    // The Layers menu: the list is the document's layers with their
    // visibility, and "New Layer…" names a fresh one.

    ToolStripMenuItem BuildLayersMenu()
    {
        var menu = new ToolStripMenuItem("La&yers");
        menu.DropDown.ShowItemToolTips = true;
        FillLayersMenu(menu.DropDownItems);
        // Opening the menu asks the document for the current list.
        menu.DropDownOpening += (_, _) =>
        {
            FillLayersMenu(_layersMenuItem.DropDownItems);
            _ = RefreshLayersAsync();
        };
        return menu;
    }

    void FillLayersMenu(ToolStripItemCollection items)
    {
        var owner = items.Cast<ToolStripItem>().FirstOrDefault()?.Owner;
        var progress = items.Cast<ToolStripItem>().ToList();
        owner?.SuspendLayout();
        _layersMenuKey = LayersKey(_layers);
        var canAdd = _docId != null && HasPageFunction("layers.add");
        // Off when no document is open: ticking it then would look like an
        // action that failed.
        items.Add(new ToolStripMenuItem(MenuAccessKeys.Insert("Layers Panel", 'P'), null,
                (_, _) => ToggleLayers()) { Checked = _layersSectionShown,
            Enabled = canAdd || _layersSectionShown,
            ToolTipText = "List the markup layers: add, rename and delete them, show, hide and lock them, "
                          + "and choose the one new markups go on" });
        items.Add(new ToolStripMenuItem(MenuAccessKeys.Insert("New Layer…", 'N'), null,
                (_, _) => NewLayer())
            { Enabled = canAdd && Allowed(Command.EditOps),
                ToolTipText = Allowed(Command.EditOps)
                    ? "Add a markup layer; what you draw next goes on it"
                    : "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, "
                      + "searches and prints drawings." });
        items.Add(new ToolStripSeparator());
        bool? solid = null;
        var before = items.Count;
        foreach (var layer in Layers.Ordered(_layers))
        {
            // The divider marks the switch between annotation and PDF layers.
            if (solid is { } a && a != layer.IsPdf) items.Add(new ToolStripSeparator());
            solid = layer.IsPdf;
            var id = layer.Id;
            var show = !layer.Visible;
            items.Add(new ToolStripMenuItem(Layers.Label(layer).Replace("&", "&&"), null,
                    (_, _) => SetLayerVisible(id, show))
                { Checked = layer.Visible,
                ToolTipText = layer.IsPdf ? "A layer of the PDF drawing" : "Markups on this layer" });
        }
        if (items.Count == before)
            items.Add(new ToolStripMenuItem("No Layers") { Enabled = false });
        // Only after the menu finished reading its collection: disposing inside
        // its own enumeration corrupts the still-running drop-down's layout.
        foreach (var item in progress) { items.Remove(item); item.Dispose(); }
        owner?.ResumeLayout();
    }

    // What the list shown depends on, in display order.

    static string LayersKey(IReadOnlyList<LayerInfo> layers) =>
        string.Join('\n', Layers.Ordered(layers).Select(l => $"{l.Id}\t{l.IsPdf}\t{l.Visible}\t{Layers.Label(l)}"));

    async Task RefreshLayersAsync()
    {
        if (!HasPageFunction("getLayers") || _docId == null) return;
        var json = Js.DecodeString(await ExecAsync(Js.Value("getLayers")));
        if (json == null || IsDisposed) return;
        OnLayers(PageMessage.ParseLayers(json));
    }

    void OnLayers(IReadOnlyList<LayerInfo> layers)
    {
        _layers = layers;
        if (_layersMenuItem.DropDown.Visible && LayersKey(layers) != _layersMenuKey)
            FillLayersMenu(_layersMenuItem.DropDownItems);
        _layersView?.Apply(_layers);
    }

    void SetLayerVisible(string id, bool visible)
    {
        if (!HasPageFunction("setLayerVisible")) return;
        Call("setLayerVisible", id, visible);
        _layers = _layers.Select(l => l.Id == id ? l with { Visible = visible } : l).ToList();
    }
}
