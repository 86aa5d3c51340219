namespace Allelin;

/// <summary>
/// The documents that share one window as its tabs. Each tab is a main window of its own; the
/// group shows one of them, <see cref="Current"/>, and keeps the others hidden behind it, so a
/// tab chosen takes the place, size and state of the one it replaces. Every tab's strip draws the
/// same group, and <see cref="Refresh"/> has them all redraw.
/// </summary>
internal sealed class TabGroup
{
    private readonly List<MainForm> _tabs = [];
    private MainForm? _current;

    /// <summary>A window's own group, holding just that window. The window takes the group itself.</summary>
    public TabGroup(MainForm first)
    {
        _tabs.Add(first);
        _current = first;
        first.FormClosed += OnTabClosed;
    }

    /// <summary>The tabs, in the strip's order.</summary>
    public IReadOnlyList<MainForm> Tabs => _tabs;

    public int Count => _tabs.Count;

    /// <summary>The tab shown in front; null once the last tab has closed.</summary>
    public MainForm? Current => _current;

    public int IndexOf(MainForm tab) => _tabs.IndexOf(tab);

    /// <summary>The tab an Alt+<i>n</i> key names: 1 to 8 by place, 9 the last; null when there is none.</summary>
    public MainForm? ForNumber(int n)
    {
        var index = TabOrder.ForNumber(_tabs.Count, n);
        return index >= 0 ? _tabs[index] : null;
    }

    /// <summary>
    /// Takes a window that is about to show as the last tab, shown in front in the group's window:
    /// where the tab in front is, as large and in the same state, which hides once the new one is up.
    /// </summary>
    public void Adopt(MainForm form)
    {
        if (_tabs.Contains(form) || form.IsDisposed)
        {
            return;
        }
        form.Group?.Forget(form);
        _tabs.Add(form);
        form.FormClosed += OnTabClosed;
        var front = _current is { IsDisposed: false } c ? c : null;
        _current = form;
        form.Group = this;
        if (front is not null)
        {
            TakePlace(form, front);
            void Shown(object? sender, EventArgs e)
            {
                form.Shown -= Shown;
                if (!front.IsDisposed && !ReferenceEquals(front, _current))
                {
                    front.DisableTransitions();
                    front.Hide();
                }
            }
            form.Shown += Shown;
        }
        Refresh();
    }

    /// <summary>Brings a tab to the front in place of the one there, which hides.</summary>
    public void Select(MainForm tab)
    {
        if (!_tabs.Contains(tab) || tab.IsDisposed)
        {
            return;
        }
        var front = _current is { IsDisposed: false } c ? c : null;
        _current = tab;
        if (front is not null && !ReferenceEquals(front, tab))
        {
            TakePlace(tab, front);
            tab.Show();
            tab.Activate();
            front.DisableTransitions();
            front.Hide();
        }
        else if (!tab.Visible)
        {
            tab.Show();
            tab.Activate();
        }
        Refresh();
    }

    /// <summary>
    /// Moves a tab out into a window of its own, a step down and across from the group's window;
    /// the group keeps the rest. Nothing when it is the only tab.
    /// </summary>
    public void Detach(MainForm tab)
    {
        if (_tabs.Count < 2 || !_tabs.Contains(tab) || tab.IsDisposed)
        {
            return;
        }
        var index = _tabs.IndexOf(tab);
        var wasFront = ReferenceEquals(tab, _current);
        Forget(tab);
        foreach (var other in _tabs.ToList())
        {
            other.TabLeaving(tab);
        }
        if (wasFront)
        {
            var next = _tabs[Math.Min(index, _tabs.Count - 1)];
            _current = next;
            TakePlace(next, tab);
            next.Show();
        }
        var own = new TabGroup(tab);
        tab.Group = own;
        var from = _current ?? tab;
        var step = SystemInformation.CaptionHeight + 2 * SystemInformation.FrameBorderSize.Height;
        var bounds = from.WindowState == FormWindowState.Normal ? from.Bounds : from.RestoreBounds;
        if (tab.IsFullScreen)
        {
            tab.SetFullScreen(false);
        }
        tab.WindowState = FormWindowState.Normal;
        tab.StartPosition = FormStartPosition.Manual;
        tab.Bounds = new Rectangle(bounds.X + step, bounds.Y + step, bounds.Width, bounds.Height);
        tab.Show();
        tab.Activate();
        Refresh();
    }

    /// <summary>
    /// Closes every tab, the hidden ones first and the one in front last, each as a tab on its own.
    /// A tab that stays open (its unsaved work kept) stops the rest from closing.
    /// </summary>
    public void CloseAll()
    {
        var order = _tabs.Where(t => !ReferenceEquals(t, _current)).ToList();
        if (_current is { } front)
        {
            order.Add(front);
        }
        foreach (var tab in order)
        {
            if (tab.IsDisposed)
            {
                continue;
            }
            tab.CloseTab();
            if (!tab.IsDisposed)
            {
                return;
            }
        }
    }

    /// <summary>Has every tab's strip and tab commands follow the group.</summary>
    public void Refresh()
    {
        foreach (var tab in _tabs.ToList())
        {
            if (!tab.IsDisposed && ReferenceEquals(tab.Group, this))
            {
                tab.RefreshTabs();
            }
        }
    }

    /// <summary>Moves a tab to another place in the order, as the strip drops it.</summary>
    public void Move(MainForm tab, int index)
    {
        var from = _tabs.IndexOf(tab);
        if (from < 0)
        {
            return;
        }
        index = Math.Clamp(index, 0, _tabs.Count - 1);
        if (index == from)
        {
            return;
        }
        _tabs.RemoveAt(from);
        _tabs.Insert(index, tab);
        Refresh();
    }

    /// <summary>
    /// A tab closed: it leaves the group and the panes that showed it. When it was in front, the
    /// split's way on picks the tab to come forward (carrying the split), else the tab beside it.
    /// </summary>
    private void OnTabClosed(object? sender, FormClosedEventArgs e)
    {
        if (sender is not MainForm tab || !_tabs.Contains(tab))
        {
            return;
        }
        var index = _tabs.IndexOf(tab);
        var wasFront = ReferenceEquals(tab, _current);
        SplitCarry carry = default;
        var fallback = wasFront ? tab.ClosingFallback(out carry) : null;
        Forget(tab);
        foreach (var other in _tabs.ToList())
        {
            if (!other.IsDisposed)
            {
                other.TabLeaving(tab);
            }
        }
        if (wasFront)
        {
            _current = null;
            var next = fallback is not null && _tabs.Contains(fallback) ? fallback
                : _tabs.Count > 0 ? _tabs[Math.Min(index, _tabs.Count - 1)]
                : null;
            if (next is { IsDisposed: false })
            {
                _current = next;
                TakePlace(next, tab);
                next.Show();
                next.Activate();
                if (ReferenceEquals(next, fallback))
                {
                    next.OpenSplitFromCarry(null, carry);
                }
            }
        }
        Refresh();
    }

    /// <summary>Takes a tab out of the group's list, and its close out of the group's hands.</summary>
    private void Forget(MainForm tab)
    {
        tab.FormClosed -= OnTabClosed;
        _tabs.Remove(tab);
        if (ReferenceEquals(_current, tab))
        {
            _current = null;
        }
    }

    /// <summary>Puts a tab where another is: its place and size, maximised or not, full screen or not.</summary>
    private static void TakePlace(MainForm tab, MainForm from)
    {
        tab.DisableTransitions();
        var fullScreen = from.IsFullScreen;
        if (tab.IsFullScreen && !fullScreen)
        {
            tab.SetFullScreen(false);
        }
        var state = from.WindowState == FormWindowState.Minimized ? FormWindowState.Normal : from.WindowState;
        tab.StartPosition = FormStartPosition.Manual;
        if (tab.WindowState != FormWindowState.Normal)
        {
            tab.WindowState = FormWindowState.Normal;
        }
        tab.Bounds = from.WindowState == FormWindowState.Normal ? from.Bounds : from.RestoreBounds;
        if (fullScreen)
        {
            tab.SetFullScreen(true);
        }
        else if (state != FormWindowState.Normal)
        {
            tab.WindowState = state;
        }
    }
}
