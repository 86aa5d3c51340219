/*
 * Declares private enumerations nested in the main form that name focusable panes, list scopes,
 * search item kinds and set-level commands; none sets explicit values, so each member numbers from
 * zero in declaration order.
 */
namespace Allelin;

internal sealed partial class MainForm : Form
{
    private enum FocusPane
    {
        Sidebar,
        Strip,
        Drawing,
        SecondDrawing,
        Properties,
        List,
        Layers
    }

    private enum ListScope
    {
        File,
        Set
    }

    private enum SearchItemKind
    {
        FileHeader,
        SheetHeader,
        ModelHeader,
        Hit,
        ModelHit
    }

    private enum SetOpsCommand
    {
        Print,
        Transmittal,
        Summary,
        Csv,
        Excel,
        Takeoff,
        Flatten,
        Status,
        Columns,
        Compare,
        Rename,
        UndoRename
    }
}
