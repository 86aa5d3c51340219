namespace Allelin;

/// <summary>
/// Which left pane the main window shows: the sheets, the set, the bookmarks.
/// </summary>
internal static class SidebarModes {
    /// <summary>The panes there are to switch between, in switch order.</summary>
    public static IReadOnlyList<SidebarMode> Available(bool hasSet, bool hasBookmarks) {
        var modes = new List<SidebarMode> { SidebarMode.Sheets };
        if (hasSet) modes.Add(SidebarMode.Set);
        if (hasBookmarks) modes.Add(SidebarMode.Bookmarks);
        return modes;
    }

    /// <summary>Keeps the chosen mode when it is still there, otherwise falls back.</summary>
    public static SidebarMode Resolve(SidebarMode chosen, IReadOnlyList<SidebarMode> available)
        => available.Contains(chosen) ? chosen : SidebarMode.Sheets;

    /// <summary>
    /// The switch is shown only when there is another pane to switch to; showing a control
    /// that switches between nothing would be clutter with no affordance to it.
    /// </summary>
    public static bool ShowSwitch(IReadOnlyList<SidebarMode> available) => available.Count > 1;
}
