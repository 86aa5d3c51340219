namespace Allelin;

/// <summary>The edge of the sheet column a part is docked to, or the rest of it.</summary>
internal enum DockEdge
{
    Top,
    Bottom,
    Left,
    Right,
    Fill,
}
