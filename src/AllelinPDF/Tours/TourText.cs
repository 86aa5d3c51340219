namespace Allelin;

/// Wording shared between the tour and the mode that teaches the same surface.
internal static class TourText
{
    /// The alert that offers the bundled sample when there is no document to take a tour on.
    public const string AskTitle = "The sample sheet isn't here";
    public const string NoSample =
        "The sample sheet isn't in this copy of Allelin PDF. Open a drawing, then choose Help ▸ Take the Tour.";
    public const string Yes = "Take the Tour";
    public const string No = "Cancel";

    public static string AskOwnDocument(string name) =>
        "Take the tour on “" + name + "”? Nothing changes unless you draw.";
}
