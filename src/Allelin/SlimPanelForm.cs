namespace Allelin;

/// <summary>
/// The base of the floating panels (the tool palette, a popped-out column section, Layers, Trace
/// Paper): a slim window without the system's frame, in the theme's colours, with a header of its own
/// that carries the title, the close button and, for a panel that can go back into the window, a dock
/// button. The panel moves when its header or a drag surface is dragged; while it moves over the
/// window it docks into, the place it would take there is shown, and letting go there docks it.
/// With chrome its edges resize it; without, it takes the size its content asks for.
/// </summary>
internal class SlimPanelForm : Form
{
    // The header: 32 px high, the title 10 px in, its buttons 22 px with 4 px between them, as on the
    // column headers.
    private const int HeaderHeightLogical = 32, TitleInset = 10, ButtonSize = 22, ButtonGap = 4;

    // The band along the edges of a panel with chrome that resizes it.
    private const int GripLogical = 5;

    private readonly bool _hasChrome;
    private readonly GlyphButton _close;
    private readonly ToolTip _tips = new ThemedToolTip { ShowAlways = true };
    private readonly HashSet<Control> _hooked = [];
    private GlyphButton? _dock;
    private Func<string>? _dockTip;
    private Action? _dockAction;

    // A move (no edges) or a resize (the edges held) under way: the control that has the pointer, where
    // the pointer took hold, the bounds then, and where a drop would dock.
    private Control? _holder;
    private AnchorStyles _edges;
    private bool _moved;
    private Point _from;
    private Rectangle _start;
    private PanelDrop _drop;
    private DropPreview? _preview;

    /// <summary>The close button was pressed; the panel decides what closing means for it.</summary>
    public event Action? CloseRequested;

    public SlimPanelForm(string title, bool hasChrome = false)
    {
        _hasChrome = hasChrome;
        SuspendLayout();
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Font = UiFonts.Ui();
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);

        _close = new GlyphButton(GlyphButton.Glyph.Close) { AccessibleName = "Close " + title, Backdrop = () => PanelBack };
        _close.Click += (_, _) => CloseRequested?.Invoke();
        _tips.SetToolTip(_close, "Close");
        Controls.Add(_close);

        BackColor = PanelBack;
        ForeColor = Chrome.Text;
        DpiChanged += (_, e) => OnDpiChanged(e);
        // Laid out once the panel's own constructor has set it up.
        ResumeLayout(false);
    }

    /// <summary>The panel's fill, behind its header and its content.</summary>
    protected virtual Color PanelBack => Chrome.Overlay;

    /// <summary>The window a drop docks into; the place a drag would take is shown over it.</summary>
    protected virtual Form? DropOwner => null;

    /// <summary>Where a drop at a screen point docks the panel, and the area, on screen, that it would take
    /// there; nothing for a panel that docks nowhere.</summary>
    protected virtual (PanelDrop Drop, Rectangle Target) DropAt(Point screen) => (PanelDrop.None, Rectangle.Empty);

    /// <summary>Docks the panel where it was dropped.</summary>
    protected virtual void DockBy(PanelDrop drop)
    {
    }

    /// <summary>Whether a press at a point of the panel (in its client coordinates) takes hold of the panel
    /// to move it: its bare background.</summary>
    protected virtual bool IsDragSurface(Point p) => DeepestChildAt(p) is null;

    /// <summary>Lays out what the panel adds to its header, after the header's own buttons.</summary>
    protected virtual void LayoutHeaderExtras()
    {
    }

    /// <summary>Takes the current colours.</summary>
    public virtual void ApplyColors()
    {
        BackColor = PanelBack;
        ForeColor = Chrome.Text;
        _close.Invalidate();
        _dock?.Invalidate();
        _preview?.Invalidate();
        Invalidate();
    }

    /// <summary>Lays the header and the content out again at the new resolution.</summary>
    protected virtual void OnDpiChanged(DpiChangedEventArgs e)
    {
        PerformLayout();
        Invalidate(invalidateChildren: true);
    }

    private int HeaderHeight => LogicalToDeviceUnits(HeaderHeightLogical);

    // The inset of the content from the sides and the foot: the resize band, or the one-pixel edge.
    private int Inset => _hasChrome ? LogicalToDeviceUnits(GripLogical) : Math.Max(1, DeviceDpi / 96);

    /// <summary>Where the content goes: under the header, inside the edges.</summary>
    protected Rectangle ContentBounds => new(Inset, HeaderHeight,
        Math.Max(0, ClientSize.Width - 2 * Inset), Math.Max(0, ClientSize.Height - HeaderHeight - Inset));

    /// <summary>The client size that holds content of the given size.</summary>
    protected Size FrameFor(Size content) => new(content.Width + 2 * Inset, content.Height + HeaderHeight + Inset);

    /// <summary>The innermost control at a point of the panel (in its client coordinates); null on the
    /// panel itself.</summary>
    protected Control? DeepestChildAt(Point p)
    {
        var screen = PointToScreen(p);
        Control? hit = null;
        Control at = this;
        while (at.GetChildAtPoint(at.PointToClient(screen), GetChildAtPointSkip.Invisible) is { } child)
        {
            hit = at = child;
        }

        return hit;
    }

    /// <summary>Lets a control, and everything in it now or later, move the panel where
    /// <see cref="IsDragSurface"/> says it is a drag surface.</summary>
    protected void HookBackground(Control control)
    {
        if (!_hooked.Add(control)) return;
        control.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && IsDragSurface(PointToClient(control.PointToScreen(e.Location))))
            {
                Hold(control, AnchorStyles.None);
            }
        };
        control.MouseMove += (_, _) => Follow();
        control.MouseUp += (_, _) => Release(dock: true);
        control.MouseCaptureChanged += (_, _) => Lost(control);
        control.ControlAdded += (_, e) => HookBackground(e.Control);
        control.Disposed += (_, _) => _hooked.Remove(control);
        foreach (Control child in control.Controls) HookBackground(child);
    }

    /// <summary>Puts the dock button in the header, left of the close button: its accessible name, its
    /// tooltip (read again by <see cref="RefreshDockTip"/>) and what it does.</summary>
    protected void ShowDockButton(string name, Func<string> tooltip, Action dock)
    {
        if (_dock is null)
        {
            _dock = new GlyphButton(GlyphButton.Glyph.PopOut) { On = true, Backdrop = () => PanelBack };
            _dock.Click += (_, _) => _dockAction?.Invoke();
            Controls.Add(_dock);
        }

        _dock.AccessibleName = name;
        _dockTip = tooltip;
        _dockAction = dock;
        RefreshDockTip();
        LayoutHeader();
    }

    /// <summary>Reads the dock button's tooltip again, as after a shortcut was changed.</summary>
    protected void RefreshDockTip()
    {
        if (_dock is not null && _dockTip is not null) _tips.SetToolTip(_dock, _dockTip());
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        LayoutHeader();
    }

    // The close button at the header's right end, the dock button before it, then the panel's own.
    private void LayoutHeader()
    {
        var size = LogicalToDeviceUnits(ButtonSize);
        var top = (HeaderHeight - size) / 2;
        _close.Bounds = new Rectangle(ClientSize.Width - top - size, top, size, size);
        _dock?.Bounds = new Rectangle(_close.Left - LogicalToDeviceUnits(ButtonGap) - size, top, size, size);
        LayoutHeaderExtras();
        Invalidate(new Rectangle(0, 0, ClientSize.Width, HeaderHeight));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        var left = LogicalToDeviceUnits(TitleInset);
        var end = (_dock ?? _close).Left - LogicalToDeviceUnits(ButtonGap);
        Chrome.DrawCaption(g, Theme.Caption(Text), Chrome.CaptionFont,
            new Rectangle(left, 0, Math.Max(0, end - left), HeaderHeight), Chrome.TextFaint, true, DeviceDpi,
            ContentAlignment.MiddleLeft);
        using var edge = new Pen(Chrome.Border);
        g.DrawRectangle(edge, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        var edges = EdgesAt(e.Location);
        if (edges != AnchorStyles.None || e.Y < HeaderHeight || IsDragSurface(e.Location)) Hold(this, edges);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_holder is not null) Follow();
        else if (_hasChrome) Cursor = CursorFor(EdgesAt(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_holder is null && _hasChrome) Cursor = Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        Release(dock: true);
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        Lost(this);
    }

    // The edges of a panel with chrome under a point: the ones it is within the resize band of.
    private AnchorStyles EdgesAt(Point p)
    {
        if (!_hasChrome) return AnchorStyles.None;
        var grip = Inset;
        var edges = AnchorStyles.None;
        if (p.X < grip) edges |= AnchorStyles.Left;
        else if (p.X >= ClientSize.Width - grip) edges |= AnchorStyles.Right;
        if (p.Y < grip) edges |= AnchorStyles.Top;
        else if (p.Y >= ClientSize.Height - grip) edges |= AnchorStyles.Bottom;
        return edges;
    }

    private static Cursor CursorFor(AnchorStyles edges) => edges switch
    {
        AnchorStyles.Left | AnchorStyles.Top or AnchorStyles.Right | AnchorStyles.Bottom => Cursors.SizeNWSE,
        AnchorStyles.Right | AnchorStyles.Top or AnchorStyles.Left | AnchorStyles.Bottom => Cursors.SizeNESW,
        AnchorStyles.Left or AnchorStyles.Right => Cursors.SizeWE,
        AnchorStyles.Top or AnchorStyles.Bottom => Cursors.SizeNS,
        _ => Cursors.Default,
    };

    // Takes hold of the panel through a control, to move it or, by its edges, to resize it.
    private void Hold(Control holder, AnchorStyles edges)
    {
        _holder = holder;
        _edges = edges;
        _moved = false;
        _from = Cursor.Position;
        _start = Bounds;
        _drop = PanelDrop.None;
        holder.Capture = true;
    }

    // Follows the pointer: moves the panel and shows where a drop would dock it, or resizes it.
    private void Follow()
    {
        if (_holder is null) return;
        var at = Cursor.Position;
        var by = new Size(at.X - _from.X, at.Y - _from.Y);
        if (!_moved)
        {
            if (by == Size.Empty) return;
            _moved = true;
            OnResizeBegin(EventArgs.Empty);
        }

        if (_edges != AnchorStyles.None)
        {
            Bounds = Resized(by);
            return;
        }

        Location = _start.Location + by;
        var (drop, target) = DropAt(at);
        _drop = drop;
        if (drop == PanelDrop.None || target.IsEmpty) HideDrop();
        else ShowDrop(target);
    }

    // The start bounds with the held edges moved by the pointer, kept within the panel's least and most size.
    private Rectangle Resized(Size by)
    {
        var least = FrameFor(Size.Empty);
        var width = Limit(_start.Width + ((_edges & AnchorStyles.Left) != 0 ? -by.Width : (_edges & AnchorStyles.Right) != 0 ? by.Width : 0),
            Math.Max(least.Width, MinimumSize.Width), MaximumSize.Width);
        var height = Limit(_start.Height + ((_edges & AnchorStyles.Top) != 0 ? -by.Height : (_edges & AnchorStyles.Bottom) != 0 ? by.Height : 0),
            Math.Max(least.Height, MinimumSize.Height), MaximumSize.Height);
        var x = (_edges & AnchorStyles.Left) != 0 ? _start.Right - width : _start.X;
        var y = (_edges & AnchorStyles.Top) != 0 ? _start.Bottom - height : _start.Y;
        return new Rectangle(x, y, width, height);
    }

    // A size no less than least and, when most is set, no more than most.
    private static int Limit(int value, int least, int most) => Math.Max(least, most > 0 ? Math.Min(value, most) : value);

    // Lets go: a drop where the panel docks puts it back where the drag began and docks it; otherwise the
    // move or resize ends where it is.
    private void Release(bool dock)
    {
        if (_holder is null) return;
        _holder = null;
        HideDrop();
        if (!_moved) return;
        if (dock && _edges == AnchorStyles.None && _drop != PanelDrop.None)
        {
            Location = _start.Location;
            DockBy(_drop);
        }

        if (!IsDisposed && Visible) OnResizeEnd(EventArgs.Empty);
    }

    // The pointer's capture went from the control holding the panel: let go of the button is a drop,
    // capture taken away while it is held is not.
    private void Lost(Control control)
    {
        if (ReferenceEquals(control, _holder) && !control.Capture) Release(dock: (MouseButtons & MouseButtons.Left) == 0);
    }

    private void ShowDrop(Rectangle target)
    {
        var preview = _preview ??= new DropPreview();
        var owner = DropOwner;
        if (!ReferenceEquals(preview.Owner, owner)) preview.Owner = owner;
        if (preview.Bounds != target) preview.Bounds = target;
        if (preview.Visible) return;
        preview.Show();
        // The panel stays over the place it would take.
        BringToFront();
    }

    private void HideDrop()
    {
        if (_preview is { Visible: true } preview) preview.Hide();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tips.Dispose();
            _preview?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>The place a dragged panel would take in the window it docks into: the accent's tint inside
    /// an accent edge, see-through where the system allows, never taking the focus.</summary>
    private sealed class DropPreview : Form
    {
        private const int EdgeLogical = 2;

        public DropPreview()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            Opacity = 0.6;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Chrome.AccentTint);
            var edge = LogicalToDeviceUnits(EdgeLogical);
            using var pen = new Pen(Chrome.Accent, edge);
            e.Graphics.DrawRectangle(pen, edge / 2f, edge / 2f, ClientSize.Width - edge, ClientSize.Height - edge);
        }
    }
}
