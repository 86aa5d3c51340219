using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// A hyperlink annotation drawn on a page. `Rect` needs at least four numbers.
internal sealed record LinkDrawnMessage(int Page, IReadOnlyList<double> Rect, string? MarkupId)
{
    public static LinkDrawnMessage? Parse(JsonElement m)
    {
        var rect = Links.Numbers(m, "rect");
        if (rect.Count < 4) return null;
        var id = PageMessage.Str(m, "markup");
        return new LinkDrawnMessage(System.Math.Max(0, PageMessage.Int(m, "page")), rect, id.Length > 0 ? id : null);
    }
}

/// The destination a link stamp captured. `Mode` is either "view" or "region"; `View` is the
/// message's `view` object when present. `Cancelled` says the capture was discarded.
internal sealed record LinkTargetMessage(string Mode, bool Cancelled, int? Page, JsonObject? View)
{
    public static LinkTargetMessage Parse(JsonElement m)
    {
        // Page is optional. If present and valid, use it; otherwise null.
        int? page = null;
        if (m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("page", out var pageEl) && pageEl.ValueKind == JsonValueKind.Number
            && pageEl.TryGetInt32(out var p))
        {
            page = p;
        }

        JsonObject? view = null;
        if (m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("view", out var v) && v.ValueKind == JsonValueKind.Object)
        {
            view = JsonNode.Parse(v.GetRawText()) as JsonObject;
        }

        return new LinkTargetMessage(
            PageMessage.Str(m, "mode") == "view" ? "view" : "region",
            PageMessage.Bool(m, "cancelled"),
            page,
            view);
    }
}
