/*
 * Adds the site photo and site report features to the main form by calling functions on the hosted
 * page through PageAsync. Picked or dropped files pass through ReadPictures, which applies a size
 * cap and a header check or conversion, then go to the page as byte items with size options from
 * PhotoSizeOrAsk. That size question comes before every page call that takes pictures. Setting
 * _photoRowsFor to null and calling UpdateInspector makes the inspector rebuild its photo rows.
 * During a report export, _siteReportTarget, _siteReportBusy and _siteReportDone pass the page's
 * completion notice around the modal busy dialog.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    void AddSiteReportExportItem(ToolStripMenuItem export)
    {
        // The menu item is kept in _siteReportMenuItem. Its click starts the export without
        // awaiting it, so the handler returns at once.
        _siteReportMenuItem = Gate(Doc(Feature(Item("Site &Report…", Keys.None,
            (_, _) => _ = ExportSiteReportAsync()), "siteReport.export")), Command.SiteReport);
        _siteReportMenuItem.ToolTipText = "A PDF report of the site items with their photos, locations and a summary, for the contractor";
        export.DropDownItems.Add(_siteReportMenuItem);
    }

    void AddPhotoContextItem(ContextMenuStrip menu, ContextRequest request)
    {
        // Add-a-photo, on a single markup that takes photos, in the Pro edition only.
        if (request.Ids.Count != 1 || !Edition.IsPro || _summary is not { TakesPhotos: true } || !HasPageFunction("photos.add"))
            return;
        // A locked markup gets the item disabled rather than hidden. If the id isn't found in the
        // model, locked is false and the item stays enabled.
        var locked = _model.Find(request.Ids[0]) is { } markup && Markup.Locked(markup);
        var id = request.Ids[0];
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Add &Photo…", null, (_, _) => _ = AddPhotosFromFilesAsync(id))
        { Enabled = !locked, ToolTipText = "Attach photos to the selected markup" });
    }

    // The size photos go in at: the remembered choice, else ask once and remember the answer.
    string? PhotoSizeOrAsk()
    {
        // A saved choice that parses is returned with no dialog. An unset or unrecognised setting
        // falls through to the question.
        if (PhotoSizes.Parse(AppSettings.PhotoSize) is { } saved) return saved;
        var smaller = new TaskDialogButton("Smaller", allowCloseDialog: true);
        var full = new TaskDialogButton("Keep Full Size", allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = "Add photos at a smaller size?",
            Text = SitePhotosText.SizeAskBody("Options"),
            Buttons = { smaller, full, TaskDialogButton.Cancel },
            DefaultButton = smaller,
            AllowCancel = true,
        };
        // Cancel or closing the dialog matches neither button, so nothing is saved and the next
        // add asks again.
        var pick = Alert.ShowDialog(this, page);
        if (pick == smaller) AppSettings.PhotoSize = "smaller";
        else if (pick == full) AppSettings.PhotoSize = "full";
        else return null;
        // The result is the value just stored, in the same form that PhotoSizes.Options receives
        // from callers.
        return AppSettings.PhotoSize;
    }

    // Pictures come in through this dialog.
    List<string>? ChoosePictures()
    {
        // The picker starts in the open document's folder. With no path, InitialDirectory is null
        // and the dialog uses its own default.
        using var dialog = new OpenFileDialog
        {
            Title = "Choose Photos",
            Filter = "Pictures (*.jpg; *.png; *.heic; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.gif;*.webp;*.heic;*.heif;*.tif;*.tiff;*.bmp|All files (*.*)|*.*",
            Multiselect = true,
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path),
        };
        // Returns null on cancel. Callers treat null and an empty list alike through the { Count:
        // > 0 } pattern.
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileNames.ToList() : null;
    }

    // The picker's picks, ready: a picture too big to read is skipped by name, so is one nothing renders.
    static (List<(string Name, byte[] Bytes)> Ready, List<string> Skipped) ReadPictures(IEnumerable<string> paths)
    {
        var ready = new List<(string Name, byte[] Bytes)>();
        var skipped = new List<string>();
        foreach (var path in paths)
        {
            try
            {
                // A 64 MB cap bounds the read.
                if (new FileInfo(path).Length > 64L * 1024 * 1024) { skipped.Add(Path.GetFileName(path)); continue; }
                var head = new byte[12];
                // Only the first 12 bytes are read for the format check. If Read returns fewer,
                // the rest of head stays zero.
                using (var stream = File.OpenRead(path)) stream.Read(head, 0, head.Length);
                // What the page reads goes in whole; anything else is converted first, else skipped.
                if (SitePhotos.PageReads(head)) ready.Add((Path.GetFileName(path), File.ReadAllBytes(path)));
                else if (PrepareImage(path) is { } prepared) ready.Add((Path.GetFileName(path), File.ReadAllBytes(prepared.Item1)));
                else skipped.Add(Path.GetFileName(path));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { skipped.Add(Path.GetFileName(path)); }
        }
        // Ready items keep the order of the paths given.
        return (ready, skipped);
    }

    async Task AddPhotosFromFilesAsync(string? id)
    {
        // With no id passed, the single selected markup is used. No selection, or several, does
        // nothing.
        id ??= _selection.Count == 1 ? _selection[0] : null;
        if (id is null || _docId is null || !Allowed(Command.AddPhoto) || !HasPageFunction("photos.add")) return;
        if (ChoosePictures() is not { Count: > 0 } paths) return;
        await AddPicturesAsync(id, paths);
    }

    // Files the picker or a drop chose, through photos.add.
    async Task AddPicturesAsync(string id, IReadOnlyList<string> paths)
    {
        // The warning names every skipped file, and its wording depends on whether any picture is
        // still going ahead.
        var (ready, skipped) = ReadPictures(paths);
        if (skipped.Count > 0)
            Alert.Show(this, ImagePagesFiles.UnreadableTitle(skipped.Count) + "\n\n" +
                ImagePagesFiles.UnreadableBody(skipped, ready.Count > 0), Edition.DisplayName, icon: MessageBoxIcon.Warning);
        if (ready.Count == 0) return;
        await AttachPicturesAsync(id, ready);
    }

    // photos.add the chosen pictures.
    async Task AttachPicturesAsync(string id, List<(string Name, byte[] Bytes)> items)
    {
        // Declining the size question stops before anything is sent. IsDisposed is checked because
        // the form may have closed while the modal question was up.
        if (PhotoSizeOrAsk() is not { } size || IsDisposed) return;
        var task = PageAsync("return JSON.parse(await window.allelin.photos.add(id, items, options));",
            new JsonObject { ["id"] = id, ["items"] = SitePhotos.Items(items), ["options"] = PhotoSizes.Options(size) },
            SitePhotos.PrepareTimeout);
        // The busy dialog shows only if the page call hasn't already finished.
        if (!task.IsCompleted) BusyDialog.Run(this, "Adding photos…", task);
        var result = await task;
        if (IsDisposed) return;
        // A failed call becomes a failed result carrying the call's error, so one branch below
        // handles both cases.
        var attach = result.Ok ? PhotoAddResult.Parse(result.Value) : new PhotoAddResult(false, 0, result.Error);
        // An Ok result that still carries a reason is shown too, with the Information icon rather
        // than Warning.
        if (!attach.Ok || attach.Reason.Length > 0)
            Alert.Show(this, "Couldn't add the photos\n\n" +
                (attach.Reason.Length > 0 ? Capitalised(attach.Reason) : result.Error), Edition.DisplayName,
                icon: attach.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        // Rebuild the photo rows so the new photos show.
        _photoRowsFor = null;
        UpdateInspector();
    }

    /// <summary>
    /// "file too large" becomes "File too large.", "Done." stays as it is, and an empty string
    /// comes back empty with no period.
    /// </summary>
    static string Capitalised(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..] + (s.EndsWith('.') ? "" : ".");

    async Task OnPhotosDroppedAsync(PhotosDropped d)
    {
        // An empty token leaves nothing to take from the page.
        if (IsDisposed || d.Token.Length == 0) return;
        if (!Allowed(Command.AddPhoto) || PhotoSizeOrAsk() is not { } size)
        {
            // When the drop is refused or the size question is cancelled, the page is told to
            // cancel that token. This call is not awaited.
            PageAsync("return window.allelin.photos.cancelDropped(token);",
                new JsonObject { ["token"] = d.Token });
            // The upgrade prompt appears only for a gated command, not for a cancelled size
            // question.
            if (!Allowed(Command.AddPhoto)) UpgradePrompt.Show(this, "gated_command");
            return;
        }
        var takeOptions = PhotoSizes.Options(size);
        var task = PageAsync("return JSON.parse(await window.allelin.photos.takeDropped(token, options));",
            new JsonObject { ["token"] = d.Token, ["options"] = takeOptions }, SitePhotos.PrepareTimeout);
        // Unlike AttachPicturesAsync, no busy dialog is shown while this call runs.
        var result = await task;
        if (IsDisposed) return;
        var attach = result.Ok ? PhotoAddResult.Parse(result.Value) : new PhotoAddResult(false, 0, result.Error);
        // Only a failed result is reported here; a reason on an Ok result is not shown.
        if (!attach.Ok)
            Alert.Show(this, "Couldn't add the photos\n\n" +
                Capitalised(attach.Reason.Length > 0 ? attach.Reason : result.Error), Edition.DisplayName, icon: MessageBoxIcon.Warning);
        _photoRowsFor = null;
        UpdateInspector();
    }

    // Site Item Mode: ask for photos, then for a note and a status. No photos is fine; Cancel anywhere
    // makes no item at all.
    async Task OnSiteItemAtAsync(SiteItemAt at)
    {
        // A request that arrives while another item is open is dropped, and the page is not told
        // to cancel it.
        if (IsDisposed || _docId is null || _siteItemOpen) return;
        // The flag is cleared in the finally block, so every return path and any exception clear
        // it.
        _siteItemOpen = true;
        try
        {
        if (!Allowed(Command.AddPhoto) || !HasPageFunction("siteItem.create"))
        { await CancelSiteItemAsync(); return; }
        var heading = SitePhotosText.ItemHeading(at.Label, at.Sheet);
        var ask = new TaskDialogButton("Choose Photos…", allowCloseDialog: true);
        var none = new TaskDialogButton("No Photos", allowCloseDialog: true);
        var ask1 = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = heading,
            Text = "Choose the photos of this item, or go on without any. Next you add a note and its status.",
            Buttons = { ask, none, TaskDialogButton.Cancel },
            DefaultButton = ask,
            AllowCancel = true,
        };
        var pick = Alert.ShowDialog(this, ask1);
        // Cancel or closing the dialog returns neither button and cancels the item on the page.
        if (pick != ask && pick != none) { await CancelSiteItemAsync(); return; }
        var pictures = new List<(string Name, byte[] Bytes)>();
        if (pick == ask)
        {
            // Cancelling the picker cancels the whole item, not just the photos.
            if (ChoosePictures() is not { Count: > 0 } paths) { await CancelSiteItemAsync(); return; }
            var (ready, skipped) = ReadPictures(paths);
            if (skipped.Count > 0)
                Alert.Show(this, ImagePagesFiles.UnreadableTitle(skipped.Count) + "\n\n" +
                    ImagePagesFiles.UnreadableBody(skipped, ready.Count > 0), Edition.DisplayName, icon: MessageBoxIcon.Warning);
            // If every picture was skipped, the list is empty and the item goes on without photos.
            pictures = ready;
        }
        string note, status;
        using (var dialog = new SiteItemDialog(heading, SitePhotos.Statuses(StatusNames), pictures.Count))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) { await CancelSiteItemAsync(); return; }
            note = dialog.Note;
            status = dialog.Status;
        }
        // Prepare the pictures before the item is made; if that fails, the item is made without them.
        JsonNode? prepared = null;
        if (pictures.Count > 0)
        {
            // Declining the size question cancels the item, even though note and status are
            // already chosen.
            if (PhotoSizeOrAsk() is not { } size) { await CancelSiteItemAsync(); return; }
            var prep = PageAsync("return JSON.parse(await window.allelin.photos.prepare(items, options));",
                new JsonObject { ["items"] = SitePhotos.Items(pictures), ["options"] = PhotoSizes.Options(size) },
                SitePhotos.PrepareTimeout);
            if (!prep.IsCompleted) BusyDialog.Run(this, "Adding photos…", prep);
            var got = await prep;
            if (IsDisposed) return;
            // Only a JSON array counts as prepared pictures. It is re-parsed into a JsonNode so
            // CreateArgs can embed it. An object is taken as a failure and its "error" string is
            // shown.
            prepared = got.Ok && got.Value.ValueKind == JsonValueKind.Array ? JsonNode.Parse(got.Value.GetRawText()) : null;
            // The message uses the object's "error" field when the call succeeded, else the call's
            // error; if that text is empty, a fixed sentence is used.
            if (prepared is null)
                Alert.Show(this, "Couldn't add the photos\n\n" +
                    Capitalised((got.Ok && got.Value.ValueKind == JsonValueKind.Object ? SitePhotos.Str(got.Value, "error") : got.Error).Length > 0 ?
                    (got.Ok && got.Value.ValueKind == JsonValueKind.Object ? SitePhotos.Str(got.Value, "error") : got.Error) :
                    "The pictures couldn't be read."), Edition.DisplayName, icon: MessageBoxIcon.Warning);
        }
        // The item is created even when prepared is null, so failed pictures leave an item without
        // photos.
        var create = PageAsync("return window.allelin.siteItem.create(o);", new JsonObject
        { ["o"] = SitePhotos.CreateArgs(at, note, status, prepared) });
        var made = await create;
        if (IsDisposed) return;
        // Success needs a string value. An Ok call that returns anything else is reported as a
        // read-only document.
        if (!made.Ok || made.Value.ValueKind != JsonValueKind.String)
            Alert.Show(this, "Couldn't add the site item\n\n" + (made.Ok ? "The document is read-only." : made.Error),
                Edition.DisplayName, icon: MessageBoxIcon.Warning);
        }
        finally { _siteItemOpen = false; }
    }

    // Cancel: tells the page, once it is ready.
    Task CancelSiteItemAsync() => _ready
        ? PageAsync("return window.allelin.siteItem.cancel();")
        : Task.CompletedTask;

    // The markups to report: the listed rows of this file, each once.
    List<string> ListedIdsForReport() => _list.CsvRows
        .Where(r => r.File.Length == 0 || _path is not null && AppSettings.SamePath(r.File, _path))
        .Select(r => r.Id).Distinct().ToList();

    async Task ExportSiteReportAsync()
    {
        // The path is captured once, so the document path seen before the awaits and dialogs is
        // the one used throughout.
        var path = _path;
        if (path is null || _docId is null || !Allowed(Command.SiteReport) || !HasPageFunction("siteReport.export")) return;
        var listIds = ListedIdsForReport();
        // The dialog opens with the page's defaults for the listed items.
        var defaults = await PageAsync("return JSON.parse(window.allelin.siteReport.defaults(ids));",
            new JsonObject { ["ids"] = new JsonArray(listIds.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray()) });
        if (IsDisposed) return;
        // If the defaults call fails, the dialog opens with fresh SiteReportOptions.
        var options = defaults.Ok ? SiteReportOptions.FromDefaults(defaults.Value!) : new SiteReportOptions();
        using (var dialog = new SiteReportDialog(options))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            options = dialog.Options;
        }
        // Listed is checked after the dialog, since the user's choice there sets the count.
        if (options.Listed == 0)
        {
            Alert.Show(this, "Couldn't make the site report\n\nThere are no items to report. Place site items with the Site Item tool, or choose the list or the selection.",
                Edition.DisplayName, icon: MessageBoxIcon.Information);
            return;
        }
        using var save = new SaveFileDialog
        {
            Title = "Save Site Report",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = SitePhotosText.FileName(path, DateTime.Today),
            InitialDirectory = Path.GetDirectoryName(path),
            OverwritePrompt = true,
        };
        // _docId is checked again because the document could have closed while the modal save
        // dialog was open.
        if (save.ShowDialog(this) != DialogResult.OK || IsDisposed || _docId is null) return;
        // The report can't go over the original or over a file another window has open.
        if (AppSettings.SamePath(save.FileName, path) || _context.WindowFor(save.FileName) is not null)
        {
            Alert.Show(this, "\"" + Path.GetFileName(save.FileName) + "\" is open. Choose another name for the report.",
                Edition.DisplayName, icon: MessageBoxIcon.Information);
            return;
        }
        // The export target is set and the earlier export results are cleared before the page
        // starts writing. _siteReportTarget gives OnSiteReportExported a file to name.
        _docs.SetExportTarget(_docId, save.FileName, reportOnly: false);
        _exportedPath = null;
        _copyError = null;
        _siteReportTarget = save.FileName;

        var task = PageAsync("return await window.allelin.siteReport.export(options);",
            new JsonObject
            { ["options"] = options.ToJson(listIds, AppSettings.Author, firm: AppSettings.ProfileFirm) },
            SitePhotos.ReportTimeout);
        // Any earlier pending note is cleared. While _siteReportBusy is true, a completion notice
        // is held instead of shown, and the finally block always clears the flag.
        _siteReportDone = null;
        _siteReportBusy = true;
        try { if (!task.IsCompleted) BusyDialog.Run(this, "Making the site report…", task); }
        finally { _siteReportBusy = false; }
        var result = await task;
        if (IsDisposed) return;
        // The done note that came in while the busy dialog was up shows now.
        if (_siteReportDone is { } done) { _siteReportDone = null; ShowSiteReportDone(done.Item1, done.Item2); }
        if (!result.Ok)
        {
            // Clearing the target makes any completion notice that arrives later for this export
            // show nothing.
            _siteReportTarget = null;
            ReportFailureMessage("export", result.Error);
            Alert.Show(this, "Couldn't make the site report\n\n" + result.Error,
                Edition.DisplayName, icon: MessageBoxIcon.Warning);
        }
    }

    // The report is written: while the busy dialog is up the note waits for it, else it shows once the
    // current message is handled.
    void OnSiteReportExported((int Items, int Sheets, int Photos) report)
    {
        // The target is taken and cleared, so a second notice for the same export shows nothing.
        var target = _siteReportTarget;
        _siteReportTarget = null;
        if (target is null) return;
        // While the busy dialog is up, the note is stored for ExportSiteReportAsync to show.
        if (_siteReportBusy) { _siteReportDone = (target, report); return; }
        // BeginInvoke posts the note to the message loop instead of showing it inside the current
        // handler.
        BeginInvoke(() => ShowSiteReportDone(target, report));
    }

    void ShowSiteReportDone(string target, (int Items, int Sheets, int Photos) report)
    {
        if (!IsDisposed)
            Alert.Show(this, "Site report saved\n\n" + SitePhotosText.DoneBody(
                Path.GetFileName(target), report.Items, report.Sheets, report.Photos),
                Edition.DisplayName, icon: MessageBoxIcon.Information);
    }

    // Adds the note and photo rows and wires their editing and picture drops.
    void BuildPhotoRows()
    {
        // 54 logical pixels, scaled to the screen's DPI.
        _siteNoteBox.Height = LogicalToDeviceUnits(54);
        AddRow("Note:", _siteNoteBox);
        AddRow("Photos:", _photosPanel);
        // Leaving the box commits, and so does Ctrl+Enter. Escape clears Modified and forces a row
        // rebuild, which restores the markup's saved text.
        _siteNoteBox.Leave += (_, _) => CommitSiteNote();
        _siteNoteBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; CommitSiteNote(); }
            else if (e.KeyCode == Keys.Escape) { _siteNoteBox.Modified = false; _photoRowsFor = null; UpdateInspector(); }
        };
        // Copy is offered only when the rows are editable and at least one dropped file is a
        // picture.
        _photosPanel.DragEnter += (_, e) => e.Effect = _photoEditable &&
            e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Any(SitePhotos.IsPicture)
            ? DragDropEffects.Copy : DragDropEffects.None;
        _photosPanel.DragDrop += (_, e) =>
        {
            if (!_photoEditable || _photoMarkupId is not { } id ||
                e.Data?.GetData(DataFormats.FileDrop) is not string[] files) return;
            var pictures = files.Where(SitePhotos.IsPicture).ToList();
            // The add is posted so the drop event finishes before any dialog opens.
            if (pictures.Count > 0) BeginInvoke(() => _ = AddPicturesAsync(id, pictures));
        };
        // The thumbnails and their tooltips go with the form.
        Disposed += (_, _) =>
        {
            // The thumbnails and the tooltip component are disposed when the form is.
            foreach (var thumb in _photoThumbs) thumb.Dispose();
            _photoTips.Dispose();
        };
    }

    // Commits the note textbox to the markup's label.
    void CommitSiteNote()
    {
        // Changes made while the inspector is filling itself (_syncingInspector) are not
        // committed.
        if (_syncingInspector || !_siteNoteBox.Modified || _photoMarkupId is not { } id ||
            !Allowed(Command.EditProperties)) return;
        // Modified is cleared first, so a later Leave or Ctrl+Enter doesn't commit the same text
        // twice.
        _siteNoteBox.Modified = false;
        // "  Crack\r\nnear door " becomes "Crack\nnear door".
        var value = _siteNoteBox.Text.Replace("\r\n", "\n").Trim();
        // When the text matches the markup's current label, no edit is made.
        if (_model.Find(id) is { } markup && Markup.Label(markup) == value) return;
        // An empty note sets the label to null. The edit is started without being awaited.
        EditMarkupsAsync(new[] { id }, m => m["label"] = value.Length > 0 ? value : null);
    }
}
