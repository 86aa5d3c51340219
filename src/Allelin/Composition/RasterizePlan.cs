using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A rasterize run's pre-flight: whether it can go, its message, and the
/// sheets <c>{ label, w, h }</c> it will draw.
/// </summary>
internal sealed record RasterizePlan(
    bool Ok,
    string Message,
    IReadOnlyList<(string Label, int W, int H)> Sheets)
{
    /// <summary>Parse the object the popup's <c>rasterize.plan(o)</c> resolves.</summary>
    public static RasterizePlan Parse(JsonElement value) =>
        From(PageTools.Node(value) as JsonObject);

    public static RasterizePlan From(JsonObject? o)
    {
        if (o is null) return new RasterizePlan(false, "", Array.Empty<(string, int, int)>());
        var sheets = (o["sheets"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(s => (
                PageTools.Label(PageTools.Str(s["label"]), PageTools.Int(s["page"], 0)),
                PageTools.Int(s["w"], 0),
                PageTools.Int(s["h"], 0)))
            .ToList();
        return new RasterizePlan(o["ok"] is JsonValue v && v.TryGetValue<bool>(out var ok) && ok,
            PageTools.Str(o["message"]), sheets);
    }

    /// <summary>Plain-language line for the popup summary: the message when
    /// the plan refused, else how many pixels the first sheet becomes and how
    /// many more sheets follow.</summary>
    public string Line
    {
        get
        {
            if (!Ok) return Message;
            if (Sheets.Count == 0) return "";
            var (label, w, h) = Sheets[0];
            var line = string.Create(CultureInfo.CurrentCulture, $"{label} becomes {w:N0} × {h:N0} pixels");
            var extra = Sheets.Count - 1;
            return extra != 0
                ? line + string.Create(CultureInfo.CurrentCulture, $", and {extra} more sheet{(extra == 1 ? "" : "s")} like it.")
                : line + ".";
        }
    }
}
