/*
 * Adds the page tools to the Document menu and runs them: splitting the document, exporting sheets
 * as images, inserting blank or picture pages, and cropping, including a crop rectangle drawn on
 * the page. Most tools follow the same order: check PageToolReady, fetch paper sizes and sheet
 * frames, show a dialog seeded from PageToolsSettings.Shared, store the chosen options, check
 * readiness again, then call a window.allelin script through PageAsync, RunPageOpAsync or
 * PageWithProgressAsync. Split and export register each output file with _docs under a URL, so the
 * page can send finished bytes to FileFromPage; that method records write errors in _copyError for
 * the tool to report. _docToolsBusy stays set while split or export runs, and the registrations
 * are removed in a finally block.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

internal sealed partial class MainForm
{
    /// <summary>
    /// The items are kept in fields so UpdatePageToolsCommands can enable them later. The
    /// DropDownOpening handler updates the Draw Crop Box check mark each time the menu opens,
    /// because _tool can change while the menu is closed.
    /// </summary>
    private ToolStripMenuItem AddPageToolsDocumentItems(ToolStripMenuItem document)
    {
        _cropItem = Item("&Crop Pages…", Keys.None, (_, _) => CropPagesAsync());
        _drawCropItem = Item("&Draw Crop Box", Keys.None, (_, _) => DrawCropBox());
        _resizeItem = Item("Resi&ze Pages…", Keys.None, (_, _) => ResizePagesAsync());
        _stampAllItem = Item("Apply &Stamp to Every Sheet…", Keys.None, (_, _) => StampAllAsync());
        document.DropDownItems.AddRange(
        [
            new ToolStripSeparator(), _cropItem, _drawCropItem, _resizeItem, new ToolStripSeparator(), _stampAllItem,
        ]);
        document.DropDownOpening += (_, _) => _drawCropItem.Checked = _tool == "crop";
        return document;
    }

    private void UpdatePageToolsCommands()
    {
        // _splitDocItem is null until the menus have been built, so there is nothing to update
        // yet.
        if (_splitDocItem is null) return;
        var pro = Edition.IsPro;
        var unlock = PageToolsMenu.Enabled(pro, _ready, _docId is not null, _path is not null, PageTotal);
        foreach (var item in new[] { _splitDocItem, _sheetImagesItem, _sheetsLikeItem, _sheetsBlankItem, _cropItem, _drawCropItem, _resizeItem, _stampAllItem, _sheetsImagePagesItem })
        {
            // Any entry in the list may still be null, and a null entry is skipped.
            if (item is null) continue;
            // While _docToolsBusy is set, only Split and Export Images are disabled; the other
            // items follow unlock alone. For example, with unlock true during a split, Crop stays
            // enabled and Split is greyed out.
            item.Enabled = unlock && (!_docToolsBusy || (item != _splitDocItem && item != _sheetImagesItem));
            item.ToolTipText = PageToolsMenu.Tooltip(pro);
        }
        if (_drawCropItem is not null) _drawCropItem.Checked = _tool == "crop";
    }

    // Every page tool checks first: Pro, an open document with pages, and a
    // sync server that accepts sheet changes.
    private bool PageToolReady(PageToolsItem item)
    {
        if (!RequirePro() || !_ready || _docId is null || _path is null || PageTotal == 0) return false;
        // RefusedWhileSynced is true only for items this sync link and status cannot carry. Other
        // items pass straight through without the alert.
        if (!PageToolsMenu.RefusedWhileSynced(item, _syncLink, _syncStatus)) return true;
        Alert.Show(this, "Sheets can't be changed on this sync server\n\nThis document is synced through an older sync server that keeps only markup changes, so no sheet change can be sent: not a blank page, a crop or a new size, nor a turn, move or delete. Extract Sheets…, Split Document… and Export Sheets as Images… still work. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to change the pages here; the project then stops following this file.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    // One round trip for the page's paper sizes and sheet frames.
    private async Task<(IReadOnlyList<Paper> Papers, IReadOnlyList<SheetFrame> Frames)> PreparePageToolAsync()
    {
        // Both values come back from a single script call as a two-element array.
        var reply = await PageAsync("return [window.allelin.paperSizes(), window.allelin.pageFrames()];");
        // If the script fails, the remembered papers are returned with no frames. Callers then
        // pass a null frame, because any index fails the frames.Count check.
        if (!reply.Ok) return (Papers.Current, []);
        var (papers, frames) = PageToolsPage.ParsePrepare(reply.Value);
        // The parsed papers are remembered first, and Papers.Current is returned in place of the
        // raw parsed list.
        Papers.Remember(papers);
        return (Papers.Current, frames);
    }

    private string PageToolLabel(int index) => PageTools.Label(_model.RawLabelFor(index), index);

    /// <summary>
    /// A page index is used only when it lies in 0..PageTotal-1; anything else falls back to
    /// _pageIndex. For example, page 7 with PageTotal 5 uses the current page.
    /// </summary>
    private SheetScopeModel PageToolScope(
        bool offerThis = true,
        bool defaultAll = false,
        string? remembered = null,
        string? keep = null,
        int? page = null) =>
        new(page is { } v && v >= 0 && v < PageTotal ? v : _pageIndex, PageTotal, SelectedSheets,
            PageToolLabel, offerThis, defaultAll, remembered, keep);

    // The acted-on sheets: everything selected, or just this page when at
    // most one sheet is selected.
    private IReadOnlyList<int> PageToolSelection()
    {
        // A single selected sheet is ignored in favour of the current page. A selection of {2}
        // gives [_pageIndex], while {1,3} gives both sheets.
        IReadOnlyList<int> v = SelectedSheets.Count > 1 ? SelectedSheets : [_pageIndex];
        return v;
    }

    private void PageToolFailed(string title, string error)
        => Alert.Show(this, $"{title}\n\n{error}", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    // Opens Explorer with the file selected, or at the folder when there is no such file.
    private static void RevealInExplorer(string path)
    {
        try
        {
            // /select opens the folder with the file highlighted. The path is quoted so that
            // spaces in it survive the argument string.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",
                System.IO.File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The files are already written; failing to open Explorer loses nothing.
        }
    }

    private async Task SplitDocumentAsync()
    {
        // The _docToolsBusy check makes a second split or export return while one is still
        // running.
        if (!PageToolReady(PageToolsItem.SplitDocument) || _docToolsBusy || _path is not { } path) return;
        string folder;
        SplitPlan plan;
        using (var dlg = new SplitDialog(
            SplitOptions.FromStored(PageToolsSettings.Shared.Get("splitOptions"), SplitOptions.BaseOf(path)),
            Path.GetDirectoryName(path), path, PageTotal,
            o => PageAsync("return await window.allelin.split.plan(o);", PageToolsPage.Options(o))))
        {
            // Cancel, a missing folder or an empty plan ends the tool before anything is written.
            // The options are stored only after OK.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Folder is not { } keep || dlg.Plan.Files.Count == 0) return;
            folder = keep;
            plan = dlg.Plan;
            PageToolsSettings.Shared.Set("splitOptions", dlg.Options.ToStored());
        }
        // The form can close while the modal dialog is open.
        if (IsDisposed) return;
        // Setting busy before UpdateCommands disables Split and Export Images for as long as the
        // run lasts.
        _docToolsBusy = true;
        UpdateCommands();
        var ids = new List<string>();
        try
        {
            // RunFiles asks for a URL for each output file. Each file is registered with _docs and
            // its id is kept, so the page can send the file to FileFromPage and the finally block
            // can unregister it.
            var files = plan.RunFiles(folder, file =>
            {
                var id = _docs.Register(file);
                ids.Add(id);
                return DocumentBase + id;
            });
            // _copyError is cleared so that only a write error from this run replaces the page's
            // own error message.
            _copyError = null;
            // The second script is what the progress UI runs to cancel the split.
            var run = await PageWithProgressAsync("Splitting", "window.allelin.split.cancel(); 0", "return await window.allelin.split.run(files);", PageToolsPage.Files(files));
            if (IsDisposed) return;
            if (!run.Ok) { PageToolFailed("Couldn't split the document", _copyError ?? run.Error); return; }
            var result = SplitResult.Parse(run.Value);
            // A cancelled split ends quietly, with no summary dialog.
            if (result.Cancelled) return;
            var show = new TaskDialogButton("Show in Explorer", allowCloseDialog: true);
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = result.DoneTitle(plan.Files.Count),
                Text = result.DoneBody(folder),
                Icon = TaskDialogIcon.Information,
                Buttons = { show, TaskDialogButton.OK },
                DefaultButton = TaskDialogButton.OK,
                AllowCancel = true,
            };
            // Explorer opens on the first planned file that exists, or on the folder when none was
            // written.
            if (Alert.ShowDialog(this, page) == show)
                RevealInExplorer(plan.Paths(folder).FirstOrDefault(File.Exists) ?? folder);
        }
        finally
        {
            // This runs on every exit, including failure, cancel and the disposed return, so no
            // file URL stays registered.
            foreach (var id in ids) _docs.Unregister(id);
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }

    private async Task ExportSheetImagesAsync()
    {
        if (!PageToolReady(PageToolsItem.ExportImages) || _docToolsBusy || _path is not { } path) return;
        var frames = (await PreparePageToolAsync()).Frames;
        if (IsDisposed) return;
        var stored = PageToolsSettings.Shared.Get("sheetImagesOptions");
        // The scope offers this page and defaults to all sheets, unless a scope was remembered
        // from last time.
        var scope = PageToolScope(true, true, PageTools.Str(stored?["scope"]));
        string folder;
        ImagesOptions options;
        IReadOnlyList<int> pages;
        using (var dlg = new ImagesDialog(ImagesOptions.FromStored(stored), scope, frames, Path.GetDirectoryName(path),
            o => PageAsync("return await window.allelin.sheetImages.plan(o);", PageToolsPage.Options(o))))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Folder is not { } keep) return;
            folder = keep;
            options = dlg.Options;
            pages = dlg.Pages;
            PageToolsSettings.Shared.Set("sheetImagesOptions", options.ToStored(SheetScopeModel.Key(dlg.Scope)));
        }
        if (IsDisposed) return;
        // The plan is requested again with the final options and pages, so the names checked for
        // overwriting are the ones the run will use.
        var preview = await PageAsync("return await window.allelin.sheetImages.plan(o);", PageToolsPage.Options(options.ToPage(pages)));
        if (IsDisposed) return;
        if (!preview.Ok) { ReportFailureMessage("export", preview.Error); PageToolFailed("Couldn't export the sheets", preview.Error); return; }
        var plan = ImagesPlan.Parse(preview.Value);
        // Only names that already exist in the target folder are collected.
        var taken = plan.Items.Where(i => File.Exists(Path.Combine(folder, i.Name))).Select(i => i.Name).ToList();
        if (taken.Count > 0)
        {
            var replace = new TaskDialogButton("Replace", allowCloseDialog: true);
            var decision = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = ImagesPlan.ReplaceTitle(taken.Count),
                Text = ImagesPlan.ReplaceBody(taken, folder),
                Icon = TaskDialogIcon.Warning,
                Buttons = { replace, TaskDialogButton.Cancel },
                DefaultButton = replace,
                AllowCancel = true,
            };
            // Anything other than Replace, or a form closed meanwhile, stops the export before the
            // busy flag is set.
            if (Alert.ShowDialog(this, decision) != replace || IsDisposed) return;
        }
        _docToolsBusy = true;
        UpdateCommands();
        var ids = new List<string>();
        try
        {
            // RunPages assigns a registered URL to each planned image, in the same way as the
            // split files.
            var run = options.ToPage(plan.RunPages(folder, file =>
            {
                var id = _docs.Register(file);
                ids.Add(id);
                return DocumentBase + id;
            }));
            _copyError = null;
            var reply = await PageWithProgressAsync("Exporting", "window.allelin.sheetImages.cancel(); 0", "return await window.allelin.sheetImages.run(o);", PageToolsPage.Options(run));
            if (IsDisposed) return;
            if (!reply.Ok)
            {
                ReportFailureMessage("export", _copyError ?? reply.Error);
                PageToolFailed("Couldn't export the sheets", _copyError ?? reply.Error);
                return;
            }
            // A reply that is not a JSON object is checked as an empty object.
            if (DocToolsPage.Flag(PageTools.Node(reply.Value) as System.Text.Json.Nodes.JsonObject ?? new(), "cancelled")) return;
            // The file count reported is the number of planned items.
            Telemetry.Capture("export_completed", new() { ["export_kind"] = "images", ["file_count"] = plan.Items.Count });
            RevealInExplorer(plan.Paths(folder).FirstOrDefault(File.Exists) ?? folder);
        }
        finally
        {
            foreach (var id in ids) _docs.Unregister(id);
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }

    // A tool page sends a finished file to its registered URL: the body is
    // written to the target and the reply carries headers only.
    private Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse FileFromPage(Microsoft.Web.WebView2.Core.CoreWebView2Environment env, string id, Stream? body)
    {
        // Only ids registered as file targets resolve; an unknown id gets a 404.
        var target = _docs.PutTargetOf(id, PutKind.File);
        if (target is null) return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        // An empty request body also sets _copyError, so the tool's failure message shows this
        // text rather than the page's generic error.
        if (body is null) { _copyError = "The drawing view sent no data."; return Failure(env, 400, "Bad Request", _copyError); }
        // The using statement disposes the request stream once WriteFile returns or throws.
        try { using var output = body; DocumentStore.WriteFile(target, body); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // An InvalidDataException message is shown as it is; other errors go through
            // SafeWriter.Describe. Either way the file name is prefixed.
            _copyError = Path.GetFileName(target) + ": " + (ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, target));
            return Failure(env, 500, "Not Written", _copyError);
        }
        // The success reply has an empty body, so it sends the CORS headers plus an explicit
        // Content-Length of 0.
        return env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0");
    }

    private async Task InsertBlankPageAsync()
    {
        if (!PageToolReady(PageToolsItem.InsertBlankPage)) return;
        var (papers, frames) = await PreparePageToolAsync();
        if (IsDisposed) return;
        // The page index and total are captured before the dialog, so the insert position is
        // computed against the page the user saw.
        var index = _pageIndex;
        BlankPageOptions options;
        var total = PageTotal;
        using (var dlg = new BlankPageDialog(BlankPageOptions.FromStored(PageToolsSettings.Shared.Get("blankPageOptions")),
            papers, index < frames.Count ? frames[index] : null, PageToolLabel(index)))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            options = dlg.Options;
        }
        // The options are saved even if the readiness check that follows fails.
        PageToolsSettings.Shared.Set("blankPageOptions", options.ToStored());
        // Readiness is checked again, because the document or its state can change while the
        // dialog is open.
        if (IsDisposed || !PageToolReady(PageToolsItem.InsertBlankPage)) return;
        var at = BlankPageOptions.At(options.Position, index, total);
        // The sheets to select afterwards are derived from the insert position and set before the
        // page operation starts.
        _pendingSheetSelection = options.Selection(at);
        await RunPageOpAsync("return await window.allelin.insertBlankPage(o);", PageToolsPage.Options(options.ToPage(at)));
    }

    // The files being dragged over the window while a document is open.
    private static List<string> DroppedPictures(DragEventArgs e)
        => ImagePagesFiles.Dropped(e.Data?.GetData(DataFormats.FileDrop) as string[]);

    private void OnPicturesDragOver(object? sender, DragEventArgs e)
    {
        // The cursor shows Copy only for a Pro edition with a ready, open document and at least
        // one usable dropped file.
        e.Effect = Edition.IsPro && _ready && _docId is not null && DroppedPictures(e).Count > 0
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnPicturesDrop(object? sender, DragEventArgs e)
    {
        var files = DroppedPictures(e);
        // The drop does not check the edition here; InsertImagePagesAsync checks it through
        // PageToolReady.
        if (files.Count == 0 || !_ready || _docId is null) return;
        // BeginInvoke queues the insert, so the drop event returns before any dialog opens.
        BeginInvoke(() => InsertImagePagesAsync(files));
    }

    // One picture per sheet, inserted into the open document with the paper
    // size and placement the dialog chooses.
    private async Task InsertImagePagesAsync(IReadOnlyList<string>? dropped = null)
    {
        if (!PageToolReady(PageToolsItem.InsertImagePages)) return;
        string[] chosen;
        // Dropped files skip the open-file dialog.
        if (dropped is not null && dropped.Count > 0) chosen = [.. dropped];
        else
        {
            using var open = Program.MakeOpenDialog();
            open.Title = "Choose the pictures (JPEG, PNG or TIFF): one sheet each.";
            open.Filter = "Pictures (*.jpg; *.png; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif|All files (*.*)|*.*";
            open.Multiselect = true;
            if (_path is not null) open.InitialDirectory = Path.GetDirectoryName(_path);
            if (open.ShowDialog(this) != DialogResult.OK || open.FileNames.Length == 0) return;
            chosen = open.FileNames;
        }
        var (papers, frames) = await PreparePageToolAsync();
        if (IsDisposed) return;
        var index = _pageIndex;
        ImagePagesOptions options;
        IReadOnlyList<string> files;
        using (var dlg = new ImagePagesDialog(ImagePagesOptions.FromStored(PageToolsSettings.Shared.Get("imagePagesOptions")),
            papers, index < frames.Count ? frames[index] : null, PageToolLabel(index), chosen))
        {
            // The dialog returns the final file list. An empty list ends the tool.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Files.Count == 0) return;
            options = dlg.Options;
            files = dlg.Files;
        }
        PageToolsSettings.Shared.Set("imagePagesOptions", options.ToStored());
        if (IsDisposed || !PageToolReady(PageToolsItem.InsertImagePages)) return;

        // A picture the page can't read is opened with .NET instead; only the
        // file's header decides whether that is needed.
        var decoded = new List<JsonObject>();
        var unreadable = new List<string>();
        foreach (var file in files)
        {
            // Each readable picture becomes an item holding its served source, the original file
            // and any dpi. A picture that fails is listed by file name.
            if (PrepareImage(file) is { } image) decoded.Add(ImagePagesFiles.Item(ServeSource(image.Path), file, image.Dpi));
            else unreadable.Add(Path.GetFileName(file));
        }
        // Unreadable files are reported, but the readable ones are still inserted.
        if (unreadable.Count > 0) PageToolFailed(ImagePagesFiles.UnreadableTitle(unreadable.Count), ImagePagesFiles.UnreadableBody(unreadable, decoded.Count > 0));
        if (decoded.Count == 0) return;

        // The page count can shrink while the dialog is open, so the index is clamped. For
        // example, index 9 with six pages becomes 5; PageToolReady has already ensured at least
        // one page.
        index = Math.Min(index, PageTotal - 1);
        var at = options.At(PageOps.SheetRef(_model.PageInfo(index), index), index);
        _pendingSheetSelection = options.Selection(index, PageTotal, decoded.Count);
        await RunPageOpAsync("return await window.allelin.insertImagePages(images, o);", PageToolsPage.ImagePagesArgs(decoded, options.ToPage(at)), "Inserting pictures…");
    }

    // One picture for the document to import: a file the page reads itself
    // stays as it is, anything else is opened with .NET, turned upright by its
    // EXIF orientation and saved as a PNG. The dpi rides along when the file
    // records a resolution. Null means the picture could not be read.
    private static (string Path, double? Dpi)? PrepareImage(string path)
    {
        try
        {
            // Eight header bytes are enough for the format check. A shorter file leaves the
            // remaining bytes as zero.
            var head = new byte[8];
            using (var stream = File.OpenRead(path)) stream.Read(head, 0, head.Length);
            // A format the page reads itself is passed through unchanged, with no dpi.
            if (ImagePagesFiles.PageReads(head)) return (path, null);

            using var image = System.Drawing.Image.FromFile(path);
            if (image.PropertyIdList.Contains(274)) // Exif.Orientation
            {
                var value = image.GetPropertyItem(274)?.Value;
                if (value is { Length: >= 2 })
                    switch (BitConverter.ToUInt16(value, 0))
                    {
                        // Only orientations 3, 6 and 8 are rotated; any other value leaves the
                        // image as loaded.
                        case 3: image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone); break;
                        case 6: image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone); break;
                        case 8: image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone); break;
                    }
            }

            // The resolution counts only when the file records it: the
            // XResolution tag or the pixels-per-unit tag.
            double? dpi = image.PropertyIdList.Contains(0x011A) || image.PropertyIdList.Contains(0x5111) ? image.HorizontalResolution : null;

            // Converted PNGs go to a shared temp folder, and each one gets a GUID name so names
            // never collide.
            var folder = Path.Combine(Path.GetTempPath(), "Allelin-ImagePages");
            Directory.CreateDirectory(folder);
            var converted = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            image.Save(converted, System.Drawing.Imaging.ImageFormat.Png);
            return (converted, dpi);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            // Null places the file in the unreadable list of InsertImagePagesAsync.
            return null;
        }
    }

    // The menu entry: the crop dialog without a drawn rectangle.
    private Task CropPagesAsync() => ShowCropAsync(null, null);

    // The crop dialog serves both entries: the menu (no drawing, options from
    // last time) and the re-open the crop-mark tool asks for (the dragged
    // rectangle as its proposal, and where it came from).
    private async Task ShowCropAsync(JsonObject? drawn, int? page)
    {
        if (!PageToolReady(PageToolsItem.CropPages)) return;
        var (_, frames) = await PreparePageToolAsync();
        if (IsDisposed) return;
        var stored = PageToolsSettings.Shared.Get("cropOptions");
        // Draw choices are read and cleared together, so they apply to one re-open only.
        var choices = CropModel.DrawChoices;
        CropModel.DrawChoices = null;
        // With a drawn rectangle, the remembered scope is ignored and the scope chosen before
        // drawing is kept instead.
        var scope = PageToolScope(true, remembered: drawn is not null ? null : PageTools.Str(stored?["scope"]),
            keep: drawn is not null ? choices?.Item2 : null, page: page);
        // The proposal uses the same page-range rule as PageToolScope, so the frame shown matches
        // the page that was drawn on.
        var shown = page is { } page0 && page0 >= 0 && page0 < PageTotal ? page0 : _pageIndex;
        var model = CropModel.From(stored, drawn, choices, shown < frames.Count ? frames[shown] : null);
        DialogResult result;
        SheetScopeKind chosen;
        using (var dlg = new CropDialog(model, scope))
        {
            result = dlg.ShowDialog(this);
            model = dlg.Model;
            chosen = dlg.Scope;
        }
        if (IsDisposed) return;
        // Retry means the user asked to draw. The unit and scope are stashed, the page's drawing
        // tool starts, and OnCropDrawn later re-opens this dialog.
        if (result == DialogResult.Retry)
        {
            CropModel.DrawChoices = (model.UnitName, SheetScopeModel.Key(chosen));
            _ = ExecAsync($"window.allelin.{PageToolsPage.DrawCropCall("select")}; 0");
            return;
        }
        if (result != DialogResult.OK) return;
        // The options are stored before the readiness recheck, the same order the blank-page tool
        // uses.
        PageToolsSettings.Shared.Set("cropOptions", model.ToStored(SheetScopeModel.Key(chosen)));
        if (!PageToolReady(PageToolsItem.CropPages)) return;
        // The sheets to select after cropping are set before the crop runs.
        _pendingSheetSelection = PageToolSelection();
        // The pages come from the chosen scope's indexes, paired with the crop spec built by the
        // model.
        await RunPageOpAsync("return await window.allelin.cropPages(pages, spec);", PageToolsPage.PagesSpec(scope.Indexes(chosen), model.Spec()));
    }

    // Switches the page's crop-mark drawing tool according to the current tool.
    private void DrawCropBox()
    {
        if (!PageToolReady(PageToolsItem.DrawCropBox)) return;
        // The current tool name is passed to the script call, and the result is not awaited.
        _ = ExecAsync($"window.allelin.{PageToolsPage.DrawCropCall(_tool)}; 0");
    }

    // The shell's half of the round trip the crop-mark tool starts: measure
    // the trace against the sheet, then bring the crop dialog up with it as
    // its proposal.
    private void OnCropDrawn(System.Text.Json.JsonElement m)
    {
        // A message from a non-Pro edition, or one that does not parse, is ignored.
        if (!Edition.IsPro || CropDrawn.Parse(m) is not { } drawn) return;
        BeginInvoke(async () =>
        {
            // A negative page in the message means the current page.
            var page = drawn.Page >= 0 ? drawn.Page : _pageIndex;
            var reply = await PageAsync("return window.allelin.cropMargins(page, rect);", PageToolsPage.CropMarginsArgs(page, drawn.Rect));
            // If the form has closed or the measurement fails, the crop dialog is not opened.
            if (IsDisposed || !reply.Ok) return;
            // The measured margins become the drawn proposal, and the page passed on lets the
            // scope and frame follow the page that was drawn on.
            await ShowCropAsync(PageTools.Node(reply.Value) as JsonObject ?? new(), page);
        });
    }
}
