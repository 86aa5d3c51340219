using System.Globalization;

namespace Allelin;

/// <summary>
/// A point-pick dialog's picture zoom: the steps its buttons take, the floor and ceiling
/// they clamp to, and the Fit button's rule.
/// </summary>
static class OverlayPickZoom
{
    /// <summary>The floor: 5 % of the picture's own size.</summary>
    internal const double Min = 0.05;

    /// <summary>The ceiling: 800 % of the picture's own size.</summary>
    internal const double Max = 8;

    /// <summary>The factor each +/- button press zooms by.</summary>
    internal const double Step = 1.6;

    /// <summary>How much of the pane a Fit fills.</summary>
    internal const double FitMargin = 0.98;

    internal static double In(double zoom) => Math.Min(Max, zoom * Step);
    internal static double Out(double zoom) => Math.Max(Min, zoom / Step);

    /// <summary>
    /// The zoom a Fit uses: the whole picture inside the pane, with a small margin, clamped
    /// between the floor and the ceiling; 1 when a size is not positive.
    /// </summary>
    internal static double Fit(double viewWidth, double viewHeight, double imageWidth, double imageHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0 || viewWidth <= 0 || viewHeight <= 0) return 1;
        return Math.Clamp(Math.Min(viewWidth / imageWidth, viewHeight / imageHeight) * FitMargin, Min, Max);
    }

    /// <summary>The readout beside the buttons: the zoom as a whole percentage.</summary>
    internal static string Text(double zoom) => string.Create(CultureInfo.InvariantCulture, $"{Math.Round(zoom * 100)} %");
}
