/*
 * Builds the detach, Scale Ruler and seal menu items, and runs the seal commands against the
 * document page hosted in WebView2. Handlers first check that a document is loaded and the page is
 * ready. They then send script with ExecAsync, or call PageAsync and read back its JSON result.
 * SealSetAsync loads the presets, shows the choice dialog, resolves the preset's pictures from the
 * Tool Chest and finds the signing certificate. It then hands off to one of three routes: the
 * whole set, a single copy, or the open document. The copy and set routes register each output
 * path with _docs, pass DocumentBase plus the id to SealRunAsync, and unregister the ids
 * afterwards. SealOpenAsync applies the seals in the page, can append a verification page, and
 * then signs through _signer while _signing is raised.
 */
using System.Media;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    // Refresh the detached-panel items from settings.
    private void UpdateDetachMenu()
    {
        // Only the first item is tested for null, but the loop also uses the List and Layers
        // items, so all three are expected to exist once the Properties item does.
        if (_detachPropertiesItem is null) return;
        foreach (var (item, section) in new[] {
            (_detachPropertiesItem, ColumnSection.Properties),
            (_detachListItem, ColumnSection.List),
            (_detachLayersItem, ColumnSection.Layers) })
        {
            // The text and tooltip depend on whether settings say the section is detached. Enabled
            // is set back to true on every refresh.
            var show = AppSettings.SectionDetached(section);
            Retitle(item, DetachedPanelRules.MenuText(section, show));
            item.ToolTipText = DetachedPanelRules.MenuTip(section, show);
            item.Enabled = true;
        }
        // This second List item takes its state from AppSettings.ListDetached rather than
        // SectionDetached, and its Text is set directly instead of through Retitle.
        if (_detachListMoreItem is not null)
        {
            _detachListMoreItem.Text = DetachedPanelRules.MenuText(ColumnSection.List, AppSettings.ListDetached);
            _detachListMoreItem.ToolTipText = DetachedPanelRules.MenuTip(ColumnSection.List, AppSettings.ListDetached);
        }
    }

    private void AddScaleRulerItem(ToolStripMenuItem view)
    {
        _rulerMenuItem = this.Doc(Item(
            MenuAccessKeys.Insert("Scale Ruler", 'u'),
            Keys.Control | Keys.Alt | Keys.R,
            (_, _) => ToggleScaleRuler()));
        _rulerMenuItem.ToolTipText = "A see-through ruler over the drawing that reads in the sheet's scale: drag it, turn and stretch it by an end, slide its marker to measure, and draw along its edge";
        // Placed just after the trace menu. If _traceMenu isn't among the View items, IndexOf
        // returns -1 and the ruler lands at index 0.
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_traceMenu!) + 1, _rulerMenuItem);

        _rulerConstrainItem = this.Doc(Item(
            MenuAccessKeys.Insert("Constrain to Ruler", 'n'),
            Keys.Control | Keys.Shift | Keys.Alt | Keys.R,
            (_, _) => ToggleRulerConstrain()));
        _rulerConstrainItem.ToolTipText = "While the Scale Ruler shows, hold Pen and line strokes parallel or square to it, wherever you draw (Tab switches the line being drawn to free and back)";
        // The starting check mark comes from settings. OnRulerSettings keeps it in step
        // afterwards.
        _rulerConstrainItem.Checked = AppSettings.RulerConstrain;
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_rulerMenuItem) + 1, _rulerConstrainItem);

        // The event is static-style on AppSettings, so the handler is removed on FormClosed to
        // stop settings changes from reaching a closed form.
        AppSettings.RulerChanged += OnRulerSettings;
        FormClosed += (_, _) => AppSettings.RulerChanged -= OnRulerSettings;
    }

    private void ToggleScaleRuler()
    {
        // Nothing happens without a loaded document and a ready page. The `ruler &&` guard makes
        // the script a no-op when the page has no ruler object.
        if (_docId is null || !_ready) return;
        ExecAsync("window.allelin.ruler && window.allelin.ruler.toggle()");
    }

    private void ToggleRulerConstrain()
    {
        if (_docId is null || !_ready) return;
        ExecAsync("window.allelin.ruler && window.allelin.ruler.constrain()");
    }

    private void OnRulerMessage(JsonElement m)
    {
        // The menu check follows the page's reported on state. The whole message is then passed to
        // ScaleRuler.Remember.
        OnRulerMessage(ScaleRuler.ParseOn(m));
        ScaleRuler.Remember(m);
    }

    private void OnRulerMessage(bool on)
    {
        if (_rulerMenuItem is not null) _rulerMenuItem.Checked = on;
    }

    private void OnRulerSettings()
    {
        // The settings event can still arrive after disposal, so the menu item is only touched on
        // a live form.
        if (IsDisposed) return;
        if (_rulerConstrainItem is not null) _rulerConstrainItem.Checked = AppSettings.RulerConstrain;
        // Re-sends the current ruler preferences so the ruler in the page matches the settings.
        if (_ready) ExecAsync(ScaleRuler.CurrentPrefsScript());
    }

    private void ResetScaleRuler()
    {
        // Clears the ruler check mark without asking the page, then pushes the current preferences
        // again if the page is ready.
        OnRulerMessage(false);
        if (_ready) ExecAsync(ScaleRuler.CurrentPrefsScript());
    }

    /// <summary>The seal commands are Pro's. They sit on Document.</summary>
    private ToolStripMenuItem AddSealItems(ToolStripMenuItem document)
    {
        // The click handlers start the async seal commands and discard the returned tasks rather
        // than awaiting them.
        _sealSetItem = Item("Seal &Set…", Keys.None, (_, _) => _ = SealSetAsync());
        _sealPresetsItem = Item("Seal &Presets…", Keys.None, (_, _) => _ = SealPresetsAsync());
        document.DropDownItems.AddRange(new ToolStripItem[]
        {
            new ToolStripSeparator(),
            _sealSetItem,
            _sealPresetsItem
        });
        return document;
    }

    private void UpdateSealCommands()
    {
        if (_sealSetItem is null) return;
        // One decision covers both items. It takes the Pro edition, a ready page with a document,
        // a saved path, the page total and whether signing is under way.
        var enabled = SealMenu.Enabled(Edition.IsPro, _ready && _docId is not null, _path is not null, PageTotal, _signing);
        _sealSetItem.Enabled = enabled;
        // Both items are created together in AddSealItems, so the null check on _sealSetItem
        // covers this one too.
        _sealPresetsItem!.Enabled = enabled;
        _sealSetItem.ToolTipText = _sealPresetsItem.ToolTipText = SealMenu.Tooltip(Edition.IsPro);
    }

    /// <summary>Manages the seal presets without sealing anything. A picture file chosen there joins the
    /// Tool Chest as a picture stamp.</summary>
    private async Task SealPresetsAsync(string? select = null)
    {
        if (!RequirePro() || !_ready || _docId is null) return;

        // The page returns null when it has no seal object. A failed call or null gives an empty
        // template list below.
        var templates = await PageAsync("const s = window.allelin.seal; return s ? s.templates() : null;");
        // The form may have closed while the page call was awaited.
        if (IsDisposed) return;
        var entries = templates.Ok ? SealPage.ParseTemplates(templates.Value) : [];
        var identities = DigitalSign.Identities();

        // The dialog gets the stored presets, the page's templates, the certificate identities and
        // the preset to preselect. It also gets two callbacks: statement preview and seal-file
        // import.
        using var form = new SealPresetsForm(
            SealPreset.Load(AppSettings.SealPresetsJson),
            entries, identities, select,
            text => PreviewStatementAsync(text),
            owner => ChooseSealFileAsync(owner));
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // Edits are stored only on OK; cancelling discards them.
        AppSettings.SealPresetsJson = SealPreset.Save(form.Presets);
    }

    /// <summary>The statement text with its fields filled in, for the preset editor's preview. Uses the page's
    /// own formatter, so the preview is what the seal will say.</summary>
    private async Task<string> PreviewStatementAsync((string Text, SealPreset Preset) p)
    {
        // The text and fields go to the page as arguments. An unsaved document is previewed under
        // the name "Sheet.pdf".
        var result = await PageAsync(
            "return window.allelin.seal.resolveStatement(text, fields);",
            SealPage.ResolveArgs(p.Text, p.Preset, Path.GetFileName(_path ?? "Sheet.pdf")));
        // A failed call or a non-string result gives an empty preview rather than an error.
        return result.Ok && result.Value.ValueKind == JsonValueKind.String ? result.Value.GetString() ?? "" : "";
    }

    /// <summary>Open a PNG/JPEG/PDF and bring it in as a picture stamp in the Tool Chest. Returns the name the
    /// seal can reference.</summary>
    private async Task<string?> ChooseSealFileAsync(IWin32Window owner)
    {
        using var open = new OpenFileDialog
        {
            Title = "Choose the seal as a PNG, JPEG or PDF picture. It joins the Tool Chest as a picture stamp.",
            Filter = "Pictures and PDFs (*.png;*.jpg;*.jpeg;*.pdf)|*.png;*.jpg;*.jpeg;*.pdf",
            InitialDirectory = Stamps.PictureFolder(AppSettings.StampPictureFolder),
            RestoreDirectory = true
        };
        if (open.ShowDialog(owner) != DialogResult.OK) return null;
        // Remembers the chosen folder as the starting place for the next pick.
        AppSettings.StampPictureFolder = Path.GetDirectoryName(open.FileName) ?? "";

        string? image = null;
        // The aspect stays 1 unless a picture is read successfully.
        var aspect = 1d;
        if (Path.GetExtension(open.FileName).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            byte[] bytes;
            try { bytes = await File.ReadAllBytesAsync(open.FileName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Alert.Show(owner, ex.Message, Edition.DisplayName);
                return null;
            }
            // The PDF goes to the page as base64, and the page returns the picture and its aspect.
            var taken = await PageAsync("return await window.allelin.seal.pictureFromPdf(b64);", new JsonObject
            {
                ["b64"] = Convert.ToBase64String(bytes)
            });
            if (taken.Ok) (image, aspect) = SealPage.ParsePicture(taken.Value);
            // Reached with a null image both when the page call fails and when the parsed result
            // has no picture.
            if (image is null)
            {
                Alert.Show(owner, SealText.PdfUnreadable(Path.GetFileName(open.FileName)), Edition.DisplayName);
                return null;
            }
        }
        else
        {
            try
            {
                using var source = Image.FromFile(open.FileName);
                // The size comes from Stamps.PictureFit. The image is redrawn onto a transparent
                // 32-bit ARGB bitmap so that any alpha survives into the PNG data URL.
                var (width, height) = Stamps.PictureFit(source.Width, source.Height);
                using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(source, 0, 0, width, height);
                }
                using var stream = new MemoryStream();
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                image = "data:image/png;base64," + Convert.ToBase64String(stream.ToArray());
                // Width over height, with Math.Max keeping a zero height from dividing by zero.
                // For example, a 300 by 150 fit gives 2.0.
                aspect = (double)width / Math.Max(1, height);
            }
            catch (Exception ex) when (
                ex is OutOfMemoryException or ArgumentException or InvalidOperationException
                    or IOException or System.Runtime.InteropServices.ExternalException)
            {
                Alert.Show(owner, "That picture couldn't be opened.", Edition.DisplayName);
                return null;
            }
        }

        var name = SealText.ImportedName(open.FileName);
        var picture = SealPreset.PictureEntry(open.FileName, image, aspect);
        // Drops any existing picture stamp with the same name, so importing again replaces it
        // instead of adding a duplicate. Unparsable entries and non-picture entries with that name
        // are kept.
        var entries = AppSettings.ToolChestEntries.Where(e =>
        {
            var parsed = ToolPreset.Parse(e);
            return parsed is null || parsed.Name != name || !Stamps.IsPicture(parsed);
        }).ToList();
        entries.Add(picture);
        AppSettings.SetToolChestEntries(entries);
        return name;
    }

    /// <summary>The sheet actions' seal: which sheets, what, who, and where it goes.</summary>
    private async Task SealSetAsync()
    {
        // A sign already in progress blocks a new seal run, as does a missing saved path.
        if (!RequirePro() || !_ready || _docId is null || _path is null || _signing) return;
        var presets = SealPreset.Load(AppSettings.SealPresetsJson);
        // With no presets, the user may open the preset manager, but this run ends either way
        // without sealing.
        if (presets.Count == 0)
        {
            if (Alert.Show(this, "No seal presets yet\n\n" +
                    "A preset holds the seal and signature pictures, the licensee, the statement and the certificate. Make one first.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                await SealPresetsAsync();
            return;
        }
        SealPreset preset;
        SealSetChoices choices;
        using (var form = new SealSetForm(presets, AppSettings.SealSetChoices,
            Path.GetFileName(_path), _setFolder is not null ? _setFiles.Count : 0,
            DigitalSign.Identities().Select(i => i.Name).ToList()))
        {
            var result = form.ShowDialog(this);
            // Retry from the dialog means "edit presets". It opens the manager on the preset
            // currently chosen, and sealing does not continue.
            if (result == DialogResult.Retry)
            {
                await SealPresetsAsync(form.Preset?.Name);
                return;
            }
            if (result != DialogResult.OK || form.Preset is not { } chosen) return;
            preset = chosen;
            choices = form.Choices;
        }
        // The choices are stored before the checks below, so the next dialog reopens with them
        // even if this run stops.
        AppSettings.SealSetChoices = choices;
        if (IsDisposed) return;

        // The pictures ride along as data so the page stamps them without needing the Tool Chest there.
        JsonObject resolved;
        // A preset whose pictures can't be found in the Tool Chest raises SealUnresolved, and its
        // message is shown.
        try { resolved = preset.Resolve(AppSettings.ToolChestEntries); }
        catch (SealUnresolved ex)
        {
            Alert.Show(this, SealText.CantSealTitle(preset.Name) + "\n\n" + ex.Message,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SigningIdentity? identity = null;
        if (choices.Sign)
        {
            // The certificate is matched by name to the preset's Certificate, taking the first
            // identity with that name.
            identity = DigitalSign.Identities().FirstOrDefault(i => i.Name == preset.Certificate);
            if (identity is null)
            {
                Alert.Show(this, SealText.CantSignTitle(preset.Certificate) +
                    "\n\nThat certificate is not in your certificate store. Choose another in Seal Presets…, or seal without signing.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }
        var sheets = new SealSheets(choices.SheetsMode, choices.SheetsText, choices.SkipCovers);

        // Set wins over Copies. Copies alone writes a sealed copy of the open document, and
        // neither seals the open document. Inside SealSetFilesAsync, Copies again chooses between
        // copies and in place.
        if (choices.Set) await SealSetFilesAsync(preset, resolved, sheets, identity, choices);
        else if (choices.Copies) await SealCopyAsync(preset, resolved, sheets, identity, choices);
        else await SealOpenAsync(preset, resolved, sheets, identity, choices);
    }

    /// <summary>Seals the open document, and signs it when a certificate is given. A failed sign still leaves
    /// the seals on the sheets, not yet saved.</summary>
    private async Task SealOpenAsync(SealPreset preset, JsonObject resolved, SealSheets sheets,
        SigningIdentity? identity, SealSetChoices choices)
    {
        var file = Path.GetFileName(_path ?? "");
        if (identity is not null)
        {
            // Signing readiness is checked before any seal is applied, so a document that can't be
            // signed gets no seals at all.
            var readiness = DigitalSign.Parse(
                (await PageAsync("return window.allelin.digitalSignatures.canSign();")).Value);
            if (IsDisposed) return;
            if (!DigitalSignPage.Ok(readiness))
            {
                Alert.Show(this, SealText.CantSignDocTitle(file) + "\n\n" +
                        DigitalSignPage.Reason(readiness, "The document isn't ready.") + "\n\nNothing was sealed.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        var applied = await PageAsync("return await window.allelin.seal.apply(spec);",
            SealPage.ApplyArgs(resolved, sheets));
        if (IsDisposed) return;
        if (!applied.Ok)
        {
            Alert.Show(this, SealText.CouldntSealTitle(file) + "\n\n" + applied.Error,
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Item2 of the parsed result is the list of sheets actually sealed. Its count drives the
        // messages and telemetry.
        var sealed_ = SealPage.ParseApply(applied.Value).Item2;
        // An empty list means the sheet choice matched nothing, and nothing is signed.
        if (sealed_.Count == 0)
        {
            Alert.Show(this, "No sheets to seal\n\n" + SealText.NoSheetsBody(file),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Telemetry.Capture("seal_set_applied", new Dictionary<string, object>
            { ["scope"] = "document", ["sheets"] = sealed_.Count, ["signed"] = identity is not null,
              ["verification"] = choices.Verification });

        // The statement of how to verify, after the sheets are marked and before anything is signed.
        if (choices.Verification)
        {
            var verified = await PageAsync("return await window.allelin.seal.appendVerification(info);",
                SealPage.VerificationArgs(preset.VerificationInfo(identity?.Name), file, sealed_),
                PageToolsPage.Timeout);
            if (IsDisposed) return;
            if (!verified.Ok)
            {
                Alert.Show(this, "Sealed, but couldn't add the verification page\n\n" + verified.Error +
                    "\n\nThe seals are on the sheets; nothing was signed.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        if (identity is null)
        {
            Alert.Show(this, SealText.SealedTitle(sealed_.Count, file) + "\n\n" + SealText.SealedBody(sealed_),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Raising _signing makes UpdateCommands disable the seal items through UpdateSealCommands
        // while the sign runs.
        _signing = true;
        UpdateCommands();
        (bool Ok, string Error) signed;
        try
        {
            // _signer is set only for the length of the page's sign call. The finally block clears
            // it and _signing even if the call throws.
            _signer = data => DigitalSign.CreateCms(data, identity.Certificate);
            var result = await PageAsync("return await window.allelin.digitalSignatures.sign(options);",
                new JsonObject { ["options"] = preset.SignOptions(identity.Name) },
                DigitalSignPage.SignTimeout);
            signed = DigitalSignPage.ParseSign(result);
        }
        finally
        {
            _signer = null;
            _signing = false;
            // The commands are refreshed only on a live form.
            if (!IsDisposed) UpdateCommands();
        }
        if (IsDisposed) return;
        if (!signed.Ok)
        {
            Alert.Show(this, SealText.SealedNotSignedTitle(file) + "\n\n" + signed.Error +
                "\n\nThe seals are on the sheets and not yet saved; the file on disk has not been changed.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // After a good sign, the document is marked clean, its state recorded, and it is reloaded
        // from _path so that the signed file on disk is what shows.
        if (_path is null) return;
        SetDirty(false);
        RememberFileState();
        LoadDocument(_path, announce: true);
        Alert.Show(this, SealText.SealedSignedTitle(file) +
            "\n\n" + SealText.SealedSignedBody(sealed_.Count, sealed_, identity.Name, choices.Verification),
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Writes a sealed copy under a new name and leaves the open document untouched and unsigned.</summary>
    private async Task SealCopyAsync(SealPreset preset, JsonObject resolved, SealSheets sheets,
        SigningIdentity? identity, SealSetChoices choices)
    {
        // Needs a saved path, which becomes the source of the copy.
        if (_path is not { } source) return;
        using var save = new SaveFileDialog
        {
            Title = "Where to write the sealed copy. The open document is not changed.",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = SealText.CopyName(source),
            InitialDirectory = Path.GetDirectoryName(source) ?? "",
            OverwritePrompt = true
        };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        var ids = new List<string>();
        // The target path is registered to get an id. The page writes to DocumentBase plus that
        // id, and the id is dropped after the run.
        var target = _docs.Register(save.FileName);
        ids.Add(target);
        // The single file entry pairs the open document as source with the registered copy target.
        var files = new List<JsonObject> { SealPage.CopyFile(FileArg(new SetFile(source, Path.GetFileName(source), Path.GetDirectoryName(source) ?? "")), DocumentBase + target) };
        string? verification = null;
        if (choices.Verification)
        {
            // The verification report gets its own registered path beside the copy, under a name
            // derived from the copy's name.
            var copy = _docs.Register(Path.Combine(Path.GetDirectoryName(save.FileName) ?? "", SealText.VerificationCopyName(save.FileName)));
            ids.Add(copy);
            verification = DocumentBase + copy;
        }
        await SealRunAsync(preset, resolved, sheets, identity, files, verification, $"“{Path.GetFileName(save.FileName)}”", choices);
        foreach (var id in ids) _docs.Unregister(id);
    }

    /// <summary>Seals every file of the open set, into the files themselves or as sealed copies into a folder
    /// of their own, whose relative layout keeps the set together.</summary>
    private async Task SealSetFilesAsync(SealPreset preset, JsonObject resolved, SealSheets sheets,
        SigningIdentity? identity, SealSetChoices choices)
    {
        // Needs an open set and CanRunSetOp to allow a set operation.
        if (_setFolder is null || !CanRunSetOp()) return;
        var ids = new List<string>();
        var files = new List<JsonObject>();
        string? verification = null;
        string scope;
        if (!choices.Copies)
        {
            // In place, each set file goes to the page unchanged, with no separate target.
            files.AddRange(_setFiles.Select(FileArg));
            if (choices.Verification)
            {
                var report = _docs.Register(Path.Combine(_setFolder, "Seal Verification.pdf"));
                ids.Add(report);
                verification = DocumentBase + report;
            }
            scope = "the set";
        }
        else
        {
            // The copies go where the person asks, folder structure included. Never into the set itself.
            string dest;
            using (var folder = new FolderBrowserDialog
            {
                Description = "Choose an empty folder for the sealed copies. The set's own files are not changed.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? ""
            })
            {
                if (folder.ShowDialog(this) != DialogResult.OK) return;
                dest = folder.SelectedPath;
            }
            // A destination inside the set folder is refused, because the copies would overwrite
            // the set's own files.
            if (SetPaths.IsInside(dest, _setFolder))
            {
                Alert.Show(this, "Choose another folder\n\nThe sealed copies can't go into the set's own " +
                        "folder: they would replace the files you are working on. Choose In place to do that on purpose.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                foreach (var file in _setFiles)
                {
                    // Mirrors each file's place within the set. When Relative gives A/1.pdf, dest
                    // D:\Out yields D:\Out\A\1.pdf.
                    var target = Path.Combine(dest, SetPaths.Relative(_setFolder, file.Path)
                        .Replace('/', Path.DirectorySeparatorChar));
                    // Subfolders are created before the page writes, so folders made here stay
                    // even if a later step fails.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    var id = _docs.Register(target);
                    ids.Add(id);
                    files.Add(SealPage.CopyFile(FileArg(file), DocumentBase + id));
                }
                if (choices.Verification)
                {
                    var report = _docs.Register(Path.Combine(dest, "Seal Verification.pdf"));
                    ids.Add(report);
                    verification = DocumentBase + report;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or NotSupportedException)
            {
                // Undoes the registrations made so far. Any directories already created are left
                // as they are.
                foreach (var id in ids) _docs.Unregister(id);
                ShowSetReport(SealText.SetFailedTitle, ex.Message, true);
                return;
            }
            // The scope text names the destination folder.
            scope = $"“{Path.GetFileName(dest.TrimEnd('\\', '/'))}”";
        }
        await SealRunAsync(preset, resolved, sheets, identity, files, verification, scope, choices);
        foreach (var id in ids) _docs.Unregister(id);
    }
}
