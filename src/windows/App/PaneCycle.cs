namespace Allelin;

/// <summary>The order F6 moves the keyboard through a window's panes in.</summary>
internal static class PaneCycle
{
    /// <summary>The pane after (or before) the one at <paramref name="at"/>, round the end; from no pane
    /// (-1), the first (or the last). -1 when there are no panes.</summary>
    public static int Next(int count, int at, bool forward)
    {
        if (count <= 0) return -1;
        if (at < 0 || at >= count) return forward ? 0 : count - 1;
        return (at + (forward ? 1 : count - 1)) % count;
    }
}
