/*
 * Connects the form to its options bar and pushes pen, Ortho and fill-gap settings into the
 * drawing page as script calls, each sent only once the page is ready and reports the matching
 * function. It also turns the page's messages about the Ortho angle, geometry picks and dynamic
 * fill into status-bar text, and runs the Overlay Pages dialog and its render job. The Sheets menu
 * is built here too, with titles that name how many sheets a command will act on. Shared flags
 * such as _ready, _docId, _overlayRunning and _overlayDialogOpen gate most commands, and the two
 * overlay flags keep a second dialog or run from starting while one is under way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Routes the panel's requests to form handlers and subscribes to three AppSettings change
    /// events; FormClosed removes those three, so settings changes stop reaching a closed window,
    /// and disposes the panel, the lazily made timers and the picker images.
    /// </summary>
    void BuildOptionsBar()
    {
        _optionsRow.Controls.Add(_optionsPanel);
        // The row and the panel share one DPI-scaled height: 32 logical units become 48 pixels at
        // 150% scaling.
        _optionsRow.Height = _optionsPanel.Height = LogicalToDeviceUnits(32);

        _optionsPanel.PatchRequested += patch => ApplyStyle(patch);
        // Only the setting is written here; its FillGapChanged event then runs OnFillGapChanged,
        // which updates the panel and the page.
        _optionsPanel.GapRequested += gap => AppSettings.FillGap = gap;
        _optionsPanel.LeaderRequested += () => AddLeader(null);
        _optionsPanel.StampChosen += PickStamp;
        _optionsPanel.MoreStampsRequested += ShowMoreStamps;
        _optionsPanel.StampImage = StampPickerImage;
        _optionsPanel.StencilPickerRequested += ShowStencilPicker;
        AppSettings.FillGapChanged += OnFillGapChanged;
        _optionsPanel.FavouriteApplied += PenFavouriteApply;
        _optionsPanel.FavouriteSaveRequested += PenFavouriteSave;
        _optionsPanel.FavouriteRenameRequested += PenFavouriteRename;
        _optionsPanel.FavouriteDeleteRequested += PenFavouriteDelete;
        _optionsPanel.OrthoAngleRequested += SetOrthoAngle;
        _optionsPanel.OrthoPickRequested += PickOrthoAngle;
        AppSettings.PenChanged += OnPenOptionsChanged;
        AppSettings.OrthoChanged += OnOrthoChanged;
        // The colour dialog opens on the current fill or stroke colour, depending on which swatch
        // asked.
        _optionsPanel.PickColour = fill => ChooseColour(fill ? _shownStyle.Fill : _shownStyle.Stroke);
        // The height is recomputed in a BeginInvoke callback that runs after the DPI change has
        // been handled; the form may have closed by the time that callback runs, hence the
        // IsDisposed check.
        DpiChanged += (_, _) => BeginInvoke(() =>
        {
            if (IsDisposed) return;
            _optionsRow.Height = _optionsPanel.Height = LogicalToDeviceUnits(32);
        });
        FormClosed += (_, _) =>
        {
            AppSettings.FillGapChanged -= OnFillGapChanged;
            AppSettings.PenChanged -= OnPenOptionsChanged;
            AppSettings.OrthoChanged -= OnOrthoChanged;
            _fillNoteTimer?.Dispose();
            _editTextNoteTimer?.Dispose();
            _optionsPanel.Dispose();
            DisposePickerImages();
        };
    }

    /// <summary>
    /// Unlike OnFillGapChanged, this sends the gap to the page only when
    /// DynamicFillRules.NeedsSending accepts the value; the panel is updated either way.
    /// </summary>
    void ApplyFillGap()
    {
        _optionsPanel.SetGap(AppSettings.FillGap);
        if (_ready && DynamicFillRules.NeedsSending(AppSettings.FillGap) &&
            HasPageFunction("setFillGap"))
            ExecAsync(DynamicFillRules.Script(AppSettings.FillGap));
    }

    /// <summary>
    /// Panel first, page second; a page that lacks setFillGap still shows the new gap in the bar.
    /// </summary>
    void OnFillGapChanged()
    {
        if (IsDisposed) return;
        _optionsPanel.SetGap(AppSettings.FillGap);
        if (_ready && HasPageFunction("setFillGap"))
            ExecAsync(DynamicFillRules.Script(AppSettings.FillGap));
    }

    /// <summary>
    /// Pushes the whole pen state: the Ortho menu check and step checks are set even before the
    /// page is ready, and the page then gets the step, the pressure options, the eraser and, only
    /// when Ortho is on, setOrtho(true).
    /// </summary>
    void ApplyPenOptions()
    {
        _orthoMenuItem.Checked = AppSettings.Ortho;
        CheckOrthoStep();
        if (!_ready) return;
        if (HasPageFunction("setOrthoStep")) ExecAsync(PenRules.OrthoStepScript(AppSettings.OrthoStep));
        if (HasPageFunction("setPenOptions"))
            ExecAsync(PenRules.OptionsScript(AppSettings.PenPressure, AppSettings.PenPressureCurve,
                AppSettings.PenStraighten));
        if (HasPageFunction("setEraser")) ExecAsync(AppSettings.InkScript());
        if (AppSettings.Ortho && HasPageFunction("setOrtho")) ExecAsync(PenRules.OrthoScript(true));
    }

    /// <summary>
    /// Resends pressure, curve, straightening and eraser, but not Ortho, which has its own
    /// OrthoChanged handler.
    /// </summary>
    void OnPenOptionsChanged()
    {
        if (IsDisposed) return;
        if (_ready && HasPageFunction("setPenOptions"))
            ExecAsync(PenRules.OptionsScript(AppSettings.PenPressure, AppSettings.PenPressureCurve,
                AppSettings.PenStraighten));
        if (_ready && HasPageFunction("setEraser")) ExecAsync(AppSettings.InkScript());
    }

    void OnOrthoChanged()
    {
        if (IsDisposed) return;
        _orthoMenuItem.Checked = AppSettings.Ortho;
        CheckOrthoStep();
        // setOrtho is not sent while _orthoFromPage is set; the menu check, step and status bar
        // still update.
        if (_ready && !_orthoFromPage && HasPageFunction("setOrtho"))
            ExecAsync(PenRules.OrthoScript(AppSettings.Ortho));
        if (_ready && HasPageFunction("setOrthoStep")) ExecAsync(PenRules.OrthoStepScript(AppSettings.OrthoStep));
        UpdateStatusBar();
    }

    /// <summary>
    /// Only flips the setting; OrthoChanged then updates the menu, the page and the status bar.
    /// </summary>
    void ToggleOrtho() => AppSettings.Ortho = !AppSettings.Ortho;

    /// <summary>The angle Ortho measures from, as the page last reported it.</summary>
    internal double OrthoAngleShown => _orthoAngle;

    /// <summary>Ortho's state for the subtitle, plus a note about the pick the page just made.</summary>
    private string OrthoBand
    {
        get
        {
            // If StatusText returns A and the pick note is B, the band is " · A · B"; with an
            // empty A it is " · B", and with both empty it is "", so the leading separator appears
            // only when there is text to append to the subtitle.
            var text = PenRules.StatusText(AppSettings.Ortho, _orthoAngle, AppSettings.OrthoStep);
            if (_orthoPickNote.Length > 0) text = text.Length > 0 ? $"{text} · {_orthoPickNote}" : _orthoPickNote;
            return string.IsNullOrEmpty(text) ? "" : $" · {text}";
        }
    }

    /// <summary>The angle controls on the Tools menu, under Ortho: a typed one, a picked one, the
    /// way back to 0°, and the steps.</summary>
    private void AddOrthoAngleItems(ToolStripMenuItem tools)
    {
        var menu = new ToolStripMenuItem("Ortho Angle") { DropDown = { ShowItemToolTips = true } };
        menu.DropDownItems.Add(Doc(Feature(Item("Set Angle…", 0, (_, _) => AskOrthoAngle()), "setOrthoAngle")));
        menu.DropDownItems.Add(Doc(Feature(Item("Pick from Drawing", 0, (_, _) => PickOrthoAngle()), "pickOrthoAngle")));
        menu.DropDownItems.Add(Doc(Feature(Item("Reset to 0°", 0, (_, _) => ResetOrthoAngle()), "resetOrthoAngle")));
        menu.DropDownItems.Add(new ToolStripSeparator());
        foreach (int step in PenRules.OrthoSteps)
        {
            // Each step item carries its step number in Tag, which CheckOrthoStep compares with
            // the current setting.
            int value = step;
            var item = Doc(Feature(new ToolStripMenuItem($"Step {PenRules.StepTitle(step)}",
                null, (_, _) => AppSettings.OrthoStep = value) { Tag = value }, "setOrthoStep"));
            _orthoStepItems.Add(item);
            menu.DropDownItems.Add(item);
        }
        CheckOrthoStep();
        tools.DropDownItems.Add(menu);
    }

    private void CheckOrthoStep()
    {
        // An item is checked when its Tag is an int equal to AppSettings.OrthoStep; an item
        // without an int Tag stays unchecked.
        foreach (var item in _orthoStepItems)
            item.Checked = item.Tag is int division && division == AppSettings.OrthoStep;
    }

    void AskOrthoAngle()
    {
        string? text = InputDialog.Ask(this, "Set Ortho Angle",
            "The angle, in degrees as the sheet reads on screen, that Ortho measures its steps from:",
            PenRules.FormatDegrees(_orthoAngle), false);
        // Cancelling returns null and an unparsable entry parses to null; both leave the angle as
        // it was.
        if (text is null || PenRules.ParseDegrees(text) is not { } degrees) return;
        SetOrthoAngle(degrees);
    }

    /// <summary>
    /// Only asks the page; _orthoAngle changes when the page reports the new angle through
    /// OnOrthoAngle, not here. Without a ready page, an open document and the setOrthoAngle
    /// function, the request is dropped.
    /// </summary>
    internal void SetOrthoAngle(double deg)
    {
        if (!_ready || _docId is null) return;
        if (!HasPageFunction("setOrthoAngle")) return;
        ExecAsync(PenRules.OrthoAngleScript(deg));
    }

    internal void PickOrthoAngle()
    {
        if (!_ready || _docId is null || !HasPageFunction("pickOrthoAngle")) return;
        ExecAsync(PenRules.OrthoPickScript());
    }

    private void ResetOrthoAngle()
    {
        if (!_ready || _docId is null || !HasPageFunction("resetOrthoAngle")) return;
        ExecAsync(PenRules.OrthoResetScript());
    }

    private void OnOrthoAngle(JsonElement message)
    {
        // A message that doesn't parse is ignored; the second tuple element is discarded.
        if (PenRules.OrthoAngleFrom(message) is not var (angle, _)) return;
        _orthoAngle = angle;
        _optionsPanel.SetOrthoAngle(angle);
        UpdateStatusBar();
    }

    private void OnOrthoPick(JsonElement message)
    {
        if (PenRules.OrthoPickFrom(message) is not var (snapped, name)) return;
        // The note is the pick's name only when the pick snapped, empty when the name is null; an
        // unsnapped pick clears an older note.
        _orthoPickNote = snapped ? name ?? "" : "";
        UpdateStatusBar();
    }

    /// <summary>The geometry tool went elsewhere, so the note about its last pick is stale; the
    /// angle it changed stays, which is what the user picked it for.</summary>
    private void OnOrthoPickTool(string name)
    {
        // Switching to the orthopick tool itself keeps the note; with no note there is nothing to
        // clear or redraw.
        if (_orthoPickNote.Length == 0 || name == "orthopick") return;
        _orthoPickNote = "";
        UpdateStatusBar();
    }

    private void OnDynamicFill(DynamicFillResult result)
    {
        // Each result replaces the note and stops the timer, so a new note gets the full NoteTime
        // from now rather than what was left of the previous one.
        _fillNote = DynamicFillRules.Note(result) ?? "";
        _fillNoteTimer?.Stop();
        if (_fillNote.Length > 0)
        {
            // The timer is created on first use; removing FillNoteTick before adding it keeps
            // exactly one handler attached however often notes arrive.
            _fillNoteTimer ??= new System.Windows.Forms.Timer { Interval = (int)DynamicFillRules.NoteTime.TotalMilliseconds };
            _fillNoteTimer.Tick -= FillNoteTick;
            _fillNoteTimer.Tick += FillNoteTick;
            _fillNoteTimer.Start();
        }
        UpdateStatusBar();
    }

    /// <summary>
    /// One-shot: the tick stops the timer and clears the note; the status bar is redrawn only if
    /// the form still exists.
    /// </summary>
    private void FillNoteTick(object? sender, EventArgs e)
    {
        _fillNoteTimer?.Stop();
        _fillNote = "";
        if (!IsDisposed) UpdateStatusBar();
    }

    void ApplyOptionsBarChrome()
    {
        _optionsRow.BackColor = Chrome.Surface;
        _optionsPanel.ApplyColours();
    }

    /// <summary>The type and subject of each selected item, for the options bar to choose its groups.</summary>
    private List<(string Type, string Subject)> SelectedTypes()
    {
        // Items found in the model give their own type and subject; an id missing from the model
        // falls back to _summary only when it is the sole selection.
        var types = new List<(string Type, string Subject)>();
        foreach (string id in _selection)
        {
            if (_model.Find(id) is { } item)
                types.Add((Markup.Type(item), Markup.Subject(item)));
            else if (_selection.Count == 1 && _summary is { } summary)
                types.Add((summary.Type, summary.Subject ?? ""));
        }
        // When none of several selected ids is found, one ("multiple", "") entry per id stands in,
        // so three unknown ids give three entries; a mix of found and unknown ids gives entries
        // for the found ones only.
        if (types.Count == 0 && _selection.Count > 1)
            types.AddRange(Enumerable.Repeat(("multiple", ""), _selection.Count));
        return types;
    }

    /// <summary>
    /// The last argument is true when the inspector can't edit in this edition.
    /// </summary>
    private OptionsState ComputeOptionsState() =>
        OptionsBarRules.StateFor(_tool, SelectedTypes(), !EditionRules.InspectorEditable(Edition.IsPro));

    private void UpdateOptionsBar()
    {
        var state = ComputeOptionsState();
        // The row counts as shown only when the state has options and the tool palette is not out;
        // with the palette out the panel gets the same state with its groups emptied.
        _optionsShown = !state.NoOptions && !_paletteOut;
        _optionsPanel.SetState(_paletteOut ? state with { Groups = Array.Empty<OptionGroup>() } : state);
        // The stamp picker is refreshed only when the Stamp group is part of the state.
        if (state.Groups.Contains(OptionGroup.Stamp)) RefreshStampPicker();
        EnableStampStepItems();
        _optionsPanel.SetStyle(_shownStyle, _lastFill);
        ApplyOptionsRowShown();
        ToolPalette.Mirror(this);
    }

    private void ApplyOptionsRowShown()
    {
        // While presenting, the row's visibility is left alone; otherwise Visible is written only
        // when it changes.
        if (_presenting) return;
        bool shown = DockLayout.OptionsRowShown(AppSettings.ToolbarPosition, _optionsShown);
        if (_optionsRow.Visible != shown) _optionsRow.Visible = shown;
    }

    /// <summary>
    /// Null when there is no pen style or it has no usable "streamline" number.
    /// </summary>
    internal double? PaletteSteadying => Styles.Number(PalettePenStyle?["streamline"]);

    /// <summary>
    /// With a selection, the style comes from the selection summary; without one, from the current
    /// tool's style.
    /// </summary>
    internal JsonObject? PalettePenStyle => _selection.Count != 0 ? _summary?.Style : ToolStyle(_tool);

    private void ShowOptionsStyle(StyleView style)
    {
        _optionsPanel.SetStyle(style, _lastFill);
        _optionsPanel.SetPenStyle(PalettePenStyle);
    }

    /// <summary>
    /// Either the panel's shown groups joined by commas or "hidden", followed by the row height,
    /// the x of the panel's first control and its reveal count, such as "hidden (height 32, first
    /// control x 0, reveals 0)".
    /// </summary>
    internal string OptionsDescription =>
        (_optionsShown ? string.Join(",", _optionsPanel.Showing) : "hidden") +
        $" (height {_optionsRow.Height}, first control x {_optionsPanel.AnchorX}, reveals {_optionsPanel.RevealCount})";

    private ToolStripMenuItem BuildOverlayPagesItem()
    {
        // The click handler discards the task, so the menu returns at once while the overlay runs.
        _overlayPagesMenuItem = Gate(Doc(Item("Overlay &Pages…", 0,
            (_, _) => _ = OverlayPagesAsync(null))), Command.Compare);
        return _overlayPagesMenuItem;
    }

    /// <summary>The two-sheet face of Overlay Pages, in the sheet list's menu just after Rename.</summary>
    private void BuildOverlaySheetsItem()
    {
        _overlaySheetsMenuItem = new ToolStripMenuItem("Overlay These Sheets", null,
            (_, _) => _ = OverlayPagesAsync(OverlayPages.SidebarSources(SelectedSheets)));
        int i = _sheetMenu.Items.IndexOf(_renameMenuItem);
        // Goes right after Rename, or at the end of the menu when Rename isn't in it, since
        // IndexOf returns -1.
        _sheetMenu.Items.Insert(i < 0 ? _sheetMenu.Items.Count : i + 1, _overlaySheetsMenuItem);
        // Visibility, enablement and tooltip are recomputed each time the menu opens, because the
        // document and the sheet selection change between openings.
        _sheetMenu.Opening += (_, _) =>
        {
            _overlaySheetsMenuItem.Visible = _docId is not null &&
                OverlayPages.SidebarItemVisible(SelectedSheets.Count);
            _overlaySheetsMenuItem.Enabled = OverlayCommandsEnabled;
            _overlaySheetsMenuItem.ToolTipText = Edition.IsPro
                ? "Draw the two sheets on top of each other in blue and red (View ▸ Overlay Pages…)"
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        };
        _sheetMenu.ShowItemToolTips = true;   // for the hint a disabled item carries
    }

    /// <summary>
    /// Enabled only when the command is allowed, a ready document with a file path is open, the
    /// sheet count passes, no run or dialog is in progress, and the page can render overlays.
    /// </summary>
    private bool OverlayCommandsEnabled => OverlayPages.MenuEnabled(Allowed(Command.Compare),
        _ready && _docId is not null && _path is not null, SheetCount,
        _overlayRunning, _overlayDialogOpen) &&
        OverlayPages.CanOverlay(HasPageFunction);

    private void UpdateOverlayCommands()
    {
        if (_overlayPagesMenuItem is null) return;
        bool allowed = Allowed(Command.Compare);
        _overlayPagesMenuItem.Enabled = OverlayCommandsEnabled;
        // The tooltip gives the first reason that applies: not allowed, then a page without the
        // render function; when enabled it is empty.
        _overlayPagesMenuItem.ToolTipText = !allowed
            ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
            : !OverlayPages.CanOverlay(HasPageFunction) ? "Needs the drawing view's overlayPages.render(), which this version doesn't have yet."
            : "";
    }

    private async Task OverlayPagesAsync(IReadOnlyList<OverlaySource>? sources)
    {
        // The guards are checked again here because both menu items call this directly; RequirePro
        // comes after them.
        if (_docId is null || _path is null || !_ready || _overlayRunning || _overlayDialogOpen ||
            !OverlayPages.CanOverlay(HasPageFunction))
            return;
        if (!RequirePro()) return;
        string drawing = _path;
        // Without sources, the Overlay Pages menu builds them from the selected sheets, the
        // current page, the sheet count and the last of the other overlay files.
        sources ??= OverlayPages.MenuSources(SelectedSheets, _pageIndex, SheetCount,
            OverlayFiles.Others(drawing).LastOrDefault());

        // One registered URL per file while the dialog is open.
        var urls = new Dictionary<string, string>(SetPaths.Comparer);
        // Registers the file with _docs and appends the preview URL suffix; the same function
        // serves previews, page counting and the final run spec.
        string urlFor(string file) => urls[file] = _docs.Register(file) + OverlayPages.PreviewUrlSent;

        var host = new OverlayHost(
            new OverlayContext(DisplayName, drawing,
                OverlayPages.ThisSheetTitles(SheetCount, Markup.SheetDisplay, SheetNameOf),
                OverlayFiles, OverlaySheetCounts),
            urlFor,
            file => CountOverlaySheetsAsync(file, urlFor),
            payload => AllelinCallAsync(OverlayPages.RenderCall, payload, WmClose),
            payload => AllelinCallAsync(OverlayPages.ImportCall, payload, WmClose),
            AskOverlaySavePath,
            OpenOverlayOriginal);

        // The flag is raised before the modal dialog so both overlay commands disable while it is
        // up; the finally block lowers it even if the dialog throws.
        _overlayDialogOpen = true;
        UpdateOverlayCommands();
        OverlayChoice? choice;
        try { choice = OverlayPagesDialog.Ask(this, host, sources); }
        finally
        {
            _overlayDialogOpen = false;
            if (!IsDisposed) UpdateOverlayCommands();
        }
        // A null choice means the dialog was cancelled; nothing runs after the form is gone
        // either.
        if (choice is null || IsDisposed) return;

        await RunOverlayAsync(choice, urlFor);
    }

    /// <summary>Counts a file's pages on the view the window already has; no window and no
    /// <see cref="DocumentModel"/>.</summary>
    async Task<(int pages, string? error)> CountOverlaySheetsAsync(string file, Func<string, string> urlFor)
    {
        // Renders page 0 of the file on the existing view only to read its page count; a failed
        // call returns zero pages and the error text.
        var p = new JsonObject
        {
            ["page"] = 0,
            ["url"] = urlFor(file),
            ["file"] = Path.GetFileName(file)
        };
        var result = await PageAsync(OverlayPages.SourceImageBody, OverlayPages.SourceImageArgs(p, WmClose),
            OverlayPages.PreviewTimeout);
        return result.Ok
            ? (OverlaySourcePicture.Parse(result.Value).PageCount, null)
            : (0, result.Error);
    }

    /// <summary>Asks where the exported PDF goes, with the suggested name, but saving nothing: the
    /// export writes the file itself. Null when the naming is cancelled, or when the chosen file is
    /// this document or open in a window.</summary>
    private string? AskOverlaySavePath(IWin32Window owner, string suggested)
    {
        // The dialog only picks a name; OverwritePrompt asks before an existing file is chosen,
        // and the export writes the file later.
        using var dialog = new SaveFileDialog
        {
            Title = "Save Overlay as PDF",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = suggested,
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path),
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;

        // && binds tighter than ||, so the name is refused when it matches this document's path or
        // any window already has that file open.
        if (_path is not null && AppSettings.SamePath(dialog.FileName, _path) ||
            _context.WindowFor(dialog.FileName) is not null)
        {
            Alert.Show(owner, $"\"{Path.GetFileName(dialog.FileName)}\" is open. Choose another name for the overlay.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return dialog.FileName;
    }

    private async Task RunOverlayAsync(OverlayChoice choice, Func<string, string> urlFor)
    {
        // Marks the run as busy and clears stale progress before the overlay commands are
        // refreshed, so both commands disable for the run.
        _overlayRunning = true;
        _overlayLastProgress = null;
        UpdateOverlayCommands();
        string? targetId = null;
        try
        {
            string? save = null;
            if (choice.SaveTarget is { } target)
            {
                // An export target gets its own registration and a save URL of DocumentBase plus
                // its id; the finally block unregisters it whether the run succeeds, fails or is
                // cancelled.
                targetId = _docs.Register(target);
                _docs.SetExportTarget(targetId, target, false);
                save = DocumentBase + targetId;
                _exportedPath = null;     // only the export's own copy counts, not an older one
            }
            // Cleared so a copy error reported during this run is the only one added to the alert.
            _copyError = null;
            var run = choice.Model.ToRunSpec(urlFor, save);
            var task = PageAsync(OverlayPages.RenderBody, OverlayPages.RunArgs(run), OverlayPages.Timeout);
            // A progress dialog only when the job proves slow.
            if (await Task.WhenAny(task, Task.Delay(OverlayPages.ProgressDelay)) != task && !IsDisposed)
            {
                // The dialog opens on the last progress that has already arrived; its cancel
                // button runs a script that calls the page's overlay cancel if defined and
                // evaluates to 0.
                using var progress = new OverlayProgressDialog(_overlayLastProgress, () =>
                    ExecAsync("if (window.allelin && window.allelin.overlayPages && window.allelin.overlayPages.cancel) window.allelin.overlayPages.cancel(); 0"));
                // While the dialog is up, OnOverlayProgress forwards each update to it through
                // this field.
                _overlayProgress = progress;
                try { progress.Run(this, task); }
                finally { _overlayProgress = null; }
            }
            // The task is awaited again whether or not the progress dialog was shown.
            var result = await task;
            if (IsDisposed) return;
            if (!result.Ok)
            {
                // A cancelled run failed nothing, so it gets no alert.
                if (OverlayPages.IsCancelled(result.Error)) return;
                // An error "render failed" with a copy error "disk full" shows as "render failed
                // (disk full)"; without a copy error, only the error appears.
                string detail = result.Error + (_copyError is { Length: > 0 } e ? $" ({e})" : "");
                Alert.Show(this, $"Couldn't make the overlay\n\n{detail}", Edition.DisplayName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            if (targetId is not null) _docs.Unregister(targetId);
            _overlayRunning = false;
            if (!IsDisposed) UpdateOverlayCommands();
        }
    }

    /// <summary>
    /// Progress is cached even when no dialog is shown, so a dialog that opens later starts from
    /// the latest state.
    /// </summary>
    private void OnOverlayProgress(OverlayProgressMessage progress)
    {
        _overlayLastProgress = progress;
        _overlayProgress?.Update(progress);
    }

    /// <summary>
    /// Uses _pageCount when it is positive, otherwise the model's page count.
    /// </summary>
    private int PageTotal => _pageCount > 0 ? _pageCount : _model.PageCount;

    /// <summary>The sheets to act on: the strip's selection when the first tab is shown or the strip
    /// is open, else none.</summary>
    private IReadOnlyList<int> SelectedSheets => _shownTab == 0 || StripOpen ? _selectedSheets : [];

    /// <summary>What a sheet command works on: the selected sheets, or the current one alone.</summary>
    private IReadOnlyList<int> TargetSheets => PageOps.Targets(SelectedSheets, _pageIndex);

    private string SheetNameOf(int index) => PageOps.SheetName(SheetLabelOrEmpty(index), index);

    private ToolStripMenuItem BuildSheetsMenu()
    {
        var menu = new ToolStripMenuItem("S&heets");

        // Rotation gets Ctrl+R and Ctrl+L; the other sheet commands have no shortcut.
        _rotateRightItem = SheetItem("Rotate &Right", Keys.Control | Keys.R,
            SheetCommand.RotateRight);
        _rotateLeftItem = SheetItem("Rotate &Left", Keys.Control | Keys.L,
            SheetCommand.RotateLeft);
        _moveUpItem = SheetItem("Move Sheet &Up", 0, SheetCommand.MoveUp);
        _moveDownItem = SheetItem("Move Sheet Do&wn", 0, SheetCommand.MoveDown);
        _moveToItem = SheetItem("Move Sheet &To…", 0, SheetCommand.MoveTo);
        _insertItem = SheetItem("&Insert Pages…", 0, SheetCommand.InsertAfter);
        _extractItem = SheetItem("&Extract Sheets…", 0, SheetCommand.Extract);
        _deleteItem = SheetItem("&Delete Sheet…", 0, SheetCommand.Delete);

        menu.DropDownItems.AddRange(new ToolStripItem[]
        {
            _rotateRightItem, _rotateLeftItem, new ToolStripSeparator(),
            _moveUpItem, _moveDownItem, _moveToItem, new ToolStripSeparator(),
            _insertItem, _extractItem, new ToolStripSeparator(), _deleteItem
        });
        // Disabled items carry their reason as a tooltip.
        menu.DropDown.ShowItemToolTips = true;
        // The titles name the count the commands will act on.
        menu.DropDownOpening += (_, _) => UpdateSheetMenuTitles();
        return menu;
    }

    /// <summary>The move, extract and delete items' titles, chosen from the target count alone;
    /// the mnemonic goes before the anchor text.</summary>
    private void UpdateSheetMenuTitles()
    {
        // Titles depend only on how many sheets the commands would act on, which is the selection
        // or else the current sheet alone.
        int n = TargetSheets.Count;
        _moveUpItem.Text = Mnemonic(PageOps.MoveTitle(SheetCommand.MoveUp, n), "Up");
        // The anchor "wn" puts the mnemonic on the w of "Down", as in "Do&wn".
        _moveDownItem.Text = Mnemonic(PageOps.MoveTitle(SheetCommand.MoveDown, n), "wn");
        _moveToItem.Text = Mnemonic(PageOps.MoveTitle(SheetCommand.MoveTo, n), "To");
        _extractItem.Text = Mnemonic(PageOps.ExtractTitle(n), "Extract");
        _deleteItem.Text = Mnemonic(PageOps.DeleteTitle(n), "Delete");
    }

    private static string Mnemonic(string title, string anchor)
    {
        // The ampersand goes before the last occurrence of the anchor, so a title such as "Move 3
        // Sheets Up" becomes "Move 3 Sheets &Up"; a title without the anchor is returned with no
        // mnemonic.
        int i = title.LastIndexOf(anchor, StringComparison.Ordinal);
        return i < 0 ? title : title.Insert(i, "&");
    }
}
