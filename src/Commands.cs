using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Current options for the Crop dialogue, read from a stored step or from what is drawn,
/// and written back as a spec or a stored record.
/// </summary>
internal sealed class CropModel
{
    public static (string side, string of)? DrawChoices { get; set; }

    public CropHow How { get; set; }

    public int UnitIndex { get; set; } // into Units

    public double Top { get; set; }

    public double Bottom { get; set; }

    public double Left { get; set; }

    public double Right { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    /// <summary>Points per chosen unit.</summary>
    public double Factor => Units[Math.Clamp(UnitIndex, 0, Units.Count - 1)].factor;

    /// <summary>The choices' titles, in order.</summary>
    public static readonly IReadOnlyList<string> HowTitles = new[]
        { "Trim the margins", "Crop to a size", "Remove the crop" };

    private static readonly string[] HowKeys = { "margins", "size", "reset" };

    public static readonly IReadOnlyList<(string name, double factor)> Units = new[]
    {
        ("in", 72.0), ("mm", 72 / 25.4), ("pt", 1.0)
    };

    public string UnitName => Units[Math.Clamp(UnitIndex, 0, Units.Count - 1)].name;

    public bool UnitsEnabled => How != CropHow.Reset;

    public string Format(double pt)
    {
        double value = pt / Factor;
        return value.ToString(UnitIndex == 2 ? "0" : "0.00",
            System.Globalization.CultureInfo.InvariantCulture).Replace(".00", "");
    }

    public double Points(string text) => PageTools.ParseNumber(text) * Factor;

    /// <summary>An index from the unit named.</summary>
    public static int UnitIndexOf(string name)
    {
        for (int i = 0; i < Units.Count; i++)
            if (Units[i].name == name) return i;
        return 0;
    }

    /// <summary>The choice a stored how key names.</summary>
    public static CropHow HowOf(string key)
    {
        int i = Array.IndexOf(HowKeys, key);
        return i < 0 ? CropHow.Margins : (CropHow)i;
    }

    public string HowKey => HowKeys[(int)How];

    /// <summary>The four fields from a margins object in points.</summary>
    public void SetMargins(JsonObject m)
    {
        Top = PageTools.Num(m?["top"], 0);
        Bottom = PageTools.Num(m?["bottom"], 0);
        Left = PageTools.Num(m?["left"], 0);
        Right = PageTools.Num(m?["right"], 0);
    }

    /// <summary>The spec for the chosen choice.</summary>
    public JsonObject Spec()
    {
        JsonObject core = How switch
        {
            CropHow.Size => new JsonObject { ["size"] = new JsonArray { (JsonNode)Width, (JsonNode)Height } },
            CropHow.Reset => new JsonObject { ["reset"] = true },
            _ => new JsonObject { ["margins"] = Margins() }
        };
        return core;
    }

    private JsonObject Margins() => new()
    {
        ["top"] = Top, ["bottom"] = Bottom, ["left"] = Left, ["right"] = Right
    };

    /// <summary>The options as a stored record, over the scope it came from.</summary>
    public JsonObject ToStored(string scope) => new()
    {
        ["how"] = HowKey,
        ["units"] = UnitName,
        ["scope"] = scope,
        ["margins"] = Margins()
    };

    /// <summary>
    /// The options from a stored record, or from what is drawn when there is a drawing,
    /// sized to the sheet here.
    /// </summary>
    public static CropModel From(JsonObject stored, JsonObject drawn, (string unit, string how)? kept,
        SheetFrame here)
    {
        var model = new CropModel
        {
            How = drawn != null ? CropHow.Margins : HowOf(PageTools.Str(stored?["how"]))
        };
        string unit = drawn != null ? kept?.unit : null;
        if (unit == null)
            unit = PageTools.Str(stored?["units"]) is { Length: > 0 } units ? units : "in";
        model.UnitIndex = UnitIndexOf(unit);
        model.Width = here?.W ?? 0;
        model.Height = here?.H ?? 0;
        model.SetMargins(drawn ?? (stored?["margins"] as JsonObject));
        return model;
    }
}

/// <summary>
/// Current options for the Resize dialogue, written by its handlers in Apply and
/// captured by Record on Save.
/// </summary>
internal sealed class ResizeOptions
{
    public static readonly IReadOnlyList<string> OrientationTitles = new[]
        { "As each sheet reads", "Portrait", "Landscape" };

    public static readonly IReadOnlyList<string> ContentTitles = new[]
        { "Scale to fit the paper", "Keep its size" };

    public static readonly IReadOnlyList<string> PositionTitles = new[]
        { "Centred", "Top left" };

    private static readonly string[] OrientationKeys = { "same", "portrait", "landscape" };

    public string Paper { get; set; } = "archD";

    public int Orientation { get; set; } // into OrientationTitles

    public bool Keep { get; set; }

    public bool TopLeft { get; set; }

    public JsonObject Spec() => new()
    {
        ["paper"] = Paper,
        ["orientation"] = OrientationKeys[Math.Clamp(Orientation, 0, OrientationKeys.Length - 1)],
        ["content"] = Keep ? "keep" : "fit",
        ["position"] = TopLeft ? "topLeft" : "centre"
    };

    public JsonObject ToStored(string scope)
    {
        JsonObject spec = Spec();
        spec["scope"] = scope;
        return spec;
    }

    public static ResizeOptions FromStored(JsonObject o) => new()
    {
        Paper = PageTools.Str(o?["paper"]) is { Length: > 0 } paper ? paper : "archD",
        Orientation = Math.Max(0, Array.IndexOf(OrientationKeys,
            PageTools.Str(o?["orientation"]))),
        Keep = PageTools.Str(o?["content"]) == "keep",
        TopLeft = PageTools.Str(o?["position"]) == "topLeft"
    };
}

/// <summary>
/// Current options for Save as images, written by the Page tab as they change and
/// captured by Record into a stored step.
/// </summary>
internal sealed class ImagesOptions
{
    public static readonly IReadOnlyList<int> Dpis = new[] { 72, 96, 150, 200, 300, 400, 600 };
    public static readonly IReadOnlyList<string> Formats = new[] { "PNG", "JPEG" };

    public static int ClampDpi(int dpi) => Math.Clamp(dpi, 72, 600);

    public static int DpiIndex(int dpi)
    {
        for (int i = 0; i < Dpis.Count; i++)
            if (Dpis[i] == dpi) return i;
        return 2; // 150
    }

    public int Dpi { get; set; } = 150;

    public bool Jpeg { get; set; }

    /// <summary>True to draw the drawing's markups over its pages; false for the page alone.</summary>
    public bool Markups { get; set; } = true;

    public static IReadOnlyList<string> DpiTitles =>
        Dpis.Select(d => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{d} dpi")).ToList();

    public string FormatKey => Jpeg ? "jpeg" : "png";

    /// <summary>The options as a page entry, over the selected pages.</summary>
    public JsonObject ToPage(JsonArray pages) => new()
    {
        ["format"] = FormatKey,
        ["dpi"] = ClampDpi(Dpi),
        ["markups"] = Markups,
        ["pages"] = pages
    };

    /// <inheritdoc cref="ToPage(JsonArray)"/>
    public JsonObject ToPage(IEnumerable<int> pages) => ToPage(PageOps.Indexes(pages));

    /// <summary>The options as a stored record, over the scope it came from.</summary>
    public JsonObject ToStored(string scope) => new()
    {
        ["format"] = FormatKey,
        ["dpi"] = ClampDpi(Dpi),
        ["markups"] = Markups,
        ["scope"] = scope
    };

    public static ImagesOptions FromStored(JsonObject o) => new()
    {
        Jpeg = PageTools.Str(o?["format"]) == "jpeg",
        Dpi = Dpis[DpiIndex(PageTools.Int(o?["dpi"], 150))],
        Markups = o?["markups"] is not JsonValue v || !v.TryGetValue<bool>(out bool m) || m
    };
}

/// <summary>
/// What Save as images wrote, read back from the bridge's reply: each page's index and
/// file name, in the order the files were written.
/// </summary>
internal sealed class ImagesPlan
{
    public sealed record Item(int Page, string Name);

    /// <summary>The replace confirmation's button label.</summary>
    public const string ReplaceButton = "Replace";

    private ImagesPlan(List<Item> items)
    {
        Items = items;
    }

    public IReadOnlyList<Item> Items { get; }

    public static ImagesPlan Parse(JsonElement value) => From(PageTools.Node(value));

    /// <inheritdoc cref="Parse"/>
    public static ImagesPlan From(System.Text.Json.Nodes.JsonNode node)
    {
        List<Item> items = new();
        if (node is JsonArray entries)
            foreach (var entry in entries)
                if (entry is JsonObject o && PageTools.Int(o["page"], -1) is var page && page >= 0)
                    items.Add(new Item(page,
                        PageTools.Str(o["name"]) is { Length: > 0 } n ? n : $"Sheet {page + 1}.png"));
        return new ImagesPlan(items);
    }

    /// <summary>Where each file will go in the folder.</summary>
    public IReadOnlyList<string> Paths(string folder) =>
        Items.Select(i => Path.Combine(folder, i.Name)).ToList();

    /// <summary>
    /// The pages for the bridge to write, each with the URL of where it will go on disk.
    /// </summary>
    public JsonArray RunPages(string folder, Func<string, string> urlOf)
    {
        JsonArray run = new();
        foreach (Item item in Items)
            run.Add(new JsonObject
            {
                ["page"] = item.Page,
                ["name"] = item.Name,
                ["to"] = urlOf(Path.Combine(folder, item.Name))
            });
        return run;
    }

    /// <summary>
    /// What the chosen folder will hold under the chosen name, ending in the first
    /// picture's exact size when the drawing has one.
    /// </summary>
    public string NamesLine(SheetFrame? first, int sheets, int dpi)
    {
        List<string> names = Items.Select(i => i.Name).ToList();
        string ends = first is { } f
            ? $". {(sheets == 1 ? "It is" : "The first is")} {f.Pixels(dpi)}."
            : "";
        return string.Join(", ", names.Take(2)) +
            (names.Count <= 2 ? "" : $" and {names.Count - 2} more") + ends;
    }

    /// <summary>The replace confirmation's title and the question it asks.</summary>
    public static string ReplaceTitle(int n) =>
        $"Replace {n} picture{(n == 1 ? "" : "s")}?";

    /// <summary>The replace confirmation's body, naming the folder and how many exist there.</summary>
    public static string ReplaceBody(IReadOnlyList<string> existing, string folder) =>
        $"“{existing[0]}”{(existing.Count <= 1 ? "" : $" and {existing.Count - 1} more")} already " +
        $"exist{(existing.Count == 1 ? "s" : "")} in “{Path.GetFileName(folder.TrimEnd('/', '\\'))}”.";
}
