using System.Text.Json;

namespace Allelin;

/// <summary>
/// The totals a title-block reading reported: the sheets that showed a
/// number, the sheets whose name changed, and the pages it looked at.
/// </summary>
internal sealed record DetectResult(int Found, int Changed, int Pages)
{
    /// <summary>
    /// Reads the totals out of a reported result. Negative counts come out as
    /// zero.
    /// </summary>
    public static DetectResult Parse(JsonElement m) => new(
        Math.Max(0, PageMessage.Int(m, "found")),
        Math.Max(0, PageMessage.Int(m, "changed")),
        Math.Max(0, PageMessage.Int(m, "pages")));
}
