/*
 * Checks WindowRows.Repairs, which takes each row's index among the window's children and returns
 * moves that restore the order Stage, Tabs, Menu. The helper applies those moves to a list the way
 * the window would, so the tests can check the final order.
 */
namespace Allelin.Tests;

/// <summary>The window's menu, tab strip and stage keep their docking order.</summary>
public class WindowRowsTests
{
    /// <summary>
    /// Applies the moves in two passes. Each pass rebuilds the index map from the list's current
    /// order, then moves each returned row to its index with Remove and Insert.
    /// </summary>
    private static List<WindowRows.Row> Repaired(List<WindowRows.Row> children)
    {
        for (var pass = 0; pass < 2; pass++)
            foreach (var (row, index) in WindowRows.Repairs(children.ToDictionary(r => r, r => children.IndexOf(r))))
            {
                children.Remove(row);
                children.Insert(index, row);
            }
        return children;
    }

    [Fact]
    public void Rows_in_order_need_no_repair()
    {
        var indexes = new Dictionary<WindowRows.Row, int>
        {
            [WindowRows.Row.Stage] = 0, [WindowRows.Row.Tabs] = 1, [WindowRows.Row.Menu] = 2,
        };
        // Stage, Tabs, Menu at indexes 0, 1 and 2 is the order that needs no moves.
        Assert.Empty(WindowRows.Repairs(indexes));
    }

    [Fact]
    public void Rows_out_of_order_go_back_to_stage_tabs_menu()
    {
        // Both scrambled orders must settle on Stage, Tabs, Menu within the helper's two passes.
        Assert.Equal([WindowRows.Row.Stage, WindowRows.Row.Tabs, WindowRows.Row.Menu],
            Repaired([WindowRows.Row.Menu, WindowRows.Row.Tabs, WindowRows.Row.Stage]));
        Assert.Equal([WindowRows.Row.Stage, WindowRows.Row.Tabs, WindowRows.Row.Menu],
            Repaired([WindowRows.Row.Tabs, WindowRows.Row.Menu, WindowRows.Row.Stage]));
    }
}
