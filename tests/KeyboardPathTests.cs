/*
 * Checks two keyboard navigation helpers. PaneCycle.Next moves F6 focus round a ring of panes.
 * ListKeys steps between groups in the markups list and finds the list's edge rows.
 */
namespace Allelin.Tests;

/// <summary>Where the keyboard goes: F6 through the panes, and the group keys of the markups list.</summary>
public class KeyboardPathTests
{
    [Fact]
    public void F6_goes_round_the_panes_both_ways()
    {
        // Next takes the pane count, the current pane and a direction, and wraps at both ends.
        Assert.Equal(0, PaneCycle.Next(3, 2, forward: true));
        Assert.Equal(2, PaneCycle.Next(3, 0, forward: false));
        // A current pane of −1 means none, and stepping forward from it lands on the first pane.
        Assert.Equal(0, PaneCycle.Next(3, -1, forward: true));
        // With no panes at all, the result stays −1.
        Assert.Equal(-1, PaneCycle.Next(0, -1, forward: true));
    }

    [Fact]
    public void The_group_keys_step_from_the_group_the_cursor_is_in()
    {
        // A non-null entry marks a group's header row and holds the group number. Null entries are
        // ordinary rows under the header above them.
        int?[] rows = [0, null, null, 1, null, 2, null];
        // Row 4 is under header 1, so the next group is 2 and the previous one is 0. The result is
        // a group number, not a row index.
        Assert.Equal(2, ListKeys.GroupStepTarget(rows, 4, 3, 1));
        Assert.Equal(0, ListKeys.GroupStepTarget(rows, 4, 3, -1));
        // From row 6, in the last group, there is no next group, so the result is −1.
        Assert.Equal(-1, ListKeys.GroupStepTarget(rows, 6, 3, 1));
        // With no cursor (−1), stepping back lands on the last group, 2.
        Assert.Equal(2, ListKeys.GroupStepTarget(rows, -1, 3, -1));
        // EdgeRow gives the last row (6) going forward and the first non-header row (1) going
        // back.
        Assert.Equal(6, ListKeys.EdgeRow(rows, 1));
        Assert.Equal(1, ListKeys.EdgeRow(rows, -1));
    }
}
