using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin
{
    /// <summary>One sheet's window: its own toolbars, drawing view, sidebar and toolbox, and its own copy of the open file.</summary>
    internal sealed partial class MainForm : Form
    {
        // --- Markups exchange: export the ones of the sheet that can say where they are; import the ones a file names. ---

        /// <summary>Writes the sheet's own markups to one file. Which ones go is the prompt's to say.</summary>
        private async Task ExportMarkupsAsync()
        {
            if (_path == null || _docId == null || !Allowed(Command.Exchange) || !HasPageFunction("exportMarkups"))
            {
                return;
            }
            string docId = _docId;
            ExportMarkupsDialog.Choice choice = ExportMarkupsDialog.Ask(this, MarkupExchange.Countable(_model.Markups), _selection.Count);
            if (choice == null)
            {
                return;
            }
            using SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Export Markups",
                Filter = "Bluebeam Markups (*.bax)|*.bax|Allelin PDF Markups (*.json)|*.json",
                FilterIndex = choice.Format == MarkupFormat.Bax ? 1 : 2,
                FileName = MarkupExchange.SaveName(_path, choice.Format),
                InitialDirectory = Path.GetDirectoryName(_path),
                OverwritePrompt = true,
                AddExtension = false
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            (MarkupFormat format, string path) = MarkupExchange.Resolve(dialog.FileName, choice.Format);
            if (AppSettings.SamePath(path, _path) || _context.WindowFor(path) != null)
            {
                Alert.Show(this, "\"" + Path.GetFileName(path) + "\" is open. Choose another name for the export.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }
            List<string> ids = choice.SelectedOnly ? _selection.ToList() : null;
            _docs.SetExportTarget(docId, path, true);
            _exportedPath = null;
            _copyError = null;
            PageCallResult result;
            try
            {
                // The recipe a procedural annotation has to carry is read off the drawing view's own model, so a sheet with one is traced
                // back to it first; a sheet without any skips that and writes as it would have done.
                result = await PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.exportMarkups(ids, { format });", MarkupExchange.ExportArgs(ids, format), TimeSpan.FromMinutes(5));
            }
            finally
            {
                _docs.SetExportTarget(docId, null, false);
            }
            string failure = MarkupExchange.ExportError(result, _copyError);
            _copyError = null;
            if (failure == null)
            {
                Telemetry.Capture("export_completed", new Dictionary<string, object> { { "export_kind", format == MarkupFormat.Bax ? "bluebeam" : "markups_json" }, { "file_count", 1 } });
            }
            if (!IsDisposed && failure != null)
            {
                Alert.Show(this, "Couldn't export the markups\n\n" + failure, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>Brings the marks a user chooses into the sheet they are open on, whatever it is: a .bax, an .xml, or a .json this program wrote.</summary>
        private async Task ImportMarkupsAsync()
        {
            if (_docId == null || !Allowed(Command.Exchange) || !HasPageFunction("importMarkups"))
            {
                return;
            }
            using OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Choose a markups file (.bax) or markups exported from Allelin PDF (.json).",
                Filter = "Markups (*.bax;*.xml;*.json)|*.bax;*.xml;*.json|Bluebeam markups (*.bax;*.xml)|*.bax;*.xml|Allelin PDF markups (*.json)|*.json|All files|*.*",
                InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            await ImportMarkupFileAsync(dialog.FileName);
        }

        /// <summary>Reads one markups file off the disk and lands it on this sheet, reporting what made it and what stood in its way. Used by the import command and by a file dropped over the window both.</summary>
        private async Task ImportMarkupFileAsync(string path)
        {
            string name = Path.GetFileName(path);
            (string Text, string Failure) file = await Task.Run(() => MarkupExchange.ReadImportFile(path));
            if (IsDisposed)
            {
                return;
            }
            if (file.Text == null)
            {
                ShowImportReport(ImportReport.From(null, name, file.Failure));
                return;
            }
            Task<PageCallResult> work = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.importMarkups(text, options);", MarkupExchange.ImportArgs(file.Text), TimeSpan.FromMinutes(10));
            if (!work.IsCompleted)
            {
                BusyDialog.Run(this, "Importing markups…", work);
            }
            PageCallResult result = await work;
            if (!result.Ok && result.Error == "The drawing view didn't answer.")
            {
                result = PageCallResult.Failed("The drawing view didn't answer in time. The import may still finish: check the Markups List before importing again.");
            }
            ImportReport report = ImportReport.FromAnswer(result, name);
            if (!IsDisposed)
            {
                ShowImportReport(report);
            }
        }

        /// <summary>Tells what the imports did, telling the counts rather than saying they worked.</summary>
        private void ShowImportReport(ImportReport report)
        {
            Alert.Show(this, report.Title + "\n\n" + report.Body, Edition.DisplayName, MessageBoxButtons.OK, report.Added > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }

        /// <summary>Reports an import that arrived from elsewhere, or shows the upgrade prompt when the edition doesn't carry it.</summary>
        private void OnMarkupsImported(ImportReport report)
        {
            if (IsDisposed)
            {
                return;
            }
            if (!Allowed(Command.Exchange))
            {
                UpgradePrompt.Show(this, "gated_command", null);
                return;
            }
            ShowImportReport(report);
        }

        /// <summary>The local files a drop brings, each one this program can read.</summary>
        private List<string> DroppedMarkupFiles(DragEventArgs e)
        {
            if (!(e.Data?.GetData(DataFormats.FileDrop) is string[] files))
            {
                return new List<string>();
            }
            return files.Where(MarkupExchange.IsImportable).ToList();
        }

        /// <summary>The sheets a drop brings, each one this window can open, in the order the drop lists them; an empty list when the drop carries something that isn't a set of sheets, or a mix the window shouldn't guess at.</summary>
        private static List<string> DroppedDocuments(DragEventArgs e)
        {
            return e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.All(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || PictureDocs.IsPicture(f))
                ? files.ToList()
                : new List<string>();
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            e.Effect = DroppedDocuments(e).Count > 0 || (_ready && _docId != null && DroppedMarkupFiles(e).Count > 0) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            // Sheets each get their own window, in the order the drop lists them; a markups file lands on the sheet it is dropped on.
            if (DroppedDocuments(e) is List<string> documents && documents.Count > 0)
            {
                BeginInvoke((Action)(() =>
                {
                    foreach (string path in documents)
                    {
                        if (!IsDisposed)
                        {
                            OpenPath(path);
                        }
                    }
                }));
                return;
            }
            if (DroppedMarkupFiles(e) is not List<string> files || files.Count == 0 || !_ready || _docId == null)
            {
                return;
            }
            BeginInvoke((Action)(async () =>
            {
                if (!Allowed(Command.Exchange))
                {
                    UpgradePrompt.Show(this, "gated_command", null);
                    return;
                }
                if (!HasPageFunction("importMarkups"))
                {
                    return;
                }
                foreach (string path in files)
                {
                    if (IsDisposed)
                    {
                        return;
                    }
                    await ImportMarkupFileAsync(path);
                }
            }));
        }

        private void ManageToolChest()
        {
            if (!CanManageToolChest)
            {
                return;
            }
            ToolChestManagerForm.Show(this, (body, args, timeout) => PageAsync(body, args, timeout), HasPageFunction("exportToolSet"), HasPageFunction("importToolSet"), _path != null ? Path.GetDirectoryName(_path) : null, () => new ProjectToolsContext(_syncLink != null, _syncLink?.ProjectName ?? "", _projectTools.Tools));
        }

        private void ExportCopy(bool summary)
        {
            string function = summary ? "exportSummary" : "exportFlattened";
            if (_path == null || _docId == null || !Allowed(summary ? Command.ExportSummary : Command.ExportCopy) || !HasPageFunction(function))
            {
                return;
            }
            using SaveFileDialog dialog = new SaveFileDialog
            {
                Title = summary ? "Export Markups Summary PDF" : "Export Flattened Copy",
                Filter = "PDF documents (*.pdf)|*.pdf",
                FileName = summary ? Exports.SummaryName(_path) : Exports.FlattenedName(_path),
                InitialDirectory = Path.GetDirectoryName(_path),
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            if (AppSettings.SamePath(dialog.FileName, _path) || _context.WindowFor(dialog.FileName) != null)
            {
                Alert.Show(this, "\"" + Path.GetFileName(dialog.FileName) + "\" is open. Choose another name for the export.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return;
            }
            _docs.SetExportTarget(_docId, dialog.FileName, false);
            _exportedPath = null;
            _copyError = null;
            ExecAsync(ShellScripts.Copy(function));
        }

        // --- Ordinary engine answers, which are not the editor protocol ---

        private async Task ExportDxfAsync()
        {
            if (_docId == null || !Allowed(Command.ExportCsv) || !HasPageFunction("exportDxf"))
            {
                return;
            }
            TaskDialogButton thisSheet = new TaskDialogButton("This Sheet…", true, true);
            TaskDialogButton everySheet = new TaskDialogButton("Every Sheet…", true, true);
            TaskDialogVerificationCheckBox layers = new TaskDialogVerificationCheckBox("One layer per subject (else one per Allelin PDF layer)", false);
            TaskDialogPage prompt = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = "Export Markups to DXF",
                Text = "Markups in each sheet's model units from its scale (feet, inches, metres…), origin at the sheet's lower-left corner. A sheet without a scale is written in points.",
                Verification = layers
            };
            prompt.Buttons.Add(thisSheet);
            prompt.Buttons.Add(everySheet);
            prompt.Buttons.Add(TaskDialogButton.Cancel);
            prompt.DefaultButton = thisSheet;
            prompt.AllowCancel = true;
            TaskDialogButton answer = Alert.ShowDialog(this, prompt);
            if (answer != thisSheet && answer != everySheet)
            {
                return;
            }
            bool all = answer == everySheet;
            using SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Export Markups to DXF",
                Filter = "DXF drawings (*.dxf)|*.dxf",
                FileName = DxfExport.FileName(_path, _model.LabelFor(_pageIndex), all),
                InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null,
                OverwritePrompt = true
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            Task<PageCallResult> work = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return window.allelin.exportDxf(o);", DxfExport.Args(all, layers.Checked, DxfExport.SheetNames(_model)));
            if (!work.IsCompleted)
            {
                BusyDialog.Run(this, "Exporting to DXF…", work);
            }
            PageCallResult result = await work;
            if (IsDisposed)
            {
                return;
            }
            List<DxfExport.DxfFile> files = DxfExport.Parse(result, out string failure);
            if (files == null || !DxfExport.Write(dialog.FileName, files, all, out List<string> written, out failure))
            {
                ReportFailureMessage("export", failure);
                Alert.Show(this, "Couldn't export to DXF\n\n" + failure, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            if (written.Count > 0)
            {
                Telemetry.Capture("export_completed", new Dictionary<string, object> { { "export_kind", "dxf" }, { "file_count", written.Count } });
            }
            if (DxfExport.Report(files, written, all) is (string title, string body))
            {
                Alert.Show(this, title + "\n\n" + body, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
            }
        }

        /// <summary>The engine wrote the copy to the file the window aimed it at. Called only from a background thread of the bridge, without waiting on the window.</summary>
        private void OnExported(int bytes)
        {
            _exportedPath = null;
        }

        private void OnExportFailed(int status, string text = null)
        {
            string reason = _copyError ?? (!string.IsNullOrEmpty(text) ? text : string.Create(CultureInfo.InvariantCulture, $"The drawing view reported error {status}."));
            _copyError = null;
            BeginInvoke((Action)(() =>
            {
                if (!IsDisposed)
                {
                    Alert.Show(this, "Couldn't export\n\n" + reason, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
            }));
        }

        // --- Print ---

        private void Print()
        {
            if (_path == null)
            {
                return;
            }
            if (_docId != null && HasPageFunction("exportForPrint"))
            {
                if (!_dirty || Allowed(Command.PrintUnsaved))
                {
                    ShowPrintDialog();
                    return;
                }
            }
            // A Free window can't print its own unsaved changes: printing goes through the same save that's gated.
            if (_dirty)
            {
                DialogResult save = Alert.Show(this, "Save the markups you changed in \"" + DisplayName + "\" before printing?\n\nPrinting uses the file as saved.", Edition.DisplayName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (save == DialogResult.Cancel || (save == DialogResult.Yes && !SaveAndWait()))
                {
                    return;
                }
            }
            PrintWindow.Open(this, _path, WebViewDataFolder, false);
        }

        private void OnPrintFailed(int status, string text = null)
        {
            string failure = _copyError ?? (!string.IsNullOrEmpty(text) ? text : string.Create(CultureInfo.InvariantCulture, $"The drawing view reported error {status}."));
            _copyError = null;
            if (Composer.OnFailed(failure))
            {
                return;
            }
            BeginInvoke((Action)(() =>
            {
                if (!IsDisposed)
                {
                    Alert.Show(this, "Couldn't print\n\n" + failure, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                }
            }));
        }

        // --- Auto-Link and the linked-sheet menu ---

        /// <summary>Connects this sheet's references to the rest of the files in its set. The engine does the reading and the connecting; this only looks for where the other sheets are and reports what came of it.</summary>
        private async Task LinkSheetReferencesAsync()
        {
            if (_docId == null || _path == null || !Allowed(Command.AutoLink) || !HasPageFunction("autoLink"))
            {
                return;
            }
            Dictionary<string, string> external = _setFolder != null ? AutoLink.External(_setFiles, _path, AppSettings.SamePath) : new Dictionary<string, string>();
            if (Alert.Show(this, "Link sheet references?\n\n" + AutoLink.ConfirmBody(external.Count > 0), Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) != DialogResult.OK)
            {
                return;
            }
            Task<PageCallResult> work = PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.autoLink({ external: external }));", AutoLink.Args(external));
            if (!work.IsCompleted)
            {
                BusyDialog.Run(this, "Linking sheet references…", work);
            }
            PageCallResult result = await work;
            if (IsDisposed)
            {
                return;
            }
            if (!result.Ok)
            {
                Alert.Show(this, "Couldn't link\n\n" + result.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }
            AutoLinkResult linked = AutoLinkResult.Parse(result.Value);
            Alert.Show(this, AutoLink.DoneTitle(linked) + "\n\n" + AutoLink.DoneBody(linked), Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        /// <summary>The sheet a linked reference names, opened in its own window because being pointed at a sheet from one of its callouts is the same as asking for it. Asked of the window the link was clicked on: opening a sheet with the <see cref="MultiWindowContext"/> and then alerting over whichever window is topmost would have the notice land on the one that didn't do it.</summary>
        private Task OpenLinkedFileAsync(string file, int filePage = 0)
        {
            if (_path == null || IsDisposed)
            {
                return Task.CompletedTask;
            }
            string path = AutoLink.LinkedFile(_path, file);
            if (path == null || !File.Exists(path))
            {
                Alert.Show(this, "Sheet not found\n\n" + AutoLink.MissingBody(file), Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                return Task.CompletedTask;
            }
            // A reference to the very sheet this window has open.
            if (AppSettings.SamePath(path, _path))
            {
                if (filePage > 0)
                {
                    Call("goTo", filePage);
                }
                return Task.CompletedTask;
            }
            MainForm window = _context.OpenLinked(path, this);
            window?.ShowSheetOnceOpen(path, filePage);
            return Task.CompletedTask;
        }

        /// <summary>Shows the sheet at the page it names once it is open: a window with its own file goes and asks its drawing view for the page, and one that is still opening its own copy has it asked for once that copy is in.</summary>
        internal void ShowSheetOnceOpen(string path, int page)
        {
            if (page <= 0 || IsDisposed)
            {
                return;
            }
            if (_ready && _docId != null && _path != null && AppSettings.SamePath(path, _path))
            {
                Call("goTo", page);
                return;
            }
            _afterOpen = (path, () => Call("goTo", page));
        }

        // --- Scale regions ---

        private void OnViewport(ViewportRequest region)
        {
            if (IsDisposed || !region.Valid || !Allowed(Command.ScaleRegions) || !HasPageFunction("addViewport"))
            {
                return;
            }
            // The scale the viewport settles under: the last one the user chose here, else the preferences default.
            string defaultScale = _model.ScaleOrDefault(region.PageIndex, AppSettings.DefaultScaleValue);
            Scale scale = SetScaleForm.AskRegion(this, defaultScale, AppSettings.DefaultScaleValue, out bool calibrate);
            if (scale != null)
            {
                ExecAsync(ScaleRegions.Add(region, scale) + " 0");
            }
            else if (calibrate && Allowed(Command.Calibrate))
            {
                SelectTool("calibrate", false);
            }
        }

        private void RemoveScaleRegions()
        {
            if (_docId == null || !Allowed(Command.ScaleRegions) || !HasPageFunction("removeViewports"))
            {
                return;
            }
            ExecAsync(ScaleRegions.Remove(_pageIndex) + " 0");
        }

        // --- Form fields, forms, and their menu ---

        private ToolStripMenuItem BuildFormsMenu()
        {
            ToolStripMenuItem menu = new ToolStripMenuItem("F&orms");
            void Item(FormItem item, string text, Action action)
            {
                ToolStripMenuItem menuItem = new ToolStripMenuItem(text);
                menuItem.Click += (_, _) => action();
                menuItem.ToolTipText = FormMenu.Tooltip(item, Edition.IsPro, true, null);
                menu.DropDownItems.Add(menuItem);
                _formMenuItems[item] = menuItem;
            }
            Item(FormItem.Highlight, "&Highlight Fields", ToggleFormHighlight);
            _formMenuItems[FormItem.Highlight].Checked = AppSettings.FormHighlight;
            menu.DropDownItems.Add(new ToolStripSeparator());
            Item(FormItem.Clear, "&Clear Form…", ClearForm);
            Item(FormItem.Flatten, "&Flatten Form…", () => _ = FlattenFormAsync());
            menu.DropDownItems.Add(new ToolStripSeparator());
            Item(FormItem.Export, "&Export Form Data…", () => FormCommand(FormItem.Export));
            Item(FormItem.Import, "&Import Form Data…", () => FormCommand(FormItem.Import));
            menu.DropDown.ShowItemToolTips = true;
            return menu;
        }

        /// <summary>Registers an item that stands aside while a form field has the typing.</summary>
        private T FormAside<T>(T item, Command command) where T : ToolStripItem
        {
            _formAsideItems.Add((item, command));
            return item;
        }

        private void UpdateFormCommands()
        {
            bool ready = _ready && _docId != null;
            bool pro = Edition.IsPro;
            foreach ((FormItem item, ToolStripMenuItem menuItem) in _formMenuItems)
            {
                bool hasFunction = HasPageFunction(FormMenu.Function(item));
                menuItem.Enabled = FormMenu.Enabled(item, ready, pro, hasFunction, _form.Fields);
                menuItem.ToolTipText = FormMenu.Tooltip(item, pro, hasFunction, _form.Fields);
                if (item == FormItem.Highlight)
                {
                    // The checks follow the preference itself: a flip made from the drawing view's own box changes the preference, and a menu that kept its own copy of the flag would keep saying the old thing until the next toggle.
                    menuItem.Checked = AppSettings.FormHighlight;
                }
            }
            // An item that does the same thing as something the field has stands down while one has the text: a field's own copy and paste are what carries what's been typed between the boxes, and a field's own undo takes back one keystroke instead of whatever last changed the file.
            bool field = _form.FieldFocused || _formEditing;
            foreach ((ToolStripItem item, Command command) in _editionItems.Concat(_formAsideItems))
            {
                if (FormMenu.StandsAside(command, field))
                {
                    item.Enabled = false;
                }
            }
        }

        private void ToggleFormHighlight()
        {
            if (_docId == null)
            {
                return;
            }
            AppSettings.FormHighlight = !AppSettings.FormHighlight;
        }

        /// <summary>Keeps the page's own field highlight to what the preference says, for a window that has just shown a file - a field being opened reads this flag rather than anyone having toggled the page since launch.</summary>
        private void ApplyFormHighlight()
        {
            if (_formMenuItems.TryGetValue(FormItem.Highlight, out ToolStripMenuItem highlight))
            {
                highlight.Checked = AppSettings.FormHighlight;
            }
            if (HasPageFunction(FormMenu.Function(FormItem.Highlight)))
            {
                Call(FormMenu.Function(FormItem.Highlight), AppSettings.FormHighlight);
            }
        }

        /// <summary>Whether a fill command can answer for a form: an open window, a drawing view that can do it, a document that has one, something to give or leave off.</summary>
        private bool CanFillForm(FormItem item)
        {
            // The box writes back to the drawing view's own document, so a window that has closed, a face that doesn't have the function, a file with no fields, and Free all turn the box away.
            return _docId != null && HasPageFunction(FormMenu.Function(item)) && _form.HasForm && RequirePro();
        }

        /// <summary>Leaves every field empty or off.</summary>
        private void ClearForm()
        {
            // Undoable onto the file's last save: the document toolbar's Revert is the way back to what the form had, which is what the button answers to.
            if (!CanFillForm(FormItem.Clear))
            {
                return;
            }
            DialogResult answer = Alert.Show(this, "Clear every field of this form?\n\nText fields are emptied, check boxes and choices turned off. Read-only fields keep their values. Save to keep the cleared form; until then Revert brings the values back.", Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
            if (answer != DialogResult.OK)
            {
                return;
            }
            Call(FormMenu.Function(FormItem.Clear));
        }

        private async Task FlattenFormAsync()
        {
            // The one fill command that burns something in instead of leaving it editable, which is why this one carries a confirmation.
            if (!CanFillForm(FormItem.Flatten))
            {
                return;
            }
            DialogResult answer = Alert.Show(this, "Flatten the form?\n\n" + FormText.FlattenBody(_form.Fields), Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
            if (answer != DialogResult.OK)
            {
                return;
            }
            PageCallResult result = await PageAsync("return await window.allelin.flattenForm();", FormScripts.NoArgs());
            if (IsDisposed || result.Ok)
            {
                return;
            }
            Alert.Show(this, "The form couldn't be flattened\n\n" + result.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }
    }
}
