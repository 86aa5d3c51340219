using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// How tall the sheets strip under the drawing lays and how big its paper is: the
/// strip's counterpart of DockLayout's column rules. Everything here works in
/// dpi-independent points; the paper is a thumbnail's height.
/// </summary>
internal static class StripSizing
{
    /// <summary>What the strip adds round its paper: the padding above and the label
    /// block below (FilmstripLayout: a 104 strip holds 72 of paper).</summary>
    public const int Frame = 32;

    /// <summary>The strip's default height, which is also its floor, and its ceiling.</summary>
    public const int DefaultHeight = 104, MinHeight = DefaultHeight, MaxHeight = 320 + Frame;

    /// <summary>The height the drawing keeps above the strip when the strip is dragged
    /// up or the window is made short.</summary>
    public const int DrawingRoom = 200;

    /// <summary>The widest a sheet is drawn for its height (FilmstripLayout.MaxAspect).</summary>
    public const double WidestAspect = 2.2;

    /// <summary>The most device pixels a thumbnail's box is rendered at, however it is
    /// oversampled.</summary>
    public const int MaxRenderPixels = 1024;

    /// <summary>The paper sizes the keyboard and the Larger/Smaller Thumbnails commands
    /// step through, smallest first; the first is the default strip's.</summary>
    public static readonly IReadOnlyList<int> PaperSteps = [72, 96, 128, 160, 200, 256, 320];

    /// <summary>The strip's height as stored: the default for a nonsense value, else
    /// clamped and rounded.</summary>
    public static int StoredHeight(double height) =>
        double.IsFinite(height) && height > 0 ? (int)Math.Round(Math.Clamp(height, MinHeight, MaxHeight)) : DefaultHeight;

    /// <summary>The paper a strip of this height lays its thumbnails at.</summary>
    public static int Paper(double height) => StoredHeight(height) - Frame;

    /// <summary>The strip's height for a paper size: the inverse of <see cref="Paper"/>.</summary>
    public static int Height(int paper) => StoredHeight(paper + Frame);

    /// <summary>The tallest the strip may be in a middle area this tall, less the
    /// options row: the drawing keeps its room, and the strip never goes below its floor.</summary>
    public static int MaxStrip(double middleHeight, double optionsRow) =>
        (int)Math.Max(MinHeight, Math.Min(MaxHeight, middleHeight - optionsRow - DrawingRoom));

    /// <summary>What the strip's height lays at: the stored height, held down to what the
    /// window allows; the stored height alone while the window has no height yet.</summary>
    public static int Laid(double stored, double middleHeight, double optionsRow) =>
        !(middleHeight > 0) ? StoredHeight(stored) : Math.Min(StoredHeight(stored), MaxStrip(middleHeight, optionsRow));

    /// <summary>What a drag of the strip's grip holds to: between the floor and the given cap.</summary>
    public static int Drag(double height, int max) => (int)Math.Round(Math.Min(max, Math.Max(MinHeight, height)));

    /// <summary>The width asked of the renderer for a paper: the widest sheet's, so every
    /// thumbnail fits it (72 asks for 159).</summary>
    public static int RequestWidth(int paper) => (int)Math.Ceiling(paper * WidestAspect);

    /// <summary>How many times the screen's density a thumbnail is rendered at: the given
    /// override when there is one, else twice below a 2x screen so that line work stays
    /// crisp when the picture is scaled down; never so much that the box passes
    /// <see cref="MaxRenderPixels"/>, and never below one.</summary>
    public static int Oversample(double scale, int box, int? oversample)
    {
        scale = double.IsFinite(scale) && scale > 0 ? scale : 1;
        var factor = oversample ?? (scale < 2 ? 2 : 1);
        var most = (int)Math.Floor(MaxRenderPixels / Math.Max(1, box * scale));
        return Math.Max(1, Math.Min(factor, most));
    }

    /// <summary>The options of a thumbnail request: the box in points, and the pixel
    /// density to render it at (the density the thumbnail's reply reports back as dpr).</summary>
    public static JsonObject RequestOptions(int box, double scale, int oversample) => new()
    {
        ["box"] = box,
        ["dpr"] = Math.Round((double.IsFinite(scale) && scale > 0 ? scale : 1) * Math.Max(1, oversample), 3),
    };
}
