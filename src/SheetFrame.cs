using System.Text.Json.Nodes;

namespace Allelin;

/// One sheet in page space: its width and height in points and its rotation.
internal sealed record SheetFrame(double W, double H, int Rotate)
{
    /// Each sheet's frame from the page's answer.
    public static List<SheetFrame> Parse(JsonNode? node)
    {
        var frames = new List<SheetFrame>();
        if (node is not JsonArray array) return frames;
        foreach (var entry in array)
            frames.Add(entry is JsonObject o
                ? new SheetFrame(PageTools.Num(o["w"]), PageTools.Num(o["h"]), PageTools.Int(o["rotate"]))
                : new SheetFrame(0, 0, 0));
        return frames;
    }

    /// The render size of a sheet at a dpi: capped so the bitmap fits within a side and within
    /// 150 megapixels.
    public string Pixels(int dpi)
    {
        const double maxSide = 16384, maxPixels = 150_000_000;
        var scale = dpi / 72.0;
        var fit = Math.Min(scale, Math.Min(maxSide / Math.Max(Math.Max(W, H), 1), Math.Sqrt(maxPixels / Math.Max(W * H, 1))));
        var text = string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{Math.Round(W * fit):N0} × {Math.Round(H * fit):N0} pixels");
        return fit < scale - 0.001
            ? text + string.Create(System.Globalization.CultureInfo.CurrentCulture, $" (the most this sheet can be: {Math.Round(fit * 72):0} dpi)")
            : text;
    }
}
