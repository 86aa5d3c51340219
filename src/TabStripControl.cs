/*
 * Paints a group's tabs and turns pointer input into calls on the host window and the group. Every
 * paint, hit test and accessible bound reads the tabs afresh through the group delegate and takes
 * slots from TabStripLayout in 96-dpi units, then converts them with the dpi scale and the scroll
 * offset, so drawing and hit testing agree. The pointer fields are shared between the mouse
 * handlers and OnPaint. A left press records a tab and a point, moving past the threshold turns it
 * into a drag, and the release moves the tab, hands it to a pane, or acts as a click. Accessible
 * children mirror the tabs by index, with the + last.
 */
using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>
/// The row of document tabs under a window's menu bar, shown once its group holds two tabs. Each
/// tab carries its document's name, a dot while it has unsaved changes, a ✕ that closes it, and
/// while Split View holds two tabs, the ring or dot of the pane it shows in; the tab in front is
/// lit and underlined. A click chooses a tab (through the window, which may move the panes), a
/// middle click closes it, a right click opens its menu, and a drag moves it along the row, or
/// onto one of the window's panes. The trailing + opens a new tab.
/// </summary>
/// <remarks>
/// Where everything sits comes from <see cref="TabStripLayout"/>, in 96-dpi units; the words from
/// <see cref="TabText"/>. When the tabs are wider than the row, it scrolls to keep the front tab
/// in view.
/// </remarks>
internal sealed class TabStripControl : Control
{
    /// <summary>
    /// The window the strip defers to for pane markers, choosing a tab, the tab menu and drops onto
    /// a pane.
    /// </summary>
    private readonly MainForm _host;
    private readonly Func<TabGroup> _group;
    private readonly Action _newTab;
    private readonly ThemedToolTip _tip = new() { ShowAlways = true };
    /// <summary>
    /// The text last given to the tooltip; SetTip compares against it so the tooltip is only set
    /// again when the text changes.
    /// </summary>
    private string _tipText = "";

    // What is under the pointer: a tab (and whether its ✕), or the +.
    private int _hot = -1;
    /// <summary>
    /// _hotClose means something only while _hot is a tab; _hotPlus is only set while no tab is
    /// under the pointer.
    /// </summary>
    private bool _hotClose, _hotPlus;

    // A press on a tab, and the drag it may turn into.
    private int _pressed = -1;
    /// <summary>
    /// In device pixels: the start point for measuring the drag threshold.
    /// </summary>
    private Point _pressAt;
    private bool _dragging;
    /// <summary>
    /// The slot the dragged tab would land at; -1 when not dragging or when the pointer is outside
    /// the row.
    /// </summary>
    private int _dropIndex = -1;

    // How far the row is scrolled, in 96-dpi units.
    private int _scroll;

    /// <param name="host">The window the strip sits in.</param>
    /// <param name="group">The window's group, read at each use: a window moved to another group takes its strip along.</param>
    /// <param name="newTab">What the + does.</param>
    public TabStripControl(MainForm host, Func<TabGroup> group, Action newTab)
    {
        _host = host;
        _group = group;
        _newTab = newTab;
        // OnPaint clears and draws the whole row itself, so double buffering avoids flicker, and a
        // resize repaints because every slot depends on the width.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw, true);
        // Not selectable, so it cannot take the keyboard focus.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        Dock = DockStyle.Top;
        Height = LogicalToDeviceUnits(TabStripLayout.Height);
        Visible = false;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Document tabs";
    }

    /// <summary>
    /// An empty list when the delegate yields null, so every loop and layout call below works with
    /// zero tabs.
    /// </summary>
    private IReadOnlyList<MainForm> Tabs => _group()?.Tabs ?? [];

    /// <summary>
    /// Device pixels per 96-dpi unit: 144 dpi gives 1.5.
    /// </summary>
    private float Scale => DeviceDpi / 96f;

    /// <summary>The row's width in 96-dpi units.</summary>
    private int LogicalWidth => (int)Math.Floor(ClientSize.Width / Scale);

    /// <summary>A pointer's x in the row's 96-dpi units, scroll included.</summary>
    private int LogicalX(int x) => (int)Math.Floor(x / Scale) + _scroll;

    /// <summary>
    /// No scroll term here: the row only scrolls sideways.
    /// </summary>
    private int LogicalY(int y) => (int)Math.Floor(y / Scale);

    /// <summary>
    /// Scroll is taken off before scaling, and each edge is rounded on its own so neighbouring
    /// slots share an edge. For x 100, width 50, scroll 20 and scale 1.5, the edges land at 120 and
    /// 195.
    /// </summary>
    private Rectangle ToDevice(int x, int y, int width, int height) => Rectangle.FromLTRB(
        (int)Math.Round((x - _scroll) * Scale), (int)Math.Round(y * Scale),
        (int)Math.Round((x + width - _scroll) * Scale), (int)Math.Round((y + height) * Scale));

    /// <summary>Scrolls the row just enough to show the front tab whole.</summary>
    private void KeepFrontInView()
    {
        var tabs = Tabs;
        var width = LogicalWidth;
        var content = TabStripLayout.ContentWidth(tabs.Count, width);
        var slots = TabStripLayout.Tabs(tabs.Count, width);
        var front = _group()?.Current is { } c ? IndexOfTab(c) : -1;
        // The old scroll is first held within the content, so a row that lost tabs or grew wider
        // does not stay scrolled past its end. For content 600 in a width of 400, scroll stays
        // between 0 and 200.
        var scroll = Math.Clamp(_scroll, 0, Math.Max(0, content - width));
        if (front >= 0)
        {
            // A front slot at 350 with width 120, seen from scroll 0 in a width of 400, ends at
            // 470, past 400, so scroll becomes 70. A slot left of the view pulls scroll back to
            // its own x.
            var (x, w) = slots[front];
            if (x < scroll)
            {
                scroll = x;
            }
            else if (x + w > scroll + width)
            {
                scroll = x + w - width;
            }
        }
        _scroll = Math.Max(0, scroll);
    }

    /// <summary>
    /// Matches by reference, so only the very window counts as found.
    /// </summary>
    private int IndexOfTab(MainForm tab)
    {
        var tabs = Tabs;
        for (var i = 0; i < tabs.Count; i++)
        {
            if (ReferenceEquals(tabs[i], tab))
            {
                return i;
            }
        }
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var tabs = Tabs;
        var width = LogicalWidth;
        // Run on every paint, before any slot is converted, so each repaint brings the front tab
        // into view with the current scroll.
        KeepFrontInView();
        g.Clear(Chrome.Canvas);
        var scale = Scale;
        var front = _group()?.Current;
        var slots = TabStripLayout.Tabs(tabs.Count, width);
        // A disposed tab gets no marker, so the host is never asked about a closed window.
        var markers = tabs.Select(t => t.IsDisposed ? PaneMarker.None : _host.TabMarker(t)).ToList();
        // Markers are drawn only when some tab is marked Other, that is when two tabs are marked.
        // A single Focused marker is left undrawn.
        var showMarkers = markers.Contains(PaneMarker.Other);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (var i = 0; i < tabs.Count; i++)
        {
            var tab = tabs[i];
            var (x, w) = slots[i];
            var r = ToDevice(x, 0, w, TabStripLayout.Height);
            var isFront = ReferenceEquals(tab, front);
            var hot = i == _hot && !_dragging;
            if (isFront)
            {
                using var fill = new SolidBrush(Chrome.Surface);
                g.FillRectangle(fill, r);
                using var underline = new SolidBrush(Chrome.Accent);
                g.FillRectangle(underline, ToDevice(x, TabStripLayout.Height - TabStripLayout.Underline, w, TabStripLayout.Underline));
            }
            else if (hot || i == _pressed)
            {
                // A tab that is not in front gets an inset rounded fill while hot or pressed.
                Chrome.FillRounded(g, Chrome.Sunken, RectangleF.Inflate(r, -2 * scale, -3 * scale), 5 * scale);
            }
            // The rule at a tab's left edge is drawn only between two tabs that are both not in
            // front. The front tab's own fill marks its edges.
            if (i > 0 && !isFront && !ReferenceEquals(tabs[i - 1], front))
            {
                using var rule = new Pen(Chrome.BorderSubtle, Math.Max(1f, scale));
                g.DrawLine(rule, r.Left, r.Top + 7 * scale, r.Left, r.Bottom - 7 * scale);
            }

            var textLeft = x + TabStripLayout.TextInset;
            if (showMarkers && markers[i] != PaneMarker.None)
            {
                // The marker is 8 units square and centred vertically. The text then moves right
                // by its width plus a 6-unit gap.
                DrawMarker(g, markers[i], ToDevice(textLeft, (TabStripLayout.Height - 8) / 2, 8, 8));
                textLeft += 8 + 6;
            }
            var closeX = TabStripLayout.CloseX(x, w);
            // Text stops 4 units short of the close box. Math.Max keeps the width from going
            // negative on a narrow tab; the ellipsis trims long names.
            var text = ToDevice(textLeft, 0, Math.Max(0, closeX - 4 - textLeft), TabStripLayout.Height);
            TextRenderer.DrawText(g, TabText.Title(tab.DocumentPath), Font, text,
                isFront ? Chrome.Text : Chrome.TextMuted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            // The ✕ under the pointer and on the tab in front; elsewhere a tab with unsaved work shows its dot there.
            var close = ToDevice(closeX, TabStripLayout.CloseInset, TabStripLayout.CloseSize, TabStripLayout.CloseSize);
            // IsDirty is only read on a live window.
            var dirty = !tab.IsDisposed && tab.IsDirty;
            if (hot && _hotClose)
            {
                Chrome.FillRounded(g, Chrome.Border, close, 4 * scale);
            }
            // A hot tab, or a front tab with no unsaved work, shows the ✕. Any other tab with
            // unsaved work shows the dot in its place, and the rest show nothing there.
            if (hot || (isFront && !dirty))
            {
                DrawCross(g, close, hot && _hotClose ? Chrome.Text : Chrome.TextMuted);
            }
            else if (dirty)
            {
                DrawDot(g, close);
            }
        }

        var plusX = TabStripLayout.PlusX(tabs.Count, width);
        var plus = ToDevice(plusX, 0, TabStripLayout.PlusWidth, TabStripLayout.Height);
        if (_hotPlus)
        {
            Chrome.FillRounded(g, Chrome.Sunken, RectangleF.Inflate(plus, -3 * scale, -3 * scale), 5 * scale);
        }
        using (var pen = new Pen(_hotPlus ? Chrome.Text : Chrome.TextMuted, 1.5f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // Two strokes of 5 units each side of the centre, scaled, make the +.
            float cx = plus.X + plus.Width / 2f, cy = plus.Y + plus.Height / 2f, half = 5 * scale;
            g.DrawLine(pen, cx - half, cy, cx + half, cy);
            g.DrawLine(pen, cx, cy - half, cx, cy + half);
        }

        // The bounds check matters because the slot list is recomputed from the current tab count
        // on each paint.
        if (_dragging && _dropIndex >= 0 && _dropIndex < slots.Count)
        {
            // Where the dragged tab would land: before the slot's tab, or after it when moving right.
            var (x, w) = slots[_dropIndex];
            // With tab 1 pressed, a drop index of 3 puts the mark at slot 3's right edge, and a
            // drop index of 0 at slot 0's left edge.
            var at = _dropIndex > _pressed ? x + w : x;
            using var mark = new SolidBrush(Chrome.Accent);
            g.FillRectangle(mark, ToDevice(at - 1, 4, 2, TabStripLayout.Height - 8));
        }

        using var border = new Pen(Chrome.Border, Math.Max(1f, scale));
        // Drawn half a scaled pixel up from the bottom so the stroke stays inside the control.
        g.DrawLine(border, 0, Height - 0.5f * scale, Width, Height - 0.5f * scale);
    }

    private static void DrawCross(Graphics g, Rectangle r, Color colour)
    {
        // Sized on a 16-unit box. A 16-pixel box gives arms of 3.5 pixels each way and a 1.4-pixel
        // pen, and a larger box grows both.
        var s = r.Width / 16f;
        using var pen = new Pen(colour, 1.4f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, half = 3.5f * s;
        g.DrawLine(pen, cx - half, cy - half, cx + half, cy + half);
        g.DrawLine(pen, cx - half, cy + half, cx + half, cy - half);
    }

    private static void DrawDot(Graphics g, Rectangle r)
    {
        // The dot is 45% of the box's height, centred in it.
        var d = r.Height * 0.45f;
        using var brush = new SolidBrush(Chrome.TextMuted);
        g.FillEllipse(brush, r.X + (r.Width - d) / 2f, r.Y + (r.Height - d) / 2f, d, d);
    }

    // The focused pane's tab gets the accent ring; the other pane's tab a muted dot.
    private void DrawMarker(Graphics g, PaneMarker marker, Rectangle r)
    {
        if (marker == PaneMarker.Focused)
        {
            using var pen = new Pen(Chrome.Accent, 1.5f * Scale);
            // Inset by half the pen's width so the ring's stroke stays within r.
            g.DrawEllipse(pen, RectangleF.Inflate(r, -0.75f * Scale, -0.75f * Scale));
        }
        else
        {
            using var brush = new SolidBrush(Chrome.TextMuted);
            g.FillEllipse(brush, r);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var tabs = Tabs;
        var width = LogicalWidth;
        // Dragging only follows a left press that landed on a tab.
        if (_pressed >= 0 && e.Button == MouseButtons.Left)
        {
            // The distance is the sum of the x and y moves in device pixels, set against the
            // threshold converted from 96-dpi units.
            var moved = Math.Abs(e.X - _pressAt.X) + Math.Abs(e.Y - _pressAt.Y);
            if (!_dragging && moved >= LogicalToDeviceUnits(TabStripLayout.DragThreshold))
            {
                _dragging = true;
                SetTip("");
            }
            if (_dragging)
            {
                // Outside the row the drop index is -1, which on release sends the tab to the host
                // as a drop onto a pane.
                var drop = ClientRectangle.Contains(e.Location)
                    ? TabStripLayout.DropIndex(tabs.Count, width, _pressed, LogicalX(e.X)) : -1;
                Cursor = ClientRectangle.Contains(e.Location) ? Cursors.SizeWE : Cursors.Default;
                if (drop != _dropIndex)
                {
                    _dropIndex = drop;
                    Invalidate();
                }
                // Hover tracking is skipped for the whole drag.
                return;
            }
        }
        var x = LogicalX(e.X);
        var hot = TabStripLayout.HitTab(tabs.Count, width, x);
        var hotClose = false;
        if (hot >= 0)
        {
            var (tx, tw) = TabStripLayout.Tabs(tabs.Count, width)[hot];
            hotClose = TabStripLayout.HitClose(tx, tw, x, LogicalY(e.Y));
        }
        var hotPlus = hot < 0 && TabStripLayout.HitPlus(tabs.Count, width, x);
        if (hot != _hot || hotClose != _hotClose || hotPlus != _hotPlus)
        {
            _hot = hot;
            _hotClose = hotClose;
            _hotPlus = hotPlus;
            Invalidate();
        }
        // The tooltip follows in order: the + first, then nothing off the tabs, then the ✕, then
        // the tab's document.
        SetTip(hotPlus ? TabText.NewTabTip
            : hot < 0 ? ""
            : hotClose ? TabText.CloseTip
            : TabText.Tooltip(tabs[hot].DocumentPath));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Mid-drag, leaving the row keeps the drag state so a release outside can still reach a
        // pane.
        if (_dragging)
        {
            return;
        }
        _hot = -1;
        _hotClose = _hotPlus = false;
        SetTip("");
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var tabs = Tabs;
        var index = TabStripLayout.HitTab(tabs.Count, LogicalWidth, LogicalX(e.X));
        // Only a left press is remembered. Middle and right buttons act on whatever tab lies under
        // the release.
        _pressed = e.Button == MouseButtons.Left ? index : -1;
        _pressAt = e.Location;
        _dragging = false;
        _dropIndex = -1;
        if (index >= 0)
        {
            Invalidate();
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var tabs = Tabs;
        var width = LogicalWidth;
        var x = LogicalX(e.X);
        var index = TabStripLayout.HitTab(tabs.Count, width, x);
        // The drag state is copied and cleared before acting, because closing, moving or choosing
        // a tab can change the group and repaint the strip.
        var pressed = _pressed;
        var dragging = _dragging;
        var drop = _dropIndex;
        _pressed = -1;
        _dragging = false;
        _dropIndex = -1;
        Cursor = Cursors.Default;
        Invalidate();
        if (dragging)
        {
            // This guards against the tab list shrinking during the drag.
            if (pressed < tabs.Count)
            {
                var tab = tabs[pressed];
                if (ClientRectangle.Contains(e.Location))
                {
                    if (drop >= 0)
                    {
                        _group()?.Move(tab, drop);
                    }
                }
                else
                {
                    // The release point goes to the host in screen coordinates.
                    _host.DropTabOnPane(tab, PointToScreen(e.Location));
                }
            }
            return;
        }
        switch (e.Button)
        {
            // A click counts only when released on the tab it pressed. The ✕ hit test uses the
            // release point.
            case MouseButtons.Left when index >= 0 && index == pressed:
                var (tx, tw) = TabStripLayout.Tabs(tabs.Count, width)[index];
                if (TabStripLayout.HitClose(tx, tw, x, LogicalY(e.Y)))
                {
                    tabs[index].CloseTab();
                }
                else
                {
                    _host.ChooseTab(tabs[index]);
                }
                break;
            case MouseButtons.Left when index < 0 && TabStripLayout.HitPlus(tabs.Count, width, x):
                _newTab();
                break;
            // A middle click closes the tab under the release, whatever was pressed.
            case MouseButtons.Middle when index >= 0:
                tabs[index].CloseTab();
                break;
            case MouseButtons.Right when index >= 0:
                _host.ShowTabMenu(tabs[index], PointToScreen(e.Location));
                break;
        }
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing the mouse capture during a drag cancels it without moving the tab.
        if (!Capture && _dragging)
        {
            _pressed = -1;
            _dragging = false;
            _dropIndex = -1;
            Cursor = Cursors.Default;
            Invalidate();
        }
    }

    private void SetTip(string text)
    {
        // Mouse moves call this constantly, so an unchanged text returns early.
        if (text == _tipText)
        {
            return;
        }
        _tipText = text;
        _tip.SetToolTip(this, text);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tooltip component belongs to the strip and goes with it.
            _tip.Dispose();
        }
        base.Dispose(disposing);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new StripAccessible(this);

    // Each tab, and the +, as children a screen reader can name and press.
    private sealed class StripAccessible(TabStripControl strip) : ControlAccessibleObject(strip)
    {
        public override AccessibleRole Role => AccessibleRole.PageTabList;

        /// <summary>
        /// One child for each tab, plus one for the +.
        /// </summary>
        public override int GetChildCount() => strip.Tabs.Count + 1;

        /// <summary>
        /// The index equal to the tab count names the +; anything outside 0 to that count gives
        /// null.
        /// </summary>
        public override AccessibleObject? GetChild(int index) =>
            index < 0 || index > strip.Tabs.Count ? null
                : index == strip.Tabs.Count ? new PlusAccessible(strip, this)
                : new TabAccessible(strip, this, index);
    }

    /// <summary>
    /// Holds a position rather than a window, so it answers for whichever tab sits at that index
    /// when asked. Tab is null once the index is past the end.
    /// </summary>
    private sealed class TabAccessible(TabStripControl strip, AccessibleObject parent, int index) : AccessibleObject
    {
        private MainForm? Tab => index < strip.Tabs.Count ? strip.Tabs[index] : null;

        private bool IsFront => Tab is { } tab && ReferenceEquals(strip._group()?.Current, tab);

        public override AccessibleObject Parent => parent;

        public override AccessibleRole Role => AccessibleRole.PageTab;

        public override string Name
        {
            get
            {
                if (Tab is not { IsDisposed: false } tab)
                {
                    return "";
                }
                // The pane's spoken text is appended only when the tab has a marker to speak.
                var spoken = TabText.Spoken(tab.DocumentPath, index, strip.Tabs.Count, IsFront, tab.IsDirty);
                var pane = PaneText.Spoken(strip._host.TabMarker(tab));
                return pane.Length > 0 ? spoken + ", " + pane : spoken;
            }
            // The name is always computed, so setting it does nothing.
            set { }
        }

        public override AccessibleStates State =>
            AccessibleStates.Selectable | (IsFront ? AccessibleStates.Selected : AccessibleStates.None);

        public override string DefaultAction => "Switch";

        public override Rectangle Bounds
        {
            get
            {
                // Empty bounds come before the handle exists or when the index has gone stale.
                if (!strip.IsHandleCreated || index >= strip.Tabs.Count)
                {
                    return Rectangle.Empty;
                }
                var (x, w) = TabStripLayout.Tabs(strip.Tabs.Count, strip.LogicalWidth)[index];
                // Uses the same layout and conversion as painting, so the reported rectangle
                // matches the drawn tab.
                return strip.RectangleToScreen(strip.ToDevice(x, 0, w, TabStripLayout.Height));
            }
        }

        public override void DoDefaultAction()
        {
            if (Tab is { IsDisposed: false } tab)
            {
                strip._host.ChooseTab(tab);
            }
        }
    }

    private sealed class PlusAccessible(TabStripControl strip, AccessibleObject parent) : AccessibleObject
    {
        public override AccessibleObject Parent => parent;

        public override AccessibleRole Role => AccessibleRole.PushButton;

        public override string Name
        {
            get => AccessibleText.Button(TabText.NewTab, TabText.NewTabKeys);
            set { }
        }

        public override string Description => TabText.NewTabTip;

        public override string DefaultAction => "Press";

        /// <summary>
        /// The + reports its painted rectangle in screen coordinates, and empty bounds before the
        /// handle exists.
        /// </summary>
        public override Rectangle Bounds => strip.IsHandleCreated
            ? strip.RectangleToScreen(strip.ToDevice(TabStripLayout.PlusX(strip.Tabs.Count, strip.LogicalWidth), 0,
                TabStripLayout.PlusWidth, TabStripLayout.Height))
            : Rectangle.Empty;

        public override void DoDefaultAction() => strip._newTab();
    }
}
