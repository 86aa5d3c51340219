using System.Windows.Forms;

namespace Allelin;

/// <summary>How a move between the panes lands, decided as a whole so the two panes never disagree.</summary>
internal readonly record struct PanePlan<T>(PaneMove Move, T? Front = null, T? Second = null, bool FocusSecond = false) where T : class {
    public static PanePlan<T> Nothing => new(PaneMove.None);
}

/// <summary>What the two panes show and which of them has focus.
/// <c>SecondIsFile</c> marks the case where the second pane is showing something that is not a workspace page.</summary>
internal readonly record struct PaneState<T>(T Front, bool Open, T? Second, bool FocusedSecond, bool SecondIsFile = false) where T : class {
    /// <summary>The workspace in the second pane, or the first if the second is closed.</summary>
    public T SecondOrFront => Second ?? Front;

    /// <summary>True while the second pane is open on a workspace other than the front one.</summary>
    public bool Mixed => Open && !SecondIsFile && Second is not null && !ReferenceEquals(Second, Front);

    /// <summary>True when this tab is the one shown in the right-hand pane.</summary>
    public bool InSecond(T tab) => Open && !SecondIsFile && ReferenceEquals(tab, SecondOrFront);

    public T FocusedTab => Open && FocusedSecond ? SecondOrFront : Front;
}
