/*
 * Keeps the main window's status bar in step with the open drawing and fits its items to the
 * available width, and also handles stencil and sync events. UpdateStatusBar rebuilds each crumb's
 * text from document, edition and zoom state, then calls BandLayout. BandLayout measures the
 * items, converts them to 96-DPI units and asks BandRules.Fit for a plan. It applies the plan's
 * visibilities and sheet-text widths, and ShortenOverlappingText trims the sheet text further if
 * items still overlap. The stencil methods pass recent and saved stencils to the web view by
 * script. The sync handlers record status, show each once-per-window notice only once, and save
 * link state 1.5 seconds after the last persist message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

namespace Allelin
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// A drawing counts as open only when it has a document id and at least one sheet. The
        /// sheet crumb has three cases: open; an id but no sheets yet (either "Opening…" or the
        /// open error); and no id at all. Every path ends in BandLayout, so any text change here is
        /// fitted to the bar again.
        /// </summary>
        private void UpdateStatusBar()
        {
            var inv = CultureInfo.CurrentCulture;
            bool open = _docId != null && SheetCount > 0;
            // For example, _pageIndex 0 with SheetCount 12 gives "Sheet 1 of 12", in the current
            // culture.
            _sheetStatus.Text = open
                ? string.Format(inv, "Sheet {0} of {1}", _pageIndex + 1, SheetCount)
                : _docId != null ? (_openError != null ? "Couldn't open this drawing" : "Opening…")
                                 : (_cloudNote.Length > 0 ? _cloudNote : "No drawing open");
            _labelStatus.Text = open
                ? SheetIndexText.StatusLabel(_pageLabel, (_pageIndex + 1).ToString(inv), _model.TitleFor(_pageIndex))
                : "";
            _labelStatus.Visible = _labelStatus.Text.Length > 0;
            // CompareStatus and OrthoBand are joined without a separator, and each other non-empty
            // note gets a " · " prefix. If the first two are empty, the string starts with a
            // separator, which the next line removes.
            var fixes = open ? CompareStatus + OrthoBand
                                 + (_fillNote.Length > 0 ? " · " + _fillNote : "")
                                 + (TextStyleBand.Length > 0 ? " · " + TextStyleBand : "")
                                 + (_rasterizeNote.Length > 0 ? " · " + _rasterizeNote : "")
                                 + (_editTextNote.Length > 0 ? " · " + _editTextNote : "")
                                 + (_compactNote.Length > 0 ? " · " + _compactNote : "")
                                 + (_toolDefaultsNote.Length > 0 ? " · " + _toolDefaultsNote : "")
                                 + (_cloudNote.Length > 0 ? " · " + _cloudNote : "")
                             : "";
            // Only one leading separator is removed. For example, empty CompareStatus and
            // OrthoBand with _fillNote "Fill on" give " · Fill on", which is shown as "Fill on".
            _compareStatus.Text = fixes.StartsWith(" · ", StringComparison.Ordinal) ? fixes.Substring(3) : fixes;
            _compareStatus.Visible = _compareStatus.Text.Length > 0;
            UpdateFormStatus(open);
            _trialButton.Visible = Edition.InTrial;
            _trialButton.Text = Edition.Trial.Label;
            _trialButton.AccessibleName = _trialButton.Text.Length > 0 ? _trialButton.Text : "Free trial";
            // A sheet on the default scale shows the scale crumb only in the Pro edition, and then
            // it reads "No scale" rather than the scale's label.
            var defaULT = open && _model.UsesDefaultScale(_pageIndex);
            _scaleStatus.Visible = open && (!defaULT || Edition.IsPro);
            _scaleStatus.Text = defaULT ? "No scale" : _model.ScaleFor(_pageIndex).Label;
            _scaleStatus.AccessibleName = "Sheet scale, " + _scaleStatus.Text;
            // Before the view has reported its zoom the label holds the native size rather than
            // "Fit", because a fresh open fits after the first render and showing Fit for that moment
            // only to replace it reads as the app changing its mind.
            _zoomDropDown.Text = _zoom > 0 ? ZoomText : "100%";
            _zoomDropDown.AccessibleName = "Zoom, " + _zoomDropDown.Text;
            _selectionStatus.Text = BandRightOrHint();
            _selectionStatus.Visible = _selectionStatus.Text.Length > 0;
            UpdateSyncStatus();
            UpdatePresence();
            BandLayout();
        }
        /// <summary>
        /// Sets the separator dots once the crumbs' visibility is settled. A left-hand dot shows
        /// only when the sheet text is non-empty and its own crumb is visible. BandLayout calls
        /// this last, after the plan may have hidden crumbs.
        /// </summary>
        private void TidyBandDots()
        {
            bool open = !string.IsNullOrEmpty(_sheetStatus.Text);
            _labelDot.Visible = open && _labelStatus.Visible;
            _scaleDot.Visible = open && _scaleStatus.Visible;
            _formDot.Visible = open && _formStatus.Visible;
            _compareDot.Visible = open && _compareStatus.Visible;
            // A dot before an absent crumb dangles or opens a strip with a lead band, and once the
            // right-hand text has gone there is nothing for the surviving dot to introduce.
            _selectionDot.Visible = (_syncStatusLabel.Visible || _trialButton.Visible) && _selectionStatus.Visible;
        }
        private static int BandWidth(ToolStripItem i) { return ItemWidth(i); }
        /// <summary>
        /// Returns the width of items the plan cannot hide, in device pixels: the padding, the
        /// shortcuts button, the trial button, visible dots and any visible split buttons. It is
        /// zero when no cells are registered, the same case in which BandLayout returns early.
        /// </summary>
        private int BandFixedWidth()
        {
            if (_bandCells.Count == 0) return 0;
            int w = _statusBar.Padding.Horizontal + BandWidth(_shortcutsBandButton);
            if (_trialButton.Visible) w += BandWidth(_trialButton);
            foreach (var d in new[] { _labelDot, _scaleDot, _formDot, _compareDot })
                if (d.Visible) w += BandWidth(d);
            foreach (var it in new ToolStripItem[] { _splitSyncButton, _splitSheetsButton, _splitOffsetButton })
                if (it != null && it.Visible) w += BandWidth(it);
            return w;
        }
        /// <summary>
        /// For compact=true, cells listed in CompactHides are left out. For compact=false, those
        /// cells are counted even if they are not Available. Every other cell counts only while
        /// Available. Fit gets both totals, so it can compare the full group with the compact one.
        /// </summary>
        private int BandGroupWidth(bool compact)
        {
            int w = 0;
            foreach (var key in BandRules.GroupCells)
            {
                ToolStripItem it;
                if (_bandCells.TryGetValue(key, out it) && (BandRules.CompactHides.Contains(key) ? !compact : it.Available))
                    w += BandWidth(it);
            }
            return w;
        }
        private ToolStripItem[] SheetTextItems
        {
            get { return new ToolStripItem[] { _sheetStatus, _labelStatus, _scaleStatus, _formStatus, _compareStatus }; }
        }
        /// <summary>
        /// _bandLaying keeps a nested call from running while a layout pass is under way. The
        /// method also does nothing once the form is disposed, when no cells are registered, or
        /// when the bar has no width.
        /// </summary>
        private void BandLayout()
        {
            if (_bandLaying || IsDisposed || _bandCells.Count == 0 || _statusBar.ClientSize.Width <= 0) return;
            _bandLaying = true;
            _statusBar.SuspendLayout();
            try
            {
                // Widths are passed to Fit in 96-DPI units. For example, at 144 DPI the scale is
                // 1.5, so a 1200 px bar is passed as 800.
                double dpiScale = _statusBar.DeviceDpi / 96.0;
                bool hasSync = !string.IsNullOrEmpty(_syncStatusLabel.Text);
                bool hasSelection = !string.IsNullOrEmpty(_selectionStatus.Text);
                double presenceW = _presenceAvatars.HasPeople ? BandWidth(_presenceAvatars) : 0;
                // The selection dot is counted only when selection text is present together with
                // sync text or the trial button. This is the same rule TidyBandDots uses to show
                // that dot.
                double rightW = (hasSync ? BandWidth(_syncStatusLabel) : 0)
                    + (hasSelection ? BandWidth(_selectionStatus) : 0)
                    + ((hasSync || _trialButton.Visible) && hasSelection ? BandWidth(_selectionDot) : 0);
                ToolStripItem[] sheetItems = SheetTextItems;
                double[] sheetWidths = sheetItems.Select(i => (double)BandWidth(i)).ToArray();
                var plan = BandRules.Fit(new BandRules.Inputs(
                    _statusBar.ClientSize.Width / dpiScale,
                    BandFixedWidth() / dpiScale,
                    presenceW / dpiScale,
                    rightW / dpiScale,
                    sheetWidths.Sum() / dpiScale,
                    BandGroupWidth(false) / dpiScale,
                    BandGroupWidth(true) / dpiScale));
                // Visible is written only when it differs from the plan. The sync label follows
                // plan.Selection, so the sync and selection texts give way together.
                if (_presenceAvatars.HasPeople && _presenceAvatars.Visible != plan.Presence) _presenceAvatars.Visible = plan.Presence;
                if (hasSync && _syncStatusLabel.Visible != plan.Selection) _syncStatusLabel.Visible = plan.Selection;
                if (hasSelection && _selectionStatus.Visible != plan.Selection) _selectionStatus.Visible = plan.Selection;
                // plan.SheetText is turned back into device pixels and shared among the sheet
                // crumbs. A crumb whose share is within half a pixel of its measured width keeps
                // AutoSize. Any other crumb gets a fixed width, which is its share minus its
                // horizontal margin and never less than 1.
                var text = BandRules.ShareSheetText(sheetWidths, plan.SheetText * dpiScale);
                for (int i = 0; i < sheetItems.Length; i++)
                {
                    if (!sheetItems[i].Visible) continue;
                    // The natural width keeps the health dot's colour meaning and lets the
                    // reported uncertainty stay inside the text instead of being cut off.
                    if (text[i] >= sheetWidths[i] - 0.5)
                    { if (!sheetItems[i].AutoSize) sheetItems[i].AutoSize = true; }
                    else
                    {
                        sheetItems[i].AutoSize = false;
                        sheetItems[i].Width = Math.Max(1, (int)Math.Floor(text[i]) - sheetItems[i].Margin.Horizontal);
                    }
                }
                // The zoom step buttons are hidden in the compact plan. The assignment runs only
                // when their current visibility disagrees with the plan.
                if (_zoomOutButton.Visible == plan.Compact) _zoomOutButton.Visible = _zoomInButton.Visible = !plan.Compact;
                // Logs only when the compact state flips and the debug environment variable is
                // set, so a steady layout writes nothing.
                if (plan.Compact != _bandPlan.Compact && Environment.GetEnvironmentVariable("ALLELIN_LAYOUT_DEBUG") != null)
                    Console.Error.WriteLine("[band] right-hand group " + (plan.Compact ? "compact (zoom level and Fit only)" : "full")
                                            + " at " + _statusBar.Width + " px");
                _bandPlan = plan;
                TidyBandDots();
            }
            finally
            {
                // Because this runs in finally, an exception cannot leave the bar's layout
                // suspended or _bandLaying stuck true, which would make every later BandLayout
                // return at once.
                _statusBar.ResumeLayout(true);
                _bandLaying = false;
            }
            // This runs after ResumeLayout because it reads item Bounds, which are only current
            // once layout has been performed.
            ShortenOverlappingText();
        }
        /// <summary>
        /// Sorts the visible items that have text by their left edge and finds the largest amount
        /// by which one item runs into the next. For example, if one item ends at 410 and the next
        /// starts at 400, the overlap is 10, and the sheet crumbs' total width is shared out 10
        /// pixels smaller. Crumbs are only ever narrowed here, never widened.
        /// </summary>
        private void ShortenOverlappingText()
        {
            var shown = _statusBar.Items.Cast<ToolStripItem>()
                .Where(i => i.Visible && !string.IsNullOrEmpty(i.Text)).OrderBy(i => i.Bounds.Left).ToList();
            int overlap = 0;
            for (int i = 1; i < shown.Count; i++)
                overlap = Math.Max(overlap, shown[i - 1].Bounds.Right - shown[i].Bounds.Left);
            if (overlap <= 0) return;
            var sheetItems = SheetTextItems;
            var widths = sheetItems.Select(i => (double)i.Width).ToArray();
            var text = BandRules.ShareSheetText(widths, Math.Max(0, widths.Sum() - overlap));
            _statusBar.SuspendLayout();
            for (int i = 0; i < sheetItems.Length; i++)
            {
                if (!sheetItems[i].Visible || text[i] >= widths[i] - 0.5) continue;
                sheetItems[i].AutoSize = false;
                sheetItems[i].Width = Math.Max(1, (int)Math.Floor(text[i]) - sheetItems[i].Margin.Horizontal);
            }
            _statusBar.ResumeLayout(true);
        }
        /// <summary>
        /// Gives a one-line text summary of the bar's geometry and plan. "gave way" means text
        /// exists but the plan hid it, and "none" means there was nothing to show. Each well is
        /// written as x+width with its height.
        /// </summary>
        internal string BandDescription
        {
            get
            {
                var wells = _statusBar.WellRects().Select(r => $"{(int)r.X}+{(int)r.Width} h{(int)r.Height}");
                string right = string.IsNullOrEmpty(_selectionStatus.Text) && string.IsNullOrEmpty(_syncStatusLabel.Text)
                    ? "none" : (_selectionStatus.Visible || _syncStatusLabel.Visible ? "shown" : "gave way");
                string presence = !_presenceAvatars.HasPeople ? "none" : (_presenceAvatars.Visible ? "shown" : "gave way");
                return $"height {_statusBar.Height} width {_statusBar.Width} group {(_bandPlan.Compact ? "compact" : "full")} wells [{string.Join(", ", wells)}] "
                       + $"sheet text {(int)_bandPlan.SheetText} selection text {right} presence {presence}";
            }
        }
        /// <summary>
        /// Holding Shift fits to the page width instead of the whole page. Nothing happens until
        /// the view is ready.
        /// </summary>
        private void BandFit()
        {
            if (!_ready) return;
            Call((ModifierKeys & Keys.Shift) != 0 ? "fitWidth" : "fit");
        }
        /// <summary>
        /// Opens the fit menu only for a right click when the view is ready. Because of that guard,
        /// the loop always enables every item.
        /// </summary>
        private void OnBandFitMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || !_ready) return;
            foreach (ToolStripItem item in _bandFitMenu.Items) item.Enabled = _ready;
            _bandFitMenu.Show(Cursor.Position);
        }
        /// <summary>
        /// _zoom is divided by ActualSize before formatting, so the label is relative to the native
        /// size.
        /// </summary>
        private string ZoomText { get { return Look.ZoomText(_zoom / ActualSize); } }
        /// <summary>
        /// Non-positive reports are ignored, so once _zoom is set it stays positive.
        /// UpdateStatusBar relies on this: until the first report it shows "100%".
        /// </summary>
        private void OnView(double zoom)
        {
            if (zoom <= 0) return;
            _zoom = zoom;
            UpdateStatusBar();
        }
        internal string StencilName { get { return _stencilName; } }
        internal byte[] StencilThumb { get { return _stencilThumb; } }
        /// <summary>
        /// Saves the recent list to settings, keeps the chosen name and thumbnail bytes, and
        /// mirrors them to the options panel and the tool palette. A null message is ignored.
        /// </summary>
        private void OnStencilMessage(Stencils.Chosen chosen)
        {
            if (chosen == null || IsDisposed) return;
            AppSettings.SetRecentStencils(chosen.Recent);
            _stencilName = chosen.Name;
            _stencilThumb = Stencils.ThumbBytes(chosen.Thumb);
            _optionsPanel.SetStencil(_stencilName, _stencilThumb);
            ToolPalette.Mirror(this);
        }
        /// <summary>
        /// The timer is created on the first call and is disposed with the form. Every call
        /// restarts it, so the note lasts NoteTime after the most recent call, and then it is
        /// cleared and the bar is refreshed.
        /// </summary>
        private void ShowStencilNote(string text)
        {
            if (IsDisposed || string.IsNullOrWhiteSpace(text)) return;
            _stencilNote = text;
            if (_stencilNoteTimer == null)
            {
                _stencilNoteTimer = new Timer { Interval = (int)Stencils.NoteTime.TotalMilliseconds };
                _stencilNoteTimer.Tick += (_, _) =>
                {
                    _stencilNoteTimer?.Stop();
                    _stencilNote = null;
                    if (!IsDisposed) UpdateStatusBar();
                };
                Disposed += (_, _) => _stencilNoteTimer?.Dispose();
            }
            _stencilNoteTimer.Stop();
            _stencilNoteTimer.Start();
            UpdateStatusBar();
        }
        /// <summary>
        /// Clearing _stencilMineSent defeats the unchanged check in PushStencilsMine, so the My
        /// Stencils rows are sent again along with the recent list.
        /// </summary>
        private void PushStencils()
        {
            if (!_ready) return;
            ExecAsync(Stencils.SetRecentScript(AppSettings.RecentStencils));
            _stencilMineSent = "";
            PushStencilsMine();
        }
        // Pushes the My Stencils rows. Sent only when what the function would receive has changed.
        private void PushStencilsMine()
        {
            if (!_ready || IsDisposed) return;
            string json = Stencils.MineJson(AppSettings.ToolChestEntries);
            // Compares the exact JSON string, so a list that re-serialises identically is not sent
            // again.
            if (json == _stencilMineSent) return;
            _stencilMineSent = json;
            ExecAsync(Stencils.SetMineScript(json));
        }
        /// <summary>
        /// Beeps when the view is not ready, no document is open, or the edition does not allow the
        /// stencil tool. The script checks that the stencils object exists before calling it, and
        /// it evaluates to 0.
        /// </summary>
        internal void ShowStencilPicker()
        {
            if (!_ready || _docId == null || !EditionRules.ToolAllowed("stencil", Edition.IsPro)) { System.Media.SystemSounds.Beep.Play(); return; }
            if (_tool != "stencil") SelectTool("stencil", false);
            ExecAsync("if (window.allelin && window.allelin.stencils) window.allelin.stencils.showPicker(); 0");
            if (!_webView.IsDisposed) _webView.Focus();
        }
        private void AddStencilItems(ToolStripMenuItem tools)
        {
            tools.DropDownItems.Add(Gate(Doc(Item("Choose Ste&ncil…", Keys.None, (_, _) => ShowStencilPicker())),
                Command.ToolChest));
        }
        /// <summary>
        /// The new row goes directly after the Place PDF row when that row exists, otherwise at the
        /// end. If that row exists but is not in this menu, IndexOf gives -1, so the new row goes
        /// first.
        /// </summary>
        private void AddSaveStencilItem(ToolStripMenuItem markups)
        {
            _saveStencilMenuItem = Gate(Sel(Item("Save Selection as Stenci&l…", Keys.None, (_, _) => SaveSelectionAsStencilAsync())),
                Command.ToolChest);
            int i = _placePdfMenuItem != null ? markups.DropDownItems.IndexOf(_placePdfMenuItem) + 1
                                              : markups.DropDownItems.Count;
            markups.DropDownItems.Insert(Math.Max(0, i), _saveStencilMenuItem);
        }
        // Stencil is Pro and Tool Chest is a Pro command already, so the Pro clause in
        // AllowedCommands enforces this; the check here keeps the gesture from offering a
        // menu row the gate would then disable.
        private void AddSaveStencilContextItem(ContextMenuStrip menu, ContextRequest request)
        {
            if (!Edition.IsPro || request.Ids.Count == 0) return;
            var item = new ToolStripMenuItem("Save Selection as Stenci&l…", null,
                (_, _) => SaveSelectionAsStencilAsync());
            item.Enabled = _ready;
            menu.Items.Add(item);
        }
        /// <summary>
        /// Beeps when there is no selection or the Tool Chest command is not allowed. The suggested
        /// name comes from the first selected markup's subject. A null name means the dialog was
        /// cancelled, and a blank name becomes "Stencil". The form is checked again after the
        /// await, because it may have closed in the meantime. Either a failure message or a missing
        /// result shows an alert; only a parsed result is added to the Tool Chest.
        /// </summary>
        private async Task SaveSelectionAsStencilAsync()
        {
            if (!_ready || _selection.Count == 0 || !Allowed(Command.ToolChest))
            { System.Media.SystemSounds.Beep.Play(); return; }
            var first = _model.Find(_selection[0]);
            string subject = first == null ? "" : Markup.Text(first, "subject");
            string name = InputDialog.Ask(this, "Save as Stencil",
                "Name. Saved to My Stencils in the Tool Chest. Its real size comes from the sheet's scale.",
                Stencils.DefaultNameFor(subject), false);
            if (name == null || IsDisposed) return;
            if (string.IsNullOrWhiteSpace(name)) name = "Stencil";
            string reply = Js.DecodeString(await ExecAsync(Stencils.FromSelectionExpression(name)));
            if (IsDisposed) return;
            var (failure, saved) = Stencils.ParseSaved(reply, name);
            if (failure != null || saved == null)
            { Alert.Show(this, failure ?? "That selection can't be made into a stencil.", Edition.DisplayName); return; }
            AppSettings.AddToolChestEntry(saved);
            ShowStencilNote(Stencils.Saved(name.Trim()));
        }
        private void BuildStencilRows()
        {
            // Read-only: a stencil's real size comes from the sheet it is stamped on, so there is
            // no stamp-level scale to ask for. A row with nothing to edit invited edits that
            // cannot mean anything.
            AddRow("Real size:", _stencilSizeLabel);
        }
        /// <summary>
        /// The row is hidden when RealSize returns an empty string, although its text is still
        /// updated.
        /// </summary>
        private void ShowStencilRows(System.Text.Json.Nodes.JsonObject single)
        {
            string size = Stencils.RealSize(single);
            ShowRow(_stencilSizeLabel, size.Length > 0);
            _stencilSizeLabel.Text = size;
        }
        /// <summary>
        /// Enablement is not fixed here. UpdateSyncCommands recomputes it each time the menu opens,
        /// and item tooltips are turned on so a blocked command can explain itself.
        /// </summary>
        private ToolStripMenuItem BuildSyncMenu()
        {
            var menu = new ToolStripMenuItem("&Sync");
            _syncJoinItem = Item("&Join Server…", Keys.None, async (_, _) => await JoinServerAsync());
            _syncConnectItem = Item("&Connect Document to Project…", Keys.None, async (_, _) => await ConnectDocumentAsync());
            _syncUpdateItem = Item("&Update Sheets from Project", Keys.None, async (_, _) => await UpdateSheetsFromProjectAsync());
            _syncDisconnectItem = Item("&Disconnect Document", Keys.None, (_, _) => SyncDisconnect());
            _syncForgetItem = Item("&Forget This Computer's Servers", Keys.None, (_, _) => ForgetSyncServers());
            menu.DropDownItems.AddRange(new ToolStripItem[]
            {
                _syncJoinItem, _syncConnectItem, _syncUpdateItem, _syncDisconnectItem,
                new ToolStripSeparator(),
                _syncForgetItem
            });
            menu.DropDown.ShowItemToolTips = true;
            menu.DropDownOpening += (_, _) => UpdateSyncCommands();
            return menu;
        }
        /// <summary>
        /// An item is enabled only when both the current state and the edition permit it. The
        /// tooltip is set only when the edition blocks the command. Update needs a link, a ready
        /// view, no running batch and the page's slipSheet function.
        /// </summary>
        private void UpdateSyncCommands()
        {
            void Set(ToolStripMenuItem item, Command command, bool can)
            {
                bool allowed = EditionRules.Allowed(command, Edition.IsPro);
                item.Enabled = can && allowed;
                item.ToolTipText = allowed ? "" :
                    "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings.";
            }
            Set(_syncJoinItem, Command.SyncJoin, _ready);
            Set(_syncConnectItem, Command.SyncConnect, _ready && _docId != null && _path != null);
            Set(_syncUpdateItem, Command.SyncUpdate, _syncLink != null && _ready && _batch == null && HasPageFunction("slipSheet"));
            Set(_syncDisconnectItem, Command.SyncDisconnect, _syncLink != null);
            Set(_syncForgetItem, Command.SyncForget, AppSettings.SyncServerList.Count > 0);
        }
        /// <summary>
        /// The first status report hooks FormClosed once, so the sync session is ended when the
        /// window closes.
        /// </summary>
        private void OnSyncStatus(SyncStatus status)
        {
            if (!_syncSessionHooked)
            {
                _syncSessionHooked = true;
                FormClosed += (_, _) => _syncSession.End();
            }
            _syncSession.Status(status, _syncLink?.Server);
            _syncStatus = status;
            UpdateStatusBar();
        }
        /// <summary>
        /// The notice is counted before the null check. The once-per-window rule works because
        /// HashSet.Add returns false for a code already shown. The alert is queued onto the form's
        /// message loop, and it is skipped if the form has been disposed by then.
        /// </summary>
        private void OnSyncNotice(SyncNotice notice)
        {
            SyncSessionStats.Notice(notice);
            if (notice == null || (notice.OncePerWindow && !_syncNoticesShown.Add(notice.Code))) return;
            BeginInvoke(new Action(() =>
            {
                if (IsDisposed) return;
                Alert.Show(this, notice.Message, notice.Title);
            }));
        }
        /// <summary>
        /// The session always records the message. The link and the queue files are updated only
        /// when there is a link and a saved path, and file errors when applying inserts are
        /// swallowed. Each message restarts the 1500 ms timer, so one save follows a burst of
        /// messages, and FormClosing flushes any save still pending.
        /// </summary>
        private void OnSyncPersist(System.Text.Json.JsonElement m)
        {
            _syncSession.Persist(m);
            var link = _syncLink;
            if (link == null || _path == null) return;
            SyncMessages.ApplyPersist(link, m);
            if (m.ValueKind == System.Text.Json.JsonValueKind.Object
                && m.TryGetProperty("inserts", out _)) try { SyncQueueFiles.Apply(_path, link, m); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            _syncPersistDirty = true;
            if (_syncPersistTimer == null)
            {
                _syncPersistTimer = new Timer { Interval = 1500 };
                _syncPersistTimer.Tick += (_, _) => FlushSyncPersist();
                FormClosing += (_, _) => FlushSyncPersist();
                Disposed += (_, _) => _syncPersistTimer?.Dispose();
            }
            _syncPersistTimer.Stop();
            _syncPersistTimer.Start();
        }
        /// <summary>
        /// The dirty flag is cleared before saving, so a save that fails with an I/O or access
        /// error is not retried until another persist message arrives.
        /// </summary>
        private void FlushSyncPersist()
        {
            _syncPersistTimer?.Stop();
            if (!_syncPersistDirty) return;
            _syncPersistDirty = false;
            var link = _syncLink;
            if (link == null || _path == null) return;
            try { link.Save(_path); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Discards any pending save without writing it.
        /// </summary>
        private void DropSyncPersist() { _syncPersistTimer?.Stop(); _syncPersistDirty = false; }
        /// <summary>
        /// The prompt body is built now, from the link as it is when the version arrives. The
        /// question is queued onto the message loop, and sheets are updated only if the user picks
        /// "Update Sheets".
        /// </summary>
        private void OnSyncVersion(SyncVersion version)
        {
            string body = SyncText.VersionBody(version, _syncLink);
            BeginInvoke(new Action(async () =>
            {
                if (IsDisposed) return;
                if (AskSync("A new issue of this sheet was uploaded", body, "Update Sheets", "Later"))
                    await UpdateSheetsFromProjectAsync();
            }));
        }
    }
}
