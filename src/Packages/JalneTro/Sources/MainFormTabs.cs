namespace Allelin;


internal sealed partial class MainForm
{
    /// <summary>The tab group this window belongs to; setting it refreshes the tab strip.</summary>
    internal TabGroup Group
    {
        get => _group;
        set
        {
            _group = value;
            RefreshTabs();
        }
    }

    internal bool IsFullScreen => _preFullScreen.HasValue;

    internal void SetFullScreen(bool on)
    {
        if (IsFullScreen != on)
        {
            ToggleFullScreen();
        }
    }

    internal bool IsDirty => _dirty;

    /// <summary>
    /// Adds the tab items — after a separator, under whichever menu the app put
    /// this in.
    /// </summary>
    private void AddTabItems(ToolStripMenuItem window)
    {
        window.DropDownItems.Add(new ToolStripSeparator());
        _prevTabMenuItem = Item(
            "Show Pre&vious Tab",
            Keys.Control | Keys.PageUp,
            (_, _) => StepTab(-1),
            "Ctrl+Page Up"
        );
        _nextTabMenuItem = Item(
            "Show Ne&xt Tab",
            Keys.Control | Keys.PageDown,
            (_, _) => StepTab(1),
            "Ctrl+Page Down"
        );
        _moveTabMenuItem = Item(
            "&Move Tab to New Window",
            Keys.None,
            (_, _) => _group.Detach(this),
            null
        );
        window.DropDownItems.AddRange(
            new ToolStripItem[] { _prevTabMenuItem, _nextTabMenuItem, _moveTabMenuItem }
        );
        UpdateTabCommands();
    }

    /// <summary>Selects the tab one step along — wrapping — from the current one.</summary>
    private void StepTab(int step)
    {
        var tabs = _group.Tabs;
        var index = _group.IndexOf(PaneState.FocusedTab);
        if (tabs.Count > 1 && index >= 0)
        {
            ChooseTab(tabs[((index + step) % tabs.Count + tabs.Count) % tabs.Count]);
        }
    }

    /// <summary>The digit an Alt+<i>n</i> key event names, or 0 — the top row or the numpad.</summary>
    private static int TabNumber(Keys keys)
    {
        if ((keys & Keys.Modifiers) != Keys.Alt)
        {
            return 0;
        }
        var key = keys & Keys.KeyCode;
        return key is >= Keys.D1 and <= Keys.D9 ? key - Keys.D0
            : key is >= Keys.NumPad1 and <= Keys.NumPad9 ? key - Keys.NumPad0
            : 0;
    }

    private void SelectTabNumber(int n)
    {
        if (!IsDisposed && _group.ForNumber(n) is { } tab)
        {
            ChooseTab(tab);
        }
    }

    /// <summary>Enables the tab items only while there is more than one tab.</summary>
    private void UpdateTabCommands()
    {
        if (_prevTabMenuItem == null)
        {
            return;
        }
        var many = _group is { Count: > 1 };
        _prevTabMenuItem.Enabled = _nextTabMenuItem.Enabled = _moveTabMenuItem.Enabled = many;
    }

    /// <summary>Shows or hides the tab strip as the group's count crosses two.</summary>
    internal void RefreshTabs()
    {
        if (IsDisposed || _group == null)
        {
            return;
        }
        var tabStripVisible = TabStripLayout.Shown(_group.Count);
        var stripHeight = LogicalToDeviceUnits(ToolButtonSize);
        if (_tabStrip.Height != stripHeight)
        {
            _tabStrip.Height = stripHeight;
        }
        if (_tabStrip.Visible != tabStripVisible)
        {
            _tabStrip.Visible = tabStripVisible;
        }
        _tabStrip.Invalidate();
        UpdateTabCommands();
    }

    /// <summary>Closes only this tab — the group's own close closes them all and says so.</summary>
    internal void CloseTab()
    {
        _closingTabOnly = true;
        Close();
        if (!IsDisposed)
        {
            _closingTabOnly = false;
        }
    }

    /// <summary>
    /// Hands a user's window close to the group when it holds other tabs, so
    /// they close together.
    /// </summary>
    /// <returns>True when the close was given to the group instead.</returns>
    private bool InterceptGroupClose(FormClosingEventArgs e)
    {
        var tabOnly = _closingTabOnly;
        _closingTabOnly = false;
        if (
            e.CloseReason == CloseReason.UserClosing
            && !tabOnly
            && !_context.ClosingAll
            && _group.Count > 1
        )
        {
            e.Cancel = true;
            BeginInvoke(() => _group.CloseAll());
            return true;
        }
        // A document with unsaved work whose window is hidden is brought
        // forward first; a sheet is never lost quietly.
        if (_dirty && _path != null && !Visible)
        {
            _group.Select(this);
        }
        return false;
    }

    /// <summary>Shows the Welcome page for a new tab in this window's group.</summary>
    private void OpenInNewTabs()
    {
        _context.ShowWelcomeForNewTab(_group.Current ?? this);
    }

    /// <summary>
    /// Turns the window's own show and hide animations off, once its handle exists.
    /// </summary>
    internal void DisableTransitions()
    {
        if (!IsHandleCreated)
        {
            return;
        }
        try
        {
            int never = 1;
            DwmSetWindowAttribute(
                Handle,
                3,
                ref never,
                sizeof(int)
            );
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
