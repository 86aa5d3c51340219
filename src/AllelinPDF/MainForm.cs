using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>The Space picker: where the selected markups' space can be chosen or typed.</summary>
    private void AddSpaceRow()
    {
        new ThemedToolTip().SetToolTip(_spaceBox,
            "The space this markup is in: filled in from the sheet's spaces as it is drawn and moved, "
            + "unless you choose or type one here (clear it to go back to automatic)");
        AddRow("Space:", _spaceBox);
        // Greyed-out cue text while the field is blank.
        _spaceBox.HandleCreated += (_, _) => SendMessage(
            _spaceBox.Handle, 0x1700 + 3, IntPtr.Zero,  // CB_SETCUEBANNER
            "From where it is");
        _spaceBox.SelectionChangeCommitted += (_, _) => BeginInvoke(() => CommitSpace(chosen: true));
        _spaceBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                CommitSpace(chosen: true);
            }
        };
        _spaceBox.Leave += (_, _) => CommitSpace(chosen: false);
    }

    /// <summary>The Space dropdown: the sheet's spaces as choices, and the selection's
    /// common space as text (blank when they differ). Disabled unless editable and unlocked.</summary>
    private void ShowSpaceRow(IReadOnlyList<JsonObject> selected, bool shown, bool editable, bool locked)
    {
        ShowRow(_spaceBox, shown);
        if (!shown) return;
        _spaceBox.Items.Clear();
        _spaceBox.Items.AddRange(Spaces.Choices(_sheetSpaces).Select(n => (object)n).ToArray());
        _spaceBox.Text = Common(selected, Markup.Space) ?? "";
        _spaceShown = _spaceBox.Text;
        _spaceBox.Enabled = editable && !locked;
    }

    /// <summary>Apply what the Space box says to the selected markups, unless each of them
    /// already has it; markups of the unknown, legend and revtag types are left alone.</summary>
    private void CommitSpace(bool chosen)
    {
        if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        var text = _spaceBox.Text;
        // An unchanged box is not an edit: Leave fires when the focus merely moves on.
        if (!chosen && text.Trim() == _spaceShown.Trim()) return;
        _spaceShown = text;
        if (SelectedMarkups().All(m => Spaces.Unchanged(m, text))) return;  // nothing to do
        var patch = Spaces.EditPatch(text);
        EditMarkupsAsync(_selection, m =>
        {
            var type = Markup.Type(m);
            if (type is "unknown" or "legend" or "revtag") return;
            foreach (var (key, node) in patch) m[key] = node?.DeepClone();
        });
    }

    /// <summary>What the two panes show for this tab: the second pane's tab (this one
    /// when it shows this document), or nothing while there is no split.</summary>
    internal PaneState<MainForm> PaneState
    {
        get
        {
            var second = _split.IsOpen && _secondTab is { IsDisposed: false } t ? t : null;
            return new(
                this,
                _split.IsOpen,
                second ?? (_split.IsOpen ? this : null),
                _split.FocusedSecond,
                _split.IsOpen && second == null && _split.OtherFile != null);
        }
    }

    private bool DocumentUp => _ready && _docId != null && _path != null && !IsDisposed;

    /// <summary>The per-tab marker the window list and dropdown draw: which pane a tab
    /// shows in.</summary>
    internal PaneMarker TabMarker(MainForm tab) => SplitPanes.Marker(PaneState, tab);

    /// <summary>The split this window restores to next launch: this tab's file and the
    /// file in the other pane. Null unless this is the group's current tab with a split open.</summary>
    internal AppSettings.SessionSplit? SessionSplit
    {
        get
        {
            if (_group?.Current != this || !_split.IsOpen) return null;
            var other = _secondTab is { IsDisposed: false } t ? t.SessionPath : _split.OtherFile ?? SessionPath;
            return SessionSplits.Make(SessionPath, other, _split.Orientation);
        }
    }

    /// <summary>Split View's pane commands: the next tab in the other pane, and swapping
    /// the panes.</summary>
    private void AddSplitPaneItems(ToolStripMenuItem sub)
    {
        _splitOpenInOtherItem = Item("Open in &Other Pane", Keys.None,
            (_, _) => OpenNextInOtherPane());
        _splitOpenInOtherItem.ToolTipText =
            "Show the next tab's document in the pane that doesn't have the keyboard";
        _splitSwapItem = Item("S&wap Panes", Keys.None, (_, _) => SwapPanes());
        _splitSwapItem.ToolTipText =
            "Swap the two documents between the panes; the first pane is the one that edits";
        sub.DropDownItems.AddRange(new ToolStripItem[] { _splitOpenInOtherItem, _splitSwapItem });
    }

    /// <summary>Enables the pane commands when there is a tab to open and the panes can swap.</summary>
    private void UpdateSplitPaneItems(bool can)
    {
        if (_splitOpenInOtherItem == null) return;
        _splitOpenInOtherItem.Enabled = can && _group != null
            && SplitPanes.NextForOther(PaneState, _group.Tabs) != null;
        _splitSwapItem.Enabled = can && SplitPanes.CanSwap(PaneState);
    }

    /// <summary>The per-tab "Open in Other Pane" command for the tab menus.</summary>
    internal IEnumerable<ToolStripItem> TabMenuItems(MainForm tab)
    {
        yield return new ToolStripMenuItem("Open in Other Pane".Replace("Pane", "&Pane", StringComparison.Ordinal),
            null, (_, _) => OpenTabInOtherPane(tab))
        {
            Enabled = DocumentUp && tab.DocumentUp && HasPageFunction("setViewSync"),
        };
    }

    /// <summary>A click on a tab: the panes follow the plan for it.</summary>
    internal void ChooseTab(MainForm tab)
    {
        var plan = SplitPanes.Click(PaneState, tab);
        ApplyPanePlan(plan);
    }

    /// <summary>"Open in Other Pane": point the other pane at the tab.</summary>
    internal void OpenTabInOtherPane(MainForm tab)
    {
        var plan = SplitPanes.OpenInOther(PaneState, tab);
        ApplyPanePlan(plan);
    }

    /// <summary>"Open in Other Pane" on the Split View menu: the next tab's document in
    /// the other pane, or a beep when there is none.</summary>
    private void OpenNextInOtherPane()
    {
        var tab = _group is { } g
            ? SplitPanes.NextForOther(PaneState, g.Tabs) : null;
        if (tab == null) SystemSounds.Beep.Play();
        else OpenTabInOtherPane(tab);
    }

    private void SwapPanes()
    {
        ApplyPanePlan(SplitPanes.Swap(PaneState));
    }

    internal void DropTabOnPane(MainForm tab, Point screen)
    {
        var client = _splitHost.PointToClient(screen);
        if (!_splitHost.ClientRectangle.Contains(client)) return;
        var secondPane = _split.IsOpen && _web2 != null && _web2.Bounds.Contains(client);
        var plan = SplitPanes.Drop(PaneState, tab, secondPane);
        ApplyPanePlan(plan);
    }

    private void ApplyPanePlan(PanePlan<MainForm> plan)
    {
        switch (plan.Move)
        {
            default:
                break;
            case PaneMove.Plain:
                if (plan.Front != null) _group!.Select(plan.Front);
                break;
            case PaneMove.ShowSecond:
                ShowTabInSecondPane(ReferenceEquals(plan.Second, this) ? null : plan.Second, plan.FocusSecond);
                break;
            case PaneMove.MoveFront when plan.Front != null:
                MoveSplitTo(plan);
                break;
        }
    }

    /// <summary>Point the second pane at a tab (or at this document when there is none),
    /// opening the split when there is none. A tab whose document isn't up gets a beep.</summary>
    private void ShowTabInSecondPane(MainForm? tab, bool focusSecond)
    {
        if (tab != null && (tab.IsDisposed || !tab.DocumentUp))
        {
            SystemSounds.Beep.Play();
            return;
        }
        _secondTab = tab;
        _secondRestoreView = null;
        _secondTakesFocus = focusSecond;
        var file = tab?.DocumentPath;
        if (!_split.IsOpen)
            OpenSplit(SplitSetting.Orientation(AppSettings.SplitView), file);
        else
            ShowInSecondPane(file);
        if (!_split.IsOpen) _secondTab = null;
        AfterPanesChanged();
    }

    /// <summary>Move the split to the plan's front tab: the panes' views are read, the
    /// split here is closed, and the front tab opens it again carrying them.</summary>
    private async void MoveSplitTo(PanePlan<MainForm> plan)
    {
        var target = plan.Front;
        if (target.IsDisposed || !target.DocumentUp || (plan.Second is { } sh
                && !ReferenceEquals(sh, target) && (sh.IsDisposed || !sh.DocumentUp)))
        {
            SystemSounds.Beep.Play();
            return;
        }
        var before = PaneState;
        var (first, second) = SplitPanes.CarryViews(before, plan);
        string? v1 = null, v2 = null;
        if (_split.IsOpen)
        {
            var raw1 = await ExecOn(FirstCore, "JSON.stringify(window.allelin.viewsync.current())");
            v1 = ViewJson(raw1);
            if (_split.Seeded)
            {
                var raw2 = await ExecOn(SecondCore, "JSON.stringify(window.allelin.viewsync.current())");
                v2 = ViewJson(raw2);
            }
        }
        if (IsDisposed || target.IsDisposed) return;
        var carry = new SplitCarry(
            _split.Orientation ?? SplitSetting.Orientation(AppSettings.SplitView),
            _split.Sync, _split.SyncSheets,
            first.Pick(v1, v2, null),
            second.Pick(v1, v2, null),
            plan.FocusSecond,
            plan.Second == null && before.SecondIsFile ? _split.OtherFile : null);
        CloseSplit();
        _secondTab = null;
        _group!.Select(target);        // switch first, so _group.Current is the front window
        target.OpenSplitFromCarry(plan.Second, carry);
        _group.Refresh();
    }

    private static string? ViewJson(string raw)
    {
        var decoded = Js.DecodeString(raw);
        return decoded is { Length: > 0 } and not "null" ? decoded : null;
    }

    /// <summary>Open the split from a carry: its orientation, sync settings, the second
    /// pane's tab or file, and the views to restore.</summary>
    internal void OpenSplitFromCarry(MainForm? second, SplitCarry carry)
    {
        if (IsDisposed) return;
        if (_split.IsOpen) CloseSplit();
        var otherTab = second is { } st && !ReferenceEquals(st, this) ? st : null;
        _secondTab = otherTab;
        _secondRestoreView = carry.SecondView;
        _secondTakesFocus = carry.FocusSecond;
        OpenSplit(carry.Orientation, otherTab?.DocumentPath ?? carry.SecondFile);
        if (!_split.IsOpen) { _secondTab = null; return; }
        _split.Sync = carry.Sync;
        if (carry.SyncSheets) _split.SetSyncSheets(true);
        if (carry.FirstView is { } fv) ExecOn(FirstCore, PaneScripts.ShowView(fv));
        AfterPanesChanged();
    }

    /// <summary>Split state changed: badges, menu checks, and the tab list's pane dots.</summary>
    private void AfterPanesChanged()
    {
        UpdateSplitBadges();
        UpdateSplitCommands();
        _group?.Refresh();
    }

    /// <summary>The pane badges: the first pane shows this tab's file; the second pane
    /// shows its tab's file or the other file.</summary>
    private void UpdateSplitBadges()
    {
        var otherFile = _split.IsOpen ? _split.OtherFile : null;
        var paired = otherFile != null;
        _splitHost.SetBadges(
            PaneText.Badge(TabText.Title(_path), false, paired),
            PaneText.Badge(otherFile is null ? null
                : TabText.Title(_secondTab?.DocumentPath ?? otherFile), true, paired),
            "Shown read-only beside the document you are working on. Swap Panes (View ▸ Split View) "
            + "to mark it up.");
    }

    /// <summary>The current bytes of a tab's document, while the tab is alive and its
    /// file not too large: the seed payload for a second pane showing that tab.</summary>
    private async Task<byte[]?> SnapshotOfTab(MainForm tab)
    {
        if (tab.IsDisposed || tab._path == null || FileLength(tab._path) > SnapshotLimit) return null;
        var r = await tab.PageAsyncOn(tab.FirstCore, "return await window.allelin.viewsync.snapshot()",
            new JsonObject(), TimeSpan.FromMinutes(5));
        if (r.Ok && r.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            try { return Convert.FromBase64String(r.Value.GetString()!); }
            catch (Exception e) when (e is FormatException or OutOfMemoryException) { }
        return null;
    }

    private MainForm? SecondTabFor(string file) =>
        _secondTab is { IsDisposed: false } t && t.DocumentPath is { } p && AppSettings.SamePath(p, file)
            ? _secondTab : null;

    /// <summary>The second pane once its document has drawn: the restore view it
    /// carried, or the given page; then the pending focus, the badges and a settle fit.</summary>
    private void FinishSecondPaneView(CoreWebView2 core2, int page)
    {
        if (_secondRestoreView is { } view)
        {
            _secondRestoreView = null;
            ExecOn(core2, PaneScripts.ShowView(view));
        }
        else
            ExecOn(core2, SplitScripts.GoTo(page));
        if (_secondTakesFocus)
        {
            _secondTakesFocus = false;
            FocusSecondPane();
        }
        UpdateSplitBadges();
        RefitSecondPaneWhenSettled();
    }

    /// <summary>Fit the second pane again once its layout has settled, if it is still at
    /// its fit zoom and Sync is off.</summary>
    private void RefitSecondPaneWhenSettled()
    {
        _secondShownAt = DateTime.UtcNow;
        if (_secondRefitTimer == null)
        {
            _secondRefitTimer = new System.Windows.Forms.Timer { Interval = 400 };
            _secondRefitTimer.Tick += (_2, _3) =>
            {
                _secondRefitTimer.Stop();
                if (!IsDisposed && _split.IsOpen && _split.Seeded && !_split.Sync
                    && SecondCore is CoreWebView2 c)
                    ExecOn(c, "(() => { const s = window.allelin.state; if (s.page && s.fitZoom "
                        + "&& Math.abs(s.zoom - s.fitZoom) < 1e-9) window.allelin.fit(); })(); 0");
            };
        }
        _secondRefitTimer.Stop();
        _secondRefitTimer.Start();
    }

    /// <summary>While the second pane is settling, a resize pushes its refit back.</summary>
    private void OnSecondPaneSizeChanged()
    {
        if (_secondRefitTimer != null && DateTime.UtcNow - _secondShownAt < SecondSettleTime)
        {
            _secondRefitTimer.Stop();
            _secondRefitTimer.Start();
        }
    }

    /// <summary>The tab the second pane shows has changed: keep the pane's view and reload it.</summary>
    private async void SecondTabChanged()
    {
        if (!_split.IsOpen || !_split.Seeded || _secondTab == null) return;
        _secondRestoreView = ViewJson(await ExecOn(SecondCore, "JSON.stringify(window.allelin.viewsync.current())"));
        ScheduleSecondReload();
    }

    /// <summary>Tell the tabs whose second pane shows this tab that it has changed.</summary>
    private void NotifyPanesShowingThis()
    {
        if (_group == null || _group.Current == this) return;
        foreach (var tab in _group.Tabs)
            if (tab != this && tab._secondTab == this) tab.SecondTabChanged();
    }

    internal void TabLeaving(MainForm tab)
    {
        if (!ReferenceEquals(_secondTab, tab)) return;
        _secondTab = null;
        if (_split.IsOpen) ShowInSecondPane(null);  // back to "this document"
        AfterPanesChanged();
    }

    /// <summary>The tab to bring to the front when this one closes, if the pane plan moves
    /// the split to one whose document is up; the split's settings go out in the carry.</summary>
    internal MainForm? ClosingFallback(out SplitCarry carry)
    {
        carry = new SplitCarry(_split.Orientation.GetValueOrDefault(),
            _split.Sync, _split.SyncSheets, null, null, false, null);
        var fallback = SplitPanes.Closed(PaneState, this);
        return fallback.Move == PaneMove.MoveFront && fallback.Front is { IsDisposed: false, DocumentUp: true } t
            ? t : null;
    }

    /// <summary>A session relaunch with a recorded split for this file: retry it on a
    /// timer until it is applied.</summary>
    private void RestoreSessionSplit()
    {
        var rec = SessionSplits.Take(PendingSessionSplits, _path);
        if (rec == null) return;
        var tries = 0;
        _sessionSplitTimer?.Dispose();
        _sessionSplitTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _sessionSplitTimer.Tick += (_2, _3) =>
        {
            if (IsDisposed || ++tries > ToolbarHeight || TryRestoreSplit(rec)) { _sessionSplitTimer?.Stop(); _sessionSplitTimer?.Dispose(); _sessionSplitTimer = null; }
        };
        _sessionSplitTimer.Start();
    }

    /// <summary>One attempt at the recorded split: this document, the recorded tab of
    /// this window, or the recorded file. False while it has to wait for a document.</summary>
    private bool TryRestoreSplit(AppSettings.SessionSplit rec)
    {
        if (!DocumentUp || !HasPageFunction("setViewSync")) return false;
        if (_split.IsOpen) return true;         // already open
        var orientation = SplitSetting.Orientation(rec.Orientation);
        if (AppSettings.SamePath(rec.Second, _path))
        {
            OpenSplit(orientation, null);       // "this document"
            return true;
        }
        var other = _group?.Tabs.FirstOrDefault(t => t != this && t.DocumentPath is { } p && AppSettings.SamePath(p, rec.Second));
        if (other == null)
        {
            // No tab shows it: show that file in the second pane instead
            // (a file that is gone leaves the split off).
            if (File.Exists(rec.Second)) OpenSplit(orientation, rec.Second);
            return true;
        }
        if (!other.DocumentUp) return false;  // the other tab's document isn't up yet
        OpenSplitFromCarry(other, new SplitCarry(orientation, false, false, null, null, false, null));
        return true;
    }

    private CoreWebView2 FirstCore => _webView.CoreWebView2;
    private CoreWebView2? SecondCore => _web2?.CoreWebView2;

    // ---- split view --------------------------------------------------------

    /// <summary>The container shown in place of _webView while a split is open: the first
    /// pane in its own host (so the host can place, and later tear down, the pair).</summary>
    private Control BuildSplitHost()
    {
        _splitHost.Attach(_webView);
        _splitHost.RatioChanged += (ratio, finished) =>
        {
            if (finished) AppSettings.SplitRatio = ratio;  // saved when the drag finishes
        };
        // The first pane taking the focus.
        _webView.Enter += (_2, _3) => SplitFocusChanged(false);
        _webView.GotFocus += (_2, _3) => SplitFocusChanged(false);
        FormClosed += (_2, _3) => TearDownSplit();
        return _splitHost;
    }

    /// <summary>View ▸ Split View: the layouts, the toggle, sync, the nudges and the
    /// second pane's document, plus the pane commands.</summary>
    private void AddSplitViewMenu(ToolStripMenuItem view)
    {
        var split = new ToolStripMenuItem("Sp&lit View");
        _splitVerticalItem = Item("&Vertical", Keys.None, (_2, _3) => OpenSplit(SplitOrientation.Vertical));
        _splitHorizontalItem = Item("&Horizontal", Keys.None, (_2, _3) => OpenSplit(SplitOrientation.Horizontal));
        _splitOffItem = Item("&Off", Keys.None, (_2, _3) => CloseSplit());
        _splitToggleItem = Item(SplitText.ToggleTitle(false, SplitOrientation.Vertical),
            Keys.Control | Keys.OemPipe, (_2, _3) => ToggleSplit(), "Ctrl+\\");
        _splitSyncItem = Item("S&ync Pan and Zoom", Keys.None,
            (_2, _3) => SetSplitSync(!_split.Sync));
        _splitSheetsItem = Item("Sync S&heets", Keys.None,
            (_2, _3) => SetSplitSyncSheets(!_split.SyncSheets));
        _splitResetItem = Item("&Reset Offset", Keys.None,
            (_2, _3) => NudgeSplit(0, 0));
        _splitOpenOtherItem = Item("Open &Another File in Second Pane…", Keys.None,
            (_2, _3) => ChooseFileForSecondPane());
        _splitShowSameItem = Item("Show This &Document in Second Pane", Keys.None,
            (_2, _3) => ShowInSecondPane(null));
        split.DropDownItems.AddRange(new ToolStripItem[]
        {
            _splitVerticalItem, _splitHorizontalItem, _splitOffItem,
            new ToolStripSeparator(), _splitToggleItem, new ToolStripSeparator(),
            _splitSyncItem, _splitSheetsItem,
        });
        foreach (var nudge in SplitNudges.All)
        {
            var dx = nudge.Dx;
            var dy = nudge.Dy;
            var menu = Item(nudge.Title, Keys.None, (_2, _3) => NudgeSplit(dx, dy));
            _splitNudgeItems.Add(menu);
            split.DropDownItems.Add(menu);
        }
        split.DropDownItems.AddRange(new ToolStripItem[]
        {
            _splitResetItem, new ToolStripSeparator(), _splitOpenOtherItem, _splitShowSameItem,
        });
        AddSplitPaneItems(split);
        split.DropDown.ShowItemToolTips = true;
        split.DropDownOpening += (_2, _3) => UpdateSplitCommands();
        view.DropDownItems.Add(split);
    }

    /// <summary>The status bar's split controls: the two sync toggles and the second
    /// pane's offset readout, placed before the shortcuts button and hidden at first.</summary>
    private void BuildSplitBand()
    {
        _splitSyncButton = new SplitBandButton(SplitBandButton.Glyph.Link,
            "Sync Pan and Zoom", "Sync pan and zoom between the panes");
        _splitSheetsButton = new SplitBandButton(SplitBandButton.Glyph.TwoPanes,
            "Sync Sheets", "Sync sheets: the other pane shows the same sheet");
        _splitSyncButton.Click += (_2, _3) => SetSplitSync(!_split.Sync);
        _splitSheetsButton.Click += (_2, _3) => SetSplitSyncSheets(!_split.SyncSheets);
        _splitOffsetButton = new ToolStripButton
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
            ToolTipText = "The second pane's offset from the first (View ▸ Split View ▸ "
                + "Nudge). Click to reset.",
            Visible = false,
            AccessibleName = "Second pane offset",
            AccessibleDescription = "The second pane's offset from the first (View ▸ Split View ▸ "
                + "Nudge). Click to reset.",
            Margin = new Padding(2, 0, 0, 0),
        };
        _splitOffsetButton.Click += (_2, _3) => NudgeSplit(0, 0);
        var c = _statusBar.Items.IndexOf(_shortcutsBandButton);
        _statusBar.Items.Insert(c < 0 ? _statusBar.Items.Count : c, _splitOffsetButton);
        _statusBar.Items.Insert(_statusBar.Items.IndexOf(_splitOffsetButton), _splitSheetsButton);
        _statusBar.Items.Insert(_statusBar.Items.IndexOf(_splitSheetsButton), _splitSyncButton);
        _splitSyncButton.Visible = _splitSheetsButton.Visible = false;
        UpdateSplitBand();
    }

    /// <summary>The split host and the split band's controls take the theme's colours.</summary>
    private void ApplySplitChrome()
    {
        _splitHost.BackColor = Chrome.Canvas;
        _splitHost.Invalidate(true);
        if (_splitOffsetButton != null) _splitOffsetButton.ForeColor = Chrome.BarForeground;
        _splitSyncButton?.Invalidate();
        _splitSheetsButton?.Invalidate();
    }

    private void UpdateSplitCommands()
    {
        if (_splitToggleItem == null) return;
        var supported = _ready && _docId != null && HasPageFunction("setViewSync");
        var open = _split.IsOpen;
        var reason = supported ? "" : "Needs the drawing view's setViewSync(), which this version doesn't have yet.";
        _splitVerticalItem.Checked = open && _split.Orientation == SplitOrientation.Vertical;
        _splitHorizontalItem.Checked = open && _split.Orientation == SplitOrientation.Horizontal;
        _splitOffItem.Checked = !open;
        Retitle(_splitToggleItem, SplitText.ToggleTitle(open, SplitSetting.Orientation(AppSettings.SplitView)));
        foreach (var item in new[] { _splitVerticalItem, _splitHorizontalItem, _splitToggleItem, _splitOpenOtherItem })
        {
            item.Enabled = supported;
            item.ToolTipText = reason;
        }
        _splitOffItem.Enabled = open;
        _splitSyncItem.Enabled = _splitSheetsItem.Enabled = open;
        _splitSyncItem.Checked = open && _split.Sync;
        _splitSheetsItem.Checked = open && _split.SyncSheets;
        foreach (var item in _splitNudgeItems) item.Enabled = open;
        _splitResetItem.Enabled = open && _split.HasOffset;
        _splitShowSameItem.Enabled = open && _split.OtherFile != null;
        UpdateSplitPaneItems(supported);
        UpdateSplitBand();
    }
}
