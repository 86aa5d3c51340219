namespace Allelin;

/// <summary>How a side panel sits beside the drawing: taking its own room, or floating over the drawing.</summary>
internal enum LayoutMode
{
    Docked,
    Overlay,
}
