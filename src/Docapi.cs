using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Tabs inside one drawing window: the open items in strip order, and which one
/// is selected.
/// </summary>
internal sealed class TabList<T> where T : class
{
    private readonly List<T> _items = new();

    public IReadOnlyList<T> Items => _items;
    public int Count => _items.Count;
    public int SelectedIndex { get; private set; } = -1;
    public T? Selected => SelectedIndex >= 0 && SelectedIndex < _items.Count ? _items[SelectedIndex] : null;

    public int IndexOf(T item) => _items.IndexOf(item);
    public bool Contains(T item) => _items.Contains(item);

    /// <summary>
    /// Add an item right of the selected tab (end when there is none), selecting
    /// it unless <paramref name="select"/> is false. Adding one already present
    /// just reselects it. Returns its index.
    /// </summary>
    public int Add(T item, bool select = true)
    {
        var index = _items.IndexOf(item);
        if (index < 0)
        {
            index = SelectedIndex >= 0 ? SelectedIndex + 1 : _items.Count;
            _items.Insert(index, item);
            if (SelectedIndex >= index)
            {
                SelectedIndex++;
            }
        }
        if (select || SelectedIndex < 0)
        {
            SelectedIndex = index;
        }
        return index;
    }

    public bool Select(T item)
    {
        var index = _items.IndexOf(item);
        if (index < 0)
        {
            return false;
        }
        SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// Remove an item; when it was selected the tab at the same slot — or the
    /// last one — takes over. Returns what is selected afterwards (null when none).
    /// </summary>
    public T? Remove(T item)
    {
        var index = _items.IndexOf(item);
        if (index < 0)
        {
            return Selected;
        }
        _items.RemoveAt(index);
        if (_items.Count == 0)
        {
            SelectedIndex = -1;
        }
        else if (index < SelectedIndex)
        {
            SelectedIndex--;
        }
        else if (index == SelectedIndex)
        {
            SelectedIndex = Math.Min(index, _items.Count - 1);
        }
        return Selected;
    }

    /// <summary>
    /// Move the tab at <paramref name="from"/> to <paramref name="to"/>, the way a
    /// drag reorders the strip; the selected tab stays selected. Returns where it
    /// landed (clamped into range), or -1 when <paramref name="from"/> isn't a tab.
    /// </summary>
    public int Move(int from, int to)
    {
        if (from < 0 || from >= _items.Count)
        {
            return -1;
        }
        to = Math.Clamp(to, 0, _items.Count - 1);
        if (from == to)
        {
            return to;
        }
        var selected = Selected;
        var item = _items[from];
        _items.RemoveAt(from);
        _items.Insert(to, item);
        if (selected is not null)
        {
            SelectedIndex = _items.IndexOf(selected);
        }
        return to;
    }

    /// <summary>
    /// The tab <paramref name="step"/> places from the selected one, wrapping at
    /// either end. Null with fewer than two tabs (and with none selected): there
    /// is nothing to step to.
    /// </summary>
    public T? Step(int step)
    {
        if (_items.Count < 2 || SelectedIndex < 0)
        {
            return null;
        }
        var count = _items.Count;
        return _items[(((SelectedIndex + step) % count) + count) % count];
    }

    /// <summary>
    /// The tab the numeric shortcuts pick: 1–8 are those tabs, 9 the last,
    /// whatever the count. Null for any other number or an empty strip.
    /// </summary>
    public T? ForNumber(int n)
    {
        var index = TabOrder.ForNumber(_items.Count, n);
        return index < 0 ? null : _items[index];
    }
}

/// <summary>
/// The numeric shortcuts that pick a tab: 1 to 8 are those tabs, and 9 is the last.
/// </summary>
internal static class TabOrder
{
    /// <param name="count">How many tabs are open.</param>
    /// <param name="n">The number pressed.</param>
    /// <returns>The zero-based tab index, or -1 when no tab answers to the number.</returns>
    public static int ForNumber(int count, int n)
    {
        if (count <= 0 || n < 1 || n > 9)
        {
            return -1;
        }
        if (n == 9)
        {
            return count - 1;
        }
        return n <= count ? n - 1 : -1;
    }
}

/// <summary>
/// The order windows and their tabs are saved and reopened in.
/// </summary>
internal static class SessionOrder
{
    /// <summary>
    /// Flatten the open windows into the items to reopen: each window's own tabs
    /// in tab order, then the window itself, each item once. A window with no
    /// tabs stands for itself.
    /// </summary>
    public static List<T> Tabs<T>(IEnumerable<T> opened, Func<T, IReadOnlyList<T>> tabsOf) where T : class
    {
        var result = new List<T>();
        var seen = new HashSet<T>(ReferenceEqualityComparer.Instance);
        foreach (var item in opened)
        {
            if (seen.Contains(item))
            {
                continue;
            }
            var tabs = tabsOf(item);
            foreach (var tab in tabs is { Count: > 0 } ? tabs : new[] { item })
            {
                if (seen.Add(tab))
                {
                    result.Add(tab);
                }
            }
            if (seen.Add(item))
            {
                result.Add(item);
            }
        }
        return result;
    }
}
