namespace Allelin;

/// <summary>Where a dragged bookmark lands against the row under the pointer: above it, into it, or below it.</summary>
internal enum DropZone
{
    Before,
    Onto,
    After,
}
