/*
 * Builds, reads and edits stamp tools, which are tool presets of type "stamp" in the "Stamps" set,
 * written as JSON and turned into a ToolPreset through ToolPreset.Parse. Text stamps come from a
 * title, a subtitle, chosen field ids, a shape and a colour. Picture stamps come from PNG bytes,
 * and PDF stamps come from a JSON result that a script call hands back. Library holds the built-in
 * list, filled once by SetLibrary. The Template, patch, Merge and SameFields helpers change the
 * stamp object inside a placed markup and let a caller skip a patch that would change nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Stamps are Allelin's ready-made stamps: a rectangle of text, or a picture made transparent, remembered
/// as tools rather than as a feature of their own. Every one is a <c>stamp</c> tool with the template in
/// its <c>stamp</c> field, so the page stamps it already draws and the Tool Chest that keeps the favourites
/// carry a stamp without any of them learning about it.
/// </summary>
internal static class Stamps
{
    /// <summary>
    /// NewEntry and PictureEntry write these two constants into each entry they build as "set" and
    /// "type". ParseLibrary, Custom, IsPicture and IsPdf all match on ToolName.
    /// </summary>
    public const string SetName = "Stamps";
    public const string ToolName = "stamp";
    public const string MenuTitle = "Stamps";
    public const string MyStamps = "My Stamps";

    // The menu that builds one: text, or a picture or PDF.
    public const string CreateMenu = "Create Stamp…";
    public const string NoLibrary = "Open a document to list the stamps";
    public const string CreateTitle = "Create Stamp";
    public const string CreateBody = "The stamp joins Tools ▸ Stamps and the Tool Chest. A text stamp's fields are filled in each time it is placed; a picture keeps its colours, and a PDF stays sharp at any size.";
    public const string CreateButton = "Create";
    public const string TitleLabel = "Title";
    public const string SubtitleLabel = "Subtitle";
    public const string FieldsLabel = "Fields";
    public const string ShapeLabel = "Shape";
    public const string ColourLabel = "Colour";
    public const string TitlePlaceholder = "CHECKED";
    public const string SubtitlePlaceholder = "Optional, e.g. by {author} on {date}";
    public const string SubtitleHint = "e.g. by {author}";
    public const string SubtitleTip = "Second line; {date}, {time}, {author}, {file}, {sheet} and {page} are filled in when the stamp is placed";
    public const string UpdateFields = "Update Fields";
    public const string UpdateFieldsTip = "Fill the stamp's date, time, author and other fields in again, now";
    public const string KindLabel = "Stamp";
    public const string TextKind = "Text";
    public const string PictureKind = "Picture or PDF";
    public const string NameLabel = "Name";
    public const string NamePlaceholder = "e.g. Firm Approval";
    public const string PictureLabel = "File";
    public const string PaperLabel = "Paper";
    public const string PageLabel = "Page";
    public const string ChoosePicture = "Choose File…";
    public const string ChoosePictureMessage = "Choose your stamp as a PDF, or as a PNG or JPEG picture.";
    public const string PdfNote = "A PDF stamp stays sharp at any size and keeps its own transparency.";
    public const string PdfCouldntOpen = "That PDF couldn't be made into a stamp.";
    public const string PdfFunction = "pdfStampEntry";
    /// <summary>
    /// PdfArgs builds an object with "url" and "options" keys, which are the two names this script
    /// body passes on.
    /// </summary>
    public const string PdfBody = "return await window.allelin.pdfStampEntry(url, options)";
    public const string TransparentLabel = "Make white paper transparent";
    public const string ThresholdLabel = "Lighter than";
    public const string PictureCouldntOpen = "That picture couldn't be opened.";
    public const int DefaultPaperThreshold = 230;
    /// <summary>
    /// PictureFit uses this as the longest side a picture may keep.
    /// </summary>
    public const int PictureMaxSide = 2048;
    public const string LibraryFunction = "stampLibrary";
    public const string RestampFunction = "restamp";
    public const string DefaultShape = "rounded";
    public const string DefaultColourName = "Red";

    /// <summary>
    /// These ids are the placeholders named in SubtitleTip. NewEntry drops any field id not listed
    /// here, and EntryName maps the ids it keeps to these titles.
    /// </summary>
    public static readonly IReadOnlyList<StampChoice> Fields = new[]
    {
        new StampChoice("date", "Date"),
        new StampChoice("time", "Time"),
        new StampChoice("author", "Author"),
        new StampChoice("file", "File"),
        new StampChoice("sheet", "Sheet"),
        new StampChoice("page", "Page"),
    };

    /// <summary>
    /// ShapeIndex, ShapeOf and ShapePatch work by position in this list, so reordering it changes
    /// which shape an index means. Only "none" turns the border off.
    /// </summary>
    public static readonly IReadOnlyList<StampChoice> Shapes = new[]
    {
        new StampChoice("rect", "Rectangle"),
        new StampChoice("rounded", "Rounded"),
        new StampChoice("oval", "Oval"),
        new StampChoice("none", "None"),
    };

    /// <summary>
    /// This is every colour in Theme.Hot except the one named "Yellow", in the same order.
    /// </summary>
    public static IReadOnlyList<(string, string)> Colours { get; } =
        Theme.Hot.Where(c => c.Item1 != "Yellow").ToArray();

    /// <summary>
    /// Library stays empty until SetLibrary receives JSON that holds at least one stamp.
    /// </summary>
    public static IReadOnlyList<ToolPreset> Library { get; private set; } = Array.Empty<ToolPreset>();

    public static int DefaultShapeIndex => ShapeIndex(DefaultShape);

    /// <summary>
    /// An unknown id falls back to the position of "rounded". For example, "oval" gives 2 and
    /// "star" gives 1.
    /// </summary>
    public static int ShapeIndex(string id)
    {
        int index = Shapes.ToList().FindIndex(s => s.Id == id);
        return index < 0 ? Shapes.ToList().FindIndex(s => s.Id == DefaultShape) : index;
    }

    /// <summary>
    /// Math.Max turns a missing "Red" (index -1) into 0, so the first colour is used instead.
    /// </summary>
    public static int DefaultColourIndex =>
        Math.Max(0, Colours.ToList().FindIndex(c => c.Item1 == DefaultColourName));

    /// <summary>
    /// Expects a JSON array. Blank text, malformed JSON or a non-array gives an empty list. An
    /// element is skipped if it is not an object, fails ToolPreset.Parse, or is not a stamp tool.
    /// </summary>
    public static List<ToolPreset> ParseLibrary(string json)
    {
        var entries = new List<ToolPreset>();
        if (string.IsNullOrWhiteSpace(json))
            return entries;
        try
        {
            if (JsonNode.Parse(json) is not JsonArray array)
                return entries;
            foreach (JsonNode node in array)
            {
                if (node is JsonObject item)
                {
                    ToolPreset entry = ToolPreset.Parse(item.ToJsonString());
                    if (entry != null && entry.ToolName == ToolName)
                        entries.Add(entry);
                }
            }
        }
        catch (JsonException)
        {
        }
        return entries;
    }

    /// <summary>
    /// Only the first non-empty result sticks, and once Library holds entries, later calls do
    /// nothing. An empty parse leaves Library unchanged, so a later call can still fill it.
    /// </summary>
    public static void SetLibrary(string json)
    {
        if (Library.Count > 0)
            return;
        List<ToolPreset> entries = ParseLibrary(json);
        if (entries.Count > 0)
            Library = entries;
    }

    /// <summary>
    /// Keeps only the stamp entries from ToolChest.Entries, with the number paired to each one
    /// unchanged.
    /// </summary>
    public static List<(int, ToolPreset)> Custom(IReadOnlyList<string> stored) =>
        ToolChest.Entries(stored).Where(e => e.Item2.ToolName == ToolName).ToList();

    /// <summary>
    /// The title is trimmed and upper-cased, and unknown field ids are dropped. For example, "
    /// checked " with ["date", "x", "author"] gives "CHECKED · Date, Author", while no known fields
    /// gives just "CHECKED".
    /// </summary>
    public static string EntryName(string title, IEnumerable<string> fields)
    {
        string name = title.Trim().ToUpperInvariant();
        List<string> titles = fields
            .Select(f => Fields.FirstOrDefault(c => c.Id == f)?.Title)
            .Where(n => n != null)
            .ToList();
        return titles.Count != 0 ? name + " · " + string.Join(", ", titles) : name;
    }

    /// <summary>
    /// A blank title returns null. The upper-cased title is used for the entry name, the template
    /// title and the template name. The subject is title-cased, so "FIRM OK" becomes "Firm Ok". The
    /// colour is written unchecked to both stroke and color.
    /// </summary>
    public static ToolPreset NewEntry(string title, string subtitle, IEnumerable<string> fields, string shape, string colour)
    {
        string name = title.Trim().ToUpperInvariant();
        if (name.Length == 0)
            return null;
        // Field ids keep the caller's order, and a repeated id stays repeated.
        List<string> chosen = fields.Where(f => Fields.Any(c => c.Id == f)).ToList();
        if (!Shapes.Any(s => s.Id == shape))
            shape = DefaultShape;
        var entry = new JsonObject
        {
            ["name"] = EntryName(name, chosen),
            ["type"] = ToolName,
            ["set"] = SetName,
            ["style"] = new JsonObject
            {
                ["stroke"] = colour,
                ["color"] = colour,
                ["fill"] = null,
                ["width"] = 2,
                ["opacity"] = 1,
            },
            ["preset"] = new JsonObject
            {
                ["subject"] = Capitalised(name),
                ["contents"] = "",
                ["layer"] = null,
                [ToolName] = new JsonObject
                {
                    ["title"] = name,
                    ["subtitle"] = subtitle.Trim(),
                    ["fields"] = new JsonArray(chosen.Select(f => (JsonNode)f).ToArray()),
                    ["shape"] = shape,
                    ["border"] = shape != "none",
                    ["name"] = name,
                },
            },
        };
        // The JSON is serialised and parsed back, so a new entry goes through the same
        // ToolPreset.Parse as stored entries.
        return ToolPreset.Parse(entry.ToJsonString());
    }

    /// <summary>
    /// A picture stamp is recognised only by a preset "image" string that starts with
    /// "data:image/". A missing preset is read as an empty object.
    /// </summary>
    public static bool IsPicture(ToolPreset preset) =>
        preset.ToolName == ToolName
        && Markup.Text(preset.Preset ?? new JsonObject(), "image").StartsWith("data:image/", StringComparison.Ordinal);

    /// <summary>
    /// Runs of whitespace collapse to single spaces and the name is capped at 80 characters, so "
    /// Firm\t\nApproval " becomes "Firm Approval". An empty cleaned name or an empty byte array
    /// returns null.
    /// </summary>
    public static ToolPreset PictureEntry(string name, byte[] png, double aspect)
    {
        // Split with an empty separator array splits on any whitespace.
        string clean = string.Join(' ', name.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length > 80)
            clean = clean.Substring(0, 80);
        if (clean.Length == 0 || png.Length == 0)
            return null;
        // The "stamp" key is set to null, so Template finds no text template in a picture entry.
        var entry = new JsonObject
        {
            ["name"] = clean,
            ["type"] = ToolName,
            ["set"] = SetName,
            ["style"] = new JsonObject
            {
                ["stroke"] = null,
                ["fill"] = null,
                ["width"] = 0,
                ["opacity"] = 1,
            },
            ["preset"] = new JsonObject
            {
                ["subject"] = clean,
                ["contents"] = clean,
                ["layer"] = null,
                [ToolName] = null,
                ["image"] = "data:image/png;base64," + Convert.ToBase64String(png),
                ["aspect"] = Math.Round(aspect > 0 ? aspect : 1, 3),
                ["picture"] = new JsonObject { ["name"] = clean },
            },
        };
        return ToolPreset.Parse(entry.ToJsonString());
    }

    /// <summary>
    /// The extension check ignores case, so "Scan.PDF" counts as a PDF.
    /// </summary>
    public static bool IsPdfPath(string path) =>
        string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A PDF stamp needs its preset "pdf" string to begin with the exact base64 PDF data-URL
    /// prefix.
    /// </summary>
    public static bool IsPdf(ToolPreset preset) =>
        preset.ToolName == ToolName
        && Markup.Text(preset.Preset ?? new JsonObject(), "pdf").StartsWith("data:application/pdf;base64,", StringComparison.Ordinal);

    /// <summary>
    /// A negative page number is clamped to 0.
    /// </summary>
    public static JsonObject PdfArgs(string url, int page, string name) => new JsonObject
    {
        ["url"] = url,
        ["options"] = new JsonObject
        {
            ["page"] = Math.Max(0, page),
            ["name"] = name,
        },
    };

    /// <summary>
    /// The value may be a JSON string that holds JSON, or the object itself, which is read through
    /// GetRawText. A result with no "entry" object, or whose entry fails parsing or IsPdf, returns
    /// null. Parse and format errors also return null instead of throwing.
    /// </summary>
    public static PdfStamp ParsePdfStamp(JsonElement value)
    {
        try
        {
            string text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            if (string.IsNullOrEmpty(text)
                || JsonNode.Parse(text) is not JsonObject result
                || result["entry"] is not JsonObject entryJson)
                return null;
            ToolPreset entry = ToolPreset.Parse(entryJson.ToJsonString());
            if (entry == null || !IsPdf(entry))
                return null;
            string image = Markup.Text(entryJson["preset"] as JsonObject ?? new JsonObject(), "image");
            // Missing numbers use defaults: pages 1, page 0, w and h 0. The int casts truncate, so
            // 2.7 pages becomes 2.
            int pages = Math.Max(1, (int)Styles.Number(result["pages"]).GetValueOrDefault(1));
            int page = Math.Max(0, (int)Styles.Number(result["page"]).GetValueOrDefault());
            double width = Styles.Number(result["w"]).GetValueOrDefault();
            double height = Styles.Number(result["h"]).GetValueOrDefault();
            // The picture bytes are decoded from the entry preset's "image" data URL.
            return new PdfStamp(pages, page, width, height, entry, OverlayPages.DataUrlBytes(image));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The index counts from zero, so (0, 3) gives "Page 1 of 3".
    /// </summary>
    public static string PageTitle(int index, int pages) => $"Page {index + 1} of {pages}";

    /// <summary>
    /// Cleans the name the same way PictureEntry does. It then rewrites name, subject, contents and
    /// picture.name, and leaves every other key as stored. An empty name or JSON that is not an
    /// object returns null.
    /// </summary>
    public static ToolPreset Renamed(ToolPreset entry, string name)
    {
        string clean = string.Join(' ', name.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
        if (clean.Length > 80)
            clean = clean.Substring(0, 80);
        if (clean.Length == 0 || JsonNode.Parse(entry.Json) is not JsonObject json)
            return null;
        json["name"] = clean;
        if (json["preset"] is JsonObject preset)
        {
            preset["subject"] = clean;
            preset["contents"] = clean;
            if (preset["picture"] is JsonObject picture)
                picture["name"] = clean;
        }
        return ToolPreset.Parse(json.ToJsonString());
    }

    /// <summary>
    /// The scale is capped at 1, so a picture is only ever shrunk. For example, 4096×1024 scales by
    /// 0.5 to 2048×512, while 800×600 stays the same. Each side is kept at least 1, and the inner
    /// Math.Max(1, …) keeps a 0×0 size from dividing by zero.
    /// </summary>
    public static (int, int) PictureFit(int width, int height)
    {
        double scale = Math.Min(1, (double)PictureMaxSide / Math.Max(1, Math.Max(width, height)));
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }

    /// <summary>
    /// Works on a clone, so the caller's buffer is not changed. Without transparency the full-size
    /// copy comes back. Otherwise OverWhite, RemovePaper with the threshold, and Trim run in that
    /// order. The stride width * 4 assumes four bytes per pixel.
    /// </summary>
    public static SignaturePicture Picture(byte[] px, int width, int height, bool transparent, int threshold)
    {
        byte[] pixels = (byte[])px.Clone();
        if (!transparent)
            return new SignaturePicture(pixels, width, height);
        SignaturePixels.OverWhite(pixels);
        SignaturePixels.RemovePaper(pixels, threshold);
        return SignaturePixels.Trim(pixels, width, height, width * 4);
    }

    /// <summary>
    /// The remembered folder is used only if it is non-empty and exists. IO and permission errors
    /// count as missing, and the fallback is the user's Pictures folder.
    /// </summary>
    public static string PictureFolder(string remembered)
    {
        try
        {
            if (remembered.Length > 0 && Directory.Exists(remembered))
                return remembered;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    }

    /// <summary>
    /// Lower-casing comes first because ToTitleCase leaves words that are entirely upper-case as
    /// they are.
    /// </summary>
    private static string Capitalised(string text) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());

    /// <summary>
    /// Returns the markup's "stamp" object only when the markup's type is "stamp" and that value is
    /// an object. Otherwise it returns null.
    /// </summary>
    public static JsonObject Template(JsonObject markup) =>
        Markup.Type(markup) == ToolName ? markup[ToolName] as JsonObject : null;

    /// <summary>
    /// Falls back to the template's "name" when "title" is empty.
    /// </summary>
    public static string TitleOf(JsonObject template)
    {
        string title = Markup.Text(template, "title");
        return string.IsNullOrEmpty(title) ? Markup.Text(template, "name") : title;
    }

    public static string SubtitleOf(JsonObject template) => Markup.Text(template, "subtitle");

    public static int ShapeOf(JsonObject template) => ShapeIndex(Markup.Text(template, "shape"));

    /// <summary>
    /// Restamping needs an editable markup plus either at least one field or a "{" in the subtitle.
    /// So "by {author}" with no fields still qualifies.
    /// </summary>
    public static bool CanRestamp(JsonObject template, bool editable) =>
        editable && ((template["fields"] as JsonArray)?.Count > 0 || SubtitleOf(template).Contains('{'));

    /// <summary>
    /// A blank title gives null, which the caller can take as a rejected edit.
    /// </summary>
    public static string TitleEdit(string text)
    {
        string title = text.Trim().ToUpperInvariant();
        return title.Length > 0 ? title : null;
    }

    public static JsonObject TitlePatch(string title) => new JsonObject { ["title"] = title };

    public static JsonObject SubtitlePatch(string text) => new JsonObject { ["subtitle"] = text.Trim() };

    /// <summary>
    /// An out-of-range index is clamped, so -1 gives "rect" and 9 gives "none". The border is
    /// switched off only for "none".
    /// </summary>
    public static JsonObject ShapePatch(int index)
    {
        string shape = Shapes[Math.Clamp(index, 0, Shapes.Count - 1)].Id;
        return new JsonObject
        {
            ["shape"] = shape,
            ["border"] = shape != "none",
        };
    }

    /// <summary>
    /// Merges the patch into the markup's "stamp" object, and creates that object if it is missing.
    /// </summary>
    public static void Edit(JsonObject markup, JsonObject patch) => Merge(markup, ToolName, patch);

    public static bool Unchanged(JsonObject template, JsonObject patch) => SameFields(template, patch);

    /// <summary>
    /// Keys in the patch overwrite the target's keys, and any other keys are kept. Each node is
    /// deep-cloned because a JsonNode can belong to only one parent, so moving patch nodes directly
    /// would throw.
    /// </summary>
    internal static void Merge(JsonObject markup, string key, JsonObject patch)
    {
        JsonObject target = markup[key] as JsonObject ?? new JsonObject();
        foreach (var (name, node) in patch)
            target[name] = node?.DeepClone();
        markup[key] = target;
    }

    /// <summary>
    /// Only the patch's keys are compared, by their serialised JSON. A missing key and a JSON null
    /// both read as null, so they count as equal.
    /// </summary>
    internal static bool SameFields(JsonObject current, JsonObject patch)
    {
        foreach (var (name, node) in patch)
        {
            if (current[name]?.ToJsonString() != node?.ToJsonString())
                return false;
        }
        return true;
    }

    /// <summary>
    /// The result of ParsePdfStamp: the page count, the page shown, the "w" and "h" numbers, the
    /// parsed entry, and the decoded picture bytes.
    /// </summary>
    public sealed record PdfStamp(int Pages, int Page, double Width, double Height, ToolPreset Entry, byte[] Picture);
}
