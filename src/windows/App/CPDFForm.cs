/*
 * Handles keyboard movement between the window's panes, with focus rings and a timed accent border
 * on the drawing, and keyboard commands on the markup list such as reveal, delete and group
 * stepping. It also has a self-test run that reports accessibility and keyboard results, then ends
 * the process. Autosave PUTs from the embedded web page are answered here, and the store is
 * written on a worker thread. A write in flight notes the save and discard counters when it
 * starts, and it removes what it wrote if either counter changed before it finished. On close, the
 * form waits briefly for the last write before discarding the autosave.
 */
using Microsoft.Web.WebView2.Core;

namespace Allelin;

sealed partial class MainForm
{
    void CyclePane(bool forward)
    {
        // While the shortcuts overlay is open for this form, pane cycling does nothing.
        if (ShortcutsOverlay.For(this) != null) return;
        var panes = FocusPanes();
        // At is -1 when focus is in no known pane; PaneCycle.Next picks the step from there and
        // returns a negative index when there is nowhere to go.
        var at = CurrentPane() is { } now ? panes.FindIndex(p => p.Pane == now) : -1;
        var to = PaneCycle.Next(panes.Count, at, forward);
        if (to < 0) return;
        var (pane, control) = panes[to];
        // Set before focus moves so UpdateFocusRings shows a ring; while it is false, every ring
        // is cleared.
        _keyboardNav = true;
        var form = control.FindForm();
        // The control's form is activated first when it is not the active one, so the focus change
        // lands in a window that has input.
        if (form != null && !ReferenceEquals(Form.ActiveForm, form)) form.Activate();
        // The web view is given Focus(); every other control goes through Select().
        if (control is Microsoft.Web.WebView2.WinForms.WebView2) control.Focus();
        else control.Select();
        UpdateFocusRings();
        // The drawing has no caption to ring, so it gets a short-lived accent border instead.
        if (pane == FocusPane.Drawing) FlashDrawingRing();
    }

    void QueueFocusRings()
    {
        // BeginInvoke needs a window handle, so nothing is queued before one exists; the flag
        // keeps at most one update pending.
        if (_ringsQueued || IsDisposed || !IsHandleCreated) return;
        _ringsQueued = true;
        // The flag is cleared inside the callback, so a request made while the update runs queues
        // another one.
        BeginInvoke(new Action(() => { _ringsQueued = false; if (!IsDisposed) UpdateFocusRings(); }));
    }

    void UpdateFocusRings()
    {
        // Null unless navigation came from the keyboard, which turns every ring off.
        var current = _keyboardNav ? CurrentPane() : null;
        // Skipped when the sidebar caption is not a CaptionLabel.
        if (_sidebarCaption is CaptionLabel side) side.FocusRing = current == FocusPane.Sidebar;
        _listCaption.FocusRing = current == FocusPane.List;
        _layersCaption.FocusRing = current == FocusPane.Layers;
        // The inspector title is repainted only when its ring state actually flips.
        if (_inspectorRing != (current == FocusPane.Properties))
        {
            _inspectorRing = current == FocusPane.Properties;
            _inspectorTitle.Invalidate();
        }
        // Moving to any other pane takes the drawing border down early.
        if (current != FocusPane.Drawing) ClearDrawingRing();
    }

    static Rectangle TextBounds(Label label)
    {
        // Width is clipped to the client width minus horizontal padding; for example, text 120
        // wide in a client 100 wide with 4 on each side gives 92.
        var text = System.Windows.Forms.TextRenderer.MeasureText(label.Text, label.Font);
        return new Rectangle(label.Padding.Left, label.Padding.Top,
            Math.Min(text.Width, label.ClientSize.Width - label.Padding.Horizontal), text.Height);
    }

    void FlashDrawingRing()
    {
        // Clearing first keeps repeated flashes from stacking strips.
        ClearDrawingRing();
        if (_webView.Parent is not Control parent) return;
        // Each edge strip is 2 logical pixels, scaled to the current DPI.
        var w = LogicalToDeviceUnits(2);
        var b = _webView.Bounds;
        // The anchors keep each strip on its edge of the web view if the parent resizes while it
        // shows.
        foreach (var (rect, anchor) in new[]
        {
            (new Rectangle(b.X, b.Y, b.Width, w), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right),
            (new Rectangle(b.X, b.Bottom - w, b.Width, w), AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right),
            (new Rectangle(b.X, b.Y, w, b.Height), AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left),
            (new Rectangle(b.Right - w, b.Y, w, b.Height), AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right),
        })
        {
            // The strips are disabled, out of the tab order and given no accessible role, so they
            // take no input or focus.
            var ring = new Panel { Bounds = rect, Anchor = anchor, BackColor = Chrome.Accent,
                Enabled = false, TabStop = false, AccessibleRole = AccessibleRole.None };
            parent.Controls.Add(ring);
            ring.BringToFront();
            _drawingRing.Add(ring);
        }
        // One timer is created on first use and reused for every later flash.
        if (_drawingRingTimer == null)
        {
            _drawingRingTimer = new System.Windows.Forms.Timer();
            _drawingRingTimer.Tick += (_, _) => ClearDrawingRing();
        }
        // That is 1100 ms with reduced motion and 1320 ms otherwise.
        _drawingRingTimer.Interval = 1100 + (Chrome.ReduceMotion ? 0 : 220);
        _drawingRingTimer.Start();
    }

    void ClearDrawingRing()
    {
        // Stopping the timer first means a pending tick cannot clear a later flash early.
        _drawingRingTimer?.Stop();
        foreach (var ring in _drawingRing)
        {
            ring.Parent?.Controls.Remove(ring);
            ring.Dispose();
        }
        _drawingRing.Clear();
    }
    void RevealListSelection()
    {
        if (RevealOtherFileSelection()) return;
        // With no selected rows it beeps rather than focusing the list.
        if (SelectedListIds().Count == 0) { System.Media.SystemSounds.Beep.Play(); return; }
        ShowSelectedRows();
        _markupList.Focus();
    }

    void DeleteListSelection() => DeleteMarkupIds(SelectedListIds(), SelectionIsOpenFileOnly());

    void DeleteMarkupIds(List<string> ids, bool openFileOnly)
    {
        // Beeps on no ids, before the page is ready, or when the selection reaches beyond the open
        // file.
        if (ids.Count == 0 || !_ready || !openFileOnly)
        {
            System.Media.SystemSounds.Beep.Play();
            return;
        }
        // A gated delete shows the upgrade prompt instead of acting.
        if (!Allowed(Command.Delete))
        {
            UpgradePrompt.Show(this, "gated_command", "edit.delete");
            return;
        }
        // A single markup is deleted without asking; several ask first, with Delete as the default
        // button.
        if (ids.Count > 1)
        {
            var deleteButton = new TaskDialogButton("Delete", true, true);
            var confirm = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = $"Delete {ids.Count} markups?",
                Text = "Edit ▸ Undo (Ctrl+Z) brings them back.",
                Buttons = { deleteButton, TaskDialogButton.Cancel },
                DefaultButton = deleteButton,
                Icon = TaskDialogIcon.Warning,
            };
            if (Alert.ShowDialog(this, confirm) != deleteButton) return;
        }
        // The ids go to the page as a JSON array of strings, are selected there, and the selection
        // is then deleted.
        var script = Js.Statement("select", new System.Text.Json.Nodes.JsonArray(System.Linq.Enumerable.ToArray(
                        System.Linq.Enumerable.Select(ids, id => (System.Text.Json.Nodes.JsonNode)id)))) +
                    Js.Statement("deleteSelection") + " 0";
        ExecAsync(script);
    }

    void StepListGroup(int step)
    {
        // One entry per list item: the group number for a header, null for a markup row.
        var rows = _list.Items.Select(i => i.IsHeader ? i.Group : (int?)null).ToList();
        int row;
        if (!_list.Grouped || _list.Groups.Count == 0)
        {
            // In an ungrouped list, ListKeys.EdgeRow picks the target row from the step.
            row = ListKeys.EdgeRow(rows, step);
        }
        else
        {
            // The cursor is the lowest selected index, or -1 with nothing selected.
            var cursor = _markupList.SelectedIndices.Count > 0 ? _markupList.SelectedIndices.Cast<int>().Min() : -1;
            var group = ListKeys.GroupStepTarget(rows, cursor, _list.Groups.Count, step);
            if (group < 0) { System.Media.SystemSounds.Beep.Play(); return; }
            // A closed target group is opened and the list refilled so its rows exist before the
            // search below.
            if (!_list.IsOpen(group)) { _list.Open(group); FillList(); }

            var first = -1;
            for (var i = 0; i < _list.Items.Count && first < 0; i++)
                if (_list.Items[i].IsHeader && _list.Items[i].Group == group) first = i;
            // The target is the row right after the group's header; if that is another header or
            // the list end, row is -1 and it beeps.
            row = first >= 0 && first + 1 < _list.Items.Count && !_list.Items[first + 1].IsHeader
                ? first + 1 : -1;
        }
        if (row < 0) { System.Media.SystemSounds.Beep.Play(); return; }
        _markupList.ClearSelected();
        _markupList.SetSelected(row, true);
        _markupList.Caret = row;
        ScrollListTo(row);
    }

    /// <summary>
    /// Self-test run: it fills the working area, waits 3.5 s, notes which pane has the keyboard and
    /// selects the first markup of known type. After 1 s more it writes the report to stderr and a
    /// temp file, then exits with code 0.
    /// </summary>
    void BeginAxDump()
    {
        var area = Screen.FromControl(this).WorkingArea;
        WindowState = FormWindowState.Normal;
        Bounds = area;
        // If the chain never finishes, this fires once after 60 s and exits with code 2.
        var watchdog = new System.Threading.Timer(_ =>
        {
            Console.Error.WriteLine("[axdump] timed out");
            Environment.Exit(2);
        }, null, 60000, System.Threading.Timeout.Infinite);
        After(3500, () =>
        {
            // Records the pane name, else the focused control's type name, else "none".
            _axLaunchPane = CurrentPane() is { } pane ? PaneName(pane) : FocusedControl()?.GetType().Name ?? "none";
            var target = _model.Markups.FirstOrDefault(m => Markup.Type(m) != "unknown");
            if (target != null) Call("select", new System.Text.Json.Nodes.JsonArray(Markup.Id(target)));
            After(1000, () =>
            {
                var lines = new List<string>();
                ReportAx(lines);
                ProbeKeys(lines);
                foreach (var line in lines) Console.Error.WriteLine(line);
                try { File.WriteAllLines(Path.Combine(Path.GetTempPath(), "allelin-axdump.txt"), lines); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                // Disposed before exiting so the watchdog cannot fire during exit.
                watchdog.Dispose();
                Environment.Exit(0);
            });
        });
    }

    void After(int ms, Action run)
    {
        var t = new System.Windows.Forms.Timer { Interval = ms };
        // One-shot: the timer stops and disposes itself on its first tick, and run is skipped if
        // the form was disposed in the meantime.
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); if (!IsDisposed) run(); };
        t.Start();
    }

    void ReportAx(List<string> lines)
    {
        A11y.LabelTree(this);
        // Only panels that are not visible are kept and passed to the audit with their names.
        var panels = new[]
        {
            ("Sheets sidebar", (Control)_sidebar), ("Sheets strip", _filmstrip),
            ("Properties", _inspector), ("Markups List", _listPanel), ("Layers", _layersFrame),
        }.Where(p => !p.Item2.Visible);
        var audit = A11y.Audit(this, panels);
        lines.AddRange(audit.Lines.Select(l => "[ax] " + l));
        lines.AddRange(audit.Unlabeled.Select(u => "[ax] unlabeled: " + u));
        lines.Add(AccessibleText.AuditSummary(audit.Elements, audit.Named, audit.UnlabeledByRole));
    }

    /// <summary>
    /// Focuses each field, then the drawing, and checks whether focus ended up in the web view or
    /// inside it. A field counts as wrong only when it took focus and that outcome differs from the
    /// expectation: true for the web view, false for text fields.
    /// </summary>
    void ProbeKeys(List<string> lines)
    {
        lines.Add("[keys] keyboard at open: " + _axLaunchPane);

        var fields = new List<(string What, Control Control)>
        {
            ("Search", _searchBox), ("Markups filter", _filterBox),
        };
        if (FirstField(_inspectorGrid) is { } field)
            fields.Add(("Properties " + (field.AccessibleName ?? "field"), field));
        fields.Add(("Drawing", _webView));

        var wrong = 0;
        foreach (var (what, control) in fields)
        {
            var focused = control.Visible && control.Focus();
            var toolChosen = FocusedControl() is { } f && (f == _webView || _webView.Contains(f));
            var shouldChoose = control == _webView;
            if (focused && toolChosen != shouldChoose) wrong++;
            lines.Add($"[keys] R with {what} focused{(focused ? "" : " (could not focus)")}: " +
                      (toolChosen ? "chose a tool" : "went to the field") +
                      (focused && toolChosen != shouldChoose ? "   <-- WRONG" : ""));
        }
        // Focus goes back to the drawing so the Ctrl+Tab trace starts there.
        _webView.Focus();

        var ctrlTab = new List<string>();
        var steps = FocusPanes().Count;
        // One CyclePane per listed pane, recording each landing pane, or "?" when none is current.
        for (var i = 0; i < steps; i++) { CyclePane(true); ctrlTab.Add(CurrentPane() is { } p ? PaneName(p) : "?"); }
        lines.Add("[keys] Ctrl+Tab from the drawing: " + string.Join(" → ", ctrlTab));
        lines.Add($"[keys] tool keys reaching text fields: {wrong}");
    }

    void ResetRecovery() { _awaitingRecovery = false; _recoveredOpen = false; _protectedShown = false; }

    void PushAutosave()
    {
        // setAutosave is sent only if the page defines it; the compaction script is sent either
        // way.
        if (HasPageFunction("setAutosave"))
            Call("setAutosave", AutosaveSetting.Seconds(AppSettings.AutosaveMinutes, Edition.IsPro));
        ExecAsync(Compaction.SetScript(AppSettings.CompactAfter));
    }

    void BeginRecovery(string autosave, DateTime time)
    {
        _awaitingRecovery = true;
        // The document id and path are captured now, so the later offer refers to the document
        // that was open when the autosave was found.
        var key = _docId;
        var path = _path;
        WhenShown(() => OfferRecovery(key, path, autosave, time));
    }

    /// <summary>
    /// Runs the action once the form is on screen, always through BeginInvoke. There are three
    /// cases: handle and visible, handle but hidden, or no handle yet.
    /// </summary>
    void WhenShown(Action action)
    {
        EventHandler? shown = null;
        shown = (_, _) =>
        {
            // Each handler unsubscribes on its first call, so the action is posted at most once.
            Shown -= shown;
            BeginInvoke(action);
        };
        if (IsHandleCreated && Visible) BeginInvoke(action);
        else if (IsHandleCreated)
        {
            // A window that is not visible yet has already fired Shown, so
            // waiting on that event would silently drop the offer.
            EventHandler? visible = null;
            visible = (_, _) =>
            {
                VisibleChanged -= visible;
                if (Visible) BeginInvoke(action);
            };
            VisibleChanged += visible;
        }
        else Shown += shown;
    }

    void OnAutosaveFailed(AutosaveFailure failure)
    {
    }

    void OnProtected(string message)
    {
        // Only the first notice is shown until ResetRecovery clears the flag.
        if (_protectedShown) return;
        _protectedShown = true;
        var name = DisplayName;
        // Posted so the dialog opens after the current call returns, and skipped if the form has
        // been disposed.
        BeginInvoke(() => { if (!IsDisposed) ShowAlert(SaveTexts.ProtectedTitle(name), message, TaskDialogIcon.Information); });
    }

    void ShowAlert(string heading, string text, TaskDialogIcon icon) =>
        Alert.ShowDialog(this, new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = heading,
            Text = text,
            Icon = icon,
            Buttons = { TaskDialogButton.OK },
        });

    void DiscardAutosave(string path)
    {
        // Bumping the counter tells a write in flight that a discard happened, so it removes what
        // it wrote.
        _autosaveDiscards++;
        AutosaveStore.Shared.Remove(path);
    }

    /// <summary>
    /// Returns true when it has answered or deferred the request. Non-PUTs, signing requests and
    /// PUTs whose query is not the autosave kind return false for other handlers.
    /// </summary>
    bool AutosaveLater(CoreWebView2Environment env, string id, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var request = e.Request;
        if (!request.Method.Equals("PUT", StringComparison.OrdinalIgnoreCase)) return false;
        if (DigitalSign.IsSignRequest(request.Uri)) return false;
        // A URI that cannot be parsed gives an empty query.
        if (Exports.KindOf(Uri.TryCreate(request.Uri, UriKind.Absolute, out var uri) ? uri.Query : "") != PutKind.Autosave)
            return false;

        id = id.Trim('/');
        var target = _docs.PutTargetOf(id, PutKind.Autosave);
        // The body is read fully into bytes before this method returns, so disposing it here does
        // not affect the deferred write.
        using var body = request.Content;
        // The answers are 404 for an unknown document, 400 for no body, and 503 while another
        // write is running, so at most one write runs per form.
        if (target == null || body == null || _autosaving)
        {
            e.Response = target == null ? env.CreateWebResourceResponse(null, 404, "Not Found", Cors)
                : body == null ? Failure(env, 400, "Bad Request", "The drawing view sent no data to autosave.")
                : Failure(env, 503, "Busy", "The last autosave is still being written.");
            return true;
        }
        byte[] data;
        try { data = ReadWhole(body); }
        catch (Exception ex) when (ex is IOException or NotSupportedException)
        {
            e.Response = Failure(env, 500, "Not Autosaved", SafeWriter.Describe(ex, target));
            return true;
        }
        // The deferral holds the request open until WriteAutosave answers after the background
        // write.
        WriteAutosave(env, e, e.GetDeferral(), target, data);
        return true;
    }

    async void WriteAutosave(CoreWebView2Environment env, CoreWebView2WebResourceRequestedEventArgs e,
        CoreWebView2Deferral deferral, string document, byte[] data)
    {
        // The write belongs off the UI thread, and only one runs at a time per form.
        _autosaving = true;
        // Counter snapshots, compared once the write completes.
        var saves = _savesNoted;
        var discards = _autosaveDiscards;
        string? error;
        try
        {
            var write = Task.Run(() =>
            {
                // Success returns null. Expected failures become a message: an
                // InvalidDataException's own text, or SafeWriter's description for the others.
                try { AutosaveStore.Shared.Write(document, data); return null; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                    InvalidDataException or NotSupportedException)
                { return ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, document); }
            });
            // Kept so OnFormClosed can wait on the last write.
            _autosaveWrite = write;
            error = await write;
        }
        finally { _autosaving = false; }
        // If the document was saved or its autosave discarded during the write, or the close was
        // confirmed without keeping it, the fresh file is stale. For example, _savesNoted going
        // from 4 to 5 mid-write removes it.
        if (error == null && (_savesNoted != saves || _autosaveDiscards != discards ||
            _closeConfirmed && !_keepAutosave))
            AutosaveStore.Shared.Remove(document);

        try
        {
            // Answers 200 with an empty body, or 500 with the error text.
            e.Response = error == null
                ? env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0")
                : Failure(env, 500, "Not Autosaved", error);
            deferral.Complete();
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
            or ObjectDisposedException or InvalidOperationException)
        { /* the page navigated away mid-write; nothing left to answer */ }
    }

    /// <summary>
    /// Synchronous form of the same answer: 404, 400 or 500 as above, but the write runs on the
    /// calling thread with no busy check and no counter comparison.
    /// </summary>
    CoreWebView2WebResourceResponse AutosaveFromPage(CoreWebView2Environment env, string id, Stream? body)
    {
        var target = _docs.PutTargetOf(id, PutKind.Autosave);
        if (target == null) return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body == null) return Failure(env, 400, "Bad Request", "The drawing view sent no data to autosave.");
        try { using (body) AutosaveStore.Shared.Write(target, ReadWhole(body)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            return Failure(env, 500, "Not Autosaved",
                ex is InvalidDataException ? ex.Message : SafeWriter.Describe(ex, target));
        }
        return env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0");
    }

    static byte[] ReadWhole(Stream body)
    {
        // Fall back to the unbounded copy only when there is no length to reserve from.
        long left = -1;
        // Some streams throw NotSupportedException here despite CanSeek, and that falls through to
        // the copy.
        try { if (body.CanSeek) left = body.Length - body.Position; }
        catch (NotSupportedException) { left = -1; }
        if (left >= 0 && left <= Array.MaxLength)
        {
            // For example, a length of 1000 at position 200 gives an 800-byte buffer filled
            // exactly.
            var buffer = new byte[left];
            body.ReadExactly(buffer);
            return buffer;
        }
        var sink = new MemoryStream();
        body.CopyTo(sink);
        return sink.ToArray();
    }

    static CoreWebView2WebResourceResponse Failure(CoreWebView2Environment env, int status, string phrase, string reason)
    {
        // Content-Length counts UTF-8 bytes, not characters; "é" counts as 2.
        var bytes = System.Text.Encoding.UTF8.GetBytes(reason);
        var stream = new MemoryStream(bytes);
        return env.CreateWebResourceResponse(stream, status, phrase,
            $"Content-Type: text/plain; charset=utf-8\r\nContent-Length: {bytes.Length}\r\n{Cors}");
    }


    void NoteDocumentSaved(string id, string target)
    {
        // The counter lets a write in flight drop the autosave it was writing.
        _savesNoted++;
        AutosaveStore.Shared.Remove(target);
        // The file it was saved from has to be taken down here too or the next
        // launch offers a recovery for a document that is already safely where
        // the user put it.
        if (_path != null && !AppSettings.SamePath(_path, target)) AutosaveStore.Shared.Remove(_path);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (_closeConfirmed && !_keepAutosave && _path != null)
        {
            // Waits up to 3 s so a finishing write cannot recreate the file after the discard;
            // faults from that write are ignored.
            try { _autosaveWrite?.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
            DiscardAutosave(_path);
        }
        CrashLog.SetDocument(this, null);
        base.OnFormClosed(e);
    }

    void AddBatchCompareItem(ToolStripMenuItem setMenu)
    {
        _batchCompareItem = new ToolStripMenuItem("Compare Sets…", null, (_, _) => CompareSetsAsync())
        {
            ToolTipText = "Compare this issue with the previous one, sheet by sheet by sheet number",
        };
        setMenu.DropDownItems.Add(_batchCompareItem);
    }

    void UpdateBatchCompareItem()
    {
        if (_batchCompareItem == null) return;
        var pro = Edition.IsPro;
        var available = BatchCompare.Available(_setFolder != null, _setFiles.Count, _path != null, SheetCount);
        // Enabled only for Pro, with a set or sheets available, the page ready, and no set work
        // running or in progress.
        _batchCompareItem.Enabled = pro && available && _ready && !_setBusy && _setProgress == null;
        // The tooltip names the Pro requirement first, then availability; the busy and not-ready
        // cases keep the normal text.
        _batchCompareItem.ToolTipText = !pro
            ? "Buy JalneTro to use this. After the free trial, JalneTro without a license opens, searches and prints drawings."
            : !available ? "Open a folder set, or a file of several sheets"
            : "Compare this issue with the previous one, sheet by sheet by sheet number";
    }
}
