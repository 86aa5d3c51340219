using Microsoft.Win32;

namespace Allelin;

/// <summary>Font and size rules shared by the dialogs.</summary>
internal static class DialogSizing
{
    /// <summary>The point size small Segoe UI fonts are raised to.</summary>
    public const double SheetPoints = 9.75;

    /// <summary>The largest Segoe UI point size that is raised to <see cref="SheetPoints"/>.</summary>
    public const double BumpCeiling = 9.1;

    /// <summary>The point size to use for a font: small Segoe UI sizes are raised to <see cref="SheetPoints"/>.</summary>
    public static double FontPoints(string family, double points)
    {
        return family == "Segoe UI" && points <= BumpCeiling ? SheetPoints : points;
    }

    /// <summary>
    /// Grows a size and its minimum to what the content needs, then caps both at the limits that are set.
    /// </summary>
    public static (int Width, int Height, int MinWidth, int MinHeight) Fit(int width, int height, int minWidth, int minHeight,
        int neededWidth, int neededHeight, int limitWidth = 0, int limitHeight = 0)
    {
        width = Math.Max(width, neededWidth);
        height = Math.Max(height, neededHeight);
        minWidth = Math.Max(minWidth, neededWidth);
        minHeight = Math.Max(minHeight, neededHeight);
        if (limitWidth > 0)
        {
            width = Math.Min(width, limitWidth);
            minWidth = Math.Min(minWidth, limitWidth);
        }
        if (limitHeight > 0)
        {
            height = Math.Min(height, limitHeight);
            minHeight = Math.Min(minHeight, limitHeight);
        }
        return (width, height, minWidth, minHeight);
    }
}
