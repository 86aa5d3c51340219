using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WebView2 = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    // The file this window's session stands for: the opened picture, otherwise the document.
    public string? SessionPath => _picturePath ?? _path;

    // Resize the chosen sheets to a paper size, remembering the options for next time.
    async Task ResizePagesAsync()
    {
        if (!PageToolReady(PageToolsItem.ResizePages)) return;
        var papers = (await PreparePageToolAsync()).Item1;
        if (IsDisposed) return;

        var stored = PageToolsSettings.Shared.Get("resizeOptions");
        var scope = PageToolScope(true, false, PageTools.Str(stored?["scope"]), null, null);
        ResizeOptions options;
        SheetScopeKind kind;
        using (var dialog = new ResizeDialog(ResizeOptions.FromStored(stored), papers, scope))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            options = dialog.Options;
            kind = dialog.Scope;
        }
        PageToolsSettings.Shared.Set("resizeOptions", options.ToStored(SheetScopeModel.Key(kind)));
        if (IsDisposed || !PageToolReady(PageToolsItem.ResizePages)) return;

        _pendingSheetSelection = PageToolSelection();
        await RunPageOpAsync("return await window.allelin.resizePages(pages, spec);",
            PageToolsPage.PagesSpec(scope.Indexes(kind), options.Spec()), null);
    }

    // Put one stamp on every chosen sheet: the selected stamp first when one is picked, then the library and custom stamps.
    async Task StampAllAsync()
    {
        if (!PageToolReady(PageToolsItem.StampAll)) return;
        await LoadStampLibraryAsync();
        if (IsDisposed) return;

        var choices = new List<StampAllDialog.StampChoice>();
        if (_selection.Count == 1 && _model.Find(_selection[0]) is { } picked && StampAllOptions.IsStamp(picked))
        {
            choices.Add(new StampAllDialog.StampChoice(StampAllOptions.SelectedTitle(picked),
                StampAllOptions.SourceFor(_selection[0]), true));
        }
        foreach (var preset in Stamps.Library.Concat(Stamps.Custom(AppSettings.ToolChestEntries).Select(c => c.Item2)))
        {
            choices.Add(new StampAllDialog.StampChoice(preset.Name, StampAllOptions.SourceForEntry(preset.Json), false));
        }

        var stored = PageToolsSettings.Shared.Get("stampAllOptions");
        var fromSelected = choices.Count > 0 && choices[0].FromSelected;
        var scope = PageToolScope(false, true, null, null, null);
        StampAllDialog.StampChoice stamp;
        StampAllOptions options;
        SheetScopeKind kind;
        using (var dialog = new StampAllDialog(choices, PageTools.Str(stored?["stamp"]),
                   StampAllOptions.FromStored(stored, fromSelected), scope))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Stamp is not { } chosen) return;
            stamp = chosen;
            options = dialog.Options;
            kind = dialog.Scope;
        }
        PageToolsSettings.Shared.Set("stampAllOptions", options.ToStored(stamp.Title));
        if (IsDisposed) return;

        var result = await PageAsync("return await window.allelin.stampToSheets(source, options);",
            PageToolsPage.StampAllArgs(stamp.Source, options.ToPage(scope.Indexes(kind))));
        if (IsDisposed) return;
        if (!result.Ok)
        {
            PageToolFailed("Couldn't apply the stamp", result.Error);
            return;
        }
        if (StampAllOptions.Added(result.Value) == 0)
        {
            Alert.Show(this, "No sheets to stamp\n\nThe selected stamp's own sheet is the only one chosen.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    static DropRect Drop(Rectangle r) => new(r.X, r.Y, r.Width, r.Height);

    static Rectangle ToScreenRect(DropRect r) =>
        Rectangle.Round(new RectangleF((float)r.X, (float)r.Y, (float)r.W, (float)r.H));

    // The drawing area in screen coordinates.
    DropRect DrawingOnScreen => Drop(_middle.RectangleToScreen(_middle.ClientRectangle));

    // The right column in screen coordinates, or null while it isn't showing.
    DropRect? RightColumnOnScreen =>
        !RightHostShown || !_rightHost.Visible || _rightHost.Width <= 0
            ? null
            : Drop(_rightHost.RectangleToScreen(_rightHost.ClientRectangle));

    // Where a dragged panel section would dock at this screen point, with the area to highlight.
    internal (PanelDrop, Rectangle) SectionDropAt(Point screen)
    {
        if (WindowState == FormWindowState.Minimized) return (PanelDrop.None, Rectangle.Empty);
        var scale = DeviceDpi / 96d;
        var window = Drop(RectangleToScreen(ClientRectangle));
        var column = RightColumnOnScreen;
        var drop = PanelDocking.SectionDrop(screen.X, screen.Y, window, column, scale);
        if (drop == PanelDrop.None) return (drop, Rectangle.Empty);

        var drawing = column is null
            ? new DropRect(window.X, DrawingOnScreen.Y, window.W, DrawingOnScreen.H)
            : DrawingOnScreen;
        return (drop, ToScreenRect(PanelDocking.Highlight(drop, drawing, column, scale)));
    }

    // Where the dragged tool palette would dock at this screen point, with the area to highlight.
    internal (PanelDrop, Rectangle) PaletteDropAt(Point screen)
    {
        if (WindowState == FormWindowState.Minimized) return (PanelDrop.None, Rectangle.Empty);
        var scale = DeviceDpi / 96d;
        var drawing = DrawingOnScreen;
        var drop = PanelDocking.PaletteDrop(screen.X, screen.Y, drawing, scale);
        return drop != PanelDrop.None
            ? (drop, ToScreenRect(PanelDocking.Highlight(drop, drawing, null, scale)))
            : (drop, Rectangle.Empty);
    }

    static bool AnyPanelFloats =>
        PopOutRules.Sections.Any(AppSettings.SectionDetached) || AppSettings.ToolPaletteVisible;

    // The dock-all panels button, kept in the title bar only while some panel is off the window.
    ToolStripMenuItem BuildDockAllItem()
    {
        _dockAllItem = Item("Dock &All Panels", Keys.None,
            (_, _) => DockAllPanels());
        _dockAllItem.ToolTipText = "Put the tool palette, Properties, the Markups List and Layers back in the window";
        return _dockAllItem;
    }

    // Every moveable panel back in the window.
    static void DockAllPanels()
    {
        ToolPalette.Dock();
        foreach (var section in PopOutRules.Sections)
        {
            if (AppSettings.SectionDetached(section)) DetachedPanels.SetDetached(section, false);
        }
    }

    void UpdateDockAllItem()
    {
        if (_dockAllItem is not null) _dockAllItem.Enabled = AnyPanelFloats;
    }

    // PDF/A belongs with every other PDF deliverable the desk ships: markups flattened into the sheets, a colour profile,
    // fonts, archive metadata.
    void AddPdfAExportItem(ToolStripMenuItem export)
    {
        _pdfaItem = Item("PDF/&A-2b Copy…", Keys.None, (_, _) => _ = ExportPdfAAsync());
        export.DropDownItems.Add(_pdfaItem);
    }

    void UpdatePdfACommand()
    {
        if (_pdfaItem is null) return;
        _pdfaItem.Enabled = DocToolsMenu.Enabled(DocToolsItem.PdfA, Edition.IsPro, _ready, _docId is not null, _path is not null)
            && !_docToolsBusy;
        _pdfaItem.ToolTipText = DocToolsMenu.Tooltip(Edition.IsPro);
    }

    // Render the open sheets as a PDF/A-2b copy. The check and the copy run in the page; the save dialog sits in C#.
    async Task ExportPdfAAsync()
    {
        if (!RequirePro() || !_ready || _docToolsBusy || _docId is null || _path is not { } path) return;
        _docToolsBusy = true;

        try
        {
            var archival = false;
            while (true)
            {
                var probe = await PageWithProgressAsync("Making the PDF/A copy", "window.allelin.pdfa.cancel(); 0",
                    "return await window.allelin.pdfa.run(options);", PdfAText.RunArgs(archival), null);
                if (IsDisposed) return;
                if (!probe.Ok)
                {
                    Alert.Show(this, "Couldn't make a PDF/A copy\n\n" + probe.Error, Edition.DisplayName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var report = PdfAReport.Parse(probe.Value);
                if (!report.CanWrite)
                {
                    Alert.Show(this, report.Title + "\n\n" + report.Body, Edition.DisplayName,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var save = new TaskDialogButton("Save As…", allowCloseDialog: true);
                var deliverable = new TaskDialogPage
                {
                    Caption = "Export PDF/A-2b Copy",
                    Heading = report.Title,
                    Text = "An archive copy for record sets: markups flattened into the sheets, every font embedded, an sRGB colour" +
                           " profile and archive metadata. The open document is not changed.\n\n" + report.Body,
                    Buttons = { save, TaskDialogButton.Cancel },
                    DefaultButton = save
                };
                if (report.HasAttachments)
                {
                    // Ticking it runs the check again with attachments kept, as PDF/A-3.
                    deliverable.Verification = new TaskDialogVerificationCheckBox("Keep attachments as PDF/A-3", archival);
                }
                var choice = Alert.ShowDialog(this, deliverable);
                if (choice != save || IsDisposed) return;

                var attachments = deliverable.Verification?.Checked ?? false;
                if (attachments == archival)
                {
                    await SavePdfAAsync(path);
                    return;
                }
                archival = attachments;
            }
        }
        finally
        {
            _docToolsBusy = false;
            if (!IsDisposed) UpdateDocToolsCommands();
        }
    }

    // The save itself: the page writes the copy to a target served from the document store, never over an open document.
    async Task SavePdfAAsync(string path)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the PDF/A copy",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = PdfAText.SaveAsName(path),
            InitialDirectory = Path.GetDirectoryName(path) ?? "",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var target = CombineList.WithPdfExtension(dialog.FileName);
        if (AppSettings.SamePath(Path.GetFullPath(target), Path.GetFullPath(path))
            || _context.WindowFor(target) is not null)
        {
            Alert.Show(this, "The PDF/A copy can't replace the open document. Choose another name.", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var id = _docs.Register(target);
        _copyError = null;
        PageCallResult result;
        try
        {
            result = await PageAsync("return await window.allelin.pdfa.write(url);", PdfAText.WriteArgs(DocumentBase + id),
                DocToolsPage.Timeout);
        }
        finally
        {
            _docs.Unregister(id);
        }
        if (IsDisposed) return;
        if (!result.Ok)
        {
            ReportFailureMessage("export", _copyError ?? result.Error);
            Alert.Show(this, "Couldn't write the PDF/A copy\n\n" + (_copyError ?? result.Error), Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        Telemetry.Capture("export_completed", new Dictionary<string, object> { ["export_kind"] = "pdfa", ["file_count"] = 1 });
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    // A Pen row in any favourites surface: apply the entry, switch to the Pen, leave it unsaved.
    internal void PenFavouriteApply(JsonObject entry)
    {
        if (!_ready || _docId is null || _pageEditing || !EditionRules.ToolAllowed("pen", Edition.IsPro)) return;
        var (style, pressure, curve) = PenRules.Applied(entry);
        _sessionStyles["pen"] = Styles.Merge(_sessionStyles.GetValueOrDefault("pen"), style);
        AppSettings.PenPressure = pressure;
        AppSettings.PenPressureCurve = curve;
        ExecAsync(PenRules.ApplyScript(entry));
        _tool = "pen";
        _sticky = true;
        UpdateToolButtons();
        if (_selection.Count == 0) ShowStyle(ToolStyleView("pen"));
        UpdateInspector();
    }

    // The favourite button beside the Pen tool saves the current pen: its style and its pressure settings.
    internal void PenFavouriteSave()
    {
        if (!Edition.IsPro || PenRules.Favourites(AppSettings.ToolChestEntries).Count >= 9) return;
        AppSettings.AddToolChestEntry(PenRules.NewFavourite(ToolStyle("pen"),
                AppSettings.PenPressure, AppSettings.PenPressureCurve, null).ToJsonString());
    }

    // The entry at a strip position when it is a Pen favourite to act on.
    static JsonObject? FavouriteAt(int index)
    {
        var entries = AppSettings.ToolChestEntries;
        if (index < 0 || index >= entries.Count) return null;
        JsonObject? entry = null;
        try { entry = JsonNode.Parse(entries[index]) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        return PenRules.IsFavourite(entry) ? entry : null;
    }

    // Rename favourite i by its current text (a moved list simply declines when the JSON no longer matches).
    internal void PenFavouriteRename(int index)
    {
        if (!Edition.IsPro || FavouriteAt(index) is not { } existing) return;
        var entry = AppSettings.ToolChestEntries[index];
        var name = existing["name"] as JsonValue;
        var name0 = name is not null && name.TryGetValue<string>(out var raw) ? raw : "";
        var answer = InputDialog.Ask(this, "Rename Pen Favourite", "A new name for this pen:", name0, false);
        if (answer is null) return;
        var entries = AppSettings.ToolChestEntries.ToList();
        var i = index < entries.Count && entries[index] == entry ? index : entries.IndexOf(entry);
        if (i < 0) return;
        entries[i] = PenRules.Renamed(existing, answer).ToJsonString();
        AppSettings.SetToolChestEntries(entries);
    }

    // Delete favourite i, declined when that entry is not a Pen favourite.
    internal void PenFavouriteDelete(int index)
    {
        if (Edition.IsPro && FavouriteAt(index) is not null) AppSettings.RemoveToolChestEntry(index);
    }

    // A number-key tap's whole effect: a favourite on Pen, otherwise the shortcut's own tool. The favourite is applied
    // through the window's message queue.
    void OnDigitKey(int digit, string tool)
    {
        if (_pageEditing) return;
        if (_tool == "pen" &&
            PenRules.ForDigit(AppSettings.ToolChestEntries, digit) is { } favourite)
        {
            BeginInvoke(() => PenFavouriteApply(favourite));
            return;
        }
        if (tool.Length > 0) OnToolKey(tool);
    }

    public static bool RefusesPicture(string path, IWin32Window? owner)
    {
        if (!PictureDocs.IsPicture(path)) return false;
        // Is it actually readable? Forget a picture that isn't rather than open it and close straight away again.
        if (PrepareImage(path) is (var prepared, _))
        {
            if (prepared != path)
            {
                try { File.Delete(prepared); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return false;
        }

        AppSettings.RemoveRecent(path);
        var page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = PictureDocs.UnreadableTitle(path),
            Text = "It can't be read as a picture (JPEG, PNG or TIFF).",
            Icon = TaskDialogIcon.Warning,
            Buttons = { TaskDialogButton.OK }
        };
        if (owner is not null) Alert.ShowDialog(owner, page);
        else Alert.ShowDialog(page);
        return true;
    }

    private static (string Prepared, JsonObject Options)? PreparePicture(string picture)
    {
        // A file that can't be read as a picture is refused here, before anything opens.
        if (PrepareImage(picture) is not { } image) return null;
        var (prepared, imageSize) = image;

        // The page density the sheet is built at, from the stored image-pages options.
        var dpi = ImagePagesOptions.FromStored(PageToolsSettings.Shared.Get("imagePagesOptions")).Dpi;
        return (prepared, PictureDocs.OpenOptions(picture, imageSize, dpi));
    }

    void AddPlacePdfItem(ToolStripMenuItem markups)
    {
        _placePdfMenuItem = Doc(Feature(Item("&Place PDF…", Keys.None, (_, _) => _ = PlacePdfAsync()),
            "placed.probe"));
        _placePdfMenuItem.ToolTipText = "Lay a page of another PDF over this sheet as a drawing you can move, scale, turn, fade and tint";

        // Beside the other markups-creating command, not among the sheet actions.
        var index = _insertLegendMenuItem is not null
            ? markups.DropDownItems.IndexOf(_insertLegendMenuItem) + 1
            : markups.DropDownItems.Count;
        markups.DropDownItems.Insert(Math.Max(0, index), _placePdfMenuItem);
    }

    // Lay a page of another PDF over the open sheet as a drawing you can move, scale, turn, fade and tint. A request
    // carrying a point on the sheet passes that point on to the placement.
    private async Task PlacePdfAsync(ContextRequest? request = null)
    {
        if (_docId is null || !RequirePro()) return;

        string file;
        using (var dialog = Program.MakeOpenDialog())
        {
            dialog.Title = "Place PDF";
            dialog.Multiselect = false;
            if (_path is not null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        }
        if (IsDisposed || _docId is null) return;

        // Served only once the user has actually chosen a file.
        var url = ServeSource(file);
        var probe = await PageAsync("return await window.allelin.placed.probe(url)",
            PlacePdf.ProbeArgs(url));
        if (IsDisposed) return;
        var placed = probe.Ok ? PlacePdf.ParseProbe(probe.Value) : null;
        if (placed is null)
        {
            Alert.Show(this, PlacePdf.FailedTitle(Path.GetFileName(file)) + "\n\n" +
                (probe.Ok ? "The file has no pages that can be read." : probe.Error),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        int page = 0;
        var match = false;
        if (placed.NeedsChoice)
        {
            using var choice = new PlacePdfDialog(Path.GetFileName(file), placed);
            if (choice.ShowDialog(this) != DialogResult.OK) return;
            page = choice.Page;
            match = choice.Match;
        }

        var place = await PageAsync("return await window.allelin.placed.place(url, options)",
            PlacePdf.PlaceArgs(url, page, match, Path.GetFileName(file), request?.X, request?.Y));
        if (!place.Ok && !IsDisposed)
        {
            Alert.Show(this, PlacePdf.FailedTitle(Path.GetFileName(file)) + "\n\n" + place.Error,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // Each displaced panel's button: back to unpressed, with its accessible name and tooltip.
    void UpdatePopOutButtons()
    {
        foreach (var (button, section) in new[] { (_propsPopOut, ColumnSection.Properties), (_listPopOut, ColumnSection.List),
                     (_layersPopOut, ColumnSection.Layers) })
        {
            button.On = false;
            button.AccessibleName = PopOutRules.ButtonName(section, false);
            _layoutTips.SetToolTip(button, PopOutRules.CurrentTooltip(section, false));
        }
    }

    // Place the Properties and Markups List pop-out buttons over the right column's panels. 'pin' is
    // the point the Properties button hangs left of, unless the pin is on the list.
    void PositionPopOut(Point pin, bool pinOnList)
    {
        var size = LogicalToDeviceUnits(22);
        var gap = LogicalToDeviceUnits(4);
        var trailing = LogicalToDeviceUnits(8);
        _propsPopOut.Visible = ColumnHasProperties;
        _listPopOut.Visible = ColumnHasList;

        // Left of the pin, or at the top right of the Properties frame when the pin is on the list.
        if (ColumnHasProperties)
        {
            var place = pinOnList
                ? new Point(_rightHost.RectangleToClient(_inspectorFrame.RectangleToScreen(_inspectorFrame.ClientRectangle)).Right
                    - trailing - size - (_inspector.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0),
                    _rightHost.RectangleToClient(_inspectorFrame.RectangleToScreen(_inspectorFrame.ClientRectangle)).Top + LogicalToDeviceUnits(5))
                : new Point(pin.X - gap - size, pin.Y);
            if (_propsPopOut.Location != place) _propsPopOut.Location = place;
            // Kept above the right host's other controls.
            if (_rightHost.Controls.GetChildIndex(_propsPopOut) != 0) _propsPopOut.BringToFront();
        }

        // Over the right end of the markups strip.
        var listTrailing = 0;
        if (ColumnHasList && _listBar.IsHandleCreated && _rightHost.IsHandleCreated)
        {
            var bar = _rightHost.RectangleToClient(_listBar.RectangleToScreen(_listBar.ClientRectangle));
            var x = bar.Right - trailing - size - (pinOnList ? size + gap : 0);
            var place = new Point(x, bar.Top + Math.Max(0, (bar.Height - size) / 2));
            if (_listPopOut.Location != place) _listPopOut.Location = place;
            if (_rightHost.Controls.GetChildIndex(_listPopOut) != 0) _listPopOut.BringToFront();
            listTrailing = trailing + size + (pinOnList ? size + gap : 0) + gap;
        }

        // The filter yields the rest to the pop-out buttons.
        var rightPadding = Math.Max(LogicalToDeviceUnits(4), listTrailing);
        if (_listBar.Padding.Right != rightPadding)
        {
            _listBar.Padding = new Padding(_listBar.Padding.Left, 0, rightPadding, 0);
            SizeInlineFilter();
        }
        UpdatePopOutHint();
    }
}
