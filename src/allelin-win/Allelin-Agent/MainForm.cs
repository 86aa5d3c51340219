using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

// The split view: edits and views passed between the two panes, focus
// tracking, view sync and the shade.
internal sealed partial class MainForm
{
    // ================================================================= edits -

    /// Passes a batch of edits from one pane to the other while both show the
    /// same file. Batches meant for pane two while it is still loading are
    /// queued for it; once the queue is full, pane two is reloaded instead.
    private void RelayMirror(JsonElement m, bool fromSecond)
    {
        if (_split.OtherFile is not null || SecondCore is not { } second) return;
        if (_split.DropsSecondBatch(fromSecond)) return;

        var from = PageMessage.Int(m, "from");
        var sequence = PageMessage.Int(m, "seq");
        if (!_split.Book.Accept(from, sequence)) return;

        var ops = m.TryGetProperty("ops", out var o)
            && o.ValueKind == JsonValueKind.Array ? o : (JsonElement?)null;
        var batch = ops?.ValueKind == JsonValueKind.Array ? ops.Value.GetRawText() : "[]";
        var meta = m.TryGetProperty("meta", out var mt)
            && mt.ValueKind == JsonValueKind.Object ? mt.GetRawText() : null;
        if (ops?.ValueKind == JsonValueKind.Array) _split.Mirrored += ops.Value.GetArrayLength();
        long? layout = m.TryGetProperty("layout", out var l) && l.ValueKind == JsonValueKind.Number
                       && l.TryGetInt64(out var ly) ? ly : null;
        var script = SplitScripts.Receive(batch, fromSecond ? _split.Book.RelayFrom(from) : from, sequence, meta, layout);

        if (fromSecond) ExecOn(FirstCore, script);
        else if (_split.Seeded) ExecOn(second, script);
        else if (_secondLoading)
        {
            // Held for the pane two is about to load into; past the cap, a
            // reload is scheduled instead, unless one already is.
            if (_split.Book.Queued >= MaxQueuedMirror)
            {
                if (_secondReloadTimer is not { Enabled: true }) ScheduleSecondReload();
            }
            else _split.Book.Enqueue(from, sequence, script);
        }
    }

    // ================================================================== view -

    /// Makes the other pane follow a view change while the views are synced.
    private void RelayView(JsonElement m, bool fromSecond)
    {
        if (!(_split.Sync && _split.Seeded) || SecondCore is not { } second) return;
        if (JsonNode.Parse(m.GetRawText()) is not JsonObject view) return;
        var to = SplitScripts.Follow(SplitScripts.ViewOf(view),
                                     _split.OffsetX, _split.OffsetY, fromSecond);
        ExecOn(fromSecond ? FirstCore : second, to);
    }

    // ============================================================ tools & bar -

    private ContextRequest SplitContextRequest(ContextRequest request)
    {
        if (!_split.IsOpen || !_split.FocusedSecond || _web2 is null) return request;
        var scale = DeviceDpi / 96.0;
        var h = _web2.Left - _webView.Left;
        var v = _web2.Top - _webView.Top;
        return request with { X = request.X + h / scale, Y = request.Y + v / scale };
    }

    /// Records which pane has keyboard focus. Any edit in progress ends, and
    /// when the focus moved, the pane that now has it takes the current tool.
    private void SplitFocusChanged(bool second)
    {
        if (!_split.IsOpen || IsDisposed) return;
        if (!_split.FocusChanged(second, out var moved)) return;
        _splitHost.FocusedSecond = second;
        if (_split.OtherFile is not null) _group?.Refresh();
        if (_pageEditing || _formEditing)
        {
            _pageEditing = false;
            _formEditing = false;
            UpdateCommands();
        }
        if (moved) ExecOn(second ? SecondCore : FirstCore, SplitScripts.TakeTool(_tool));
    }

    /// Polled: notes which pane holds the focus.
    private void OnSplitFocusTick(object? sender, EventArgs e)
    {
        if (!_split.IsOpen || IsDisposed) return;
        if (_web2?.ContainsFocus == true) SplitFocusChanged(true);
        else if (_webView.ContainsFocus) SplitFocusChanged(false);
    }

    /// Focuses the second pane and records it now, not a pump late.
    private void FocusSecondPane()
    {
        if (_web2 is null) return;
        _web2.Focus();
        SplitFocusChanged(true);
    }

    /// The other way: to pane one, now.
    private void FocusPrimaryPane()
    {
        _webView.Focus();
        SplitFocusChanged(false);
    }

    // ============================================================ follow link -

    /// Tells both panes whether their views are synced, and when they are,
    /// brings the other pane to the focused one's view at once.
    private void ApplySplitSync()
    {
        if (!_split.IsOpen || SecondCore is not { } second || !_split.Seeded) { UpdateSplitCommands(); return; }
        var js = SplitScripts.SetViewSync(_split.Sync, _split.SyncSheets);
        ExecOn(FirstCore, js);
        ExecOn(second, js);
        if (_split.Sync) _ = AlignSplitAsync(_split.FocusedSecond);
        UpdateSplitCommands();
    }

    /// Reads the leader's view and puts the other pane where it belongs. Async
    /// because the read is, so the split may have closed by the time it returns.
    private async Task AlignSplitAsync(bool leaderSecond)
    {
        if (!_split.IsOpen || SecondCore is not { } second || FirstCore is not { } first) return;
        var from = Js.DecodeString(await ExecOn(leaderSecond ? second : first,
            "JSON.stringify(window.allelin.viewsync.current())"));
        if (string.IsNullOrEmpty(from) || from == "null" || !_split.IsOpen) return;   // nothing to follow, or gone meanwhile
        ExecOn(leaderSecond ? first : second,
               SplitScripts.Follow(from, _split.OffsetX, _split.OffsetY, leaderSecond));
    }

    private void SetSplitSync(bool on)
    {
        if (!_split.IsOpen) return;
        _split.Sync = on;
        ApplySplitSync();
    }

    /// Turns sheet syncing on or off and re-applies the sync.
    private void SetSplitSyncSheets(bool on)
    {
        if (!_split.IsOpen) return;
        _split.SetSyncSheets(on);
        ApplySplitSync();
    }

    /// Moves the split's offset; if that turned sync on, it is applied,
    /// otherwise the second pane is realigned to the first.
    private void NudgeSplit(double dx, double dy)
    {
        if (!_split.IsOpen) return;
        var result = _split.Nudge(dx, dy, _zoom);
        if (result == SplitNudgeResult.SyncTurnedOn) ApplySplitSync();
        else AlignSplitAsync(false);
        UpdateSplitCommands();
    }

    // ================================================================= shade -

    /// Shows or clears a shade. In a vertical split a shown shade goes only to
    /// the pane on its own side; clearing it, or any other arrangement, goes to
    /// both panes.
    private void ApplySplitShade(PanelSide side, bool show, string script)
    {
        bool vertical = _split.Orientation == SplitOrientation.Vertical;
        bool first = !show || !vertical || side == PanelSide.Left;
        bool second = !show || !vertical || side == PanelSide.Right;
        if (first) ExecOn(FirstCore, script);
        if (second) ExecOn(SecondCore, script);
    }

}
