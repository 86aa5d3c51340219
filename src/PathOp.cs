namespace Allelin;

/// <summary>One drawing operation of a path, in absolute coordinates: its kind (<c>M</c>, <c>L</c>,
/// <c>C</c> or <c>Z</c>) and its numbers (a point for M and L, two control points and the end
/// for C, none for Z).</summary>
internal sealed record PathOp(char Kind, params double[] P);
