/*
 * Runs a modal window where the user places numbered points on each overlay source sheet, one pane
 * per source, all sharing one OverlayPickModel that holds the points. The form builds one pane per
 * source, and each pane fetches its rendered sheet from the host in the background, gives the
 * model the sheet size and transform, restores any saved points, then shows the sheet in a canvas.
 * The canvas turns mouse presses and drags into model calls in picture coordinates and raises
 * Changed, which the pane passes on to the form to refresh the Use button and hint. Wheel zoom and
 * scroll requests go from the canvas up to its pane, which owns the scroll position and the fit
 * and centring logic.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// A preview canvas for choosing points on one sheet. The sheet bitmap is drawn
// scaled by the zoom; the numbered markers are repainted over it on every change.
internal sealed class OverlayPickCanvas : Control
{
    /// <summary>
    /// Which source this canvas shows; every model call is scoped by it.
    /// </summary>
    private readonly int _index;
    private readonly OverlayPickModel _pick;
    private readonly Color _color;
    private Bitmap? _picture;
    /// <summary>
    /// Index of the marker under the mouse during a drag, or -1 when no drag is active.
    /// </summary>
    private int _dragging = -1;

    /// <summary>
    /// Raised once per gesture: after a press, after a drag ends and through RaiseChanged, never
    /// during mouse moves.
    /// </summary>
    public event Action? Changed;
    public event Action<double, Point>? ZoomRequested;
    public event Action<int, int>? ScrollRequested;

    public OverlayPickCanvas(int index, OverlayPickModel pick, Color color)
    {
        _index = index;
        _pick = pick;
        _color = color;
        DoubleBuffered = true;
        Cursor = Cursors.Cross;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
    }

    public int PictureWidth => _picture?.Width ?? 0;
    public int PictureHeight => _picture?.Height ?? 0;
    public double Zoom { get; private set; } = 1;

    public void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// The canvas takes ownership of the bitmap and disposes the previous one. Reapplying the
    /// current zoom resizes the control to the new picture.
    /// </summary>
    public void SetPicture(Bitmap picture)
    {
        _picture?.Dispose();
        _picture = picture;
        SetZoom(Zoom);
    }

    public void SetZoom(double zoom)
    {
        // Zoom is kept in 0.05..8, and the control is the picture size times zoom, rounded, at
        // least 1 px: 1000x1400 at 0.5 gives 500x700. With no picture the size is empty.
        Zoom = Math.Clamp(zoom, 0.05, 8);
        Size = _picture is null
            ? Size.Empty
            : new Size(Math.Max(1, (int)Math.Round(_picture.Width * Zoom)),
                Math.Max(1, (int)Math.Round(_picture.Height * Zoom)));
        Invalidate();
    }

    /// <summary>
    /// Markers live in picture coordinates so they survive zoom changes; at zoom 2 the control
    /// point (100,40) maps to (50,20).
    /// </summary>
    private OverlayPoint ToPicture(Point p) => new(p.X / Zoom, p.Y / Zoom);

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        // Taking focus on hover lets wheel events reach this canvas without a click first.
        if (!Focused) Focus();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left || _picture is null) return;
        // The model decides what the press does, given the picture point, the current zoom and
        // whether Alt is held, and returns the marker index to drag.
        var (press, grabbed) = _pick.Press(_index, ToPicture(e.Location), Zoom, ModifierKeys.HasFlag(Keys.Alt));
        switch (press)
        {
            case OverlayPress.Placed:
            // A newly placed point starts a drag as well, so it can be adjusted before the button
            // is released.
            case OverlayPress.Grabbed: _dragging = grabbed; break;
            // A press refused as full beeps and returns before the repaint and Changed, since
            // nothing changed. Any other result falls through with no drag but still repaints and
            // notifies.
            case OverlayPress.Full: System.Media.SystemSounds.Beep.Play(); return;
        }
        Invalidate();
        Changed?.Invoke();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Moves only repaint; listeners hear about the new position once, on mouse up.
        if (_dragging < 0) return;
        _pick.Drag(_index, _dragging, ToPicture(e.Location));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging < 0) return;
        _dragging = -1;
        Changed?.Invoke();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Ctrl+wheel zooms, Shift+wheel scrolls sideways and a plain wheel scrolls vertically. The
        // delta is negated because wheel-up is positive but must move the view toward the top.
        if (ModifierKeys.HasFlag(Keys.Control))
        {
            // The anchor is converted to the parent's client coordinates because the pane measures
            // it against the viewport and the canvas's Left and Top.
            var point = Parent is { } parent ? parent.PointToClient(PointToScreen(e.Location)) : e.Location;
            // Only the direction matters to the pane, which takes the next step from its own zoom
            // ladder.
            ZoomRequested?.Invoke(e.Delta > 0 ? 1.6 : 1.0 / 1.6, point);
        }
        else if (ModifierKeys.HasFlag(Keys.Shift)) ScrollRequested?.Invoke(-e.Delta, 0);
        else ScrollRequested?.Invoke(0, -e.Delta);
        // Marking the event handled stops the scroll panel from also scrolling on the same wheel
        // turn.
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Color.White);
        if (_picture is null) return;
        // Bicubic smooths a shrunk sheet, while nearest neighbour keeps enlarged pixels as sharp
        // blocks for precise placement.
        g.InterpolationMode = Zoom < 1 ? System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic : System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.DrawImage(_picture, new Rectangle(0, 0, Width, Height), 0, 0, _picture.Width, _picture.Height, GraphicsUnit.Pixel);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Marker sizes are in control pixels and are not scaled by zoom, so markers look the same
        // at every zoom. Each marker is a crosshair with 22 px arms, a 4.5 px ring at the point
        // and a 10 px numbered disc offset 16 px right and up.
        const float radius = 10, arm = 22, thick = 1.5f, tab = 4.5f, tabOffset = 16;
        var markers = _pick.Markers(_index);
        using var pen = new Pen(_color, thick);
        using var fill = new SolidBrush(_color);
        using var edge = new Pen(Color.White, thick);
        using var number = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
        for (var i = 0; i < markers.Count; i++)
        {
            // Stored picture coordinates are scaled back to control pixels.
            var x = (float)(markers[i].X * Zoom);
            var y = (float)(markers[i].Y * Zoom);
            g.DrawLine(pen, x - arm, y, x + arm, y);
            g.DrawLine(pen, x, y - arm, x, y + arm);
            g.DrawEllipse(pen, x - tab, y - tab, 2 * tab, 2 * tab);
            var tx = x + tabOffset;
            var ty = y - tabOffset;
            g.FillEllipse(fill, tx - radius, ty - radius, 2 * radius, 2 * radius);
            g.DrawEllipse(edge, tx - radius, ty - radius, 2 * radius, 2 * radius);
            // Labels are 1-based positions in the model's marker list, so the numbers follow the
            // model's order.
            TextRenderer.DrawText(g, (i + 1).ToString(global::System.Globalization.CultureInfo.InvariantCulture), number,
                new Rectangle((int)(tx - radius), (int)(ty - radius), (int)(2 * radius), (int)(2 * radius)),
                Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The bitmap belongs to the canvas since SetPicture, so it is released here.
        if (disposing) _picture?.Dispose();
        base.Dispose(disposing);
    }
}

// One sheet pane: a strip with its filename, count and zoom buttons over the
// scrolled sheet.
internal sealed class OverlayPickPane : Panel
{
    private readonly int _index;
    private readonly OverlayPickModel _pick;
    private readonly Action _changed;
    private readonly Label _name;
    private readonly Label _count;
    private readonly Panel _scroll;
    private readonly OverlayPickCanvas _canvas;
    /// <summary>
    /// Set by any zoom step. While it is set, a resize only recentres the sheet instead of
    /// refitting it; the Fit button clears it.
    /// </summary>
    private bool _userZoomed;

    public OverlayPickPane(int index, OverlayPickModel pick, Color color, Action changed)
    {
        _index = index;
        _pick = pick;
        _changed = changed;
        _name = new Label
        {
            Text = "Loading…",
            AutoEllipsis = true,
            AutoSize = false,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", 9f)
        };
        _count = new Label { AutoSize = true, ForeColor = Chrome.TextMuted, Anchor = AnchorStyles.Left };
        _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Chrome.Sunken };
        _canvas = new OverlayPickCanvas(index, pick, color);
        _canvas.Changed += () => { _count.Text = pick.CountText(index); changed(); };
        _canvas.ZoomRequested += (factor, at) => ZoomBy(factor, at);
        // AutoScrollPosition reads back negative but is set with positive values, hence the
        // negation. Scrolled 200 down it reads (0,-200); a wheel-down delta of -120 gives dy 120,
        // so the new position is (0,320).
        _canvas.ScrollRequested += (dx, dy) =>
            _scroll.AutoScrollPosition = new Point(-_scroll.AutoScrollPosition.X + dx, -_scroll.AutoScrollPosition.Y + dy);
        Button Small(string text, string name, Action run)
        {
            var button = new Button { Text = text, AutoSize = true, MinimumSize = Units.Size(26, 0), Margin = new Padding(2, 0, 0, 0), AccessibleName = name };
            button.Click += (_, _) => run();
            return button;
        }
        _canvas.AccessibleName = OverlayPickModel.PaneLabel(index);
        var swatch = new Panel
        {
            Width = Units.X(12),
            Height = Units.X(12),
            BackColor = color,
            Anchor = AnchorStyles.Left,
            // The swatch occupies its own AutoSize cell, so this margin is the
            // gap between the swatch and the filename.
            Margin = new Padding(0, 0, 6, 0)
        };
        _count.Text = pick.CountText(index);
        var strip = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = Units.X(36),
            ColumnCount = 7,
            RowCount = 1,
            Padding = Units.Pad(10, 4, 8, 4)
        };
        // The seven columns are the swatch, the filename taking all spare width, then count, −,
        // Fit, + and Clear, each sized to its content.
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        strip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        for (var i = 0; i < 5; i++) strip.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        strip.Controls.Add(swatch, 0, 0);
        strip.Controls.Add(_name, 1, 0);
        strip.Controls.Add(_count, 2, 0);
        strip.Controls.Add(Small("−", OverlayPickModel.ZoomLabel(index) + ", zoom out", () => ZoomBy(1.0 / 1.6, null)), 3, 0);
        strip.Controls.Add(Small("Fit", OverlayPickModel.ZoomLabel(index) + ", fit", () => { _userZoomed = false; Fit(); }), 4, 0);
        strip.Controls.Add(Small("+", OverlayPickModel.ZoomLabel(index) + ", zoom in", () => ZoomBy(1.6, null)), 5, 0);
        // The canvas does not see model edits on its own, so Clear repaints it and raises Changed
        // to refresh the count and the form.
        strip.Controls.Add(Small("Clear", OverlayPickModel.ClearLabel(index), () =>
        {
            pick.Clear(index);
            _canvas.Invalidate();
            _canvas.RaiseChanged();
        }), 6, 0);
        _scroll.Controls.Add(_canvas);
        _scroll.Resize += (_, _) => { if (!_userZoomed) Fit(); else Center(); };
        Controls.Add(_scroll);
        Controls.Add(strip);
        // Docking follows z-order, so bringing the Fill scroller to the front makes it take only
        // the space left under the Top strip.
        _scroll.BringToFront();
        BackColor = Chrome.Sunken;
        AccessibleName = OverlayPickModel.PaneLabel(index);
    }

    /// <summary>
    /// The call is not awaited by the form. If it fails, the message stays in the name label and
    /// the canvas has no picture, so the fit and zoom methods do nothing.
    /// </summary>
    public async Task LoadAsync(OverlayHost host, JsonObject source, IReadOnlyList<OverlayPoint>? points)
    {
        var reply = await host.SourceImage(source);
        if (IsDisposed) return; // the workspace closed while the sheet rendered
        var picture = reply.Ok ? OverlaySourcePicture.Parse(reply.Value) : null;
        if (picture?.Png is null)
        {
            _name.Text = reply.Ok ? "Couldn't draw the sheet" : reply.Error;
            return;
        }
        Bitmap bitmap;
        try
        {
            using var stream = new MemoryStream(picture.Png);
            // GDI+ needs the source stream for the image's whole life; copying into a new Bitmap
            // lets the stream and the image be disposed here. Undecodable data throws
            // ArgumentException.
            using var image = Image.FromStream(stream);
            bitmap = new Bitmap(image);
        }
        catch (ArgumentException)
        {
            _name.Text = "Couldn't draw the sheet";
            return;
        }
        // The model gets the sheet size and transform before any saved points are applied.
        _pick.SetImage(_index, picture.Width, picture.Height, picture.Transform);
        // Saved points are restored only once the transform exists.
        if (points is not null) _pick.SetMarkersFromUser(_index, points);
        _name.Text = OverlayPickModel.PaneName(_index, picture.Name);
        _canvas.SetPicture(bitmap);
        _count.Text = _pick.CountText(_index);
        // The form is notified after the fit so the hint and Use button reflect the loaded sheet.
        Fit();
        _changed();
    }

    // A control is sized at the sheet's real size the moment it is built, but
    // its scroller has no viewport yet. Fit again once layout has run.
    public void FitIfUntouched()
    {
        if (!_userZoomed) Fit();
    }

    private void Fit()
    {
        if (_canvas.PictureWidth <= 0) return;
        var zoom = OverlayPickZoom.Fit(_scroll.ClientSize.Width, _scroll.ClientSize.Height,
            _canvas.PictureWidth, _canvas.PictureHeight);
        _canvas.SetZoom(zoom);
        Center();
        // After a fit the view starts at the top-left corner.
        _scroll.AutoScrollPosition = Point.Empty;
    }

    // Center the sheet whenever it is smaller than the viewport: dead margin
    // around a page always looks like a layout defect.
    private void Center()
    {
        if (_canvas.PictureWidth <= 0) return;
        var viewport = _scroll.ClientSize;
        // When the canvas is narrower than the viewport it is offset by half the spare width: an
        // 800 px viewport and a 500 px canvas give x = 150. Otherwise it keeps the scroll offset,
        // which is zero or negative.
        var x = _canvas.Width <= viewport.Width ? (viewport.Width - _canvas.Width) / 2 : _scroll.AutoScrollPosition.X;
        var y = _canvas.Height <= viewport.Height ? (viewport.Height - _canvas.Height) / 2 : _scroll.AutoScrollPosition.Y;
        _canvas.Location = new Point(x, y);
    }

    /// <summary>
    /// The factor only chooses the direction; the actual step comes from OverlayPickZoom. The
    /// buttons pass no anchor, so the viewport centre is used.
    /// </summary>
    private void ZoomBy(double factor, Point? at)
    {
        if (_canvas.PictureWidth <= 0) return;
        _userZoomed = true;
        var anchor = at ?? new Point(_scroll.ClientSize.Width / 2, _scroll.ClientSize.Height / 2);
        // The picture point under the anchor is recorded before zooming so it can be kept in place
        // afterwards.
        var before = new Point(anchor.X - _canvas.Left, anchor.Y - _canvas.Top);
        var picX = before.X / _canvas.Zoom;
        var picY = before.Y / _canvas.Zoom;
        _canvas.SetZoom(factor > 1 ? OverlayPickZoom.In(_canvas.Zoom) : OverlayPickZoom.Out(_canvas.Zoom));
        Center();
        // Laying out first updates the scroll range for the new canvas size before the position is
        // set.
        _scroll.PerformLayout();
        // Scrolls so the same picture point stays under the anchor: picX 300 at zoom 1.6 is 480,
        // and with the anchor at 200 the scroll becomes 280, clamped at 0.
        if (_canvas.Width > _scroll.ClientSize.Width || _canvas.Height > _scroll.ClientSize.Height)
            _scroll.AutoScrollPosition = new Point(
                (int)Math.Max(0, picX * _canvas.Zoom - anchor.X),
                (int)Math.Max(0, picY * _canvas.Zoom - anchor.Y));
    }
}

// The picker modal: every overlay source side by side, points placed the same
// way in each.
internal sealed class OverlayPickForm : SheetForm
{
    private readonly OverlayPickModel _pick;
    private readonly List<OverlayPickPane> _panes = new();
    private readonly Label _hint = new() { AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
    private readonly Button _use = new() { Text = "Use Points", AutoSize = true, MinimumSize = Units.Size(96, 0) };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
    /// <summary>
    /// Set only when Use gets points back from the model; Ask returns it only after an OK result.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<OverlayPoint>>? _result;

    private OverlayPickForm(OverlayHost host, OverlayModel model)
    {
        Text = "Pick Points — Overlay Pages";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        ClientSize = new Size(LogicalToDeviceUnits(1120), LogicalToDeviceUnits(720));
        MinimumSize = new Size(LogicalToDeviceUnits(720), LogicalToDeviceUnits(480));
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { /* keep the inherited icon */ }

        _pick = new OverlayPickModel(model.Sources.Count);
        // Each pane gets its own deep copy of its source node, detached from the spec array, along
        // with any saved points for that source.
        var sourcesSpec = (JsonArray)model.ToSpec(host.UrlFor)["sources"]!;
        var panes = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = sourcesSpec.Count,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        for (var i = 0; i < sourcesSpec.Count; i++)
        {
            panes.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / sourcesSpec.Count));
            var pane = new OverlayPickPane(i, _pick, ColorTranslator.FromHtml(model.Sources[i].Color), Changed)
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, i < sourcesSpec.Count - 1 ? 1 : 0, 0)
            };
            _panes.Add(pane);
            panes.Controls.Add(pane, i, 0);
            // Panes load concurrently, and each fills itself in when its reply arrives.
            pane.LoadAsync(host, (JsonObject)sourcesSpec[i]!.DeepClone(), model.Points?[i]);
        }
        var footer = new TableLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = LogicalToDeviceUnits(52),
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(LogicalToDeviceUnits(20), 0, LogicalToDeviceUnits(20), 0),
            BackColor = Chrome.Sunken
        };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _use.Anchor = _cancel.Anchor = AnchorStyles.None;
        _use.Margin = new Padding(LogicalToDeviceUnits(10), 0, 0, 0);
        footer.Controls.Add(_hint, 0, 0);
        footer.Controls.Add(_cancel, 1, 0);
        footer.Controls.Add(_use, 2, 0);
        var border = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Chrome.Border };
        // Panes are brought to the front so they fill what remains after the footer and border
        // dock to the bottom.
        Controls.Add(panes);
        Controls.Add(border);
        Controls.Add(footer);
        panes.BringToFront();
        _use.Click += (_, _) =>
        {
            _result = _pick.UserPoints();
            // When the model gives no points, the dialog stays open.
            if (_result is null) return;
            DialogResult = DialogResult.OK;
        };
        AcceptButton = _use;
        CancelButton = _cancel;
        // Every pane is built at the workspace size the moment it is added;
        // only after the modal has shown does each one have a viewport to be
        // fit to.
        Shown += (_, _) =>
        {
            foreach (var pane in _panes) pane.FitIfUntouched();
        };
        Changed(); // a prefilled page reads from the first frame
    }

    private void Changed()
    {
        // Every pane calls this on each change and after loading, so the Use button and hint
        // always reflect the model.
        _use.Enabled = _pick.CanUse;
        _hint.Text = _pick.Hint;
    }

    // Returns the picked points, or null when the request is cancelled.
    public static IReadOnlyList<IReadOnlyList<OverlayPoint>>? Ask(IWin32Window owner, OverlayHost host, OverlayModel model)
    {
        using var form = new OverlayPickForm(host, model);
        // The result is read before the using block disposes the form; cancelling or closing
        // returns null.
        return form.ShowDialog(owner) == DialogResult.OK ? form._result : null;
    }
}
