namespace Allelin;

/// <summary>Small helpers for drop-down lists.</summary>
internal static class ComboBoxes
{
    /// <summary>
    /// Selects the item at <paramref name="index"/>, or the nearest one there is: a stored index from an
    /// older or longer list, or -1 for a value the list does not hold, lands on the first or the last
    /// item. An empty list selects nothing.
    /// </summary>
    public static void SelectClamped(ComboBox box, int index) =>
        box.SelectedIndex = box.Items.Count == 0 ? -1 : Math.Clamp(index, 0, box.Items.Count - 1);
}
