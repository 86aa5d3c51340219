/*
 * Drives the inspector's photo rows for the selected markup, its site-note field, and the snap
 * controls in the status bar and Snap To menu. ShowPhotoRows decides what is visible and builds a
 * key so that FillPhotoRowsAsync rebuilds only when the markup, its photos JSON or editability
 * change. The fill asks the page script for the photo list and thumbnails, then swaps the panel's
 * controls in one layout pass. Each card's caption box and buttons send edits back through page
 * scripts. The snap UI is rebuilt from AppSettings and Edition through SnapModel, and UpdateSnapUi
 * runs again whenever the edition changes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed partial class MainForm
{
    private void ShowPhotoRows(JsonObject? markup, bool editable)
    {
        // Photos appear only when there is a markup, the summary says photos are taken, and the
        // page exposes photos.add.
        var show = markup is not null && _summary?.TakesPhotos == true && HasPageFunction("photos.add");
        // The site-note row needs the subject "Site Item" and a JSON object under "sequence".
        var site = markup is not null && Markup.Subject(markup) == "Site Item"
            && markup["sequence"] is JsonObject;
        ShowRow(_siteNoteBox, site);
        ShowRow(_photosPanel, show);
        // Text is left alone while the box has focus, so a refresh doesn't overwrite what is being
        // typed.
        if (site && !_siteNoteBox.Focused)
        {
            ShowFieldText(_siteNoteBox, Markup.Label(markup!));
        }

        _siteNoteBox.Enabled = editable;

        if (!show)
        {
            // Clearing the key means the next time photos show, the key can't match and the list
            // is fetched again.
            _photoMarkupId = null;
            _photoRowsFor = null;
            return;
        }

        var id = Markup.Id(markup!);
        var key = id + "\u0001" + markup!["photos"]?.ToJsonString() + "\u0001" + editable;
        // Both fields are stored before the early return, so they follow the current selection
        // even when nothing is rebuilt.
        _photoMarkupId = id;
        _photoEditable = editable;
        if (key == _photoRowsFor)
        {
            return;
        }

        _photoRowsFor = key;
        _ = FillPhotoRowsAsync(id, editable);
    }

    private async Task FillPhotoRowsAsync(string id, bool editable)
    {
        // Generation counter. If two selections start loads 3 and 4 and load 3 resumes after
        // _photoLoad is already 4, it drops its results.
        var load = ++_photoLoad;
        var res = await PageAsync(
            "return JSON.parse(window.allelin.photos.list(id));",
            new JsonObject { ["id"] = id });
        if (IsDisposed || load != _photoLoad)
        {
            return;
        }

        // A failed list call becomes PhotoList.None, which draws as the empty state.
        var list = res.Ok ? PhotoList.Parse(res.Value) : PhotoList.None;

        // The thumbnails arrive over calls, so they're all in hand before the rows go in — the
        // row rebuild then happens in one go and no layout is left running behind the change.
        var thumbs = new List<Image?>();
        foreach (var p in list.Photos)
        {
            // Missing photos skip the thumbnail call and get a null slot, so thumbs stays aligned
            // with list.Photos by index.
            var thumb = p.Missing
                ? null
                : await PageAsync(
                    "return await window.allelin.photos.thumb(ref, px);",
                    new JsonObject { ["ref"] = p.Ref, ["px"] = 160 });
            if (IsDisposed || load != _photoLoad)
            {
                // The thumbnails gathered so far were never given to a control, so they are
                // disposed here.
                foreach (var dispose in thumbs)
                {
                    dispose?.Dispose();
                }

                return;
            }

            // Only a string result is decoded. Any other result leaves the slot null.
            thumbs.Add(thumb is { Ok: true, Value.ValueKind: JsonValueKind.String }
                ? ImageFromDataUrl(thumb.Value.GetString()!)
                : null);
        }

        _photosPanel.SuspendLayout();
        // ToList copies the collection first, because removing controls while enumerating Controls
        // would change it.
        foreach (Control c in _photosPanel.Controls.Cast<Control>().ToList())
        {
            _photosPanel.Controls.Remove(c);
            c.Dispose();
        }

        // The old thumbnails are disposed only after the picture boxes that showed them are gone.
        foreach (var old in _photoThumbs)
        {
            old.Dispose();
        }

        _photoThumbs.Clear();

        var thumbW = LogicalToDeviceUnits(96);
        if (list.Photos.Count == 0)
        {
            _photosPanel.Controls.Add(new Label
            {
                Text = "No photos. Add pictures, paste one, or drop them here.",
                AutoSize = true,
                MaximumSize = new Size(LogicalToDeviceUnits(200), 0),
                ForeColor = Chrome.TextMuted,
                Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(4)),
            });
        }

        for (var i = 0; i < list.Photos.Count; i++)
        {
            var p = list.Photos[i];
            var img = thumbs[i];
            if (img is not null)
            {
                // Ownership of the image goes to _photoThumbs, so the next rebuild disposes it.
                _photoThumbs.Add(img);
            }

            var card = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
                Margin = new Padding(0, 0, 0, LogicalToDeviceUnits(6)) };
            // Height follows the aspect ratio with a 40-unit floor. For thumbW 96 and a 320×240
            // image, 96*240/320 = 72. Math.Max(1, …) keeps a zero width from dividing by zero, and
            // a card with no image gets 60.
            var pic = new PictureBox
            {
                Image = img,
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = thumbW,
                Height = img is not null
                    ? Math.Max(LogicalToDeviceUnits(40), thumbW * img.Height / Math.Max(1, img.Width))
                    : LogicalToDeviceUnits(60),
                Cursor = Cursors.Hand,
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = $"Photo {p.Index + 1}",
                Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0),
            };
            _photoTips.SetToolTip(pic, p.Missing ? "This photo isn't in this copy yet." : "Open full size");
            var index = p.Index;
            // The handlers capture this card's id, index and p.Ref.
            pic.Click += (_, _) => _ = OpenPhotoAsync(id, index, p.Ref);

            var side = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
                WrapContents = false, Margin = Padding.Empty };
            var caption = new TextBox
            {
                Text = p.Caption,
                PlaceholderText = "Caption",
                Width = LogicalToDeviceUnits(110),
                Enabled = editable,
                AccessibleName = $"Photo {p.Index + 1} caption",
            };
            // The caption is saved when focus leaves the box, and only while the box is enabled.
            caption.Leave += (_, _) =>
            {
                if (caption.Enabled)
                {
                    _ = ExecPageAsync("window.allelin.photos.caption(id, index, value);",
                        new JsonObject { ["id"] = id, ["index"] = index, ["value"] = caption.Text });
                }
            };
            caption.KeyDown += (_, e) =>
            {
                if (!e.Handled && e.KeyCode == Keys.Enter)
                {
                    // Moving focus to the edit view makes the box lose focus, so the Leave handler
                    // saves the caption.
                    e.Handled = e.SuppressKeyPress = true;
                    _editView?.Focus();
                }
            };
            side.Controls.Add(caption);

            var controls = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            // Up is disabled on the first card and Down on the last. Each move swaps index with
            // index ∓ 1 or index + 1.
            controls.Controls.Add(PhotoButton("↑", "Move Earlier", editable && i > 0,
                () => PhotoMove(id, index, index - 1)));
            controls.Controls.Add(PhotoButton("↓", "Move Later", editable && i < list.Photos.Count - 1,
                () => PhotoMove(id, index, index + 1)));
            controls.Controls.Add(PhotoButton("✕", "Remove", editable, () => _ =
                ExecPageAsync("window.allelin.photos.remove(id, index);",
                    new JsonObject { ["id"] = id, ["index"] = index })));
            side.Controls.Add(controls);

            card.Controls.Add(pic, 0, 0);
            card.Controls.Add(side, 1, 0);
            _photosPanel.Controls.Add(card);
        }

        // The Add and Paste row is always appended after the cards, even when there are no photos.
        var add = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var addButton = new Button { Text = "Add…", AutoSize = true, Enabled = editable };
        var pasteButton = new Button { Text = "Paste", AutoSize = true, Enabled = editable };
        _photoTips.SetToolTip(addButton, "Choose pictures to attach to this markup");
        _photoTips.SetToolTip(pasteButton, "Attach the picture on the clipboard");
        addButton.Click += (_, _) => AddPhotos(id);
        pasteButton.Click += (_, _) => _ = PastePhotoAsync(id);
        PaneButton(addButton, new Padding(0, 0, LogicalToDeviceUnits(4), 0));
        PaneButton(pasteButton, Padding.Empty);
        add.Controls.Add(addButton);
        add.Controls.Add(pasteButton);
        _photosPanel.Controls.Add(add);
        _photosPanel.ResumeLayout();
    }

    /// <summary>
    /// Decodes a data URL into an image, or returns null when the bytes are missing or GDI+ rejects
    /// them.
    /// </summary>
    private static Image? ImageFromDataUrl(string url)
    {
        var bytes = SitePhotos.DataUrlBytes(url);
        if (bytes is null)
        {
            return null;
        }

        try
        {
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            // A new Bitmap is copied out because an image from Image.FromStream needs its stream
            // to stay open, and this stream closes at the end of the using.
            return new Bitmap(img);
        }
        catch (Exception e) when (e is ArgumentException or OutOfMemoryException or ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fetches the full image and a suggested file name, writes them to a temp path, then opens the
    /// file with the shell's default handler.
    /// </summary>
    private async Task OpenPhotoAsync(string id, int index, string photoRef)
    {
        var full = await PageAsync("return window.allelin.photos.full(ref);", new JsonObject { ["ref"] = photoRef });
        var name = await PageAsync(
            "return window.allelin.photos.fileName(id, index);",
            new JsonObject { ["id"] = id, ["index"] = index });
        if (IsDisposed)
        {
            return;
        }

        var bytes = full is { Ok: true, Value.ValueKind: JsonValueKind.String }
            ? SitePhotos.DataUrlBytes(full.Value.GetString()!)
            : null;
        // No bytes means the photo isn't in this copy, matching the card's tooltip.
        if (bytes is null)
        {
            Alert.Show(this, "This photo isn't in this copy yet.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            // If the name call fails or returns a non-string, an empty string goes to TempPath.
            var fileName = name is { Ok: true, Value.ValueKind: JsonValueKind.String }
                ? name.Value.GetString() ?? ""
                : "";
            var path = SitePhotos.TempPath(fileName);
            File.WriteAllBytes(path, bytes);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Win32Exception)
        {
            Alert.Show(this, "The photo couldn't be opened.\n\n" + e.Message, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// A clipboard image is re-encoded as PNG and attached. Otherwise a file list is filtered to
    /// pictures and passed to AddPicturesAsync. A clipboard ExternalException counts as having no
    /// picture.
    /// </summary>
    private async Task PastePhotoAsync(string id)
    {
        byte[]? bytes = null;
        try
        {
            if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
            {
                using (image)
                {
                    using var ms = new MemoryStream();
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    bytes = ms.ToArray();
                }
            }
            else if (Clipboard.ContainsFileDropList())
            {
                // A file list with no pictures falls through to the "no picture" alert.
                var paths = Clipboard.GetFileDropList().Cast<string>().Where(SitePhotos.IsPicture).ToList();
                if (paths.Count > 0)
                {
                    await AddPicturesAsync(id, paths);
                    return;
                }
            }
        }
        catch (ExternalException)
        {
            bytes = null;
        }

        if (bytes is null)
        {
            Alert.Show(this, "The clipboard has no picture.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        await AttachPicturesAsync(id, new List<(string Name, byte[] Bytes)>
        {
            ("Pasted photo.png", bytes),
        });
    }

    /// <summary>
    /// The band button goes just before _fitBandButton, or at the end when that button isn't in the
    /// status bar.
    /// </summary>
    private void BuildSnapBandButton()
    {
        _snapBandButton = new SnapBandButton { Visible = SnapModel.BandVisible(Edition.IsPro) };
        _snapBandButton.Click += (_, _) => ShowSnapMenu();
        var holdFree = _statusBar.Items.IndexOf(_fitBandButton);
        _statusBar.Items.Insert(holdFree < 0 ? _statusBar.Items.Count : holdFree, _snapBandButton);
        Edition.Changed += UpdateSnapUi;
        // Unsubscribing on close stops Edition.Changed from calling back into a closed form.
        FormClosed += (_, _) => Edition.Changed -= UpdateSnapUi;
        UpdateSnapUi();
    }

    private ToolStripMenuItem BuildSnapToItem()
    {
        _snapToItem = new ToolStripMenuItem("Snap To");
        _snapToItem.DropDown.ShowItemToolTips = true;
        // The submenu is refilled from the current settings on every open. FillSnapMenu clears the
        // placeholder added below.
        _snapToItem.DropDownOpening += (_, _) => FillSnapMenu(_snapToItem.DropDownItems, false);
        _snapToItem.DropDownItems.Add(new ToolStripMenuItem("Hold Ctrl to Draw Free") { Enabled = false });
        return _snapToItem;
    }

    private void ApplySnapMode()
    {
        // The snap script is pushed only when the page has setSnap, but the UI refreshes either
        // way.
        if (HasPageFunction("setSnap"))
        {
            ExecAsync(SnapModel.Script(AppSettings.Snap, AppSettings.SnapSources));
        }

        UpdateSnapUi();
    }

    private void UpdateSnapUi()
    {
        // This can run before BuildSnapBandButton has made the button, or after disposal through
        // Edition.Changed.
        if (_snapBandButton is null || IsDisposed)
        {
            return;
        }

        var pro = Edition.IsPro;
        var on = AppSettings.Snap;
        _snapBandButton.Visible = SnapModel.BandVisible(pro);
        _snapBandButton.Set(on, SnapModel.Value(on, AppSettings.SnapSources));
        if (_snapToItem is { } item)
        {
            item.Enabled = pro;
            item.ToolTipText = pro ? "" : "Buy Allelin PDF to use this";
        }
    }

    private void ShowSnapMenu()
    {
        if (!Edition.IsPro)
        {
            return;
        }

        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        FillSnapMenu(menu.Items, true);
        WatchMenu(menu, "toolbar");
        // Disposal is deferred with BeginInvoke so the menu isn't disposed inside its own Closed
        // handler.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        var at = _snapBandButton!.Bounds;
        // The menu opens upward from the button's left edge, 2 logical units above it.
        menu.Show(_statusBar, new Point(at.Left, at.Top - LogicalToDeviceUnits(2)),
            ToolStripDropDownDirection.AboveRight);
    }

    /// <summary>
    /// Items with an empty Key toggle snapping as a whole, and the rest toggle one source. Hint
    /// items are display-only, and separators pass straight through.
    /// </summary>
    private void FillSnapMenu(ToolStripItemCollection items, bool master)
    {
        items.Clear();
        foreach (var item in SnapModel.Items(master, AppSettings.Snap, AppSettings.SnapSources, Edition.IsPro))
        {
            if (item.Kind == SnapItemKind.Separator)
            {
                items.Add(new ToolStripSeparator());
                continue;
            }

            var menu = new ToolStripMenuItem(item.Title) { Enabled = item.Enabled, ToolTipText = item.Tip };
            if (item.Kind != SnapItemKind.Hint)
            {
                menu.Checked = item.Checked;
                menu.CheckOnClick = false;
                if (item.Keys.Length > 0)
                {
                    menu.ShortcutKeyDisplayString = item.Keys;
                }

                // The key is copied per item so each click handler keeps its own item's key.
                var key = item.Key;
                menu.Click += (_, _) =>
                {
                    if (key.Length == 0)
                    {
                        ToggleSnap();
                    }
                    else
                    {
                        ToggleSnapSource(key);
                    }
                };
            }

            items.Add(menu);
        }
    }

    private void ToggleSnapSource(string key)
    {
        if (!Allowed(Command.Snap))
        {
            return;
        }

        // SnapModel.Toggled gets the current source set and the key, and its result replaces
        // AppSettings.SnapSources.
        AppSettings.SnapSources = SnapModel.Toggled(AppSettings.SnapSources, key);
    }
}
