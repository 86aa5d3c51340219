/*
 * Drives three features on the main form: the crash-report offer, the changes-since halo and list
 * filter for markups, and the per-markup history panel in the inspector. It also widens the
 * inspector's labels. The changes-since state is held in three fields: `_changesPath`,
 * `_haloSince` and `_changedSince`. `ChangedSince` and `HaloSince` report them only while
 * `_changesPath` matches the open drawing, so every caller sees the filter drop away on another
 * drawing. Selecting a markup calls `ShowHistoryRows`, which resets the panel and restarts a
 * debounce timer whose tick starts `LoadHistoryAsync`. `RenderHistory` rebuilds the panel from
 * `_historyLoading`, `_historyEvents` and `_historyNote`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private async Task OfferCrashReportAsync()
    {
        // Them switching crash reporting off means don't ask about a crash report.
        BugReportState state = BugReportState.Load(BugStateFolder);
        if (state.NeverAskCrash) { return; }

        // `LatestCrash` runs on the thread pool, so the form may have been disposed by the time it
        // returns; that is why `IsDisposed` is checked before any dialog is built.
        BugCrash crash = await Task.Run(LatestCrash);
        if (crash == null
            || !state.ShouldOffer(crash.When, DateTime.UtcNow)
            || IsDisposed)
        {
            return;
        }
        // The offer is saved before the dialog appears, so it stays recorded whichever button is
        // pressed or if the dialog is dismissed.
        state.CrashOffered = crash.When;
        state.Save(BugStateFolder);

        TaskDialogButton send = new TaskDialogButton("Send…", true, true);
        TaskDialogButton never = new TaskDialogButton("Never Ask", true, true);

        TaskDialogPage page = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = "JalneTro crashed last time. Send the report?",
            // Local time for them.
            Text = BugReportText.CrashDetail(crash.When.ToLocalTime(), "Windows"),
            Buttons = { send, new TaskDialogButton("Not Now", true, true), never },
            Icon = TaskDialogIcon.Warning,
        };

        // "Not Now" is never compared against: pressing it or closing the dialog leaves the saved
        // state as it is, and neither branch runs.
        TaskDialogButton pressed = Alert.ShowDialog(this, page);
        if (pressed == send)
        {
            await ReportBugAsync(crash);
        }
        else if (pressed == never)
        {
            state.NeverAskCrash = true;
            state.Save(BugStateFolder);
        }
    }

    /// <summary>
    /// Example: a filter set on drawing A reads as null while drawing B is open, because the paths
    /// differ; reopening A brings it back, since the fields themselves are never cleared here.
    /// </summary>
    private DateTimeOffset? ChangedSince =>
        _changesPath == _path ? _changedSince : null;

    private DateTimeOffset? HaloSince =>
        _changesPath == _path ? _haloSince : null;

    // Adds its own separator.
    private void AddHistoryMarkupItems(ToolStripMenuItem markups)
    {
        markups.DropDownItems.Add(new ToolStripSeparator());
        _showChangesItem = Item("Show Changes Si&nce…", Keys.None, delegate { AskChangesSinceAsync(false); }, null);
        _showChangesItem.ToolTipText =
            "Halo every markup created or modified after a time, and list only those";

        _clearChangesItem = Item("Clear Chan&ges", Keys.None, delegate { ClearChangesAsync(); }, null);
        markups.DropDownItems.Add(_showChangesItem);
        markups.DropDownItems.Add(_clearChangesItem);
        // Enabled states and tooltips are recomputed each time the menu opens rather than on every
        // change of document or licence.
        markups.DropDownOpening += delegate { UpdateHistoryCommands(); };
    }

    // Without Pro the markups commands are disabled rather than left to reject:
    // they sit there greyed, with the tooltip saying why and offering the upgrade.
    private void UpdateHistoryCommands()
    {
        // The items exist only after `AddHistoryMarkupItems` has run; until then there is nothing
        // to update.
        if (_showChangesItem == null) { return; }
        bool live = _ready && _docId != null && _path != null;
        bool view = Edition.IsPro;
        _showChangesItem.Enabled = ChangesSince.ShowEnabled(view, live);
        // Clear depends on `HaloSince` alone: a list-only filter leaves no halo on the drawing, so
        // it gives Clear Changes nothing to do.
        _clearChangesItem.Enabled = ChangesSince.ClearEnabled(view, live, HaloSince != null);

        const string NotPro = "Buy JalneTro to use this. After the free trial, "
            + "JalneTro without a license opens, searches and prints drawings.";

        _showChangesItem.ToolTipText = view
            ? "Halo every markup created or modified after a time, and list only those"
            : NotPro;
        _clearChangesItem.ToolTipText = view ? "" : NotPro;
    }

    // Offers the most recent revision's time as a guess.
    // forList is "List Markups Changed Since…", which only filters the list;
    // "Show Changes Since" is a Pro markup command.
    private async Task AskChangesSinceAsync(bool forList)
    {
        // These are the same three conditions the menus use for "live", because the page script
        // and the document id are both needed below.
        if (_path == null || !_ready || _docId == null) { return; }
        // The list filter stays free; only the halo command stops when `RequirePro` returns false.
        if (!forList && !RequirePro()) { return; }

        // The script yields null when the page has no history object, and `ParseTime` turns the
        // page's answer into an optional time used as the suggested value.
        DateTimeOffset? last = ChangesSince.ParseTime(
            await PageAsync("return window.allelin.history ? window.allelin.history.lastRevisionTime() : null;", new JsonObject()));
        // The page call awaited, so the form may have closed meanwhile.
        if (IsDisposed) { return; }

        // The prompt starts from this drawing's list filter, else its halo time; the last revision
        // time is passed alongside as the guess.
        DateTimeOffset? since = ChangesSincePrompt.Ask(
            this,
            forList ? "List Markups Changed Since" : "Show Changes Since",
            ChangedSince ?? HaloSince,
            last);
        // Null means the prompt was cancelled, and nothing changes.
        if (since == null) { return; }

        if (forList) { SetChangedFilter(since); }
        else { await ShowChangesAsync(since); }
    }

    private async Task ShowChangesAsync(DateTimeOffset? since)
    {
        // Halo and list filter are set together and tied to this path; passing null clears both,
        // which is all `ClearChangesAsync` does.
        _changesPath = _path;
        _haloSince = since;
        _changedSince = since;

        await PageAsync("return window.allelin.history.showChanges(since);",
            ChangesSince.ShowArgs(since));

        // The refresh re-runs the list build, which filters through `HistoryList` with the new
        // `ChangedSince`.
        if (!IsDisposed) { RefreshList(true, null); }
    }

    private Task ClearChangesAsync()
    {
        return ShowChangesAsync(null);
    }

    private void SetChangedFilter(DateTimeOffset? since)
    {
        // Only the list filter moves; `_haloSince` is untouched, so an active halo keeps showing
        // on the drawing.
        _changesPath = _path;
        _changedSince = since;
        RefreshList(true, null);
    }

    private void ClearChangedFilter()
    {
        // A halo was set together with the list filter, so Show All clears both through
        // `ClearChangesAsync`; otherwise only the list filter is dropped.
        if (HaloSince != null) { ClearChangesAsync(); return; }
        DateTimeOffset? off = null;
        SetChangedFilter(off);
    }

    // The history rows under the markup list's menu button.
    private void AddHistoryListItems(ToolStripDropDownButton menu)
    {
        _modifiedByItem = new ToolStripMenuItem("Show Modified By", null, delegate { ToggleModifiedBy(); });
        _modifiedByItem.ToolTipText = "Who last changed each markup, on its row and as a column of the CSV";
        _changedSinceItem = new ToolStripMenuItem("Changed Since…", null, delegate { AskChangesSinceAsync(true); });
        _changedSinceItem.ToolTipText = "List only the markups created or modified after a time";
        _showAllMarkupsItem = new ToolStripMenuItem("Show All Markups", null, delegate { ClearChangedFilter(); });

        menu.DropDownItems.Add(_modifiedByItem);
        menu.DropDownItems.Add(_changedSinceItem);
        menu.DropDownItems.Add(_showAllMarkupsItem);

        // The title embeds a formatted time, so any "&" is doubled to show literally instead of
        // becoming a mnemonic.
        menu.DropDownOpening += delegate
        {
            _modifiedByItem.Checked = AppSettings.ListShowModifiedBy;
            _changedSinceItem.Text = HistoryRows.ChangedSinceTitle(
                ChangedSince, CultureInfo.CurrentCulture).Replace("&", "&&");
            _changedSinceItem.Checked = ChangedSince != null;
            _changedSinceItem.Enabled = _ready && _docId != null && _path != null;
            // Show All Markups appears only while a list filter applies to the open drawing.
            _showAllMarkupsItem.Visible = ChangedSince != null;
        };
    }

    private void ToggleModifiedBy()
    {
        AppSettings.ListShowModifiedBy = !AppSettings.ListShowModifiedBy;
        _modifiedByBuilt = AppSettings.ListShowModifiedBy;
        RefreshList(true, null);
    }


    private (List<MarkupRow> rows, List<MarkupColumn> columns) HistoryList(
        List<MarkupRow> rows, List<MarkupColumn> columns)
    {
        // The count before filtering is kept so `HistoryCaption` can pass the visible and total
        // counts together.
        _changeTotal = rows.Count;
        return (HistoryRows.Filter(rows, ChangedSince), HistoryRows.Columns(columns, AppSettings.ListShowModifiedBy));
    }

    // A Markups panel caption, or the scope's line under a filter.
    private string HistoryCaption(string normal)
    {
        DateTimeOffset? since = ChangedSince;
        if (since == null) { return normal; }
        CultureInfo culture = CultureInfo.CurrentCulture;
        // Only the page scope swaps in a visible-of-total caption; other scopes keep their own
        // text, and every scope gets the since suffix appended.
        return (_listScope == ListScope.Page
                ? MarkupList.Caption(_list.Rows.Count, _changeTotal, culture)
                : normal)
            + HistoryRows.CaptionSuffix(since.Value, culture);
    }

    private void BuildHistoryRows()
    {
        AddRow("History:", _historyPanel);

        // Debounced, because dragging a vertex fires every few milliseconds and
        // the answer cannot change.
        _historyTimer.Tick += delegate
        {
            // The tick stops its own timer, so each restart yields one load.
            _historyTimer.Stop();
            _ = LoadHistoryAsync();
        };
        // The timer is not a child control, so it is disposed explicitly when the form closes.
        FormClosed += delegate { _historyTimer.Dispose(); };
    }

    // "Loading" is not the same as "nothing yet": it keeps the panel from flashing
    // its empty state on every selection before the answer comes back.
    private void ShowHistoryRows(JsonObject markup)
    {
        // A null markup, or one without an id, hides the history row.
        string id = markup != null ? Markup.Id(markup) : null;
        ShowRow(_historyPanel, id != null);
        // Events are cleared only when a different markup is selected; reselecting the same one
        // keeps the shown history while the reload runs.
        if (id != _historyId)
        {
            _historyId = id;
            _historyEvents = new List<HistoryEvent>();
            _historyNote = null;
            _historyLoading = id != null;
            RenderHistory();
        }
        // Stopping before starting restarts the interval, so a burst of calls ends in a single
        // load after the last one.
        _historyTimer.Stop();
        if (id != null) { _historyTimer.Start(); }
    }

    private Label HistoryLabel(string text, bool muted)
    {
        // Laid out at the form's own DPI, and wraps.
        Label label = new Label
        {
            Text = text,
            AutoSize = true,
            UseMnemonic = false,
            MaximumSize = new Size(LogicalToDeviceUnits(190), 0),
            Margin = new Padding(0, 0, 0, muted ? 4 : 0),
            Font = muted
                ? new Font(Font.FontFamily, Font.SizeInPoints * 0.9f)
                : Font,
            ForeColor = muted ? Chrome.TextMuted : Chrome.Text,
            BackColor = Chrome.Canvas,
        };
        // The smaller font belongs to this label alone, so it goes with it.
        if (muted) { label.Disposed += delegate { label.Font.Dispose(); }; }
        return label;
    }

    private void RenderHistory()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;

        // The layout only runs once the last label is in, not once per label.
        _historyPanel.SuspendLayout();
        try
        {
            // The controls are copied to a list first because removing them changes the collection
            // being enumerated; removed controls are disposed because the panel no longer owns
            // them.
            foreach (Control old in _historyPanel.Controls.Cast<Control>().ToList())
            {
                _historyPanel.Controls.Remove(old);
                old.Dispose();
            }

            // Loading always starts with `_historyEvents` emptied, so during loading the loop
            // below adds nothing after the ellipsis.
            if (_historyLoading)
            {
                _historyPanel.Controls.Add(HistoryLabel("…", true));
            }
            else if (_historyEvents.Count == 0)
            {
                _historyPanel.Controls.Add(HistoryLabel("No history yet", true));
            }

            // At most eight events are shown, each as two labels. Example: 11 events give eight
            // pairs plus a link built from the count 11.
            List<HistoryEvent> newest = HistoryEvents.NewestFirst(_historyEvents);
            foreach (HistoryEvent e in newest.Take(8))
            {
                (string first, string second) = HistoryText.Describe(e, culture, null);

                // Read out as one sentence rather than as two labels.
                Label who = HistoryLabel(first, false);
                who.AccessibleName = HistoryText.Spoken(e, culture, null);

                _historyPanel.Controls.Add(who);
                _historyPanel.Controls.Add(HistoryLabel(second, true));
            }
            if (newest.Count > 8)
            {
                LinkLabel all = new LinkLabel
                {
                    Text = HistoryText.ShowAll(newest.Count),
                    AutoSize = true,
                    Margin = new Padding(0, 2, 0, 4),
                    BackColor = Chrome.Canvas,
                };
                // The link captures the whole sorted list, so the sheet shows every event, not
                // just the eight shown.
                all.LinkClicked += delegate { ShowAllHistory(newest); };
                _historyPanel.Controls.Add(all);
            }

            // The note, when set, always comes last, after events and link.
            if (_historyNote != null)
            {
                _historyPanel.Controls.Add(HistoryLabel(_historyNote, true));
            }
        }
        finally
        {
            _historyPanel.ResumeLayout();
        }
    }

    // A resizable sheet with the whole log.
    private void ShowAllHistory(IReadOnlyList<HistoryEvent> newest)
    {
        // The `using` disposes the sheet, and with it the text box and buttons, once the modal
        // dialog returns.
        using (SheetForm sheet = new SheetForm
        {
            Text = "History",
            FormBorderStyle = FormBorderStyle.Sizable,
            MinimizeBox = false,
            ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
        })
        {
            sheet.Font = new Font("Segoe UI", 9f);
            sheet.ClientSize = new Size(LogicalToDeviceUnits(420), LogicalToDeviceUnits(320));

            TextBox log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                // A TextBox only breaks lines on a carriage return and newline.
                Text = HistoryText
                    .AllText(newest, CultureInfo.CurrentCulture, null)
                    .Replace("\n", "\r\n"),
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
            };
            log.AccessibleName = "History";

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Bottom,
                Padding = new Padding(8),
            };
            buttons.Controls.Add(ok);

            // The log is added before the bottom-docked panel, so the panel claims its strip and
            // the log fills what remains.
            sheet.Controls.Add(log);
            sheet.Controls.Add(buttons);
            sheet.AcceptButton = ok;
            // OK serves as both accept and cancel, so Enter and Esc both close the sheet.
            sheet.CancelButton = ok;
            // The caret is placed at the start with nothing selected, so the log opens at its top.
            log.Select(0, 0);
            sheet.ShowDialog(this);
        }
    }

    /// <summary>
    /// Each read builds a new array from `ProfileStatuses.Current`.
    /// </summary>
    private static string[] StatusNames => ProfileStatuses.Current.ToArray();

    private void CentreInspectorLabels()
    {
        // The fixed-width labels build too narrow for their own text.
        WidenInspectorLabels();

        FormGridUi.CentreLabels(_inspectorGrid);
    }

    // Grown for their text, in the label's own font and up to a third of the
    // panel: whatever is wider is what elides.
    private void WidenInspectorLabels()
    {
        // Only visible labels that elide are measured and widened.
        List<Label> truncating = _inspectorGrid.Controls
            .OfType<Label>()
            .Where(l => l.AutoEllipsis && l.Visible)
            .ToList();
        if (truncating.Count == 0) { return; }

        // Example: a label width of 100 at 150% scaling is 150 device pixels; with a panel 600
        // wide the cap is 200, and text measuring 240 gives min(200, 240) = 200, so max(150, 200)
        // = 200. Every truncating label gets the same width, so they line up.
        int widest = Math.Max(
            LogicalToDeviceUnits((int)FormGridStyle.Pane.LabelWidth),
            Math.Min(_inspectorGrid.ClientSize.Width / 3,
                truncating.Max(l => TextRenderer.MeasureText(l.Text, l.Font).Width)));
        foreach (Label l in truncating)
        {
            l.Width = widest;
        }
    }
}
