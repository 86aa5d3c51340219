/*
 * A rectangle that also derives its right and bottom edges.
 */
namespace Allelin;

internal readonly record struct PrintRect(double X, double Y, double Width, double Height)
{
	public double Right => X + Width;

	public double Bottom => Y + Height;
}
