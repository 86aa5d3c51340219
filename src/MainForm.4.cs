using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The full, single-document PDF viewer window.</summary>
internal sealed partial class MainForm : Form
{
    // ---- Profiles ----

    private void ExportProfile()
    {
        if (!RequirePro()) return;
        ProfileService profiles = ProfileService.Default;
        ExportProfileDialog.Choice? choice = ExportProfileDialog.Ask(
            this, profiles.ExportName(), AppSettings.ProfileFirm);
        if (choice is null) return;
        JsonObject profile = profiles.Capture(
            choice.Name, choice.Firm, choice.IncludeSignatures, documentColumns: DocumentProfileColumns(),
            includeStandards: choice.IncludeStandards);
        using SaveFileDialog dialog = new()
        {
            Title = "Export Profile",
            Filter = "JalneTro profiles (*.allelin-profile.json)|*.allelin-profile.json|JSON files (*.json)|*.json",
            FileName = ProfileFile.FileName(choice.Name),
            OverwritePrompt = true,
            AddExtension = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string file = dialog.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            ? dialog.FileName : dialog.FileName + ".allelin-profile.json";
        try { ProfileFile.Write(file, profile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { ProfileFail("Couldn't export the profile", ex.Message); }
    }

    private void ImportProfile()
    {
        if (!RequirePro()) return;
        using OpenFileDialog dialog = new()
        {
            Title = "Choose a JalneTro profile (.allelin-profile.json) or a Revu profile (.bpx).",
            Filter = "Profiles (*.allelin-profile.json;*.bpx)|*.allelin-profile.json;*.json;*.bpx"
                + "|JalneTro profiles (*.allelin-profile.json)|*.allelin-profile.json|Revu profiles (*.bpx)|*.bpx"
                + "|All files|*.*"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (RevuProfile.IsRevuProfile(dialog.FileName))
        {
            _ = ImportRevuProfileAsync(dialog.FileName);
            return;
        }
        JsonObject profile;
        try { profile = ProfileFile.Read(dialog.FileName); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { ProfileFail("Couldn't import the profile", ex.Message); return; }
        InstallProfile(profile);
    }

    /// <summary>A .bpx profile is read by the open drawing's page, so the dialog below receives it
    /// just like a JalneTro profile.</summary>
    private async Task ImportRevuProfileAsync(string file)
    {
        string name = Path.GetFileName(file);
        // The drawing's page reads the tool sets, so Revu profiles import with a drawing open.
        if (_docId is null || !HasPageFunction("importRevuProfile"))
        {
            ProfileFail("Couldn't import the profile",
                "Open a drawing first: JalneTro reads a Revu profile's tool sets in the drawing view.");
            return;
        }
        JsonObject profile;
        try
        {
            byte[] bytes = await Task.Run(() => File.ReadAllBytes(file));
            Task<PageCallResult> task = PageAsync(
                "return await window.allelin.importRevuProfile(data, name);", RevuProfile.PageArgs(bytes, name),
                TimeSpan.FromMinutes(3));
            if (!task.IsCompleted) BusyDialog.Run(this, "Reading Revu profile…", task);
            profile = RevuProfile.FromAnswer(await task, name);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { ProfileFail("Couldn't import the profile", ex.Message); return; }
        if (IsDisposed) return;
        InstallProfile(profile);
    }

    private void InstallProfile(JsonObject profile)
    {
        ProfileOptions? options = ImportProfileDialog.Ask(this, profile);
        if (options is null) return;
        ProfileResult result = ProfileService.Default.Import(profile, options);
        Alert.Show(this, ProfileText.ImportedBody(result.Report), ProfileText.ImportedTitle(ProfileFile.Name(profile)),
            MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Reads a profile and switches to it — to a library profile by name, or to a collaborator's
    /// file by path — after the same confirm-and-switch as the toolstrip well.</summary>
    internal bool ChooseProfile(string name, string? path = null)
    {
        if (!RequirePro()) return false;
        ProfileService profiles = ProfileService.Default;
        JsonObject profile;
        try { profile = path is not null ? ProfileFile.Read(path) : profiles.Library.Read(name); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        { ProfileFail("Couldn't read the profile", ex.Message); return false; }
        if (!AskSync(ProfileText.SwitchTitle(ProfileFile.Name(profile)), ProfileText.SwitchBody, "Switch", "Cancel")) return false;
        profiles.SwitchTo(profile);
        return true;
    }

    private void AddProfileColumns()
    {
        if (!RequirePro() || _docId is null || !HasPageFunction("setColumns")) return;
        var (add, kept) = ProfileService.Default.ColumnsForDocument(DocumentProfileColumns());
        if (kept == 0)
        {
            Alert.Show(this, "The document has every profile column already", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        Call("setColumns", [new JsonArray(add.Select(c => (JsonNode?)c).ToArray())]);
    }

    private void ManageProfiles()
    {
        if (!RequirePro()) return;
        ProfilesManagerForm.ShowShared(this);
    }

    private void ProfileFail(string title, string message)
        => Alert.Show(this, $"{title}\n\n{message}", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    private void OnProfileSettingsChanged()
    {
        if (IsDisposed) return;
        string names = string.Join("\n", StatusNames);
        if (names != _statusNamesBuilt)
        {
            _statusNamesBuilt = names;
            RebuildStatusLists();
            UpdateInspector();
        }
        if (AppSettings.ListShowModifiedBy != _modifiedByBuilt)
        {
            _modifiedByBuilt = AppSettings.ListShowModifiedBy;
            RefreshList(true);
        }
    }

    private void RebuildStatusLists()
    {
        bool was = _syncingInspector;
        _syncingInspector = true;
        try
        {
            _statusBox.Items.Clear();
            _statusBox.Items.AddRange([.. StatusNames]);
        }
        finally { _syncingInspector = was; }
        ToolStripMenuItem? markups = MainMenuStrip?.Items.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => ShortcutCatalog.CleanTitle(i.Text ?? "") == "Markups");
        ToolStripMenuItem? set = markups?.DropDownItems.OfType<ToolStripMenuItem>()
            .FirstOrDefault(i => ShortcutCatalog.CleanTitle(i.Text ?? "") == "Set Status");
        if (set is null) return;
        set.DropDownItems.Clear();
        foreach (string name in StatusNames)
        {
            string captured = name;
            set.DropDownItems.Add(new ToolStripMenuItem(MenuText(name), null,
                (_, _) => SetStatusAsync(_selection, captured)));
        }
    }

    private void AddRasterizeFileItem(ToolStripMenuItem file)
    {
        _rasterizeItem = Item("&Rasterize Sheets…", Keys.None,
            (_, _) => RasterizeSheetsAsync());
        int anchor = file.DropDownItems.IndexOf(_reduceItem!);
        file.DropDownItems.Insert(anchor >= 0 ? anchor + 1 : file.DropDownItems.Count, _rasterizeItem);
        // Clicking the selection count opens the hint's menu while the hint shows.
        _selectionStatus.Click += (_, _) =>
        {
            if (_rasterizeHint) ShowRasterizeHintMenu();
        };
    }

    private void UpdateRasterizeCommand()
    {
        if (_rasterizeItem is null) return;
        bool pro = Edition.IsPro;
        _rasterizeItem.Enabled = RasterizeMenu.Enabled(
            pro, _ready, _docId is not null, _path is not null, PageTotal, _docToolsBusy);
        _rasterizeItem.ToolTipText = RasterizeMenu.Tooltip(pro);
    }

    private bool RasterizeReady() => RequirePro() && _ready && _docId is not null && _path is not null
        && PageTotal > 0 && !_docToolsBusy;

    /// <summary>The full Rasterize Sheets command: options dialog, then a rasterized copy or an in-place
    /// replacement, or the dialog's hand-off to picking an area in the viewer.</summary>
    private async Task RasterizeSheetsAsync(int? page = null, RasterizeModel? model = null)
    {
        if (!RasterizeReady() || _path is not { } path) return;
        if (model is null)
        {
            var (storedDpi, storedRegion) = RasterizeModel.FromStored(DocToolsSettings.Shared.Rasterize);
            int current = page is int p && p >= 0 && p < PageTotal ? p : _pageIndex;
            model = new RasterizeModel(current, PageTotal, page is null ? SelectedSheets : [], storedDpi, storedRegion);
        }
        DialogResult result;
        using (RasterizeDialog dialog = new(
            model,
            plan: o => PageAsync("return window.allelin.rasterize.plan(o);", RasterizePage.Options(o), RasterizePage.PlanTimeout),
            sheets: owner => PageWithProgressAsync("Finding heavy sheets", "window.allelin.rasterize.cancel(); 0",
                "return await window.allelin.rasterize.sheets();", new JsonObject(), owner)))
            result = dialog.ShowDialog(this);
        if (IsDisposed) return;
        DocToolsSettings.Shared.Rasterize = model.ToStored();
        if (result == DialogResult.Retry)
        {
            await PickRasterizeRegionAsync(model);
            return;
        }
        if (result != DialogResult.OK || model.ToPage(out string target) is not { } options) return;
        if (model.Replace) await RasterizeReplaceAsync(options);
        else await RasterizeCopyAsync(path, options);
    }

    /// <summary>The dialog's Select an Area… hand-off: a status note guides the drag in the viewer;
    /// the finished pick arrives as the page's region event.</summary>
    private async Task PickRasterizeRegionAsync(RasterizeModel model)
    {
        _rasterizePicking = model;
        ShowRasterizeNote("Drag a rectangle around the area to rasterize · Esc cancels", false);
        var answer = await PageAsync("return window.allelin.rasterize.pickRegion();", new JsonObject());
        if (IsDisposed || answer.Ok) return;
        _rasterizePicking = null;
        ShowRasterizeNote("", false);
        Alert.Show(this, $"Couldn't rasterize the sheets\n\n{answer.Error}", Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>The page's region event: reopen the dialog with the finished pick (or unchanged, after an
    /// Esc), page defaulting to the viewer's. The reopen defers to the next message turn.</summary>
    private void OnRasterizeRegion(JsonElement message)
    {
        if (_rasterizePicking is not { } model) return; // A pick that outran its window: ignore.
        _rasterizePicking = null;
        RasterizeRegion region = RasterizeRegion.Parse(message);
        BeginInvoke(async () =>
        {
            ShowRasterizeNote("", false);
            if (!region.Cancelled)
            {
                int target = region.Page >= 0 ? region.Page : _pageIndex;
                model.SetRegion(target, region.Rect, PageToolLabel(target));
            }
            await RasterizeSheetsAsync(model: model);
        });
    }

    /// <summary>Save the rasterized sheets as a NEW document beside the open one. A name that is the open
    /// document or one open in another window stops the copy before the work runs.</summary>
    private async Task RasterizeCopyAsync(string path, JsonObject options)
    {
        using SaveFileDialog dialog = new()
        {
            Title = "Save the rasterized copy",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = RasterizeText.SaveAsName(path),
            InitialDirectory = Path.GetDirectoryName(path) ?? "",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string target = CombineList.WithPdfExtension(dialog.FileName);
        if (ReducePlan.For(path, rename: false).IsDocument(target))
        {
            Alert.Show(this, "Choose another name\n\nThe rasterized copy can't replace the open document. "
                + "Choose another name, or choose Replace the Sheets in This Document.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_context.WindowFor(target) is not null)
        {
            Alert.Show(this, "Choose another name\n\n" + Redaction.CopyNameProblem(target, path, _ => true),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _docToolsBusy = true;
        UpdateCommands();
        try
        {
            var answer = await PageWithProgressAsync(
                "Rasterizing", "window.allelin.rasterize.cancel(); 0", "return await window.allelin.rasterize.run(o);",
                RasterizePage.Options(options), null);
            if (IsDisposed || !RasterizeSucceeded(answer)) return;
            RasterizeReport report = RasterizeReport.Parse(answer.Value);
            string id = _docs.Register(target);
            _copyError = null;
            PageCallResult saved;
            try
            {
                // The page writes the composed bytes to the document host's address registered for the target.
                saved = await PageAsync("return await window.allelin.rasterize.write(url);",
                    RasterizePage.WriteArgs(DocumentBase + id), DocToolsPage.Timeout);
            }
            finally { _docs.Unregister(id); }
            if (IsDisposed) return;
            if (!saved.Ok)
            {
                Alert.Show(this, "Couldn't write the rasterized copy\n\n" + (_copyError ?? saved.Error),
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RevealInExplorer(target);
            ShowRasterizeNote(report.Line);
        }
        finally
        {
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }

    /// <summary>Rasterize the sheets in the open document itself and show the run's receipt.</summary>
    private async Task RasterizeReplaceAsync(JsonObject options)
    {
        _docToolsBusy = true;
        UpdateCommands();
        try
        {
            var answer = await PageWithProgressAsync(
                "Rasterizing", "window.allelin.rasterize.cancel(); 0", "return await window.allelin.rasterize.run(o);",
                RasterizePage.Options(options), null);
            if (IsDisposed || !RasterizeSucceeded(answer)) return;
            RasterizeReport report = RasterizeReport.Parse(answer.Value);
            ShowRasterizeNote(report.Line);
        }
        finally
        {
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }

    /// <summary>One cancellable run's answer: a cancel stays silent like a dialog's Cancel; any other
    /// failure alerts.</summary>
    private bool RasterizeSucceeded(PageCallResult answer)
    {
        if (answer.Ok) return true;
        if (!answer.Error.Contains("Cancelled", StringComparison.Ordinal))
            Alert.Show(this, $"Couldn't rasterize the sheets\n\n{answer.Error}", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>The command's note in the status bar, cleared after its display time when timed.</summary>
    private void ShowRasterizeNote(string text, bool timed = true)
    {
        if (IsDisposed) return;
        _rasterizeNote = text;
        if (_rasterizeNoteTimer is null)
        {
            _rasterizeNoteTimer = new System.Windows.Forms.Timer { Interval = (int)RasterizeText.NoteTime.TotalMilliseconds };
            _rasterizeNoteTimer.Tick += (_, _) =>
            {
                _rasterizeNoteTimer.Stop();
                _rasterizeNote = "";
                if (!IsDisposed) UpdateStatusBar();
            };
            Disposed += (_, _) => _rasterizeNoteTimer.Dispose();
        }
        _rasterizeNoteTimer.Stop();
        if (timed && text.Length > 0) _rasterizeNoteTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>The center label: a stencil note outranks the slow-sheet hint, which outranks the
    /// ordinary band text.</summary>
    private string? BandRightOrHint() => _stencilNote is { Length: > 0 } note ? note
        : _rasterizeHint ? "This sheet is slow to draw. Rasterize Sheets… can speed it up." : BandRightText();

    /// <summary>The viewer's slow-sheet event: at most once per session, raises the band hint and the
    /// status cell's click menu; a timer expires it.</summary>
    private void OnSlowSheet(JsonElement message)
    {
        if (!RasterizeHint.ShouldShow(AppSettings.RasterizeHintOff, RasterizeHint.ShownThisSession, Edition.IsPro,
            regionSheet: false))
            return;
        RasterizeHint.ShownThisSession = true;
        _rasterizeHintPage = RasterizeHint.Page(message);
        _rasterizeHint = true;
        _selectionStatus.ToolTipText = "Click for Rasterize Sheets… or Don't Show Again";
        if (_rasterizeHintTimer is null)
        {
            _rasterizeHintTimer = new System.Windows.Forms.Timer { Interval = (int)RasterizeText.HintTime.TotalMilliseconds };
            _rasterizeHintTimer.Tick += (_, _) => HideRasterizeHint();
            Disposed += (_, _) => _rasterizeHintTimer.Dispose();
        }
        _rasterizeHintTimer.Stop();
        _rasterizeHintTimer.Start();
        UpdateStatusBar();
    }

    /// <summary>Restore the band and selection-count cell the hint overlaid (timer, status-cell click,
    /// Rasterize Sheets…, Don't Show Again). Idempotent — every caller outlives the state it reacts to.</summary>
    private void HideRasterizeHint()
    {
        _rasterizeHintTimer?.Stop();
        if (!_rasterizeHint) return;
        _rasterizeHint = false;
        _selectionStatus.ToolTipText = "How many markups are selected";
        if (!IsDisposed) UpdateStatusBar();
    }

    /// <summary>The hint's two actions: Rasterize Sheets… for the flagged sheet, or opt out
    /// permanently — each dismisses the hint first. The menu is built per press and disposed on close.</summary>
    private void ShowRasterizeHintMenu()
    {
        ContextMenuStrip menu = new() { Renderer = Chrome.Renderer };
        int page = _rasterizeHintPage;
        menu.Items.Add(new ToolStripMenuItem("Rasterize Sheets…", null, (_, _) =>
        {
            HideRasterizeHint();
            RasterizeSheetsAsync(page: page >= 0 ? page : null);
        }) { Enabled = RasterizeMenu.Enabled(Edition.IsPro, _ready, _docId is not null, _path is not null, PageTotal, _docToolsBusy) });
        menu.Items.Add(new ToolStripMenuItem("Don't Show Again", null, (_, _) =>
        {
            AppSettings.RasterizeHintOff = true;
            HideRasterizeHint();
        }));
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(Cursor.Position);
    }

    /// <summary>Ask the open page which redaction functions it has and record them among the page
    /// functions, then refresh the redaction commands.</summary>
    private async Task DetectRedactionFeaturesAsync()
    {
        const string script =
            "JSON.stringify(['markText', 'count', 'apply', 'markSearch'].map(function (k) { return !!(window.allelin && window.allelin.redact && typeof window.allelin.redact[k] === 'function'); }))";
        (bool markText, bool count, bool apply) = Redaction.ParseDetect(Js.DecodeString(await ExecAsync(script)));
        if (markText) _pageFunctions!.Add("redact.markText");
        if (count) _pageFunctions!.Add("redact.count");
        if (apply) _pageFunctions!.Add("redact.apply");
        _hasMarkSearch = markText
            && Redaction.ParseHasMarkSearch(Js.DecodeString(await ExecAsync(script)));
        if (_hasMarkSearch) _pageFunctions!.Add("redact.markSearch");
        UpdateRedactionCommands();
    }

    /// <summary>The redaction mark's style, from the session's "redact" style when there is one.</summary>
    private JsonObject RedactionStyle() => Redaction.MarkStyle([_sessionStyles.GetValueOrDefault("redact")]);

    /// <summary>Edit ▸ Mark Text for Redaction and Mark Search Results for Redaction, both disabled until
    /// the menu's opening refreshes them.</summary>
    private void AddRedactionEditItem(ToolStripMenuItem edit)
    {
        ToolStripMenuItem markText = Item("Mark Text for Redaction", Keys.None,
            (_, _) => MarkSelectedTextForRedaction());
        markText.Enabled = false;
        _redactMenuItems[RedactionItem.MarkText] = markText;
        edit.DropDownItems.Add(markText);
        _markSearchEditItem = Item("Mark Search Results for Redaction", Keys.None,
            (_, _) => MarkSearchResultsForRedactionAsync());
        _markSearchEditItem.Enabled = false;
        edit.DropDownItems.Add(_markSearchEditItem);
        edit.DropDownOpening += (_, _) => UpdateRedactionCommands();
    }

    private void BuildSearchRedactionMenu()
    {
        // The search results' context menu — the same command as
        // Edit ▸ Mark Search Results for Redaction.
        _markSearchListItem = new ToolStripMenuItem("Mark Search Results for Redaction",
            null, (_, _) => MarkSearchResultsForRedactionAsync()) { Enabled = false };
        ContextMenuStrip markMenu = new();
        markMenu.Items.Add(_markSearchListItem);
        markMenu.Opening += (_, _) => UpdateRedactionCommands();
        _searchResults.ContextMenuStrip = markMenu;
    }
}
