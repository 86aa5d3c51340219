using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The outcome of a rasterize run, read from the shell's <c>report</c>
/// (<c>{ sheets, before, after, replaced }</c>): how many sheets, the file
/// size before and after, and whether the document was replaced.
/// </summary>
internal sealed record RasterizeReport(int Sheets, long Before, long After, bool Replaced)
{
    public static RasterizeReport Parse(JsonElement value) => From(DocToolsPage.Object(value));

    public static RasterizeReport From(JsonObject o) => new(
        (o["sheets"] as JsonArray)?.Count ?? 0,
        DocToolsPage.Long(o, "before"),
        DocToolsPage.Long(o, "after"),
        DocToolsPage.Flag(o, "replaced"));

    public string Line =>
        string.Create(CultureInfo.CurrentCulture, $"Rasterized {Sheets} sheet{(Sheets == 1 ? "" : "s")}")
            + (Replaced
                ? (Sheets == 1 ? ". Edit ▸ Undo brings its drawing back." : ". Edit ▸ Undo brings their drawing back.")
                : $": {DocToolsSize.Format(Before)} → {DocToolsSize.Format(After)}");
}
