using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The choices for pages made from pictures: page size, orientation, resolution
/// and where the pages go.
/// </summary>
internal sealed class ImagePagesOptions
{
    public const string Picture = "picture";
    public const string Current = "current";
    public const string PictureTitle = "Picture size (at its resolution)";

    /// <summary>The size row's entry for the current sheet's size.</summary>
    public static string CurrentTitle(SheetFrame? here) =>
        "This sheet's size" + (here is null ? "" : " (" + PageTools.SizeText(here) + ")");

    public static IReadOnlyList<string> PositionTitles(string here) =>
        [$"After “{here}”", "At the end"];

    public string Fit { get; set; } = Picture;
    public string Orientation { get; set; } = "auto";
    public int Dpi { get; set; } = 150;
    public ImagePosition Position { get; set; }

    public bool OrientationEnabled => Fit != Picture && Fit != Current;

    public static readonly IReadOnlyList<(string Title, string Value)> Orientations =
    [
        ("As the picture", "auto"),
        ("Portrait", "portrait"),
        ("Landscape", "landscape"),
    ];

    public static int ClampDpi(string text) =>
        Math.Clamp(PageTools.ParseInt(text, 150), 10, 4800);

    public int OrientationIndex =>
        Math.Max(0, Orientations.Select(o => o.Value).ToList().IndexOf(Orientation));

    /// <summary>Where the pages go: the end, after the sheet a token names, or after the current sheet.</summary>
    public JsonNode At(JsonNode? after, int current)
    {
        if (Position == ImagePosition.End)
            return JsonValue.Create("end");
        return after is JsonValue v && v.TryGetValue<string>(out var id)
            ? new JsonObject { ["after"] = id }
            : (after?.DeepClone() as JsonObject ?? (JsonNode)JsonValue.Create(current + 1));
    }

    public JsonObject ToPage(JsonNode at) => new()
    {
        ["fit"] = Fit,
        ["orientation"] = Orientation,
        ["dpi"] = Math.Clamp(Dpi, 10, 4800),
        ["at"] = at,
    };

    /// <summary>The pictures themselves.</summary>
    public IReadOnlyList<int> Selection(int current, int count, int pictures) =>
        Enumerable.Range(Position == ImagePosition.End ? count : current + 1, Math.Max(0, pictures)).ToList();

    /// <summary>The choices that are stored.</summary>
    public JsonObject ToStored() => new()
    {
        ["fit"] = Fit,
        ["orientation"] = Orientation,
        ["dpi"] = Dpi,
        ["position"] = Position == ImagePosition.End ? "end" : "after",
    };

    /// <summary>
    /// The stored choices read back; a missing or unknown value is read as the default.
    /// </summary>
    public static ImagePagesOptions FromStored(JsonObject? o) => new()
    {
        Fit = PageTools.Str(o?["fit"]) is { Length: > 0 } fit ? fit : Picture,
        Orientation = PageTools.Str(o?["orientation"]) is "portrait" or "landscape"
            ? PageTools.Str(o?["orientation"]) : "auto",
        Dpi = Math.Clamp(PageTools.Int(o?["dpi"], 150), 10, 4800),
        Position = PageTools.Str(o?["position"]) == "end" ? ImagePosition.End : ImagePosition.After,
    };
}
