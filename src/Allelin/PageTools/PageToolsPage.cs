using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The scripts the page tools run in the page, and the argument objects they read.
static class PageToolsPage
{
    public const string PrepareBody = "return [window.allelin.paperSizes(), window.allelin.pageFrames()];";
    public const string SplitPlanBody = "return await window.allelin.split.plan(o);";
    public const string SplitRunBody = "return await window.allelin.split.run(files);";
    /// Never awaited: what it is cancelling is the call already in the air.
    public const string SplitCancelScript = "window.allelin.split.cancel(); 0";
    public const string ImagesPlanBody = "return await window.allelin.sheetImages.plan(o);";
    public const string ImagesRunBody = "return await window.allelin.sheetImages.run(o);";
    /// Same as `SplitCancelScript`: the run call is the thing being cancelled.
    public const string ImagesCancelScript = "window.allelin.sheetImages.cancel(); 0";
    public const string BlankBody = "return await window.allelin.insertBlankPage(o);";
    public const string ImagePagesBody = "return await window.allelin.insertImagePages(images, o);";
    public const string CropBody = "return await window.allelin.cropPages(pages, spec);";
    /// Synchronous: it only asks how far a trimmed page reaches.
    public const string CropMarginsBody = "return window.allelin.cropMargins(page, rect);";
    public const string ResizeBody = "return await window.allelin.resizePages(pages, spec);";
    public const string StampAllBody = "return await window.allelin.stampToSheets(source, options);";

    /// Answer to preparing for a run: the paper sizes and the page frames, each parsed
    /// separately. A result that is not a pair gives two empty lists.
    public static (List<Paper> Papers, List<SheetFrame> Frames) ParsePrepare(JsonElement value)
    {
        if (PageTools.Node(value) is not JsonArray pair) return ([], []);
        return (Papers.Parse(Element(0)), SheetFrame.Parse(Element(1)));

        /// Either a parsed value or the raw JSON text of one, whichever the bridge produced
        /// for that half. A half the script didn't send at all is null.
        JsonNode? Element(int i) => pair.Count > i
            ? (pair[i] is JsonValue v && v.TryGetValue(out string? raw) ? TryParse(raw) : pair[i])
            : null;
    }

    static JsonNode? TryParse(string s)
    {
        try { return JsonNode.Parse(s); }
        catch (JsonException) { return null; }
    }

    public static TimeSpan Timeout => DocToolsPage.Timeout;

    /// What every operation's script receives: one `o` object.
    public static JsonObject Options(JsonObject o) => new() { ["o"] = o };

    public static JsonObject Files(JsonArray files) => new() { ["files"] = files };

    public static JsonObject ImagePagesArgs(IEnumerable<JsonObject> images, JsonObject o) => new()
    {
        ["images"] = new JsonArray([.. images.Select(i => (JsonNode)i)]),
        ["o"] = o,
    };

    /// The spec both bridge calls read, so the preview and the run cannot disagree about
    /// which pages an operation covers.
    public static JsonObject PagesSpec(IEnumerable<int> pages, JsonObject spec) => new()
    {
        ["pages"] = PageOps.Indexes(pages),
        ["spec"] = spec,
    };

    public static JsonObject CropMarginsArgs(int page, IReadOnlyList<double> rect) => new()
    {
        ["page"] = page,
        ["rect"] = new JsonArray([.. rect.Select(v => (JsonNode)v)]),
    };

    public static JsonObject StampAllArgs(JsonObject source, JsonObject options) => new()
    {
        ["source"] = source,
        ["options"] = options,
    };

    /// Switches to the crop tool, or back to Select when crop is already the current tool.
    public static string DrawCropCall(string currentTool) =>
        $"setTool('{(currentTool == "crop" ? "select" : "crop")}', {{sticky: false}})";
}

/// What the crop dialog reads back from the page: the page index and the four numbers of the
/// drawn rectangle. Anything but four numbers is no rectangle; a missing page index is -1.
sealed record CropDrawn(int Page, IReadOnlyList<double> Rect)
{
    public static CropDrawn? Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("rect", out var r)
            || r.ValueKind != JsonValueKind.Array) return null;
        var rect = r.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Number).Select(e => e.GetDouble()).ToList();
        if (rect.Count != 4) return null;
        return new(m.TryGetProperty("pageIndex", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var i) ? i : -1, rect);
    }
}
