using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The choices of the &#34;Add page(s) from image...&#34; panel: the picker,
/// the file checks, and the names it shows.
/// </summary>
internal static class ImagePagesFiles
{
    private static readonly string[] Direct = [".jpg", ".jpeg", ".jpe", ".png"];
    private static readonly string[] Converted = [".heic", ".heif", ".tif", ".tiff", ".bmp", ".gif"];

    public const string Filter =
        "Pictures (*.jpg; *.png; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif|All files (*.*)|*.*";

    /// <summary>Every picture this panel will turn into a sheet, as a pattern.</summary>
    public static IEnumerable<string> Patterns => Direct.Concat(Converted).Select(e => "*" + e);

    public static bool IsPicture(string path) =>
        Direct.Concat(Converted).Contains(Path.GetExtension(path).ToLowerInvariant());

    public static List<string> Dropped(IEnumerable<string>? paths) =>
        (paths ?? []).Where(IsPicture).ToList();

    /// <summary>A JPEG or a PNG, told by the bytes, not the name.</summary>
    public static bool PageReads(ReadOnlySpan<byte> head) =>
        head.Length >= 2 && head[0] == 0xFF && head[1] == 0xD8              // FF D8: jpg
        || head.Length >= 8 && head[..8].SequenceEqual(new byte[]           // 89 PNG 0D 0A 1A 0A
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A,
        });

    /// <summary>A sheet is named for its picture.</summary>
    public static string SheetName(string path) => Path.GetFileNameWithoutExtension(path);

    public static JsonObject Item(string source, string path, double? dpi = null)
    {
        var item = new JsonObject { ["source"] = source, ["name"] = Path.GetFileName(path) };
        if (dpi is { } value && value is >= 10 and <= 4800)
            item["dpi"] = Math.Round(value, 3);
        return item;
    }

    /// <summary>The names of the chosen files, shortened past three.</summary>
    public static string ListText(IReadOnlyList<string> paths)
    {
        var names = paths.Select(Path.GetFileName).ToList();
        return names.Count == 0 ? "None chosen"
            : names.Count <= 3 ? string.Join(", ", names)
            : $"{string.Join(", ", names.Take(2))} and {names.Count - 2} more";
    }

    public static string UnreadableBody(IReadOnlyList<string> names, bool othersInserted) =>
        $"Allelin PDF can't read {string.Join(", ", names)} as a picture."
        + (othersInserted ? " The others are inserted." : "");

    /// <summary>The title names how many pictures were asked for, never a running count.</summary>
    public static string UnreadableTitle(int n) =>
        n == 1 ? "Couldn't read a picture" : $"Couldn't read {n} pictures";
}
