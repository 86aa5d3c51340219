namespace Allelin;

/// <summary>A part of the window's middle column, in the order <see cref="DockLayout.ColumnOrder"/>
/// docks them: the tool row, the options row, the status band, the sheets strip, the markups
/// table and the drawing that fills the rest.</summary>
internal enum ColumnPart
{
    ToolRow,
    OptionsRow,
    StatusBand,
    Strip,
    Table,
    Drawing,
}
