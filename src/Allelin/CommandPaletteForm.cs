using System.Media;

namespace Allelin;

/// <summary>
/// Help ▸ Command Palette… (Ctrl+K): a card over the top of a main window with a search field, the rows
/// found and a footer of key hints. It finds what the window's catalogue offers — menu commands, settings,
/// tools, presets, stamps, and the document's sheets and markups — through <see cref="PaletteSearch"/>,
/// and runs the chosen row once the card is gone. Enter or a click runs, the arrows move, Esc, the menu's
/// key again or a click elsewhere closes.
/// </summary>
internal sealed partial class CommandPaletteForm : Form
{
    // The hint gaps in the footer, and the glyph column and its gap on a row, at 96 dpi.
    private const int HintGap96 = 14, Glyph96 = 28, GlyphGap96 = 10, Inset96 = 8;

    private readonly Form _window;
    private readonly IReadOnlyList<PaletteEntry> _catalog;
    private readonly Func<int, Image?> _thumbnail;
    private readonly TextBox _field;
    private readonly PaletteList _list;
    private readonly Font _searchFont = new("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Point);
    private readonly Font _glyphFont = new("Segoe MDL2 Assets", 11f, FontStyle.Regular, GraphicsUnit.Point);
    private readonly Font _smallFont = new("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Point);
    private PaletteResult _result = new([], 0, null);
    private int _selected = -1;
    private bool _closing;

    /// <summary>The palette open over <paramref name="window"/>, or null when it isn't up.</summary>
    public static CommandPaletteForm? For(Form window) =>
        window.OwnedForms.OfType<CommandPaletteForm>().FirstOrDefault(p => !p.IsDisposed && !p._closing);

    /// <summary>Opens the palette over <paramref name="window"/> on what <paramref name="catalog"/> offers
    /// now, the field holding <paramref name="query"/>; closes it where it is up.</summary>
    public static void Toggle(Form window, Func<IReadOnlyList<PaletteEntry>> catalog, Func<int, Image?> thumbnail,
        string? query = null)
    {
        if (For(window) is { } shown)
        {
            shown.ClosePalette();
            return;
        }
        var palette = new CommandPaletteForm(window, catalog(), thumbnail);
        palette._field.Text = query ?? "";
        palette._field.SelectionStart = palette._field.TextLength;
        palette.Search();
        palette.Show(window);
        palette._field.Focus();
    }

    private CommandPaletteForm(Form window, IReadOnlyList<PaletteEntry> catalog, Func<int, Image?> thumbnail)
    {
        _window = window;
        _catalog = catalog;
        _thumbnail = thumbnail;
        SuspendLayout();
        Text = PaletteText.Title;
        AccessibleName = PaletteText.Title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        Font = UiFonts.Ui();
        BackColor = Chrome.Surface;
        ForeColor = Chrome.Text;
        DoubleBuffered = true;

        _field = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = _searchFont,
            BackColor = Chrome.Surface,
            ForeColor = Chrome.Text,
            PlaceholderText = PaletteText.Placeholder,
            AccessibleName = PaletteText.FieldName,
            AccessibleDescription = PaletteText.Announcement,
        };
        _field.TextChanged += (_, _) => Search();
        _list = new PaletteList(this) { TabStop = false };
        Controls.Add(_field);
        Controls.Add(_list);
        ResumeLayout(false);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _searchFont.Dispose();
            _glyphFont.Dispose();
            _smallFont.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Runs the query in the field over the catalogue: the rows, the first selectable one chosen,
    /// and the card sized to them.</summary>
    private void Search()
    {
        _result = PaletteSearch.Run(_catalog, _field.Text, AppSettings.CommandPaletteRecent);
        _selected = _result.First;
        _list.Reset();
        Place();
        _list.Invalidate();
        Invalidate();
        _list.Announce(_selected);
    }

    private int Px(int logical) => LogicalToDeviceUnits(logical);

    /// <summary>The card's place over the window: centred, at <see cref="PaletteText.Top"/> of its client
    /// area, as wide as it allows, as tall as the rows.</summary>
    private void Place()
    {
        var client = _window.RectangleToScreen(_window.ClientRectangle);
        int width = Px(PaletteText.CardWidth((int)Math.Round(client.Width * 96d / DeviceDpi)));
        int search = Px(PaletteText.SearchHeight), footer = Px(PaletteText.FooterHeight);
        int list = Px(PaletteText.ListHeight(_result.Rows));
        var top = client.Y + Px(PaletteText.Top((int)Math.Round(client.Height * 96d / DeviceDpi)));
        Bounds = new Rectangle(client.X + (client.Width - width) / 2, top, width, search + list + footer + 2);

        int inset = Px(PaletteText.SideMargin), glyph = Px(Glyph96);
        int fieldHeight = _field.PreferredHeight;
        _field.SetBounds(inset + glyph + Px(GlyphGap96) / 2, 1 + (search - fieldHeight) / 2,
            Math.Max(0, width - 2 * inset - glyph - ScopeWidth()), fieldHeight);
        _list.SetBounds(1, 1 + search, width - 2, list);
    }

    /// <summary>The room the scope chip takes at the field's right, when a prefix limits the search.</summary>
    private int ScopeWidth() => _result.Scope is { } scope
        ? Chrome.CaptionSize(scope, Chrome.CaptionFont, DeviceDpi).Width + Px(HintGap96)
        : 0;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        int search = Px(PaletteText.SearchHeight), footer = Px(PaletteText.FooterHeight);
        int inset = Px(PaletteText.SideMargin);
        using (var border = new Pen(Chrome.BorderStrong))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        using (var line = new Pen(Chrome.BorderSubtle))
        {
            g.DrawLine(line, 1, search, Width - 2, search);
            g.DrawLine(line, 1, Height - 1 - footer, Width - 2, Height - 1 - footer);
        }

        // The search glyph before the field, and the scope chip after it.
        var glyphBox = new Rectangle(inset, 1, Px(Glyph96), search);
        TextRenderer.DrawText(g, "\uE721", _glyphFont, glyphBox, Chrome.TextMuted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (_result.Scope is { } scope)
        {
            var chip = new Rectangle(Width - inset - ScopeWidth(), 1, ScopeWidth(), search);
            Chrome.DrawCaption(g, scope, Chrome.CaptionFont, chip, Chrome.Accent, true, DeviceDpi, ContentAlignment.MiddleRight);
        }

        // The footer: the key hints, and the count of what was found.
        const TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter;
        var band = new Rectangle(inset, Height - 1 - footer, Width - 2 * inset, footer);
        var count = _result.CountText;
        var countWidth = TextRenderer.MeasureText(g, count, _smallFont, Size.Empty, one).Width;
        TextRenderer.DrawText(g, count, _smallFont, band, Chrome.TextMuted, one | TextFormatFlags.Right);
        int x = band.X, room = band.Right - countWidth - Px(HintGap96);
        foreach (var (keys, label) in PaletteText.Hints)
        {
            int keysWidth = TextRenderer.MeasureText(g, keys, _smallFont, Size.Empty, one).Width;
            int labelWidth = TextRenderer.MeasureText(g, " " + label, _smallFont, Size.Empty, one).Width;
            if (x + keysWidth + labelWidth > room) break;
            TextRenderer.DrawText(g, keys, _smallFont, new Rectangle(x, band.Y, keysWidth, band.Height), Chrome.Text, one);
            TextRenderer.DrawText(g, " " + label, _smallFont, new Rectangle(x + keysWidth, band.Y, labelWidth, band.Height),
                Chrome.TextFaint, one);
            x += keysWidth + labelWidth + Px(HintGap96);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Escape:
                ClosePalette();
                return true;
            case Keys.Enter:
                Run(_selected);
                return true;
            case Keys.Up:
            case Keys.Down:
            case Keys.PageUp:
            case Keys.PageDown:
                var page = Math.Max(1, _list.Height / Px(PaletteText.Row));
                Select(_result.Step(_selected, keyData switch
                {
                    Keys.Up => -1,
                    Keys.Down => 1,
                    Keys.PageUp => -page,
                    _ => page,
                }));
                return true;
        }
        // The menu's own key for the palette closes it again, as it opened it.
        if (IsPaletteKey(_window.MainMenuStrip?.Items, keyData))
        {
            ClosePalette();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>Whether the key is the one the window's menu gives the Command Palette item now.</summary>
    private static bool IsPaletteKey(ToolStripItemCollection? items, Keys keys)
    {
        if (items is null || keys == Keys.None) return false;
        foreach (var item in items.OfType<ToolStripMenuItem>())
        {
            if (item.ShortcutKeys == keys
                && ShortcutCatalog.CleanTitle(item.Text ?? "") == ShortcutCatalog.CleanTitle(PaletteText.MenuItem))
                return true;
            if (item.HasDropDownItems && IsPaletteKey(item.DropDownItems, keys)) return true;
        }
        return false;
    }

    // A click elsewhere leaves the focus where it went.
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        ClosePalette(false);
    }

    /// <summary>Chooses a row, brings it into view and tells a screen reader.</summary>
    private void Select(int index)
    {
        if (index < 0 || index == _selected) return;
        _selected = index;
        _list.Reveal(index);
        _list.Invalidate();
        _list.Announce(index);
    }

    /// <summary>Runs a row: a row that can't run now beeps and stays; one that can closes the card, is
    /// remembered among the recents in the settings and runs with the focus back in the window.</summary>
    private void Run(int index)
    {
        if (index < 0 || index >= _result.Rows.Count || _result.Rows[index].Entry is not { } entry) return;
        if (!entry.Enabled)
        {
            SystemSounds.Beep.Play();
            _list.ShowUnavailable(index);
            return;
        }
        if (entry.Remembered) AppSettings.NoteCommandPaletteRecent(entry.Id);
        ClosePalette();
        entry.Run?.Invoke();
    }

    /// <summary>Takes the card away and, unless the focus went elsewhere, gives the window back its focus.</summary>
    private void ClosePalette(bool refocus = true)
    {
        if (_closing || IsDisposed) return;
        _closing = true;
        Close();
        if (refocus && !_window.IsDisposed && _window.Visible) _window.Activate();
    }
}
