using System.Globalization;

namespace Allelin;

/// <summary>
/// Everything about the tab strip that isn't painting or mouse events: where a
/// tab sits and what a click lands on, so both the drawing and the hit-testing
/// read one set of numbers, and the words it says — both of which are testable
/// without a display.
/// </summary>
/// <remarks>
/// Tabs share the width between them within a floor and a cap. The strip is
/// absent (<see cref="Shown"/>) until there is more than one tab.
/// </remarks>
internal static class TabStripLayout
{
    public const int Height = 28;
    public const int Underline = 2;
    public const int MinTab = 96;
    public const int MaxTab = 220;
    public const int PlusWidth = 28;
    public const int CloseSize = 16;
    /// <summary>Gap between the ✕ and the tab's right edge.</summary>
    public const int CloseInset = 6;
    public const int TextInset = 12;
    public const int DragThreshold = 4;

    /// <summary>Each tab's offset and width; the width tracks the control, within the floor and the cap.</summary>
    public static IReadOnlyList<(int X, int Width)> Tabs(int count, int width)
    {
        if (count <= 0)
        {
            return Array.Empty<(int, int)>();
        }
        var each = Math.Clamp((width - PlusWidth) / count, MinTab, MaxTab);
        return Enumerable.Range(0, count).Select(i => (i * each, each)).ToList();
    }

    /// <summary>The x the trailing + button starts at.</summary>
    public static int PlusX(int count, int width)
    {
        var tabs = Tabs(count, width);
        return tabs is null || tabs.Count <= 0 ? 0 : tabs[tabs.Count - 1].X + tabs[tabs.Count - 1].Width;
    }

    /// <summary>How wide the laid-out content is: every tab plus the + button.</summary>
    public static int ContentWidth(int count, int width) => PlusX(count, width) + PlusWidth;

    /// <summary>The tab at this x, -1 when it is the trailing + button or off the strip.</summary>
    public static int HitTab(int count, int width, int x)
    {
        var tabs = Tabs(count, width);
        for (var i = 0; i < tabs.Count; i++)
        {
            if (x >= tabs[i].X && x < tabs[i].X + tabs[i].Width)
            {
                return i;
            }
        }
        return -1;
    }

    public static bool HitPlus(int count, int width, int x)
    {
        var plus = PlusX(count, width);
        return x >= plus && x < plus + PlusWidth;
    }

    /// <summary>The left edge of a tab's ✕.</summary>
    public static int CloseX(int tabX, int tabWidth) => tabX + tabWidth - CloseInset - CloseSize;

    public static bool HitClose(int tabX, int tabWidth, int x, int y)
    {
        var left = CloseX(tabX, tabWidth);
        const int top = CloseInset;
        return x >= left && x < left + CloseSize && y >= top && y < top + CloseSize;
    }

    /// <summary>The slot a tab would fall into if it were dropped at this x while <paramref name="from"/> was dragged.</summary>
    public static int DropIndex(int count, int width, int from, int x)
    {
        var tabs = Tabs(count, width);
        if (tabs.Count == 0)
        {
            return -1;
        }
        for (var i = 0; i < tabs.Count; i++)
        {
            if (x < tabs[i].X + tabs[i].Width / 2)
            {
                return i > from ? i - 1 : i;
            }
        }
        return tabs.Count - 1;
    }

    /// <summary>The strip shows once there are two tabs to tell apart; one tab is just the document.</summary>
    public static bool Shown(int count) => count >= 2;
}

/// <summary>
/// The words and the menu entry behind tabbed documents, and the setting that
/// lets a window collect documents instead of gaining one window per open.
/// </summary>
internal static class TabText
{
    public const string PreviousTab = "Show Previous Tab";
    public const string NextTab = "Show Next Tab";
    public const string MoveToNewWindow = "Move Tab to New Window";
    public const string PreviousKeys = "Ctrl+Page Up";
    public const string NextKeys = "Ctrl+Page Down";
    public const string NumberTitle = "Show tab 1 to 8, or the last tab";
    public const string NumberKeys = "Alt+1 … Alt+9";
    public const string NewTab = "New Tab";
    public const string NewTabKeys = "Ctrl+T";
    public const string NewTabTip = "New tab: recent documents, Open… and Open Folder as Set… (Ctrl+T)";
    /// <summary>What the ✕ on a tab says.</summary>
    public const string CloseTip = "Close this tab (Ctrl+W)";
    public const string SettingLabel = "Open documents in tabs";
    public const string SettingHelp = "New documents open as tabs of the window in front instead of windows of their own.";

    /// <summary>A tab's label: its document's file name, or "Untitled" when it has none yet.</summary>
    public static string Title(string? path) => path is { Length: > 0 } p ? Path.GetFileName(p) : "Untitled";

    /// <summary>The document's full path for the tooltip, or that there is none.</summary>
    public static string Tooltip(string? path) => path is { Length: > 0 } p ? p : "No document open";

    /// <summary>A tab as a screen reader reads it: its name, where it falls, and its state.</summary>
    public static string Spoken(string? path, int index, int count, bool current, bool dirty) =>
        string.Join(", ", new[] {
            Title(path),
            $"tab {(index + 1).ToString(CultureInfo.InvariantCulture)} of {count.ToString(CultureInfo.InvariantCulture)}",
            current ? "selected" : "",
            dirty ? "unsaved changes" : "",
        }.Where(s => s.Length > 0));

    public static MenuShortcut CatalogEntry => new("Window", NumberTitle, NumberKeys, false);
}
