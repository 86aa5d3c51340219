namespace Allelin;

/// <summary>A rectangle in a sheet's picture, in whole pixels.</summary>
internal readonly record struct OcrPixelRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
}

/// <summary>One cut of a sheet's picture: where it starts on the sheet, and the part of it this run reports.</summary>
/// <remarks>
/// X, Y, Width and Height are whole pixels, for the engine. The core is the
/// tile less half the overlap on each side that has a neighbour, so every
/// point of the area is reported by one tile only.
/// </remarks>
internal readonly record struct OcrTile(
    int X, int Y, int Width, int Height,
    double CoreLeft, double CoreTop, double CoreRight, double CoreBottom)
{
    /// <summary>Whether this tile is the one a point is reported for.</summary>
    public bool Owns(double x, double y) => x >= CoreLeft && y >= CoreTop && x < CoreRight && y < CoreBottom;

    /// <summary>The clip in image pixels, [x, y, width, height].</summary>
    public System.Text.Json.Nodes.JsonArray Clip() =>
        new System.Text.Json.Nodes.JsonArray(X, Y, Width, Height);
}

/// <summary>Where a whole drawing is read, and how a pixel in it becomes a point on the page.</summary>
/// <remarks>
/// The OCR engines want a picture, not a page, and a large sheet rasterized as
/// one image is too big for them. So the sheet is cut into tiles that overlap,
/// each read on its own, and what is the same word found twice is counted once.
/// </remarks>
internal static class OcrTiling
{
    /// <summary>The resolution the words are read at.</summary>
    public const double Dpi = 300;
    /// <summary>Each tile, in pixels a side.</summary>
    public const int Tile = 4096;
    /// <summary>Two passes at the edge of a tile disagree about a word, or see half of it; how wide the band over which later tiles take over is.</summary>
    public const int Overlap = 384;
    public const int MinPixels = 8;

    /// <summary>Where the cuts along one side start, so nothing at the end is lost: the last tile reaches where the side ends.</summary>
    /// <remarks>If the whole side fits in one tile, that one tile is everything.</remarks>
    public static List<int> Starts(int from, int length, int tile = OcrTiling.Tile, int overlap = OcrTiling.Overlap)
    {
        // Every tile after the first takes over at `overlap` pixels in: two
        // passes at the same edge disagree about a word, or finish with half
        // of it, and the band over which later tiles take over is this wide.
        var starts = new List<int> { from };
        int step = Math.Max(1, tile - overlap);
        while (starts[^1] + tile < from + length) starts.Add(starts[^1] + step);
        return starts;
    }

    /// <summary>The cuts of an area. Every point in the area belongs to at least one of them, and every one to exactly one core.</summary>
    public static List<OcrTile> Tiles(OcrPixelRect area,
        int tile = OcrTiling.Tile, int overlap = OcrTiling.Overlap)
    {
        var tiles = new List<OcrTile>();
        if (area.Width < OcrTiling.MinPixels || area.Height < OcrTiling.MinPixels) return tiles;
        double half = overlap / 2d;
        foreach (int y in Starts(area.Y, area.Height, tile, overlap))
            foreach (int x in Starts(area.X, area.Width, tile, overlap))
            {
                int w = Math.Min(tile, area.Right - x), h = Math.Min(tile, area.Bottom - y);
                if (w < OcrTiling.MinPixels || h < OcrTiling.MinPixels) continue; // a scrap with nothing but an edge in it
                // The first tile on a side owns everything before the overlap, so nothing at the edge is lost either.
                double l = x == area.X ? double.NegativeInfinity : x + half;
                double t = y == area.Y ? double.NegativeInfinity : y + half;
                double rt = x + w >= area.Right ? double.PositiveInfinity : x + w - half;
                double b = y + h >= area.Bottom ? double.PositiveInfinity : y + h - half;
                tiles.Add(new OcrTile(x, y, w, h, l, t, rt, b));
            }
        return tiles;
    }
}

/// <summary>A sheet's boundary box and turn, exactly as the engine saw it.</summary>
internal readonly record struct OcrPageGeometry(double X0, double Y0, double X1, double Y1, int Rotate)
{
    public static OcrPageGeometry From(double[] view, int rotate) =>
        new(Math.Min(view[0], view[2]), Math.Min(view[1], view[3]),
            Math.Max(view[0], view[2]), Math.Max(view[1], view[3]), ((rotate % 360) + 360) % 360);

    private bool Turned => Rotate is 90 or 270;
    public double Width => Turned ? Y1 - Y0 : X1 - X0;
    public double Height => Turned ? X1 - X0 : Y1 - Y0;

    /// <summary>A pixel in the engine's picture, at `k` px to the point, back to the sheet (points, y up from the bottom).</summary>
    public (double X, double Y) ToUser(double px, double py, double k)
    {
        double x = px / k, y = py / k; // px to the right of, and py below, the corner the engine put at 0
        return Rotate switch
        {
            90 => (X0 + y, Y0 + x),
            180 => (X1 - x, Y0 + y),
            270 => (X1 - y, Y1 - x),
            _ => (X0 + x, Y1 - y)
        };
    }

    /// <summary>Where a page point lands in that picture (rotation 0, y down), which is how dictionary coordinates are read.</summary>
    public (double X, double Y) ToPixels(double x, double y, double k) => Rotate switch
    {
        90 => ((y - Y0) * k, (x - X0) * k),
        180 => ((X1 - x) * k, (y - Y0) * k),
        270 => ((Y1 - y) * k, (X1 - x) * k),
        _ => ((x - X0) * k, (Y1 - y) * k)
    };

    /// <summary>The area to read, in whole pixels: the whole sheet, or a region of it clipped to the sheet.</summary>
    public OcrPixelRect Area(double k, double[]? region = null)
    {
        double r = Width * k, b = Height * k;
        double left = 0, top = 0, right = r, bottom = b;
        if (region is { Length: 4 })
        {
            // Points, y up from the bottom, corners in any order.
            var (ax, ay) = ToPixels(region[0], region[1], k);
            var (bx, by) = ToPixels(region[2], region[3], k);
            left = Math.Max(0, Math.Min(ax, bx));
            right = Math.Min(r, Math.Max(ax, bx));
            top = Math.Max(0, Math.Min(ay, by));
            bottom = Math.Min(b, Math.Max(ay, by));
            if (right <= left || bottom <= top) return new OcrPixelRect(0, 0, 0, 0);
        }
        // A hair of rounding error must not move a cut by a whole pixel.
        int x = (int)Math.Floor(left + 1e-6);
        int y = (int)Math.Floor(top + 1e-6);
        return new OcrPixelRect(x, y,
            (int)Math.Ceiling(right - 1e-6) - x, (int)Math.Ceiling(bottom - 1e-6) - y);
    }
}
