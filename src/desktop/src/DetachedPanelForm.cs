namespace Allelin;

// A side panel pulled out into its own window. It hosts the very same control the docked column
// uses, taken from the main window and handed back when the panel docks again.
internal sealed class DetachedPanelForm : SlimPanelForm
{
    private readonly ColumnSection _section;
    private MainForm? _owner;
    private Control? _content;
    private bool _placed;
    private bool _dockShown;

    public DetachedPanelForm(ColumnSection section)
        : base(DetachedPanelRules.Title(section), hasChrome: true)
    {
        _section = section;
        MinimumSize = new Size(LogicalToDeviceUnits(220), LogicalToDeviceUnits(200));
        // The list column gets more room than the properties column.
        bool wide = section == ColumnSection.List;
        MaximumSize = new Size(LogicalToDeviceUnits(wide ? 2400 : 640), 32767);
        int width = LogicalToDeviceUnits(wide ? 720 : DetachedPanelRules.ClampWidth(AppSettings.PropertiesWidth));
        int height = LogicalToDeviceUnits(DetachedPanelRules.DefaultHeight(section));
        // The last frame it had, but only when the stored place still falls on a screen; otherwise
        // the default size.
        if (AppSettings.PanelFrame(section) is var stored && stored is { } saved
            && DetachedPanelRules.OnScreen((saved.X, saved.Y), Screen.AllScreens.Select(s => (s.WorkingArea.X, s.WorkingArea.Y, s.WorkingArea.Width, s.WorkingArea.Height))))
        {
            Size = new Size(Math.Max(MinimumSize.Width, saved.Width), Math.Max(MinimumSize.Height, saved.Height));
            Location = new Point(saved.X, saved.Y);
            _placed = true;
        }
        else
        {
            Size = new Size(width, height);
        }

        CloseRequested += () => DetachedPanels.SetDetached(_section, false);
        // A user's close docks the panel back instead of disposing the window.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            DetachedPanels.SetDetached(_section, false);
        };
        ResizeEnd += (_, _) => Remember();
        ApplyColors();
    }

    // The dock-back button is added once.
    protected override void LayoutHeaderExtras()
    {
        if (_dockShown) return;
        _dockShown = true;
        ShowDockButton(PopOutRules.ButtonName(_section, true), () => PopOutRules.CurrentTooltip(_section, true),
            () => DetachedPanels.SetDetached(_section, false));
    }

    /// <summary>Refreshes the dock button's tooltip.</summary>
    public void RefreshTip() => RefreshDockTip();

    // Where a drag would dock the panel, as the main window measures it; none while the main
    // window is gone or hidden.
    protected override (PanelDrop Drop, Rectangle Target) DropAt(Point screen)
    {
        var main = _owner;
        if (main is null || main.IsDisposed || !main.Visible) return (PanelDrop.None, Rectangle.Empty);
        return main.SectionDropAt(screen);
    }

    // Dropped on the right column, the panel goes back to the column it came from.
    protected override void DockBy(PanelDrop drop)
    {
        if (drop == PanelDrop.RightColumn) DetachedPanels.SetDetached(_section, false);
    }

    protected override Form? DropOwner => _owner;

    protected override System.Drawing.Color PanelBack => Chrome.Canvas;

    // Takes the section's control from the main window and shows it here.
    public void Host(MainForm owner)
    {
        var control = owner.SectionControl(_section);
        // Already here, nothing to swap.
        if (ReferenceEquals(_content, control)) return;

        ReleaseContent();
        control.Parent?.Controls.Remove(control);
        control.Dock = DockStyle.None;
        Controls.Add(control);
        control.Bounds = ContentBounds;
        control.Visible = true;
        control.BringToFront();
        _owner = owner;
        _content = control;
    }

    // Back to the main window. When the main window is already gone there is nothing to return
    // it to, and the control is disposed.
    public void ReleaseContent()
    {
        if (_content is null) return;
        var content = _content;
        var owner = _owner;
        _content = null;
        _owner = null;
        Controls.Remove(content);
        if (owner is not null && !owner.IsDisposed) owner.ReturnSection(_section, content);
        else content.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) ReleaseContent();
        base.Dispose(disposing);
    }

    /// <summary>Returns the panel only if it belongs to <paramref name="form"/>.</summary>
    public void ReleaseContentOf(MainForm form)
    {
        if (ReferenceEquals(_owner, form)) ReleaseContent();
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (_content is not null) _content.Bounds = ContentBounds;
    }

    /// <summary>Places the window the first time it appears, beside the main window, unless it
    /// already has a place.</summary>
    public void PlaceFirst(MainForm window, int propertiesHeight)
    {
        if (_placed) return;
        _placed = true;
        var work = Screen.FromControl(window).WorkingArea;
        var (left, top) = DetachedPanelRules.FirstPlace(_section,
            (window.Left, window.Top, window.Width, window.Height),
            (work.X, work.Y, work.Width, work.Height),
            (Width, Height), propertiesHeight > 0 ? propertiesHeight : LogicalToDeviceUnits(520));
        Location = new Point(left, top);
    }

    /// <summary>Hides without disposing, remembering the frame first.</summary>
    public void HidePanel() { Remember(); Hide(); }

    private void Remember()
    {
        if (Visible && WindowState == FormWindowState.Normal)
            AppSettings.SetPanelFrame(_section, (Left, Top, Width, Height));
    }

    // A text box or combo box keeps its own editing shortcuts; other Ctrl or Alt chords reach the
    // main window's command handling.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        bool textEdit = ActiveControl is { } c && Innermost(c) is TextBoxBase or ComboBox
            && keyData is (Keys.Control | Keys.A) or (Keys.Control | Keys.C) or (Keys.Control | Keys.V)
                or (Keys.Control | Keys.X) or (Keys.Control | Keys.Y) or (Keys.Control | Keys.Z);
        if (!textEdit && (keyData & (Keys.Control | Keys.Alt)) != 0
            && _owner is { IsDisposed: false } main && main.PaletteKey(keyData)) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // Walks down the active controls to the one that has the focus.
    private static Control Innermost(Control c)
    {
        while (c is ContainerControl cc && cc.ActiveControl is { } a)
            c = a;
        return c;
    }
}
