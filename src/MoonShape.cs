namespace Allelin;

/// <summary>
/// One arc of a circle: centre, radius, start angle and sweep, in radians.
/// </summary>
internal readonly record struct MoonArc(double Cx, double Cy, double R, double Start, double Sweep)
{
    public (double X, double Y) At(double angle) => (Cx + R * Math.Cos(angle), Cy + R * Math.Sin(angle));

    public (double X, double Y) StartPoint => At(Start);

    public (double X, double Y) EndPoint => At(Start + Sweep);
}

internal static class MoonShape
{
    /// <summary>
    /// A crescent as two arcs joined at the two points where its circles cross:
    /// the outer circle from one crossing point to the other, then the smaller,
    /// offset circle back again the other way.
    /// </summary>
    public static (MoonArc Outer, MoonArc Inner) Crescent(double cx, double cy, double r)
    {
        var innerR = r * 0.82;
        var offset = (dx: r * 0.62, dy: -r * 0.42);

        // Crossing points of the two circles, by the standard chord construction.
        var d = Math.Sqrt(offset.dx * offset.dx + offset.dy * offset.dy);
        var along = (r * r - innerR * innerR + d * d) / (2 * d);
        var across = Math.Sqrt(Math.Max(0, r * r - along * along));
        var ux = offset.dx / d;
        var uy = offset.dy / d;
        var p = (X: cx + along * ux - across * uy, Y: cy + along * uy + across * ux);
        var q = (X: cx + along * ux + across * uy, Y: cy + along * uy - across * ux);

        // Outer: from p to q.
        var midAngle = Math.Atan2(p.Y - cy, p.X - cx);
        var outerSweep = Positive(Math.Atan2(q.Y - cy, q.X - cx) - midAngle);

        // When the outer arc's midpoint falls inside the inner circle, go the other way round.
        var mid = (X: cx + r * Math.Cos(midAngle + outerSweep / 2), Y: cy + r * Math.Sin(midAngle + outerSweep / 2));
        if (Sq(mid.X - (cx + offset.dx)) + Sq(mid.Y - (cy + offset.dy)) < innerR * innerR)
        {
            outerSweep -= 2 * Math.PI;
        }

        // Inner: from q back to p; when its midpoint falls outside the outer circle, go the other way round.
        var innerStart = Math.Atan2(q.Y - (cy + offset.dy), q.X - (cx + offset.dx));
        var innerSweep = Positive(Math.Atan2(p.Y - (cy + offset.dy), p.X - (cx + offset.dx)) - innerStart);
        var after = (X: (cx + offset.dx) + innerR * Math.Cos(innerStart + innerSweep / 2), Y: (cy + offset.dy) + innerR * Math.Sin(innerStart + innerSweep / 2));
        if (Sq(after.X - cx) + Sq(after.Y - cy) >= r * r)
        {
            innerSweep -= 2 * Math.PI;
        }

        return (new MoonArc(cx, cy, r, midAngle, outerSweep),
                new MoonArc(cx + offset.dx, cy + offset.dy, innerR, innerStart, innerSweep));
    }

    private static double Positive(double angle) => ((angle % (2 * Math.PI)) + 2 * Math.PI) % (2 * Math.PI);

    private static double Sq(double v) => v * v;
}
