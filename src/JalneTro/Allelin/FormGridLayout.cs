namespace Allelin;

/// <summary>The form grid's rules for the caption column.</summary>
internal static class FormGridLayout
{
    /// <summary>
    /// A caption as the grid shows it: trimmed, and ending in one colon in a dialog, while the panes' property
    /// rows go without. Reading it again gives the same text.
    /// </summary>
    public static string LabelText(FormGridStyle style, string text)
    {
        var bare = (text ?? "").Trim().TrimEnd(':').TrimEnd();
        return bare.Length > 0 && ReferenceEquals(style, FormGridStyle.Sheet) ? bare + ":" : bare;
    }
}
