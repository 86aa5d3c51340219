using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The choices for adding blank pages: size, orientation, paper, how many, and where.
/// </summary>
internal sealed class BlankPageOptions
{
    public string Size { get; set; } = "same";

    /// <summary>The size that means the current sheet's own size.</summary>
    public const string Same = "same";

    public string OrientationKey => Portrait ? "portrait" : "landscape";
    public bool Portrait { get; set; }
    public int Count { get; set; } = 1;
    public string Paper { get; set; } = "blank";
    public BlankPosition Position { get; set; }

    public JsonObject ToPage(int at) => new()
    {
        ["size"] = Size,
        ["orientation"] = OrientationKey,
        ["at"] = at,
        ["count"] = Math.Clamp(Count, 1, 50),
        ["paper"] = Papers[PaperIndex(Paper)].Id,
    };

    /// <summary>The blanks themselves.</summary>
    public IReadOnlyList<int> Selection(int at) =>
        Enumerable.Range(at, Math.Clamp(Count, 1, 50)).ToList();

    /// <summary>The choices that are stored: size, orientation and paper.</summary>
    public JsonObject ToStored() => new()
    {
        ["size"] = Size,
        ["orientation"] = OrientationKey,
        ["paper"] = Papers[PaperIndex(Paper)].Id,
    };

    public static BlankPageOptions FromStored(JsonObject? o) => new()
    {
        Size = PageTools.Str(o?["size"]) is { Length: > 0 } size ? size : Same,
        Portrait = PageTools.Str(o?["orientation"]) == "portrait",
        Paper = Papers[PaperIndex(PageTools.Str(o?["paper"]))].Id,
    };

    /// <summary>
    /// The position of the paper with that id; the first paper when no entry has it.
    /// </summary>
    public static int PaperIndex(string? key) =>
        Math.Max(0, Papers.Select(p => p.Id).ToList().IndexOf(key ?? ""));

    public bool OrientationEnabled => Size != Same;

    public static readonly IReadOnlyList<(string Id, string Name)> Papers =
    [
        ("blank", "Blank"),
        ("grid", "Grid"),
        ("lined", "Lined"),
        ("dots", "Dot grid"),
    ];

    public static readonly IReadOnlyList<string> Orientations = ["Landscape", "Portrait"];

    /// <summary>The size row's reset entry, named for the page it would be.</summary>
    public static string SameTitle(SheetFrame? here) =>
        "Same as this sheet" + (here is null ? "" : " (" + PageTools.SizeText(here) + ")");

    public static IReadOnlyList<string> PositionTitles(string here) =>
        [$"After “{here}”", $"Before “{here}”", "At the start", "At the end"];

    public static int At(BlankPosition position, int current, int count) => position switch
    {
        BlankPosition.After => current + 1,
        BlankPosition.Before => current,
        BlankPosition.Start => 0,
        _ => count,
    };

    public static int ClampCount(string text) =>
        Math.Clamp(PageTools.ParseInt(text, 1), 1, 50);
}
