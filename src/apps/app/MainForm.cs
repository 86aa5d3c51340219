/*
 * Runs several of the main window's features: a pop-out hint placed over the right column,
 * collaborator presence (the avatar band and the dots in the markup list), a presentation mode
 * that hides the window's chrome and later restores it, printing, and a profiles menu. The pop-out
 * hint is created, placed and torn down by UpdatePopOutHint and EndHintWindow, which share the
 * hint fields and an "ended" flag. Presence values arrive from the page, are stored in
 * _presenceClients and _presenceDots, and are drawn by UpdatePresence and DrawPresenceDot.
 * Starting a presentation records everything it hides, so EndPresentation can restore only those
 * things. Printing asks the page for composed copies, previews and page pictures, probes printers
 * through PrinterProbe, and falls back to a print window when direct printing can't run or fails.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The main window: a toolbar above the WebView2 host, a full menu bar, and a title/status bar.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>Shows, moves, resizes or closes the hint as its condition changes.</summary>
    private void UpdatePopOutHint()
    {
        // A null section means there is nowhere to place the hint, and the hint is then not
        // wanted.
        var section = PopOutRules.HintSection(!RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder), ColumnHasProperties, ColumnHasList);
        // When this variable is "1", the hint can show for screenshots without being recorded as
        // shown (see the creation block below).
        bool screenshot = Environment.GetEnvironmentVariable("ALLELIN_SCREENSHOT_POPOUTHINT") == "1";
        // The hint must belong to no window or to this one. The "already shown" flag counts as
        // false for the window that owns the hint. Without that, the setting written when the hint
        // is created would hide this window's own hint on the next update.
        bool wanted = IsHandleCreated && Visible && section.HasValue && !IsDisposed
            && (_popOutHintWindow is null || ReferenceEquals(_popOutHintWindow, this))
            && PopOutRules.ShowHint(
                AppSettings.PopOutHintShown && !ReferenceEquals(_popOutHintWindow, this), Program.Headless, screenshot,
                AppSettings.PropertiesDetached, AppSettings.ListDetached,
                ColumnHasProperties || ColumnHasList, _popOutHintEnded);
        // Whenever the hint is no longer wanted, an existing hint is removed and disposed rather
        // than hidden.
        if (!wanted)
        {
            if (_popOutHint is not null) EndHintWindow();
            return;
        }

        // The hint is built once and then only moved. Dismissing it sets the ended flag, so it
        // stays away on later updates. Choosing it detaches whatever section is stored when the
        // click happens.
        if (_popOutHint is null)
        {
            _popOutHint = new PopOutHint { Backdrop = () => PaneBack(PanelSide.Right) };
            _popOutHint.Dismissed += () => { _popOutHintEnded = true; EndHintWindow(); };
            _popOutHint.Chosen += () => DetachedPanels.SetDetached(PopOutHintSection, true);
            _rightHost.Controls.Add(_popOutHint);
            _popOutHintWindow = this;
            if (!screenshot) AppSettings.PopOutHintShown = true;
        }

        // This is refreshed on every update, so the Chosen handler always detaches the section the
        // hint currently points at.
        PopOutHintSection = section.Value;
        var display = _rightHost.DisplayRectangle;
        // For the list section, the hint sits 2 logical units below the list bar, mapped into
        // _rightHost coordinates. Otherwise it sits 31 logical units below the top of the display
        // area. At 200% scaling these are 4 and 62 device pixels.
        int top = section == ColumnSection.List && _listBar.IsHandleCreated
            ? _rightHost.RectangleToClient(_listBar.RectangleToScreen(_listBar.ClientRectangle)).Bottom + LogicalToDeviceUnits(2)
            : display.Top + LogicalToDeviceUnits(31);
        // The width is the display width less a margin on each side, and is never negative. For
        // example, a 300-pixel display at 200% scaling gives a margin of 20 and a width of 260.
        // The height comes from HeightFor, given the unclamped width.
        int margin = LogicalToDeviceUnits(10);
        _popOutHint.SetBounds(display.Left + margin, top,
            Math.Max(0, display.Width - 2 * margin), _popOutHint.HeightFor(display.Width - 2 * margin));
        _popOutHint.BringToFront();
    }

    /// <summary>
    /// This returns at once when no hint exists. It gives up ownership of the hint only when this
    /// window holds it.
    /// </summary>
    private void EndHintWindow()
    {
        if (_popOutHint is null) return;
        _rightHost.Controls.Remove(_popOutHint);
        _popOutHint.Dispose();
        _popOutHint = null;
        if (ReferenceEquals(_popOutHintWindow, this)) _popOutHintWindow = null;
    }

    /// <summary>
    /// This only sets the shared flag. A showing hint goes away on the next UpdatePopOutHint,
    /// because the flag is passed to ShowHint.
    /// </summary>
    internal static void EndPopOutHint() => _popOutHintEnded = true;

    /// <summary>
    /// Reads, for example, "properties docked list popped out layers docked hint not showing".
    /// </summary>
    internal string PopOutDescription =>
        $"properties {(AppSettings.PropertiesDetached ? "popped out" : "docked")} " +
        $"list {(AppSettings.ListDetached ? "popped out" : "docked")} " +
        $"layers {(AppSettings.LayersDetached ? "popped out" : "docked")} " +
        $"hint {(_popOutHint is not null ? "showing" : "not showing")}";

    /// <summary>The View menu's collaborators toggle, and going to a person's sheet from the band.</summary>
    private ToolStripMenuItem BuildCollaboratorsMenuItem()
    {
        // The check mark starts from the setting. Choosing a person in the band goes to a sheet
        // only when GoToPage returns a sheet number.
        _collaboratorsMenuItem = this.Gate(Item("Show &Collaborators", Keys.None, (_, _) => ToggleCollaborators()),
            Command.ShowCollaborators);
        _collaboratorsMenuItem.Checked = AppSettings.ShowCollaborators;
        _presenceAvatars.PersonSelected += person =>
        {
            if (Presence.GoToPage(person, _pageIndex, SheetCount) is int sheet) GoToSheet(sheet);
        };
        return _collaboratorsMenuItem;
    }

    /// <summary>
    /// Only the setting flips here. ApplyPresenceVisibility updates the check mark and the page.
    /// </summary>
    private void ToggleCollaborators()
    {
        if (Allowed(Command.ShowCollaborators))
            AppSettings.ShowCollaborators = !AppSettings.ShowCollaborators;
    }

    /// <summary>Turns a presence message into values, and repaints what depends on them.</summary>
    private void OnPresence(JsonElement m)
    {
        // The client list is replaced as a whole, and its count is passed to the sync session
        // before repainting.
        _presenceClients = Presence.Parse(m);
        _syncSession.Presence(_presenceClients.Count);
        UpdatePresence();
    }

    /// <summary>Forgets everyone.</summary>
    private void ClearPresence()
    {
        // Clearing an already empty list does nothing, which avoids a needless repaint.
        if (_presenceClients.Count == 0) return;
        _presenceClients = [];
        UpdatePresence();
    }

    /// <summary>Tells the page whether the count is wanted, and repaints.</summary>
    private void ApplyPresenceVisibility()
    {
        _collaboratorsMenuItem.Checked = AppSettings.ShowCollaborators;
        // The page is told only when it has this function; otherwise it is left alone.
        if (HasPageFunction("setPresenceVisible")) Call("setPresenceVisible", AppSettings.ShowCollaborators);
        UpdatePresence();
    }

    /// <summary>Repaints the band and the dots in the markup list from the current values.</summary>
    private void UpdatePresence()
    {
        // The visible people depend on the collaborators setting and the edition. The menu item's
        // enabled state is refreshed on every repaint as well.
        var visible = Presence.Visible(_presenceClients, AppSettings.ShowCollaborators, Edition.IsPro);
        if (_collaboratorsMenuItem is not null) _collaboratorsMenuItem.Enabled = Allowed(Command.ShowCollaborators);

        _presenceAvatars.SetPeople(visible, Presence.Summary(visible, p => Presence.SheetName(SheetLabelOrEmpty(p), p)));
        BandLayout();

        // When the dots change the list repaints; when they don't there is nothing to repaint.
        var dots = Presence.Dots(visible);
        // The dots count as unchanged only when both maps have the same size and each new key maps
        // to an equal value. For example, a colour change for one id forces the list to repaint.
        if (dots.Count == _presenceDots.Count && dots.All(d => _presenceDots.TryGetValue(d.Key, out var before) && before == d.Value)) return;
        _presenceDots = dots;
        _markupList.Invalidate();
    }

    /// <summary>Paints the dot that doubles for <paramref name="id"/>'s mark, where it has one.</summary>
    /// <remarks>8 logical pixels, with a ring in the list's own back colour.</remarks>
    private void DrawPresenceDot(Graphics g, Rectangle b, string id)
    {
        // Ids without a dot draw nothing. The smoothing mode is put back afterwards, so the rest
        // of the row draws as before.
        if (!_presenceDots.TryGetValue(id, out var dot)) return;
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float dpi = DeviceDpi / 96f;
        // A 1.5-unit pen is centred on the ellipse edge and reaches 0.75 units outward. Shrinking
        // by 0.75 units per side keeps the ring inside the dot's rectangle. At 96 DPI an 8-unit
        // rectangle becomes 6.5 by 6.5.
        var dotRect = RectangleF.Inflate(PresenceDotRect(b), -0.75f * dpi, -0.75f * dpi);
        using (var fill = new SolidBrush(Chrome.Hex(dot.Colour))) g.FillEllipse(fill, dotRect);
        using (var ring = new Pen(_markupList.BackColor, 1.5f * dpi)) g.DrawEllipse(ring, dotRect);
        g.SmoothingMode = old;
    }

    /// <summary>A dot's place in its row.</summary>
    private Rectangle PresenceDotRect(Rectangle row)
    {
        // The dot starts Px(From) from the row's left. Its top is the row's middle less Px(5) and
        // Px(4), so it sits above the row's centre line.
        const int Size = 8;
        const int From = 27;
        return new Rectangle(row.X + Px(From), row.Y + row.Height / 2 - Px(5) - Px(4), Px(Size), Px(Size));
    }

    /// <summary>A dot's own tooltip, where the cursor is on one, otherwise nothing.</summary>
    private string PresenceDotTip(Rectangle row, string id, Point at)
    {
        if (!_presenceDots.TryGetValue(id, out var dot)) return null;
        // The tooltip's hit area is the dot grown by Px(2) on each side. Off the dot, or for an id
        // without one, the result is null.
        return Rectangle.Inflate(PresenceDotRect(row), Px(2), Px(2)).Contains(at) ? dot.Tooltip : null;
    }

    /// <summary>The View menu's presentation item, on F5.</summary>
    private ToolStripMenuItem BuildPresentationViewItem()
    {
        // The feature name passed here is the same page function that TogglePresentation checks
        // before starting.
        _presentationMenuItem = this.Doc(this.Feature(Item("&Presentation", Keys.F5, (_, _) => TogglePresentation()),
            "presentation.start"));
        return _presentationMenuItem;
    }

    /// <summary>
    /// Starts presenting, hiding the chrome, the side panels, the tool palette and the trace panel and going
    /// full screen; or ends it, where it's already on.
    /// </summary>
    private void TogglePresentation()
    {
        // While presenting, the same command ends the presentation, giving the reason "menu".
        if (_presenting)
        {
            EndPresentation("menu");
            return;
        }
        // Starting needs an open document, with both a path and an id, and a page that offers
        // presentation.start.
        if (_path is null || _docId is null || !HasPageFunction("presentation.start")) return;

        _presenting = true;
        _presentationHidden.Clear();
        // Only controls that exist and are visible are hidden and recorded. EndPresentation then
        // brings back exactly these, and leaves alone anything that was already hidden.
        foreach (var control in new Control[] { MainMenuStrip, _toolbar, _optionsRow, _tabStrip, _statusBar, _filmstripHost })
        {
            if (control is null || !control.Visible) continue;
            control.Visible = false;
            _presentationHidden.Add(control);
        }
        // The collapse states are saved before both panels collapse, so ending can restore them as
        // they were.
        _presentationLeftCollapsed = _outer.Panel1Collapsed;
        _presentationRightCollapsed = _docSplit.Panel2Collapsed;
        _outer.Panel1Collapsed = true;
        _docSplit.Panel2Collapsed = true;
        // The side hosts are hidden only when they are visible and at least one panel is floating.
        foreach (var host in new Panel[] { _leftHost, _rightHost })
        {
            if (!host.Visible || _floating.Count == 0) continue;
            host.Visible = false;
            _presentationHidden.Add(host);
        }

        // The palette and trace panel are put away only if they were showing, and this is
        // remembered so ending can bring them back.
        _presentationPaletteWasOut = ToolPalette.IsOut;
        if (_presentationPaletteWasOut) ToolPalette.Toggle(this);
        _presentationTraceWasShown = _tracePanel is { IsDisposed: false, Visible: true };
        if (_presentationTraceWasShown) _tracePanel.Hide();

        // Full screen is entered only when the window is not already full screen. Ending then
        // undoes only a change this method made. The flag is lowered in finally even if the toggle
        // throws.
        _presentationWentFullScreen = !_preFullScreen.HasValue;
        _endingPresentation = true;
        try
        {
            if (_presentationWentFullScreen) ToggleFullScreen();
        }
        finally { _endingPresentation = false; }

        Retitle(_presentationMenuItem, PresentationText.Title(true));
        // Focus moves to the web view before the page starts presenting. The script ends in 0, so
        // its value is a number rather than whatever start returns.
        _webView.Focus();
        ExecAsync("window.allelin.presentation && window.allelin.presentation.start(); 0");
        Telemetry.Capture("presentation_started", null);
    }

    /// <summary>Ends presenting and puts back everything that starting it hid.</summary>
    private void EndPresentation(string reason)
    {
        // The flag is cleared first, so a second call during the restore returns at once.
        if (!_presenting) return;
        _presenting = false;
        ExecAsync("window.allelin.presentation && window.allelin.presentation.stop(); 0");
        foreach (var control in _presentationHidden) control.Visible = true;
        _presentationHidden.Clear();
        // This runs after the loop, so the options row ends in whatever state this method applies,
        // not simply visible.
        ApplyOptionsRowShown();
        _outer.Panel1Collapsed = _presentationLeftCollapsed;
        _docSplit.Panel2Collapsed = _presentationRightCollapsed;

        // The palette is reopened only if presenting closed it and it is still closed. The trace
        // panel returns only if it has not been disposed meanwhile.
        if (_presentationPaletteWasOut && !ToolPalette.IsOut) ToolPalette.Toggle(this);
        _presentationPaletteWasOut = false;
        if (_presentationTraceWasShown && _tracePanel is { IsDisposed: false }) _tracePanel.ShowOver(this);
        _presentationTraceWasShown = false;

        _endingPresentation = true;
        try
        {
            // Full screen is left only if presenting entered it and the window is still full
            // screen.
            if (_presentationWentFullScreen && _preFullScreen.HasValue) ToggleFullScreen();
        }
        finally { _endingPresentation = false; }
        _presentationWentFullScreen = false;

        Retitle(_presentationMenuItem, PresentationText.Title(false));
        PerformLayout();
    }

    /// <summary>The page's word that presenting has stopped on its side.</summary>
    private void OnPresentation(JsonElement m)
    {
        // Messages saying the page is still presenting are ignored. The stop is posted to the UI
        // thread and skipped if the form has been disposed by the time it runs.
        if (PresentationText.Active(m)) return;
        BeginInvoke(new Action(() =>
        {
            if (!IsDisposed) EndPresentation("page");
        }));
    }

    /// <summary>
    /// Created on first use. Its callback asks the page's exportForPrint for a copy, using the
    /// compose arguments and timeout from PrintText.
    /// </summary>
    private PrintComposer Composer =>
        _printComposer ??= new PrintComposer(options =>
            PageAsync("return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(options), PrintText.ComposeTimeout));

    /// <summary>
    /// Takes a finished print copy: into the print set being gathered, to the composer waiting for it,
    /// or else into a print window of its own.
    /// </summary>
    private void OnPrintCopy(string copy)
    {
        // Routing order: a print set being gathered takes the copy first, then the composer if it
        // claims it, and only then does a print window open.
        if (IsDisposed) return;
        if (_printSetCopies is not null)
        {
            _printSetCopies.Add(PrintComposer.MoveAside(copy));
            return;
        }
        if (Composer.OnCopy(copy)) return;
        PrintWindow.Open(this, copy, WebViewDataFolder, true);
    }

    private void ShowPrintDialog()
    {
        // The flag blocks a second dialog and is reset in finally, which covers the early returns
        // too. A target counts as open when it is this document or another window holds it.
        if (_path is null || _docId is null || _printDialogOpen) return;
        _printDialogOpen = true;
        try
        {
            var model = new PrintModel(BuildPrintContext(_path), PrintStore.Get, null, PrintStore.LastPrinter);
            PrintDialogResult result;
            using (var dialog = new PrintDialog(model, Composer.ComposeAsync, PrintProgressAsync,
                target => AppSettings.SamePath(target, _path) || _context.WindowFor(target) is not null,
                _path, PrintPreviewAsync))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                result = dialog.Result;
            }

            // Only the Browser action acts after the dialog closes. The print runs without being
            // awaited.
            if (result is not null && result.Action == PrintAction.Browser && !IsDisposed)
            {
                _ = PrintCopyAsync(result.Path, model, Path.GetFileNameWithoutExtension(_path));
            }
        }
        finally { _printDialogOpen = false; }
    }

    /// <summary>
    /// The page's own account of how far the print set's preparation has got, for the dialog to
    /// show; null from anywhere it can't be asked.
    /// </summary>
    private async Task<string> PrintProgressAsync()
    {
        // The page gets five seconds to answer. Any failure yields null.
        var progress = await PageAsync("return window.allelin.printProgress();", new JsonObject(),
            TimeSpan.FromSeconds(5));
        return progress.Ok ? PrintText.ProgressText(progress.Value) : null;
    }

    /// <summary>What the print dialog starts from: the document's sheets, labels and fields, and the printers.</summary>
    private PrintContext BuildPrintContext(string path)
    {
        // Sheets with an empty label are left out of the labels map.
        int sheets = PageTotal;
        var labels = new Dictionary<int, string>();
        for (int index = 0; index < sheets; index++)
        {
            var label = SheetLabelOrEmpty(index);
            if (!string.IsNullOrEmpty(label)) labels[index] = label;
        }
        // The default printer is probed under the key "", with null as the fallback. It yields a
        // name only when the settings are valid and point at the default printer.
        var defaultPrinter = PrinterProbe.Run<string>("", () =>
        {
            try
            {
                var settings = new PrinterSettings();
                return settings.IsValid && settings.IsDefaultPrinter ? settings.PrinterName : null;
            }
            catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception)
            {
                return null;
            }
        }, null);
        var printers = InstalledPrinters();
        // Both CopiesCarried and DialogFollows depend only on whether any printer is installed.
        // The fallback paper is A4 in points for metric regions and US Letter otherwise.
        return new PrintContext
        {
            FileTitle = Path.GetFileNameWithoutExtension(path),
            SheetCount = sheets,
            CurrentIndex = _pageIndex,
            Labels = labels,
            SelectedSheets = SelectedSheets,
            FormFields = _form.Fields,
            Printers = printers,
            DefaultPrinter = defaultPrinter,
            PrinterDetails = PrinterDetailsOf,
            CopiesCarried = DrivesPrinters(printers),
            DialogFollows = !DrivesPrinters(printers),
            DeliveryNote = PrintDeliveryNote(printers),
            FallbackPaper = RegionInfo.CurrentRegion.IsMetric ? (595.28, 841.89) : (612d, 792d),
        };
    }

    private static IReadOnlyList<string> InstalledPrinters()
    {
        try
        {
            // If listing the printers fails with either caught exception, the list is empty.
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception)
        {
            return Array.Empty<string>();
        }
    }

    private static PrinterInfo PrinterDetailsOf(string name) =>
        PrinterProbe.Run<PrinterInfo>(name, () => ProbePrinterDetails(name), null);

    /// <summary>A printer's papers and default page, in points; null where it can't be asked.</summary>
    private static PrinterInfo ProbePrinterDetails(string name)
    {
        try
        {
            // Sizes are in hundredths of an inch, so multiplying by 0.72 gives points. For
            // example, 827 by 1169 becomes about 595.4 by 841.7. The margin is the larger of the
            // two hard margins. An invalid printer gives null.
            var settings = new PrinterSettings { PrinterName = name };
            if (!settings.IsValid) return null;
            // Hundredths of an inch to points.
            var papers = settings.PaperSizes.Cast<PaperSize>()
                .Select(p => new PrinterPaper(p.PaperName, p.Width * 0.72, p.Height * 0.72))
                .ToList();
            var page = settings.DefaultPageSettings;
            double margin = Math.Max(page.HardMarginX, page.HardMarginY) * 0.72;
            return new PrinterInfo(name, papers, page.PaperSize.Width * 0.72, page.PaperSize.Height * 0.72, margin);
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Direct printing is offered whenever at least one printer is installed.
    /// </summary>
    private static bool DrivesPrinters(IReadOnlyList<string> printers) => printers.Count > 0;

    private static string PrintDeliveryNote(IReadOnlyList<string> printers) =>
        DrivesPrinters(printers)
            ? ""
            : "No printer is installed: Print… opens the copy in a print window, whose dialog can save it as a PDF.";

    /// <summary>
    /// This uses the same loop as BuildPrintContext, but returns an empty map when no document path
    /// is set.
    /// </summary>
    private Dictionary<int, string> PrintSetLabels()
    {
        var labels = new Dictionary<int, string>();
        if (_path is null) return labels;
        for (int index = 0; index < PageTotal; index++)
        {
            var label = SheetLabelOrEmpty(index);
            if (!string.IsNullOrEmpty(label)) labels[index] = label;
        }
        return labels;
    }

    /// <summary>A preview picture of the print for the dialog; null where the page couldn't draw one.</summary>
    private async Task<PrintPageImage> PrintPreviewAsync(JsonObject options)
    {
        // The preview is limited to 600 pixels, and the page gets up to two minutes to draw it.
        var r = await PageAsync("return await window.allelin.printPreview(options, maxPx);", PrintPreview.Args(options, 600),
            TimeSpan.FromMinutes(2));
        return r.Ok ? PrintPageImage.Parse(r.Value) : null;
    }

    private static int PrinterDpi(string printer) =>
        PrinterProbe.Run<int>(printer, () => ProbePrinterDpi(printer), 0);

    private static int ProbePrinterDpi(string printer)
    {
        try
        {
            var settings = new PrinterSettings { PrinterName = printer };
            // Negative resolutions are clamped to 0, and so is an invalid printer, so the caller
            // always gets 0 or more.
            return settings.IsValid ? Math.Max(0, settings.DefaultPageSettings.PrinterResolution.X) : 0;
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception)
        {
            return 0;
        }
    }

    /// <summary>Draws the sheets as pictures and prints them on a worker thread.</summary>
    private async Task PrintCopyAsync(string copy, PrintModel model, string title, bool wait = false)
    {
        // A disposed form deletes the copy and stops. Printers that PicturePrintJob can't drive go
        // straight to a print window.
        if (IsDisposed) { PrintComposer.TryDelete(copy); return; }
        if (!PicturePrintJob.CanDrive(model.Printer))
        {
            await OpenPrintWindowAsync(copy, wait);
            return;
        }
        // The copy is registered so the page can load it at DocumentBase plus the id. It is
        // unregistered in finally.
        var id = _docs.Register(copy);
        var pictures = new List<PrintPicture>();
        string error = null;
        UseWaitCursor = true;
        try
        {
            // The resolution comes from the printer.
            int dpi = PrintPictures.Dpi(PrinterDpi(model.Printer));
            // The total starts at 1 and is replaced by the page count from the first answer. If
            // the first answer reports 3 pages, indices 0, 1 and 2 are drawn. The loop stops at
            // the first error.
            int total = 1;
            for (int index = 0; index < total && error is null; index++)
            {
                var result = await PageAsync("return await window.allelin.printPageImage(url, index, options);",
                    PrintPictures.Args(DocumentBase + id, index, dpi), TimeSpan.FromMinutes(5));
                // An empty error marks disposal. The check further down then deletes the copy
                // without showing an alert.
                if (IsDisposed) { error = ""; break; }
                if (!result.Ok) { error = result.Error; break; }
                var image = PrintPageImage.Parse(result.Value);
                if (image is null) { error = "a page couldn't be drawn"; break; }
                total = image.Pages;
                // Each page goes to its own temporary PNG, and every one is deleted in finally.
                var file = Path.Combine(Path.GetTempPath(),
                    $"JalneTro print page {Guid.NewGuid():N}.png");
                await File.WriteAllBytesAsync(file, image.Png);
                pictures.Add(new PrintPicture(file, image.Width, image.Height));
            }
            // The job itself runs on a worker thread.
            if (error is null)
                error = await Task.Run(new PicturePrintJob(pictures, model.Choices, model.Printer,
                    PrintPictures.PaperName(model.Choices, model.Info), title).Run);
            if (error is null) Telemetry.Capture("print_completed", model.PrintedProperties());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
        }
        finally
        {
            _docs.Unregister(id);
            foreach (var picture in pictures) PrintComposer.TryDelete(picture.Path);
            if (!IsDisposed) UseWaitCursor = false;
        }
        // The copy is deleted after a success, or when the form is gone. After a failure it is
        // kept for the print window.
        if (error is null || IsDisposed) { PrintComposer.TryDelete(copy); return; }

        ReportFailureMessage("print", error);
        // An empty error is shown as "no answer".
        Alert.Show(this, "Couldn't print directly to this printer\n\n" +
            PrintText.WindowsFallbackBody(model.Printer, error.Length > 0 ? error : "no answer"), Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        await OpenPrintWindowAsync(copy, wait);
    }

    /// <summary>Opens a print copy in its own window, waiting for it where asked.</summary>
    private async Task OpenPrintWindowAsync(string copy, bool wait)
    {
        // With wait, this returns only when the print window is done; otherwise it returns as soon
        // as the window opens.
        if (IsDisposed) { PrintComposer.TryDelete(copy); return; }
        if (wait) await PrintWindow.OpenAndWaitAsync(this, copy, WebViewDataFolder);
        else PrintWindow.Open(this, copy, WebViewDataFolder, true);
    }

    /// <summary>
    /// The profiles dropdown: export and import, the profiles saved in the user's library, then the column
    /// tools. Rebuilt on every open.
    /// </summary>
    private void AddProfilesMenu(ToolStripMenuItem file)
    {
        // A disabled placeholder fills the dropdown until its first opening rebuilds it.
        _profilesMenu = new ToolStripMenuItem("Pro&files");
        _profilesMenu.DropDown.ShowItemToolTips = true;
        _profilesMenu.DropDownItems.Add(new ToolStripMenuItem("No Saved Profiles") { Enabled = false });
        _profilesMenu.DropDownOpening += (_, _) => RebuildProfilesMenu();
        file.DropDownItems.Add(_profilesMenu);
        // Snapshots of the status names and the modified-by setting are taken when the menu is
        // built.
        _statusNamesBuilt = string.Join("\n", StatusNames);
        _modifiedByBuilt = AppSettings.ListShowModifiedBy;
        AppSettings.Changed += OnProfileSettingsChanged;
        // The handler is removed when the form closes, so the settings event keeps no handler for
        // a closed form.
        FormClosed += (_, _) => AppSettings.Changed -= OnProfileSettingsChanged;
        InstallStandards();
    }

    private void RebuildProfilesMenu()
    {
        const string StudioGate =
            "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
        bool pro = Edition.IsPro;
        var library = ProfileService.Default;
        var items = _profilesMenu.DropDownItems;
        items.Clear();
        items.Add(Item("&Export Profile…", Keys.None, (_, _) => ExportProfile()));
        items.Add(Item("&Import Profile…", Keys.None, (_, _) => ImportProfile()));
        items.Add(new ToolStripSeparator());
        var active = AppSettings.ActiveProfile;
        // "Previous Settings" is listed only while it is the active profile.
        var profiles = library.Library.Entries()
            .Where(e => e.Name != "Previous Settings" || e.Name == active)
            .ToList();
        if (profiles.Count == 0) items.Add(new ToolStripMenuItem("No Saved Profiles") { Enabled = false });
        foreach (var entry in profiles)
        {
            var chosen = entry;
            // Each entry shows its Firm as a tooltip and is checked when it is the active profile.
            items.Add(new ToolStripMenuItem(MenuText(entry.Name), null, (_, _) => ChooseProfile(chosen.Name, chosen.Path))
            { Checked = entry.Name == active, ToolTipText = entry.Firm });
        }
        items.Add(new ToolStripSeparator());
        items.Add(_addProfileColumnsItem = Item("&Add Profile Columns to Document", Keys.None, (_, _) => AddProfileColumns()));
        items.Add(Item("&Manage Profiles…", Keys.None, (_, _) => ManageProfiles()));
        // The gate covers enabled items plus the add-columns item. The disabled "No Saved
        // Profiles" placeholder stays disabled even in Pro. Without Pro, every covered item is
        // disabled and shows the gate text.
        foreach (var item in items.OfType<ToolStripMenuItem>().Where(i => i.Enabled || i == _addProfileColumnsItem))
        {
            item.Enabled = pro;
            if (!pro) item.ToolTipText = StudioGate;
        }
        // Pushing columns needs columns to push and a document to push them into.
        if (pro) _addProfileColumnsItem.Enabled = AppSettings.ProfileColumns.Count > 0 && _docId is not null
            && HasPageFunction("setColumns");
        if (!pro) _profilesMenu.ToolTipText = StudioGate;
    }

    /// <summary>The document's own column definitions, as copies, so changing them cannot touch what the model holds.</summary>
    internal List<JsonObject> DocumentProfileColumns() =>
        CustomColumns.ToJson(_model.Columns).OfType<JsonObject>().Select(c => (JsonObject)c.DeepClone()).ToList();
}
