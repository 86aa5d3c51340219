namespace Allelin;

/// <summary>
/// Help ▸ Keyboard Shortcuts (Ctrl+/): the list of a main window's keys, laid over the window under its
/// menu bar, menu by menu, as the menus hold the keys now (a key changed in the shortcut settings shows as
/// changed). The window keeps its keys while the list is up, so the menu's key closes it again; Esc or a
/// click closes it too, and the focus goes back where it was.
/// </summary>
internal sealed class ShortcutsOverlay : Control
{
    private const string Title = "Keyboard Shortcuts";
    private const string CloseHint = "Esc to close";

    // 96-dpi measures: the margin around the list, a column and the gap between columns, a row.
    private const int Margin96 = 24, Column96 = 300, Gap96 = 28, Row96 = 22, KeyGap96 = 12;

    private readonly IReadOnlyList<ShortcutGroup> _groups;
    private readonly Control? _returnFocus;
    private readonly Font _titleFont = new("Segoe UI Semibold", 13F);
    private readonly List<(ShortcutGroup Group, Shortcut Shortcut, Rectangle Bounds)> _rows = [];
    private readonly List<(string Caption, Rectangle Bounds)> _captions = [];
    private int _contentHeight;
    private int _scroll;

    /// <summary>The list shown over the window, or null when it isn't up.</summary>
    public static ShortcutsOverlay? For(Form window) =>
        window.Controls.OfType<ShortcutsOverlay>().FirstOrDefault(o => !o.IsDisposed);

    /// <summary>Shows the list over the window, or closes it where it is up.</summary>
    public static void Toggle(Form window)
    {
        if (For(window) is { } shown)
        {
            shown.CloseList();
            return;
        }
        var overlay = new ShortcutsOverlay(Groups(window.MainMenuStrip), window.ActiveControl);
        window.Controls.Add(overlay);
        overlay.BringToFront();
        overlay.Focus();
    }

    /// <summary>
    /// The window's keys, menu by menu in the menu bar's order: every item that has a key, under the menu
    /// it sits in, with the key as the menu shows it; then the tab keys, which no menu item carries, under
    /// Window.
    /// </summary>
    private static IReadOnlyList<ShortcutGroup> Groups(ToolStrip? menu)
    {
        var found = new List<MenuShortcut>();
        void Walk(ToolStripItemCollection items, string top)
        {
            foreach (var item in items.OfType<ToolStripMenuItem>().Where(i => i.Available))
            {
                if (item.HasDropDownItems) Walk(item.DropDownItems, top);
                else if (KeysOf(item) is { Length: > 0 } keys) found.Add(new(top, TitleOf(item), keys));
            }
        }
        if (menu is not null)
            foreach (var top in menu.Items.OfType<ToolStripMenuItem>().Where(i => i.Available))
                Walk(top.DropDownItems, TitleOf(top));
        found.Add(TabText.CatalogEntry);
        return [.. found.GroupBy(s => s.Menu, StringComparer.Ordinal)
            .Select(g => new ShortcutGroup(g.Key, [.. g.Select(s => new Shortcut(s.Menu, s.Title, s.Keys))]))];
    }

    /// <summary>An item's words without its mnemonic and its trailing ellipsis.</summary>
    private static string TitleOf(ToolStripItem item) => ShortcutCatalog.CleanTitle(item.Text ?? "");

    /// <summary>The key as the item's menu shows it: the text it was given, else its accelerator.</summary>
    private static string KeysOf(ToolStripMenuItem item)
    {
        if (item.ShortcutKeyDisplayString is { Length: > 0 } shown) return shown;
        var keys = item.ShortcutKeys;
        if (keys == Keys.None) return "";
        var code = (keys & Keys.KeyCode).ToString();
        bool ctrl = (keys & Keys.Control) != 0, alt = (keys & Keys.Alt) != 0, shift = (keys & Keys.Shift) != 0;
        return KeySpec.FromWinForms(code, ctrl, alt, shift)?.Display ?? KeyText.Combo(ctrl, shift, alt, code);
    }

    private ShortcutsOverlay(IReadOnlyList<ShortcutGroup> groups, Control? returnFocus)
    {
        _groups = groups;
        _returnFocus = returnFocus;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
            | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        Dock = DockStyle.Fill;
        TabStop = true;
        Font = UiFonts.Ui();
        AccessibleRole = AccessibleRole.List;
        AccessibleName = Title;
        AccessibleDescription = CloseHint;
    }

    /// <summary>Takes the list off the window, and gives the focus back to what had it.</summary>
    public void CloseList()
    {
        if (IsDisposed) return;
        var back = _returnFocus;
        Parent?.Controls.Remove(this);
        Dispose();
        if (back is { IsDisposed: false, CanFocus: true }) back.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _titleFont.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Arrange();
    }

    /// <summary>
    /// Places the groups in as many columns as the width holds, each group in the column that is
    /// shortest so far, so the menus read left to right and the columns come out about even.
    /// </summary>
    private void Arrange()
    {
        _rows.Clear();
        _captions.Clear();
        int margin = LogicalToDeviceUnits(Margin96), column = LogicalToDeviceUnits(Column96),
            gap = LogicalToDeviceUnits(Gap96), row = LogicalToDeviceUnits(Row96);
        var caption = Chrome.CaptionSize("A", Chrome.CaptionFont, DeviceDpi).Height + LogicalToDeviceUnits(4);
        var top = margin + TextRenderer.MeasureText(Title, _titleFont).Height + LogicalToDeviceUnits(12);
        var count = Math.Max(1, (ClientSize.Width - 2 * margin + gap) / (column + gap));
        var heights = Enumerable.Repeat(top, count).ToArray();
        foreach (var group in _groups)
        {
            var at = Array.IndexOf(heights, heights.Min());
            var x = margin + at * (column + gap);
            var y = heights[at];
            _captions.Add((Theme.Caption(group.Name), new Rectangle(x, y, column, caption)));
            y += caption;
            foreach (var shortcut in group.Items)
            {
                _rows.Add((group, shortcut, new Rectangle(x, y, column, row)));
                y += row;
            }
            heights[at] = y + gap;
        }
        _contentHeight = heights.Max() - gap + margin;
        _scroll = Math.Max(0, Math.Min(_scroll, _contentHeight - ClientSize.Height));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Chrome.Material);
        int margin = LogicalToDeviceUnits(Margin96), keyGap = LogicalToDeviceUnits(KeyGap96);
        g.TranslateTransform(0, -_scroll);

        var heading = TextRenderer.MeasureText(Title, _titleFont);
        TextRenderer.DrawText(g, Title, _titleFont, new Point(margin, margin), Chrome.Text, TextFormatFlags.NoPrefix);
        var hint = TextRenderer.MeasureText(CloseHint, Font);
        TextRenderer.DrawText(g, CloseHint, Font,
            new Point(Math.Max(margin + heading.Width + keyGap, ClientSize.Width - margin - hint.Width),
                margin + heading.Height - hint.Height - LogicalToDeviceUnits(2)),
            Chrome.TextMuted, TextFormatFlags.NoPrefix);

        foreach (var (caption, bounds) in _captions)
            Chrome.DrawCaption(g, caption, Chrome.CaptionFont, bounds, Chrome.TextFaint, true, DeviceDpi, ContentAlignment.MiddleLeft);

        const TextFormatFlags line = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine;
        foreach (var (_, shortcut, bounds) in _rows)
        {
            var keys = TextRenderer.MeasureText(shortcut.Keys, Font, Size.Empty, line);
            var keyBounds = new Rectangle(bounds.Right - keys.Width, bounds.Y, keys.Width, bounds.Height);
            TextRenderer.DrawText(g, shortcut.Keys, Font, keyBounds, Chrome.TextMuted, line);
            var titleBounds = new Rectangle(bounds.X, bounds.Y, Math.Max(0, keyBounds.X - keyGap - bounds.X), bounds.Height);
            TextRenderer.DrawText(g, shortcut.Title, Font, titleBounds, Chrome.Text, line | TextFormatFlags.EndEllipsis);
        }
        g.ResetTransform();
    }

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Escape or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End
        || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var row = LogicalToDeviceUnits(Row96);
        var page = Math.Max(row, ClientSize.Height - row);
        var handled = true;
        switch (e.KeyCode)
        {
            case Keys.Escape: CloseList(); break;
            case Keys.Up: ScrollTo(_scroll - row); break;
            case Keys.Down: ScrollTo(_scroll + row); break;
            case Keys.PageUp: ScrollTo(_scroll - page); break;
            case Keys.PageDown: ScrollTo(_scroll + page); break;
            case Keys.Home: ScrollTo(0); break;
            case Keys.End: ScrollTo(int.MaxValue); break;
            default: handled = false; break;
        }
        e.Handled = handled;
        if (!handled) base.OnKeyDown(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        ScrollTo(_scroll - e.Delta * 3 * LogicalToDeviceUnits(Row96) / 120);
        base.OnMouseWheel(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) CloseList();
    }

    private void ScrollTo(int y)
    {
        var to = Math.Max(0, Math.Min(y, _contentHeight - ClientSize.Height));
        if (to == _scroll) return;
        _scroll = to;
        Invalidate();
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ListAccessible(this);

    private sealed class ListAccessible(ShortcutsOverlay overlay) : ControlAccessibleObject(overlay)
    {
        public override AccessibleRole Role => AccessibleRole.List;
        public override int GetChildCount() => overlay._rows.Count;
        public override AccessibleObject? GetChild(int index) =>
            index >= 0 && index < overlay._rows.Count ? new RowAccessible(overlay, this, index) : null;
    }

    /// <summary>One shortcut as a screen reader reads it: the command, then its key in words.</summary>
    private sealed class RowAccessible(ShortcutsOverlay overlay, AccessibleObject parent, int index) : AccessibleObject
    {
        public override AccessibleObject Parent => parent;
        public override AccessibleRole Role => AccessibleRole.ListItem;
        public override string Name
        {
            get => overlay._rows[index].Shortcut.Title + ", " + overlay._rows[index].Shortcut.Spoken;
            set { }
        }
        public override string Description => overlay._rows[index].Group.Name;
        public override Rectangle Bounds
        {
            get
            {
                var bounds = overlay._rows[index].Bounds;
                bounds.Offset(0, -overlay._scroll);
                return overlay.RectangleToScreen(bounds);
            }
        }
        public override AccessibleStates State => AccessibleStates.ReadOnly;
    }
}
