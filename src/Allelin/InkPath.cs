namespace Allelin;

/// <summary>
/// A point of ink, as an X and Y coordinate pair.
/// </summary>
internal readonly record struct InkPoint(double X, double Y);

/// <summary>
/// A curve segment of ink: two control points and an end point.
/// </summary>
internal readonly record struct InkSegment(InkPoint C1, InkPoint C2, InkPoint End);

/// <summary>
/// A stroke of ink as a smooth curve: where it starts, then one cubic segment to each point after the first.
/// </summary>
internal sealed record InkPath(InkPoint Start, IReadOnlyList<InkSegment> Segments);
