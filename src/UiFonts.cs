namespace Allelin;

/// <summary>The dialogs' type: Segoe UI at 9 points, and its bold for titles. The fonts are shared;
/// nothing that takes one disposes it.</summary>
internal static class UiFonts
{
    private static readonly Font Regular = new("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
    private static readonly Font Bold = new("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);

    public static Font Ui(bool bold = false) => bold ? Bold : Regular;
}
