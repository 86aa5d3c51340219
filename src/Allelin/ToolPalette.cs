using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One box of tools, icons only, one per app rather than one per document. It holds the
/// tools and the options of each tool, sits beside the window it serves, and hands what is chosen
/// in it to that window.
/// </summary>
internal sealed class ToolPalette : SlimPanelForm
{
    /// <summary>One palette for the whole app, made when the tools first come out and made again
    /// once it has gone.</summary>
    private static ToolPalette? _shared;

    private static MainForm? _target;

    /// <summary>Whether the palette is out, as last settled by Sync.</summary>
    private static bool _out;

    private readonly FlowLayoutPanel _column;
    private readonly Dictionary<string, ToolStripButton> _buttons;
    private readonly List<ToolStrip> _strips;
    private readonly List<Label> _captions;
    private readonly List<Panel> _rules;
    private readonly Font _glyphFont;

    private readonly OptionsPanel _options;

    private bool _syncing;

    public static event Action? Changed;

    public static bool IsOut => _out;

    public static Form? ShownForm
    {
        get
        {
            var shown = _shared;
            return shown is { IsDisposed: false, Visible: true } ? shown : null;
        }
    }

    public static void Toggle(MainForm from)
    {
        if (!Edition.IsPro) return;
        AppSettings.ToolPaletteVisible = !_out;
        _target = from;
        Sync();
    }

    /// <summary>Brings the palette out to the side of a window, or puts it away when that is the thing
    /// the preference has in mind.</summary>
    public static void Attach(MainForm form)
    {
        if (form.IsDisposed) return;
        _target = form;
        Sync();
    }

    /// <summary>Hands the palette to the next visible window when the one that held it shuts: the
    /// palette belongs to the app, not to the window that held it.</summary>
    public static void Detach(MainForm form)
    {
        var shown = _shared;
        var mine = shown is { IsDisposed: false } && ReferenceEquals(shown.Owner, form);
        if (!ReferenceEquals(_target, form) && !mine) return;

        if (mine) shown!.Owner = null;

        if (ReferenceEquals(_target, form))
        {
            _target = Application.OpenForms.OfType<MainForm>()
                .LastOrDefault(f => !ReferenceEquals(f, form) && !f.IsDisposed && f.Visible);
        }

        Sync();
    }

    /// <summary>Brings the palette in line with the preference and the presence of a window: out next
    /// to the window that has it when both are there, and put away when either is not.
    /// </summary>
    public static void Sync()
    {
        var show = AppSettings.ToolPaletteVisible && Edition.IsPro && _target is { IsDisposed: false };

        if (show)
        {
            var target = _target!;
            if (_shared is null or { IsDisposed: true }) _shared = new ToolPalette();
            var shared = _shared;

            // Owned by the window it serves, and handed over before it is shown.
            if (!ReferenceEquals(shared.Owner, target)) shared.Owner = target;
            if (!shared.Visible)
            {
                shared.Place(target);
                shared.Show();
            }

            shared.MirrorFrom(target);
        }
        else if (_shared is { IsDisposed: false } shown && shown.Visible)
        {
            shown.RememberPlace();
            shown.Hide();
        }

        var was = _out;
        _out = show;
        if (was != show) Changed?.Invoke();
    }

    /// <summary>Follows the form it serves: the tool chosen there and its options.
    /// </summary>
    public static void Mirror(MainForm form)
    {
        if (ReferenceEquals(form, _target) is true && _shared is { IsDisposed: false, Visible: true } shown)
        {
            shown.MirrorFrom(form);
        }
    }

    public static void RefreshTip()
    {
        if (_shared is { IsDisposed: false } shown)
        {
            shown.RefreshDockTip();
        }
    }

    public static void ApplyTheme()
    {
        if (_shared is { IsDisposed: false } shown)
        {
            shown.ApplyColors();
        }
    }

    private ToolPalette() : base("Tools")
    {
        _column = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = Point.Empty, Margin = Padding.Empty
        };

        _buttons = new(StringComparer.Ordinal);
        _strips = [];
        _captions = [];
        _rules = [];
        _options = new OptionsPanel(OptionsPanel.PanelMode.Column);
        _glyphFont = new Font("Segoe UI Symbol", 11f, GraphicsUnit.Point);

        Build();
        ApplyColors();
        A11y.LabelTree(this);
        Fit(false);

        ResizeEnd += (_, _) => RememberPlace();

        ShowDockButton("Dock the tools", PopOutRules.PaletteDockTooltip, DockTools);

        CloseRequested += () =>
        {
            AppSettings.ToolPaletteVisible = false;
            Sync();
        };
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing) return;
            e.Cancel = true;
            AppSettings.ToolPaletteVisible = false;
            Sync();
        };
        FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_shared, this)) _shared = null;
            if (_out) { _out = false; Changed?.Invoke(); }
        };
    }

    private int Px(int logical) => LogicalToDeviceUnits(logical);
    private const int Row = 24;
    private const int Cell = 52;
    private const int CellHeight = 30;
    private const int CellGap = 2;
    private const int GridWidth = 4 * Cell + 3 * CellGap;
    private const int Margin_ = 8;

    /// <summary>Puts the palette away; the dock button's action.
    /// </summary>
    private static void DockTools()
    {
        AppSettings.ToolPaletteVisible = false;
        Sync();
    }

    /// <summary>Puts the palette away when it is out.
    /// </summary>
    public static void Dock()
    {
        if (AppSettings.ToolPaletteVisible) DockTools();
    }

    /// <summary>Where a drop at a screen point lands, as worked out by the window the palette
    /// stands by; nothing when there is none.
    /// </summary>
    protected override (PanelDrop Drop, Rectangle Target) DropAt(Point screen)
    {
        var target = _target;
        return target is { IsDisposed: false, Visible: true } ? target.PaletteDropAt(screen) : (PanelDrop.None, Rectangle.Empty);
    }

    /// <summary>A drop on an edge puts the palette away and moves the toolbar to that side.
    /// </summary>
    protected override void DockBy(PanelDrop drop)
    {
        var position = PanelDocking.ToolbarPosition(drop);
        if (position is null) return;

        DockTools();
        AppSettings.ToolbarPosition = position;
    }

    /// <summary>The window the palette stands by.
    /// </summary>
    protected override Form? DropOwner => _target;

    private void Build()
    {
        _column.Padding = new Padding(Px(Margin_), Px(2), Px(Margin_), Px(Margin_));

        _column.Controls.Add(ToolGrid(Tools.All.Where(t => t.Group is ToolGroup.Draw or ToolGroup.File)));
        _column.Controls.Add(Rule());

        _column.Controls.Add(Caption("Measure"));
        _column.Controls.Add(ToolGrid(Tools.All.Where(t => t.Group == ToolGroup.Measure)));
        _column.Controls.Add(Rule());

        _column.Controls.Add(Caption("Style"));
        _options.Margin = Padding.Empty;
        _options.Width = Px(GridWidth);

        _options.PatchRequested += patch => Act(w => w.PaletteApplyStyle(patch), focus: false);
        _options.GapRequested += gap => AppSettings.FillGap = gap;
        _options.LeaderRequested += () => Act(w => w.PaletteAddLeader(), focus: false);
        _options.StampChosen += p => Act(w => w.PickStamp(p));
        _options.MoreStampsRequested += anchor => Act(w => w.ShowMoreStamps(anchor), focus: false);
        _options.StampImage = p => _target is { IsDisposed: false } w ? w.StampPickerImage(p) : null;
        _options.StencilPickerRequested += () => Act(w => w.ShowStencilPicker(), focus: false);
        AppSettings.FillGapChanged += () => _options.SetGap(AppSettings.FillGap);

        // The favourites are handled by the window, so the palette only passes the intent along.
        _options.FavouriteApplied += entry => Act(w => w.PenFavouriteApply(entry));
        _options.FavouriteSaveRequested += () => Act(w => w.PenFavouriteSave(), focus: false);
        _options.FavouriteRenameRequested += i => Act(w => w.PenFavouriteRename(i), focus: false);
        _options.FavouriteDeleteRequested += i => Act(w => w.PenFavouriteDelete(i), focus: false);
        _options.OrthoAngleRequested +=
            deg => Act(w => w.SetOrthoAngle(deg), focus: false);
        _options.OrthoPickRequested +=
            () => Act(w => w.PickOrthoAngle());

        // The colours are chosen through the window the palette serves.
        _options.PickColour = fill => _target is { IsDisposed: false } w ? w.PaletteChooseColour(fill) : null;

        _column.Controls.Add(_options);

        Controls.Add(_column);

        HookBackground(_column);
    }

    private Label Caption(string text)
    {
        var label = Chrome.Caption(text, DeviceDpi);
        label.Dock = DockStyle.None;
        label.Padding = new Padding(Px(2), 0, 0, 0);
        label.Size = new Size(Px(GridWidth), Px(Row));
        label.Margin = new Padding(0, 0, 0, Px(Margin_) - Px(3));
        _captions.Add(label);
        return label;
    }

    private Panel Rule()
    {
        var rule = new Panel { Size = new Size(Px(GridWidth), Math.Max(1, DeviceDpi / 96)), Margin = new Padding(0, Px(Margin_ + 4), 0, Px(Margin_ + 4)) };
        _rules.Add(rule);
        return rule;
    }

    private ToolStrip Strip(int columns)
    {
        var strip = new ClickThroughStrip
        {
            GripStyle = ToolStripGripStyle.Hidden, CanOverflow = false, Dock = DockStyle.None,
            Renderer = Chrome.Renderer, Padding = Padding.Empty, Margin = Padding.Empty,
            ShowItemToolTips = true, LayoutStyle = ToolStripLayoutStyle.Table, AutoSize = false
        };
        if (strip.LayoutSettings is TableLayoutSettings layout) layout.ColumnCount = columns;
        _strips.Add(strip);
        return strip;
    }

    private ToolStrip ToolGrid(IEnumerable<ToolInfo> tools)
    {
        var strip = Strip(4);
        var count = 0;
        foreach (var info in tools)
        {
            var name = info.Name;
            var button = new ToolIconButton(info.Name, info.Glyph)
            {
                AutoSize = false, Size = new Size(Px(Cell), Px(CellHeight)),
                Margin = new Padding(0, 0, Px(CellGap), Px(CellGap)), Font = _glyphFont,
                DisplayStyle = ToolStripItemDisplayStyle.Text, DoubleClickEnabled = true,
                AutoToolTip = false, ToolTipText = $"{info.Title} ({info.Key}). Shift-click or double-click keeps it selected.",
                AccessibleName = AccessibleText.Tool(info),
                AccessibleRole = AccessibleRole.RadioButton
            };

            button.Click += (_, _) => Act(w => w.PaletteSelectTool(name,
                (ModifierKeys & Keys.Shift) != 0));
            button.DoubleClick += (_, _) => Act(w => w.PaletteSelectTool(name, keep: true));
            _buttons[name] = button;
            strip.Items.Add(button);
            count++;
        }

        var rows = (count + 3) / 4;
        strip.Size = new Size(4 * Px(Cell + CellGap), rows * Px(CellHeight + CellGap));
        strip.Margin = Padding.Empty;
        return strip;
    }

    /// <summary>Hands an intention to the window it serves and, unless told otherwise, hands
    /// keyboard focus back to it.
    /// </summary>
    private void Act(Action<MainForm> action, bool focus = true)
    {
        if (_syncing || _target is not { IsDisposed: false } target) return;
        action(target);
        if (focus) BeginInvoke(() => { if (!target.IsDisposed) target.Activate(); });
    }

    /// <summary>Follows the window it serves: the tool chosen there, which tools are available,
    /// and the options that go with them.
    /// </summary>
    private void MirrorFrom(MainForm form)
    {
        var (tool, style, available) = form.PaletteState;

        _options.SetOrthoAngle(form.OrthoAngleShown);

        var pro = Edition.IsPro;
        _syncing = true;
        try
        {
            foreach (var (name, button) in _buttons)
            {
                button.Checked = name == tool;
                button.Enabled = available;
                button.Available = EditionRules.ToolAllowed(name, pro);
            }

            var options = form.PaletteOptions;
            _options.SetState(options);
            if (options.Groups.Contains(OptionGroup.Stamp))
            {
                _options.SetStamps(form.StampPickerRows(), form.StampPickerKey);
            }

            if (options.Groups.Contains(OptionGroup.Stencil))
            {
                _options.SetStencil(form.StencilName, form.StencilThumb);
            }

            _options.SetStyle(style, form.PaletteLastFill);
            _options.SetPenStyle(form.PalettePenStyle);

            _options.SetLocked(form.StandardsLockedGroups(), Standards.LockTip);
            _options.SetEnabledControls(available && pro);
        }
        finally
        {
            _syncing = false;
        }

        Fit(true);
    }

    private void Fit(bool keepTop)
    {
        _options.Width = Px(GridWidth);
        _options.Height = _options.ColumnHeight();
        _column.PerformLayout();
        var preferred = _column.PreferredSize;
        var frame = FrameFor(preferred);
        var content = ContentBounds;
        _column.Location = new Point(content.X, content.Y);

        var target = new Size(frame.Width, frame.Height);
        if (ClientSize == target) return;
        ClientSize = target;
    }

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        var content = ContentBounds;
        _column.Location = new Point(content.X, content.Y);
    }

    public override void ApplyColors()
    {
        base.ApplyColors();
        _column.BackColor = Chrome.Overlay;
        foreach (var strip in _strips)
        {
            strip.BackColor = Chrome.Overlay;
            strip.ForeColor = Chrome.Text;
            strip.Invalidate();
        }

        foreach (var caption in _captions) caption.ForeColor = Chrome.TextFaint;
        foreach (var rule in _rules) rule.BackColor = Chrome.Border;
        _options.ApplyColours();

        Invalidate(invalidateChildren: true);
    }

    /// <summary>The palette can be dragged by its background, its captions, its column and its
    /// rules.
    /// </summary>
    protected override bool IsDragSurface(Point p)
    {
        var hit = DeepestChildAt(p);
        return hit is null or Label || ReferenceEquals(hit, _column) || _rules.Contains(hit);
    }

    private void Place(MainForm owner)
    {
        // Where it was left, when that is still somewhere on a screen, with enough of it left of
        // the screen to take hold of one more time.
        if (AppSettings.ToolPaletteLocation is { } saved &&
            Screen.AllScreens.Any(s => s.WorkingArea.Contains(new Point(saved.Item1 + Px(24), saved.Item2 + Px(12)))))
        {
            Location = new Point(saved.Item1, saved.Item2);
            return;
        }

        var area = Screen.FromControl(owner).WorkingArea;
        var x = owner.Left - Width - Px(Margin_);
        if (x < area.Left) x = Math.Min(owner.Left + Px(12), area.Right - Width);
        var y = Math.Clamp(owner.Top + (owner.Height - owner.ClientSize.Height),
            area.Top, Math.Max(area.Top, area.Bottom - Height));
        Location = new Point(Math.Max(area.Left, x), y);
    }

    private void RememberPlace()
    {
        if (Visible && WindowState == FormWindowState.Normal)
        {
            AppSettings.ToolPaletteLocation = (Left, Top);
        }
    }

    /// <summary>Keys with Ctrl or Alt go to the window the palette serves, through the window's
    /// own key table, except the editing shortcuts while a text or combo box has focus.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var active = ActiveControl;
        var editing = active != null && Descends(active) is ComboBox or TextBox
            && keyData is (Keys.Control | Keys.A) or (Keys.Control | Keys.C) or (Keys.Control | Keys.V)
                or (Keys.Control | Keys.X) or (Keys.Control | Keys.Y) or (Keys.Control | Keys.Z);

        if (!editing && (keyData & (Keys.Control | Keys.Alt)) != 0 && _target is { IsDisposed: false } target
            && target.PaletteKey(keyData))
        {
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>What actually holds keyboard focus, through any containers that hold it for one of
    /// their own.
    /// </summary>
    private static Control Descends(Control c)
    {
        while (c is ContainerControl { ActiveControl: { } active }) c = active;
        return c;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _options.Dispose();
            _glyphFont.Dispose();
        }

        base.Dispose(disposing);
    }
}

/// <summary>A strip that answers an activate-and-eat with a plain activate, so the first click on
/// the palette picks the tool rather than only bringing the palette forward.
/// </summary>
internal sealed class ClickThroughStrip : ToolStrip
{
    private const int WmMouseActivate = 0x0021;
    private static readonly IntPtr MaActivate = (IntPtr)1, MaActivateAndEat = (IntPtr)2;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WmMouseActivate && m.Result == MaActivateAndEat)
        {
            m.Result = MaActivate;
        }
    }
}

internal static class ToolPick
{
    /// <summary>Underline and Strikeout act on a text run that is selected rather than on one made
    /// to draw.
    /// </summary>
    public static bool StylesSelectedText(string tool) =>
        tool is "underline" or "strikeout";

    /// <summary>The statements that pick a tool from a window, as one script to run there.
    /// </summary>
    public static string Script(string tool, bool sticky, bool creates, bool selected, JsonNode? style)
    {
        var script = new System.Text.StringBuilder();
        var set = Js.Statement("setTool", tool, new JsonObject { ["sticky"] = sticky });

        if (creates && selected && StylesSelectedText(tool))
        {
            script.Append(set);
            script.Append($"if (window.allelin.overlay.tool === {Js.Arg(tool)}) {{ ");
            script.Append(Js.Statement("select", new JsonArray()));
            script.Append(Js.Statement("setStyle", style));
            script.Append(" }");
            return script.ToString();
        }

        if (creates && selected) script.Append(Js.Statement("select", new JsonArray()));
        script.Append(set);
        if (creates) script.Append(Js.Statement("setStyle", style));
        return script.ToString();
    }
}
