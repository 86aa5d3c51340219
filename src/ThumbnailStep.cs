namespace Allelin;

/// <summary>
/// One step of the Larger and Smaller Thumbnails commands: the strip's paper while the sheets
/// sit in the strip under the drawing, the list's thumbnail size while they sit in the sidebar.
/// </summary>
internal static class ThumbnailStep
{
    /// <summary>
    /// Where one step in <paramref name="direction"/> goes: the strip's next paper size
    /// (<see cref="StripSizing.PaperSteps"/>: the first above the current paper, or the last below
    /// it, so a dragged size lands back on a step), or the list's next size. Both are null at
    /// either end, where the step can't go further.
    /// </summary>
    public static (int? Paper, ListThumbnailSize? ListSize) Next(bool sheetsAtBottom, int paper, ListThumbnailSize listSize, int direction)
    {
        if (direction == 0) return (null, null);
        if (sheetsAtBottom)
        {
            var steps = StripSizing.PaperSteps;
            int? next = direction > 0
                ? steps.Where(p => p > paper).Cast<int?>().FirstOrDefault()
                : steps.Where(p => p < paper).Cast<int?>().LastOrDefault();
            return (next, null);
        }
        var at = (int)listSize + Math.Sign(direction);
        return (null, Enum.IsDefined(typeof(ListThumbnailSize), at) ? (ListThumbnailSize)at : null);
    }

    /// <summary>Whether a step in <paramref name="direction"/> goes anywhere.</summary>
    public static bool Can(bool sheetsAtBottom, int paper, ListThumbnailSize listSize, int direction) =>
        Next(sheetsAtBottom, paper, listSize, direction) is not (null, null);

    /// <summary>What the Larger or Smaller Thumbnails command does, with the strip's key for it.</summary>
    public static string Tip(int direction, bool sheetsAtBottom) => (direction > 0, sheetsAtBottom) switch
    {
        (true, true) => "Make the thumbnails in the sheets strip larger (Ctrl+Plus while the strip has the keyboard)",
        (false, true) => "Make the thumbnails in the sheets strip smaller (Ctrl+Minus while the strip has the keyboard)",
        (true, false) => "Make the thumbnails in the Sheets list larger",
        _ => "Make the thumbnails in the Sheets list smaller",
    };
}
