namespace Allelin;

using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;

internal sealed partial class MainForm
{
    /// <summary>The page's text selection changed — the Edit menu and the context menu see it.</summary>
    private void OnTextSelection(string text)
    {
        _selectedText = text;
        UpdateTextCommands();
    }

    /// <summary>
    /// Search and Markup on the selected text: they read what is highlighted
    /// — the same selection Copy takes — so a proof reader never retypes what
    /// is already there.
    /// </summary>
    private void UpdateTextCommands()
    {
        if (_searchTextMenuItem == null)
        {
            return;
        }
        var live = _ready && _docId != null;
        Retitle(_searchTextMenuItem, TextSelection.SearchLabel(_selectedText, '&'));
        _searchTextMenuItem.Enabled = live && TextSelection.CanSearch(HasPageFunction("search"), _selectedText);
        var markups = HasPageFunction("markupTextSelection");
        foreach (var (item, _) in _markupTextMenuItems)
        {
            item.Enabled = live && TextSelection.CanMarkup(Edition.IsPro, markups, _selectedText);
            item.ToolTipText = TextSelection.MarkupNote(Edition.IsPro, markups);
        }
        UpdateRedactionCommands();
    }

    /// <summary>The Edit-menu items for the selected text, added after the edit ops.</summary>
    private void AddTextItems(ToolStripMenuItem edit)
    {
        _searchTextMenuItem = Item(
            "Search for Selected Text",
            Keys.None,
            (_, _) => SearchSelectedText(),
            null
        );
        _searchTextMenuItem.Enabled = false;
        edit.DropDownItems.Add(_searchTextMenuItem);
        edit.DropDownItems.Add(new ToolStripSeparator());
        foreach (var (type, label) in TextSelection.MarkupTypes)
        {
            var item = Item(
                label,
                Keys.None,
                (_, _) => MarkupSelectedText(type),
                null
            );
            item.Enabled = false;
            _markupTextMenuItems.Add((item, type));
            edit.DropDownItems.Add(item);
        }
        edit.DropDownOpening += (_, _) => UpdateTextCommands();
    }

    /// <summary>
    /// Ctrl+C over a page text selection copies the text, not the page.
    /// </summary>
    private bool CopyPageText()
    {
        if (_selectedText.Length == 0 || _pageEditing || !_webView.ContainsFocus)
        {
            return false;
        }
        return SetClipboardText(_selectedText);
    }

    /// <summary>Places text on the clipboard; false when another app holds it open.</summary>
    private static bool SetClipboardText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException) { return false; }
    }

    /// <summary>
    /// Search for the selected text: opens the sidebar on its Search tab and
    /// runs the ordinary search.
    /// </summary>
    private void SearchSelectedText()
    {
        var query = TextSelection.SearchQuery(_selectedText);
        if (query.Length == 0)
        {
            return;
        }
        if (!_sidebarShown)
        {
            ToggleSidebar();
        }
        SelectSidebarTab(1);
        _searchBox.Text = query;
        RunSearch();
    }

    /// <summary>
    /// Marks up the selected text with the given markup type, at the tool's style.
    /// </summary>
    private void MarkupSelectedText(string type)
    {
        if (!TextSelection.CanMarkup(Edition.IsPro, HasPageFunction("markupTextSelection"), _selectedText))
        {
            return;
        }
        if (TextSelection.MarkupScript(type, ToolStyle(type)) is { } call)
        {
            ExecAsync(call);
        }
    }

    /// <summary>
    /// The right-click menu over a text selection, built from
    /// <see cref="TextSelection.ContextMenu"/> — the pure model owns the items
    /// and their order.
    /// </summary>
    private void ShowTextContextMenu(ContextRequest request)
    {
        var menu = new ContextMenuStrip();
        foreach (var entry in TextSelection.ContextMenu(Edition.IsPro))
        {
            if (entry is not { } item)
            {
                menu.Items.Add(new ToolStripSeparator());
                continue;
            }
            switch (item)
            {
                case TextMenuItem.Copy:
                    menu.Items.Add(new ToolStripMenuItem(
                        "&Copy", null, (_, _) => SetClipboardText(_selectedText)));
                    break;
                case TextMenuItem.Search:
                    menu.Items.Add(new ToolStripMenuItem(
                        TextSelection.SearchLabel(_selectedText, '&'), null, (_, _) => SearchSelectedText()));
                    break;
                case TextMenuItem.FitPage:
                    menu.Items.Add(new ToolStripMenuItem(
                        "&Fit Page", null, (_, _) => Call("fit")));
                    break;
                case TextMenuItem.Redact:
                    menu.Items.Add(new ToolStripMenuItem(
                        "Mark for Redaction", null, (_, _) => MarkSelectedTextForRedaction())
                    { Enabled = HasPageFunction("redact.markText") });
                    break;
                default:
                    var type = TextSelection.MarkupType(item);
                    var label = TextSelection.MarkupTypes.First(t => t.type == type).label;
                    menu.Items.Add(new ToolStripMenuItem(
                        label[..^" Text".Length], null, (_, _) => MarkupSelectedText(type))
                    { Enabled = HasPageFunction("markupTextSelection") });
                    break;
            }
        }
        ShowOverDrawing(menu, request);
    }

    /// <summary>
    /// The page's text style for the selection changed; a note it carries
    /// stays in the status band for a while.
    /// </summary>
    private void OnTextStyle(JsonElement m)
    {
        _textStyle = TextStyleState.Parse(m);
        if (_textStyle.Note.Length > 0)
        {
            _textStyleNote = _textStyle.Note;
            // A fresh note restarts the timer; a payload that carries no note
            // leaves the current one standing.
            _textStyleNoteTimer ??= new System.Windows.Forms.Timer
            {
                Interval = (int)TextStyles.NoteTime.TotalMilliseconds,
            };
            _textStyleNoteTimer.Stop();
            _textStyleNoteTimer.Tick -= TextStyleNoteTick;
            _textStyleNoteTimer.Tick += TextStyleNoteTick;
            _textStyleNoteTimer.Start();
        }
        UpdateEditOpsCommands();
        UpdateStatusBar();
    }

    private void TextStyleNoteTick(object? sender, EventArgs e)
    {
        _textStyleNoteTimer?.Stop();
        _textStyleNote = "";
        if (!IsDisposed)
        {
            UpdateStatusBar();
        }
    }

    /// <summary>The status band's typesetting quote, if there is one worth the line.</summary>
    private string TextStyleBand => TextStyles.Band(_textStyle, _textStyleNote);

    /// <summary>The thumbnail strip's height in device pixels.</summary>
    private int StripHeight => LogicalToDeviceUnits(StripHeightLogical);

    /// <summary>The same, before scaling — the units the strip works in.</summary>
    private int StripHeightLogical =>
        StripSizing.Laid(
            AppSettings.FilmstripHeight,
            Logical(_middle.ClientSize.Height),
            OptionsRowLogical
        );

    /// <summary>
    /// The options row's height in logical units; zero while the row is hidden.
    /// </summary>
    private int OptionsRowLogical =>
        _optionsRow.Visible ? Logical(_optionsRow.Height) : 0;

    /// <summary>True while the strip is docked to a rail rather than the foot.</summary>
    private bool StripAtSide => DockLayout.IsSide(AppSettings.ThumbnailsPosition);

    /// <summary>
    /// The thumbnail strip's width as a rail, laid out against the middle
    /// area's width.
    /// </summary>
    private int StripWidthLogical =>
        DockLayout.Laid(
            AppSettings.FilmstripWidth,
            Logical(_middle.ClientSize.Width),
            DockLayout.IsSide(AppSettings.ToolbarPosition)
        );

    /// <summary>The strip's paper size — what the renderer sizes against.</summary>
    private int StripPaper => StripAtSide
        ? DockLayout.Paper(StripWidthLogical)
        : StripSizing.Paper(StripHeightLogical);

    /// <summary>
    /// Brings the strip back to its laid-out size. No-op while hidden or
    /// mid-animation.
    /// </summary>
    private void ClampStrip()
    {
        if (IsDisposed || _stripSlide != null || !_filmstripHost.Visible)
        {
            return;
        }
        if (StripAtSide)
        {
            var wide = LogicalToDeviceUnits(StripWidthLogical);
            if (_filmstrip.Width == wide && _filmstripHost.Width == wide)
            {
                return;
            }
            // The column grid goes first: giving the paper a new width while
            // the old side is still set would resize every cell to a shape
            // that is about to be replaced.
            ApplyColumnGrid(StripWidthLogical);
            _filmstrip.Width = _filmstripHost.Width = wide;
            return;
        }
        var tall = StripHeight;
        if (_filmstrip.Height == tall && _filmstripHost.Height == tall)
        {
            return;
        }
        // Paper first — its setter relayouts against the height, and the size
        // then lands in one relayout rather than two.
        _filmstrip.Paper = StripSizing.Paper(StripHeightLogical);
        _filmstrip.Height = _filmstripHost.Height = tall;
    }

    /// <summary>Sets the strip's column grid for a given width.</summary>
    private void ApplyColumnGrid(int widthLogical)
    {
        var (columns, gap) = DockLayout.ColumnGrid(widthLogical);
        _filmstrip.SetColumnGrid(gap, columns);
    }
    private void BuildThumbnailSizing()
    {
        _filmstrip.GripMoved += OnStripGripMoved;
        _filmstrip.GripReset += () =>
        {
            if (StripAtSide)
            {
                AppSettings.FilmstripWidth = 160;
                return;
            }
            AppSettings.FilmstripHeight = 104;
        };
        _filmstrip.SizeStep += StepThumbnailSize;
        _filmstrip.ThumbnailsNeeded += sheets => RequestThumbnails(sheets);
        AppSettings.ThumbnailSizeChanged += OnThumbnailSizeChanged;
        FormClosed += (_, _) => AppSettings.ThumbnailSizeChanged -= OnThumbnailSizeChanged;
        ApplyStripSize();
    }
}
