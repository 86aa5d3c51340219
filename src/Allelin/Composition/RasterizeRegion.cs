using System.Text.Json;

namespace Allelin;

/// <summary>
/// The region of one sheet the user picked for rasterizing: the page and a
/// four-number rectangle, or cancelled when the answer was declined or is
/// not a whole rectangle.
/// </summary>
internal sealed record RasterizeRegion(bool Cancelled, int Page, IReadOnlyList<double> Rect)
{
    public const string Type = "rasterizeRegion";

    public static RasterizeRegion Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object
            || (m.TryGetProperty("cancelled", out var c) && c.ValueKind == JsonValueKind.True))
            return new RasterizeRegion(true, -1, Array.Empty<double>());

        var rect = m.TryGetProperty("rect", out var r) && r.ValueKind == JsonValueKind.Array
            ? r.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.Number)
                .Select(e => e.GetDouble())
                .ToList()
            : new List<double>();
        var page = m.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number
            && p.TryGetInt32(out var n)
            ? n
            : -1;

        return rect.Count != 4
            ? new RasterizeRegion(true, -1, Array.Empty<double>())
            : new RasterizeRegion(false, page, rect);
    }
}
