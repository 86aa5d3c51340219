using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Allelin;

/// Stamps: the picker, the Stamps menu under Tools, the window to make one and
/// the inspector rows for a placed stamp.
internal sealed partial class MainForm
{
    /// The stamps saved in the Tool Chest.
    private static List<ToolPreset> MyStampEntries()
        => StampPicker.Mine(AppSettings.ToolChestEntries);
    /// The stamp to place by default: the last one chosen, else the most
    /// recently used. Null when there is none.
    private string? CurrentStampKey
        => _stampKey ?? (StampPicker.LastUsed(Stamps.Library, MyStampEntries(),
                                              AppSettings.RecentStamps) is { } last
            ? StampPicker.Key(last) : null);

    /// The stamp menu's contents as the picker sees them.
    internal IReadOnlyList<StampRow> StampPickerRows()
        => OptionsBarRules.StampRows(StampPicker.Choices(Stamps.Library, MyStampEntries(),
                                                         AppSettings.RecentStamps));
    internal string? StampPickerKey => CurrentStampKey;

    /// A stamp's thumbnail, built once: a colour swatch, cached under the
    /// stamp's own key.
    internal Image StampPickerImage(ToolPreset preset)
    {
        var key = StampPicker.Key(preset);
        if (_pickerImages.TryGetValue(key, out var cached)) return cached;
        var image = ChestSwatch(preset);
        _chestImages.Remove(image);
        _pickerImages[key] = image;
        return image;
    }

    private void DisposePickerImages()
    {
        foreach (var image in _pickerImages.Values) image.Dispose();
        _pickerImages.Clear();
    }

    /// Refreshes the options bar's stamp list while stamping.
    private void RefreshStampPicker()
    {
        if (_tool != "stamp") return;
        _optionsPanel.SetStamps(StampPickerRows(), CurrentStampKey);
    }

    /// The clickable stamp-picker button itself.
    private void BuildStampPickRow()
    {
        new ThemedToolTip().SetToolTip(_stampPickButton,
            "Stamp to place: [ and ] step through the stamps");
        _stampPickButton.Click += (_, _) => ShowStampMenu(_stampPickButton);
        AddRow("Stamp:", _stampPickButton);
    }

    /// Shows or hides the picker row; when shown, its label and thumbnail are
    /// set from the current stamp.
    private void ShowStampPickRow(bool show)
    {
        ShowRow(_stampPickButton, show);
        if (!show) return;
        var rows = StampPickerRows();
        var i = OptionsBarRules.StampIndex(rows, CurrentStampKey);
        _stampPickButton.Text = (i >= 0 ? rows[i].Title : "APPROVED") + "  ▾";
        _stampPickButton.Image = i >= 0 && rows[i].Entry is { } entry
            ? StampPickerImage(entry) : null;
        _stampPickButton.AccessibleDescription = i >= 0 ? rows[i].Title : "APPROVED";
    }

    /// The picker's menu, anchored under whichever control opened it.
    private void ShowStampMenu(Control anchor)
    {
        ContextMenuStrip menu = new() { ShowImageMargin = true, ShowCheckMargin = true };
        var current = CurrentStampKey;
        foreach (var row in StampPickerRows())
            switch (row.Kind)
            {
                case StampRowKind.Header:
                    if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add(new ToolStripMenuItem(row.Title) { Enabled = false });
                    break;
                case StampRowKind.Stamp:
                    if (row.Entry is { } entry)
                        menu.Items.Add(new ToolStripMenuItem(MenuText(row.Title),
                                                             StampPickerImage(entry),
                                                             (_, _) => PickStamp(entry))
                        { Checked = row.Key == current });
                    break;
                case StampRowKind.More:
                    menu.Items.Add(new ToolStripSeparator());
                    menu.Items.Add(new ToolStripMenuItem("More Stamps…", null,
                                                         (_, _) => ShowMoreStamps(anchor)));
                    break;
            }
        menu.Closed += (_, _) => DisposePickerImages();
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// A stamp chosen from the picker or its More Stamps menu: chosen, and
    /// placed by the next drag.
    internal void PickStamp(ToolPreset preset)
    {
        if (!Allowed(Command.Stamps)) { System.Media.SystemSounds.Beep.Play(); return; }
        UsePreset(preset, sticky: true);
    }

    /// [ and ] step through the stamps while stamping.
    private void StepStamp(int dir)
    {
        if (_tool != "stamp" || !Allowed(Command.Stamps)
            || StampPicker.Step(Stamps.Library, MyStampEntries(), CurrentStampKey, dir)
            is not { } preset) { System.Media.SystemSounds.Beep.Play(); return; }
        UsePreset(preset, sticky: true);
    }

    private void NoteStampChosen(ToolPreset preset)
    {
        _stampKey = StampPicker.Key(preset);
        AppSettings.RememberStamp(_stampKey);
    }

    /// Picks the most recently used stamp; false when there is none.
    private bool SelectLastStamp(bool sticky)
    {
        if (StampPicker.LastUsed(Stamps.Library, MyStampEntries(), AppSettings.RecentStamps)
            is not { } preset) return false;
        UsePreset(preset, sticky);
        return true;
    }

    /// Every stamp, then Create Stamp…, in a menu under the control that asked
    /// for it.
    internal void ShowMoreStamps(Control anchor)
    {
        // Built fresh each time, so it always says what the library now holds.
        ContextMenuStrip menu = new() { ShowImageMargin = true };
        var libraryImages = new List<Image>();

        if (Stamps.Library.Count == 0)
            menu.Items.Add(new ToolStripMenuItem("Open a document to list the stamps") { Enabled = false });
        foreach (var preset in Stamps.Library)
            menu.Items.Add(StampMenuItem(preset, libraryImages));

        var custom = MyStampEntries();
        if (custom.Count > 0)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("My Stamps") { Enabled = false });
            foreach (var preset in custom) menu.Items.Add(StampMenuItem(preset, libraryImages));
        }

        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Create Stamp…", null, (_, _) => CreateStamp())
        { Enabled = Allowed(Command.Stamps) });

        menu.Closed += (_, _) => { foreach (var image in libraryImages) image.Dispose(); };
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// The Previous Stamp and Next Stamp items, showing [ and ] as their keys.
    private void MakeStampStepItems()
    {
        _previousStampMenuItem = Gate(Doc(Item("Previous Stamp",
            handler: (_, _) => StepStamp(-1))), Command.Stamps);
        _nextStampMenuItem = Gate(Doc(Item("Next Stamp",
            handler: (_, _) => StepStamp(1))), Command.Stamps);
        _previousStampMenuItem.ShortcutKeyDisplayString = "[";
        _nextStampMenuItem.ShortcutKeyDisplayString = "]";
    }

    private void EnableStampStepItems()
    {
        var enabled = _tool == "stamp" && Allowed(Command.Stamps);
        _previousStampMenuItem.Enabled = _nextStampMenuItem.Enabled = enabled;
    }

    /// The Stamps submenu under Tools, built once: it opens onto "Open a
    /// document…" and lists the stamps each time it opens (see `FillStampsMenu`).
    private void AddStampItems(ToolStripMenuItem tools)
    {
        _stampsMenuItem = Gate(Doc(new ToolStripMenuItem("Stam&ps")), Command.Stamps);
        _createStampMenuItem = Gate(Doc(Item("&Create Stamp…", handler: (_, _) => CreateStamp())), Command.Stamps);
        _stampsMenuItem.DropDownItems.Add(new ToolStripMenuItem("Open a document to list the stamps") { Enabled = false });
        _stampsMenuItem.DropDownItems.Add(new ToolStripSeparator());
        _stampsMenuItem.DropDownItems.Add(_createStampMenuItem);
        MakeStampStepItems();
        _stampsMenuItem.DropDownItems.Add(_stampStepSeparator);
        _stampsMenuItem.DropDownItems.Add(_previousStampMenuItem);
        _stampsMenuItem.DropDownItems.Add(_nextStampMenuItem);
        _stampsMenuItem.DropDownOpening += (_, _) => FillStampsMenu();
        tools.DropDownItems.Add(_stampsMenuItem);
    }

    /// The submenu's contents, rebuilt from the current library each time it
    /// opens, so a list built once can't show stale stamps.
    private void FillStampsMenu()
    {
        var items = _stampsMenuItem.DropDownItems;
        items.Remove(_createStampMenuItem);
        items.Remove(_stampStepSeparator);
        items.Remove(_previousStampMenuItem);
        items.Remove(_nextStampMenuItem);
        // What is left is the previous list, and its thumbnails go with it.
        foreach (var item in items.Cast<ToolStripItem>().ToList()) item.Dispose();
        foreach (var image in _stampImages) image.Dispose();
        _stampImages.Clear();

        if (Stamps.Library.Count == 0)
        {
            items.Add(new ToolStripMenuItem("Open a document to list the stamps") { Enabled = false });
            LoadStampLibraryAsync();
        }
        foreach (var preset in Stamps.Library)
            items.Add(StampItem(preset));
        var custom = Stamps.Custom(AppSettings.ToolChestEntries);
        if (custom.Count > 0)
        {
            items.Add(new ToolStripSeparator());
            items.Add(new ToolStripMenuItem("My Stamps") { Enabled = false });
            foreach (var (_, preset) in custom) items.Add(StampItem(preset));
        }

        items.Add(new ToolStripSeparator());
        items.Add(_createStampMenuItem);
        items.Add(_stampStepSeparator);
        items.Add(_previousStampMenuItem);
        items.Add(_nextStampMenuItem);
        EnableStampStepItems();
    }

    /// One stamp's menu row, with its own image; `FillStampsMenu` disposes the
    /// lot on each rebuild, so the images' lifetime is the menu's own.
    private ToolStripMenuItem StampItem(ToolPreset preset)
    {
        var image = Stamps.IsPicture(preset) ? SignatureThumbnail(preset) ?? ChestSwatch(preset)
                                             : ChestSwatch(preset);
        _chestImages.Remove(image); // taken out of the swatch cache
        _signatureImages.Remove(image); // ...or out of the picture cache
        _stampImages.Add(image);
        return new ToolStripMenuItem(MenuText(preset.Name), image,
            (_, _) => UsePreset(preset, sticky: true));
    }

    /// Asks the page for the stamp library when none is loaded yet, and
    /// refills the submenu if it is still open.
    private async Task LoadStampLibraryAsync()
    {
        if (Stamps.Library.Count > 0 || !HasPageFunction("stampLibrary")) return;

        var json = Js.DecodeString(await ExecAsync(Js.Value("stampLibrary")));
        if (IsDisposed) return;
        Stamps.SetLibrary(json);
        if (_stampsMenuItem.DropDown.Visible && Stamps.Library.Count > 0) FillStampsMenu();
    }

    /// Asks for a new stamp - made from a PDF page, a picture, or a title and
    /// shape - saves it to the Tool Chest and picks it.
    private void CreateStamp()
    {
        if (!_ready || !RequirePro() || StandardsStampsLocked()) return;
        var answer = StampDialog.Ask(this, MakePdfStampAsync);
        if (answer is null) return;
        if (answer.Pdf is { } pdf)
        {
            // A stamp made from a page of a PDF.
            AppSettings.AddToolChestEntry(pdf.Json);
            UsePreset(pdf, sticky: true);
            return;
        }
        if (answer.Picture is { } picture)
        {
            // A picture stamp; nothing is saved when no entry can be made of it.
            if (Stamps.PictureEntry(answer.Title, picture.ToPng(true), picture.Aspect)
                is not { } pictureEntry)
                return;
            AppSettings.AddToolChestEntry(pictureEntry.Json);
            UsePreset(pictureEntry, sticky: true);
            return;
        }
        var colour = Stamps.Colours[Math.Clamp(answer.Colour, 0, Stamps.Colours.Count - 1)].Pdf;
        if (Stamps.NewEntry(answer.Title, answer.Subtitle, answer.Fields,
                            Stamps.Shapes[answer.Shape].Id, colour) is not { } entry)
            return;
        AppSettings.AddToolChestEntry(entry.Json);
        UsePreset(entry, sticky: true);
    }

    private async Task<(Stamps.PdfStamp? Entry, string? Error)> MakePdfStampAsync(string path, int page)
    {
        if (!_ready || IsDisposed) return (null, "That PDF couldn't be made into a stamp.");
        var result = await PageAsync("return await window.allelin.pdfStampEntry(url, options)",
            Stamps.PdfArgs(ServeSource(path), page, Path.GetFileNameWithoutExtension(path)));
        if (!result.Ok) return (null, string.IsNullOrWhiteSpace(result.Error) ? "That PDF couldn't be made into a stamp." : result.Error);
        var entry = Stamps.ParsePdfStamp(result.Value);
        return entry is null ? (null, "That PDF couldn't be made into a stamp.") : (entry, null);
    }

    /// The Stamp section's rows: the picker, title, subtitle, shape and the
    /// restamp button.
    private void BuildStampRows()
    {
        _stampShapeBox.Items.AddRange(Stamps.Shapes.Select(s => (object)s.Title).ToArray());
        new ThemedToolTip().SetToolTip(_stampSubtitleBox,
            "Second line; {date}, {time}, {author}, {file}, {sheet} and {page} are filled in when the stamp is placed");
        new ThemedToolTip().SetToolTip(_restampButton,
            "Fill the stamp's date, time, author and other fields in again, now");
        AddSection(PropertiesSections.Find("stamp").Title, "stamp");
        BuildStampPickRow();
        AddRow("Title:", _stampTitleBox);
        AddRow("Subtitle:", _stampSubtitleBox);
        AddRow("Shape:", _stampShapeBox);
        AddRow("", _restampButton);
        _stampTitleBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            CommitStampTitle();
        };
        _stampTitleBox.Leave += (_, _) => CommitStampTitle();
        _stampSubtitleBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            CommitStampSubtitle();
        };
        _stampSubtitleBox.Leave += (_, _) => CommitStampSubtitle();
        _stampShapeBox.SelectedIndexChanged += (_, _) =>
        {
            if (!_syncingInspector && _stampShapeBox.SelectedIndex >= 0)
                EditStamp(Stamps.ShapePatch(_stampShapeBox.SelectedIndex));
        };
        _restampButton.Click += (_, _) =>
        {
            if (!Allowed(Command.EditProperties) || !HasPageFunction("restamp")) return;
            Call("restamp");
        };
    }

    private void ShowStampRows(JsonObject? stamp, bool editable, bool locked)
    {
        ShowStampPickRow(_selection.Count == 0 && _tool == "stamp" && editable
                         && Allowed(Command.Stamps));
        foreach (var c in new Control[] { _stampTitleBox, _stampSubtitleBox, _stampShapeBox })
            ShowRow(c, stamp is not null);
        ShowRow(_restampButton, stamp is not null && Stamps.CanRestamp(stamp, editable)
                                && HasPageFunction("restamp"));
        if (stamp is null) return;
        _stampTitleBox.Text = Stamps.TitleOf(stamp);
        _stampSubtitleBox.Text = Stamps.SubtitleOf(stamp);
        _stampShapeBox.SelectedIndex = Stamps.ShapeOf(stamp);
        _stampTitleBox.ReadOnly = _stampSubtitleBox.ReadOnly = !editable;
        // A locked stamp's title and subtitle are greyed out while it is
        // editable; its shape and restamp button are off whenever either holds.
        _stampTitleBox.Enabled = _stampSubtitleBox.Enabled = !locked || !editable;
        _stampShapeBox.Enabled = _restampButton.Enabled = editable && !locked;
    }
}
