/*
 * Handles the form-data commands, page messages about form fields, the form-field rows of the
 * inspector, the Help menu and the bug-report workflow. Export and import each open a file dialog,
 * call a script in the page through PageAsync, and report failures through ShowFormError. Messages
 * from the page update the shared _form model and the _formEditing and _pageEditing flags, then
 * refresh the status bar, commands and inspector. A bug report takes screenshots and asks the user
 * for details, then gathers diagnostics and writes a bundle to the reports folder. It then uploads
 * the bundle, or falls back to a mailto message with a zip the user attaches. Crash details come
 * from captured crash files or the Windows Application event log, whichever is newer.
 */
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Allelin;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Runs only when CanFillForm allows it. The format comes from the chosen file name and filter,
    /// and the page produces the text. The file is written only after the page has answered.
    /// </summary>
    async Task ExportFormDataAsync()
    {
        if (!CanFillForm(FormItem.Export)) return;

        using var dialog = new SaveFileDialog
        {
            Title = "Export Form Data",
            Filter = FormFiles.SaveFilter,
            FilterIndex = 1,
            FileName = FormFiles.DefaultName(_path),
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path),
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "json",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // FilterIndex is one-based in WinForms, so the first filter entry is passed to FormatFor
        // as index 0.
        var format = FormFiles.FormatFor(dialog.FileName, dialog.FilterIndex - 1);
        // The target path is forced to carry the extension of the resolved format, so the name
        // written can differ from the name typed in the dialog.
        var target = FormFiles.WithExtension(dialog.FileName, format);

        // The script refers to format, and the argument object built by ExportArgs from the chosen
        // format goes with it.
        var result = await PageAsync("return window.allelin.exportFormData(format);",
            FormScripts.ExportArgs(format));
        // The window may have closed during the await; returning here avoids showing alerts over a
        // disposed form.
        if (IsDisposed) return;

        // Nothing is written unless the page actually sent data.
        if (!result.Ok || FormText.ExportedText(result.Value) is not { } text)
        {
            ShowFormError("The form data couldn't be exported",
                result.Ok ? "The drawing view sent no data." : result.Error);
            return;
        }
        // Only I/O, access and unsupported-path failures are caught and shown; any other exception
        // reaches the caller.
        try { File.WriteAllBytes(target, FormFiles.Encode(text, format)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            { ShowFormError("The form data couldn't be exported", ex.Message); }
    }

    /// <summary>
    /// Reads and decodes the chosen file first, then hands the text to the page. A successful
    /// import that filled nothing is reported as information, not as an error.
    /// </summary>
    async Task ImportFormDataAsync()
    {
        if (!CanFillForm(FormItem.Import)) return;

        using var dialog = new OpenFileDialog
        {
            Title = "Import Form Data",
            Filter = "Form data (*.json;*.fdf)|*.json;*.fdf|All files (*.*)|*.*",
            InitialDirectory = _path is null ? null : Path.GetDirectoryName(_path),
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        string data;
        try
        {
            // Files over 16,777,216 bytes are rejected before any read. Throwing IOException sends
            // this case through the same catch and message as a failed read.
            if (new FileInfo(dialog.FileName).Length > 16_777_216L)
                throw new IOException("This isn't a form data file: it is too large.");
            data = FormFiles.Decode(await File.ReadAllBytesAsync(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            { ShowFormError("The form data couldn't be imported", ex.Message); return; }
        // The file read awaited, so the window may be gone by now.
        if (IsDisposed) return;

        var result = await PageAsync("return window.allelin.importFormData(text);",
            FormScripts.ImportArgs(data));
        if (IsDisposed) return;

        if (!result.Ok)
        {
            ShowFormError("The form data couldn't be imported", result.Error);
            return;
        }
        // A count of zero means the page accepted the data but matched no field, so the user is
        // told that nothing was filled in, with the file's name.
        if (FormText.ImportedCount(result.Value) == 0)
            Alert.Show(this, "Nothing to fill in\n\n" + FormText.NothingBody(Path.GetFileName(dialog.FileName)),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Joins the title and message with a blank line into a single warning body under the edition's
    /// display name.
    /// </summary>
    void ShowFormError(string title, string message) =>
        Alert.Show(this, $"{title}\n\n{message}", Edition.DisplayName,
            MessageBoxButtons.OK, MessageBoxIcon.Warning);

    /// <summary>
    /// _form.Apply reports two things: whether the field set was rebuilt, and whether the document
    /// changed. The status bar, commands and inspector are refreshed on every message either way.
    /// </summary>
    void OnFormMessage(FormMessage m)
    {
        var (fields, dirty) = _form.Apply(m);
        if (fields)
        {
            // The rebuild may leave the field that was being edited gone or moved, so the editing
            // flag is cleared before the highlight is reapplied.
            _formEditing = false; // any rebuild lands somewhere not yet reported focused
            ApplyFormHighlight();
        }
        if (dirty) SetDirty(true);
        UpdateStatusBar();
        UpdateCommands();
        UpdateInspector();
    }

    void OnFormAlert(FormAlertMessage m)
    {
        // Alerts can arrive after the window has started closing; showing one on a disposed form
        // is skipped.
        if (IsDisposed) return;
        Alert.Show(this, m.Body, m.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Field messages change only field details, so the status bar is left alone and only the
    /// inspector and commands are refreshed.
    /// </summary>
    void OnFormFieldMessage(FormFieldMessage m)
    {
        _form.Apply(m);
        UpdateInspector();
        UpdateCommands();
    }

    // The page's editing state arrives as a message, not as a focus probe.
    void OnPageEditing(JsonElement m)
    {
        var editing = PageMessage.Editing(m);
        // SuspendsToolKeys is stored so tool shortcuts stay off while the page is editing text.
        _pageEditing = editing.SuspendsToolKeys;
        // When the page starts editing while this window is in front, keyboard focus is moved to
        // the drawing view if it lacks it, so keystrokes reach the page.
        if (editing.Active && ActiveForm == this && !DrawingHasKeyboard()) FocusDrawing();
        // Form-field editing requires both page editing and an id that FormMenu recognises as a
        // field. Commands are refreshed only when that answer changes, so repeated messages with
        // the same state do nothing.
        var field = _pageEditing && FormMenu.IsFieldEditing(editing.Id);
        if (field == _formEditing) return;
        _formEditing = field;
        UpdateCommands();
    }

    void ResetForm()
    {
        // Clears the form model and the editing flag together so no stale field editing outlives
        // the document.
        _form.Reset();
        _formEditing = false;
        UpdateStatusBar();
    }

    void UpdateFormStatus(bool doc)
    {
        // With no document the text is empty, and an empty label is hidden rather than shown
        // blank.
        _formStatus.Text = doc ? _form.StatusText : "";
        _formStatus.Visible = _formStatus.Text.Length > 0;
    }

    void BuildFormRows()
    {
        // The bold font is kept in a field so the FormClosed handler added below can dispose it.
        _formValueFont = new Font(_inspector.Font, FontStyle.Bold);
        _formValueLabel.Font = _formValueFont;

        // Long values otherwise stretch the inspector's single-line label past the edge.
        var rowWidth = LogicalToDeviceUnits(170);
        // A MaximumSize height of 0 leaves height unlimited while capping width. The 170 logical
        // units scale with DPI, for example to 255 pixels at 144 DPI.
        foreach (var l in new[] { _formTypeLabel, _formValueLabel, _formOptionsLabel,
                                  _formFlagsLabel, _formSheetLabel })
            l.MaximumSize = new(rowWidth, 0);
        // The hint gets a wider cap of 220 logical units so its note wraps instead of widening the
        // panel.
        _inspectorHint.MaximumSize = new(LogicalToDeviceUnits(220), 0);

        AddSection("Form field");
        AddRow("Type:", _formTypeLabel);
        AddRow("Value:", _formValueLabel);
        AddRow("Options:", _formOptionsLabel);
        AddRow("Flags:", _formFlagsLabel);
        AddRow("Sheet:", _formSheetLabel);
        FormClosed += (_, _) => _formValueFont?.Dispose();
    }

    /// <summary>
    /// Builds a new array on each access, listing the five form-field value labels.
    /// </summary>
    Control[] FormRowControls => new Control[]
        { _formTypeLabel, _formValueLabel, _formOptionsLabel, _formFlagsLabel, _formSheetLabel };

    /// <summary>
    /// Returns false and hides the form rows when the selection count rules out field properties or
    /// no field has focus. Otherwise it hides every inspector row first and shows only the
    /// form-field rows. It returns true so the caller knows the inspector is taken.
    /// </summary>
    bool ShowFormFieldInspector()
    {
        var form = FormRowControls;
        if (!_form.ShowsFieldProperties(_selection.Count) || _form.Focused is not { } field)
        {
            foreach (var control in form) ShowRow(control, false);
            return false;
        }
        // ToList takes a snapshot of the keys before the loop hides each row.
        foreach (var control in _rowLabels.Keys.ToList()) ShowRow(control, false);

        // ToDictionary throws if Rows repeats a label. Type, Value and Sheet are indexed directly
        // below, so Rows must always supply them.
        var rows = field.Rows(_model.LabelFor).ToDictionary(r => r.Label, r => r.Text);
        _formTypeLabel.Text = rows["Type"];
        _formValueLabel.Text = rows["Value"];
        // Options and Flags are optional. Their labels get empty text when absent and are shown
        // only when Rows supplies them.
        _formOptionsLabel.Text = rows.GetValueOrDefault("Options", "");
        _formFlagsLabel.Text = rows.GetValueOrDefault("Flags", "");
        _formSheetLabel.Text = rows["Sheet"];
        ShowRow(_formTypeLabel, true);
        ShowRow(_formValueLabel, true);
        ShowRow(_formOptionsLabel, rows.ContainsKey("Options"));
        ShowRow(_formFlagsLabel, rows.ContainsKey("Flags"));
        ShowRow(_formSheetLabel, true);
        _inspectorTitle.Text = field.Name;
        // The note for the field depends on whether the Pro edition is running.
        _inspectorHint.Text = field.Note(Edition.IsPro);
        _inspectorHint.Visible = true;
        UpdateInspectorSections();
        return true;
    }

    void AddHelpItems(ToolStripMenuItem help)
    {
        help.DropDownItems.Add(Item("Allelin PDF &Help", Keys.F1, (_, _) => ShowHelp(), "F1"));
        help.DropDownItems.Add(Item("Take the &Tour", Keys.None, (_, _) => TakeTour()));
    }

    /// <summary>
    /// The Previous Bug Reports submenu starts with a disabled placeholder and is rebuilt each time
    /// it opens. The Shown handler offers any pending crash report once.
    /// </summary>
    void AddHelpLinkItems(ToolStripMenuItem help)
    {
        help.DropDownItems.Add(Item("&Online Documentation", Keys.None,
            (_, _) => OpenExternal("https://www.elvanor.com/software/cellapdf/docs/")));
        help.DropDownItems.Add(Item("&What’s New", Keys.None, (_, _) => WhatsNewWindow.Open(this)));
        // Passing null lets ReportBugAsync look up the latest crash itself.
        help.DropDownItems.Add(Item("&Report a Bug…", Keys.Control | Keys.Alt | Keys.B,
            (_, _) => _ = ReportBugAsync(null), "Ctrl+Alt+B"));
        var previous = new ToolStripMenuItem("Previous Bug Reports");
        previous.DropDownItems.Add(new ToolStripMenuItem("No reports sent yet") { Enabled = false });
        previous.DropDownOpening += (_, _) => FillPreviousReports(previous);
        help.DropDownItems.Add(previous);
        Shown += (_, _) =>
        {
            // The flag lets the crash offer run at most once even if this handler runs again.
            if (_crashChecked) return;
            _crashChecked = true;
            // BeginInvoke defers the offer until after the Shown handler returns, so the window is
            // on screen before the report dialog appears. The discard drops the returned task.
            BeginInvoke(new Action(() => _ = OfferCrashReportAsync()));
        };
    }

    internal static void ShowHelp() => OpenExternal(HelpText.GuideTarget(AppContext.BaseDirectory));

    /// <summary>
    /// Bug-report state, including the remembered email, lives in the same folder as the app
    /// settings.
    /// </summary>
    static string BugStateFolder => AppSettings.AppDataFolder;

    /// <summary>
    /// Rebuilt on each opening so reports sent since the last opening appear. At most the first 20
    /// entries returned by Previous are listed, each opening its folder, followed by a separator
    /// and a folder shortcut.
    /// </summary>
    static void FillPreviousReports(ToolStripMenuItem menu)
    {
        menu.DropDownItems.Clear();
        var reports = BugReportBundle.Previous(BugReportBundle.ReportsFolder());
        if (reports.Count == 0) menu.DropDownItems.Add(new ToolStripMenuItem("No reports sent yet") { Enabled = false });
        foreach (var (stamp, folder) in reports.Take(20))
            menu.DropDownItems.Add(new ToolStripMenuItem(stamp, null, (_, _) => Reveal(folder))
                { ToolTipText = "Show this report's files in Explorer" });
        menu.DropDownItems.Add(new ToolStripSeparator());
        menu.DropDownItems.Add(new ToolStripMenuItem("Show Reports Folder", null, (_, _) =>
        {
            // Ahead of any report, so the folder exists to be opened.
            var folder = BugReportBundle.ReportsFolder();
            // An IOException from creating the folder is ignored, and opening is still attempted.
            try { Directory.CreateDirectory(folder); } catch (IOException) { }
            OpenExternal(folder);
        }));
    }

    static void Reveal(string path)
    {
        // explorer.exe with /select and the quoted path opens the containing folder with the item
        // highlighted. If explorer can't be started, nothing happens.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false }); }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Collects app and system facts for a report. The version is Major.Minor, or "?" when the
    /// assembly has none. Splitting on '+' drops build metadata, so "2.3.1+abc" becomes "2.3.1".
    /// </summary>
    static BugAppFacts AppFacts()
    {
        var v = typeof(MainForm).Assembly.GetName().Version;
        return new BugAppFacts(Edition.DisplayName, v is null ? "?" : $"{v.Major}.{v.Minor}",
            Application.ProductVersion.Split('+')[0], Edition.IsPro, "windows",
            System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim() + " · "
                + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
    }

    /// <summary>
    /// Copies screen pixels for the window bounds or for the whole screen holding the window.
    /// Whatever covers that area is captured as well. An empty rectangle or a graphics failure
    /// gives null instead of an exception.
    /// </summary>
    byte[]? CapturePng(bool wholeScreen)
    {
        try
        {
            var rect = wholeScreen
                ? Screen.FromControl(this).Bounds
                : Bounds;
            if (rect.Width <= 0 || rect.Height <= 0) return null;
            using var bitmap = new Bitmap(rect.Width, rect.Height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(rect.Location, System.Drawing.Point.Empty, rect.Size);
            }
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
        catch (Exception ex) when (ex is ArgumentException or System.ComponentModel.Win32Exception
                                   or System.Runtime.InteropServices.ExternalException)
        { return null; }
    }

    async Task ReportBugAsync(BugCrash? crash)
    {
        // When no crash is passed in, the latest known crash is attached only if the saved state's
        // ShouldInclude accepts its time.
        var state = BugReportState.Load(BugStateFolder);
        if (crash is null)
        {
            var latest = LatestCrash();
            crash = latest is not null && state.ShouldInclude(latest.When, DateTime.UtcNow) ? latest : null;
        }
        // Both screenshots are taken before the report dialog opens, so they show the main window
        // and not the dialog. CapturePng is also passed to the dialog so it can take more.
        var screen = CapturePng(wholeScreen: false);
        var wholeScreen = CapturePng(wholeScreen: true);
        var hasDocument = _path is not null || _pageCount > 0;
        using var form = new BugReportForm(screen, wholeScreen, CapturePng, _path, hasDocument, crash, state.Email);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var draft = form.Draft;
        // The email is saved as soon as the dialog is accepted, before the bundle is written.
        state.Email = draft.Email;
        state.Save(BugStateFolder);

        var app = AppFacts();
        var id  = BugReportBundle.NewId(DateTime.Now);
        // Diagnostics are built only when the draft asks for them, meaning its Diagnostics is
        // non-null. The report id is stamped into the result.
        if (draft.Diagnostics is not null)
            draft.Diagnostics = BugReportDiagnostics.Build(id, await DiagnosticsFactsAsync(app, crash));
        WrittenReport w;
        // A failed write shows a warning and stops, so DeliverAsync only ever sees a bundle on
        // disk.
        try { w = BugReportBundle.Write(draft, app, BugReportBundle.ReportsFolder(), id, DateTime.Now); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Alert.Show(this, "Couldn't write the report: " + ex.Message, "Report a Bug", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        await DeliverAsync(w, app);
    }

    /// <summary>
    /// Document facts are gathered only when a file is open or pages are loaded. Settings and free
    /// disk space are left null when they can't be read. The remaining facts come from the runtime
    /// and the screens.
    /// </summary>
    async Task<BugDiagnosticsFacts> DiagnosticsFactsAsync(BugAppFacts app, BugCrash? crash)
    {
        BugDocumentFacts? doc = null;
        if (_path is not null || _pageCount > 0)
        {
            // Page sizes as the viewer measures them, fetched in one call.
            var r = await PageAsync(
                "return await (async () => { const d = window.allelin && window.allelin.state && window.allelin.state.doc;"
                + " if (!d) return [];"
                + " const out = []; for (let i = 1; i <= Math.min(d.numPages, 2000); i++) {"
                + " const v = (await d.getPage(i)).getViewport({ scale: 1 });"
                + " out.push([Math.round(v.width * 100) / 100, Math.round(v.height * 100) / 100]); }"
                + " return out; })();", new JsonObject(), TimeSpan.FromSeconds(20));
            // Unsaved documents are named "Untitled" and get a null size, as does a path that no
            // longer exists. A failed or timed-out page call leaves the page sizes empty.
            doc = new BugDocumentFacts(_path is not null ? Path.GetFileName(_path) : "Untitled",
                _path is not null && File.Exists(_path) ? new FileInfo(_path).Length : null,
                _pageCount, r.Ok ? BugReportDiagnostics.ParsePageSizes(r.Value) : Array.Empty<(double, double)>(),
                _dirty, _path);
        }
        JsonObject? settings = null;
        try { settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppSettings.AppDataFolder, "settings.json"))) as JsonObject; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        long? freeDisk = null;
        try { freeDisk = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\").AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        // Integer division truncates to whole GiB, so 8.5 GiB of available memory is reported as
        // 8.
        var ramGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1_073_741_824;
        return new BugDiagnosticsFacts
        {
            AppName = app.AppName, Version = app.Version, Build = app.Build, Pro = Edition.IsPro, Platform = "windows",
            License = BugReportDiagnostics.LicenseState(Edition.DeveloperBuild, Edition.IsLicensed,
                Edition.License?.CheckedAt, Edition.NeedsCheck, Edition.Trial, DateTimeOffset.UtcNow),
            Os = System.Runtime.InteropServices.RuntimeInformation.OSDescription.Trim(),
            Hardware = $"{System.Runtime.InteropServices.RuntimeInformation.OSArchitecture} · {Environment.ProcessorCount} cores · {ramGb} GB",
            Displays = Screen.AllScreens.Select(s => $"{s.Bounds.Width} × {s.Bounds.Height}{(s.Primary ? " (main)" : "")}")
                .Append($"this window at {DeviceDpi * 100 / 96} %").ToList(),
            Language = $"{System.Globalization.CultureInfo.CurrentUICulture.Name} (region {System.Globalization.CultureInfo.CurrentCulture.Name})",
            FreeDisk = freeDisk,
            Document = doc,
            Settings = BugReportDiagnostics.SettingLines(settings),
            DocumentLog = _path is not null ? BugReportDiagnostics.Tail(BugReportDiagnostics.LogPath(_path), 300, MaxQueuedMirror) : null,
            AppLog = CrashLog.AppLogLines(CrashHandlers.Folder),
            Crash = crash,
            Generated = DateTime.UtcNow,
        };
    }

    /// <summary>
    /// Uploads when reporting is enabled, and falls back to a mailto message on failure or a null
    /// receipt. The temp zip is deleted in the finally block on every path, including after a
    /// successful send.
    /// </summary>
    async Task DeliverAsync(WrittenReport w, BugAppFacts app)
    {
        var state = BugReportState.Load(BugStateFolder);
        if (BugReportConfig.Enabled)
        {
            var tmp = Path.Combine(Path.GetTempPath(), "allelin-report-" + w.Id + ".zip");
            try
            {
                BugReportBundle.Zip(w, tmp);
                var receipt = await BugReportBundle.UploadAsync(w, tmp, $"Allelin/{app.Version} ({app.Os}; {app.AppName})");
                if (receipt is not null)
                {
                    // An empty receipt is recorded as null, but the sent message is still shown.
                    RecordReport("online", receipt.Length > 0 ? receipt : null, state, w, app);
                    Alert.Show(this, BugReportText.SentDetail(receipt, w.Draft.Email),
                        "Report sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            finally { try { File.Delete(tmp); } catch (IOException) { } }
        }

        // The offline path: a mailto link holds no attachments, so the .zip is handed
        // over by hand rather than presented as though the mail carried it.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The zip goes to the Desktop when that folder exists, otherwise into the report's own
        // folder.
        var zipPath = Path.Combine(Directory.Exists(desktop) ? desktop : w.Folder, "Allelin PDF report " + w.Id + ".zip");
        string? sent = null;
        // sent stays null if zipping fails, which changes the recorded method to "mailto" and
        // tells the user to attach the folder's files instead.
        try { BugReportBundle.Zip(w, zipPath); sent = zipPath; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var report = File.ReadAllText(Path.Combine(w.Folder, "report.txt"));
        OpenExternal(BugReportBundle.Mailto(BugReportBundle.Subject(w.Draft),
            BugReportBundle.MailBody(report, sent is null ? null : Path.GetFileName(sent))));
        RecordReport(sent is null ? "mailto" : "mailto+zip", null, state, w, app);

        var reveal = new TaskDialogButton("Reveal", enabled: true, allowCloseDialog: true);
        var page = new TaskDialogPage
        {
            Caption = "Report a Bug",
            Heading = "Attach the report to the email",
            Text = sent is null
                ? "Attach the files in “" + w.Folder + "” to the message."
                : BugReportText.AttachDetail(sent),
            Buttons = { reveal, TaskDialogButton.OK },
            Icon = TaskDialogIcon.Information,
        };
        // Reveal highlights the zip when one was made, or else the report folder.
        if (Alert.ShowDialog(this, page) == reveal) Reveal(sent ?? w.Folder);
    }

    /// <summary>
    /// Merges two crash sources. Given captured at 10:00 and logged at 10:01:30, the captured entry
    /// wins because it is within two minutes. A logged entry at 10:03 wins instead. Either source
    /// alone is used as is.
    /// </summary>
    static BugCrash? LatestCrash()
    {
        // The captured file answers unless the logged entry is more than two minutes newer.
        var captured = CrashFiles.Latest(CrashHandlers.Folder);
        var logged = LatestLoggedCrash();
        if (captured is not null && (logged is null || captured.When >= logged.When.AddMinutes(-2)))
            return captured;
        return logged ?? captured;
    }

    // The Application event log: its entries name this executable, and the time
    // written is the moment the process failed.
    static BugCrash? LatestLoggedCrash()
    {
        try
        {
            using var log = new System.Diagnostics.EventLog("Application");
            // The cutoff uses local time, matching TimeGenerated, so the early break compares like
            // with like.
            var cutoff = DateTime.Now.AddDays(-14);
            // Only the newest 3000 entries are read; the whole fortnight can hold far more.
            var count = log.Entries.Count;
            // Reads newest first. With 5000 entries, i runs from 4999 down to 2000, and the loop
            // also stops at the first entry older than 14 days.
            for (var i = count - 1; i >= Math.Max(0, count - 3000); i--)
            {
                var entry = log.Entries[i];
                if (entry.TimeGenerated < cutoff) break;
                if (entry.Source is not ("Application Error" or ".NET Runtime")) continue;
                if (entry.EntryType != System.Diagnostics.EventLogEntryType.Error) continue;
                // Only error entries from the two crash sources whose message names this
                // executable count; the first such entry found is the newest.
                if (!entry.Message.Contains("AllelinPDF.exe", StringComparison.OrdinalIgnoreCase)) continue;
                // InstanceId is masked to its low 16 bits for the code shown in the report. The
                // time is converted to UTC, matching the other crash source.
                var code = $"Windows Event Log, {entry.Source} {(uint)(entry.InstanceId & 0xFFFF)}";
                return new BugCrash(code, entry.TimeGenerated.ToUniversalTime(), entry.Message);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.Security.SecurityException or ArgumentException
            or System.ComponentModel.Win32Exception or IOException)
        { }
        // No match, or a log that can't be read, gives null.
        return null;
    }
}
