namespace Allelin;

/// <summary>
/// The mapping between a picture's pixels and a page's own units, through a matrix
/// [a,b,c,d,e,f].
/// </summary>
static class OverlayTransform
{
    /// <summary>Maps a page point to picture pixels: X = a·x + c·y + e, Y = b·x + d·y + f.</summary>
    internal static OverlayPoint ToPixels(double[] t, OverlayPoint p) =>
        new(t[0] * p.X + t[2] * p.Y + t[4], t[1] * p.X + t[3] * p.Y + t[5]);

    /// <summary>
    /// A picture pixel back to page units through the inverse of [a,b,c,d,e,f]; the point
    /// unchanged when the matrix is singular.
    /// </summary>
    internal static OverlayPoint ToUser(double[] t, OverlayPoint q)
    {
        var det = t[0] * t[3] - t[1] * t[2];
        if (det == 0) return q;
        var dx = q.X - t[4];
        var dy = q.Y - t[5];
        return new((t[3] * dx - t[2] * dy) / det, (-t[1] * dx + t[0] * dy) / det);
    }
}
