using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The choices behind the print dialog: what to print, how the pages land on the paper, in what colour and how.
/// Remembered per printer through <see cref="PrintStore"/>.
/// </summary>
internal sealed class PrintChoices
{
    /// <summary>The raster resolutions offered, in dots per inch.</summary>
    public static readonly IReadOnlyList<int> RasterDpis = new[] { 150, 300, 600 };

    /// <summary>The resolution used where none, or one not in <see cref="RasterDpis"/>, is stored.</summary>
    public const int DefaultRasterDpi = 300;

    public PrintSheets Sheets = PrintSheets.All;
    public string Range = "";
    public bool Markups = true;
    public bool Summary;
    public bool Forms = true;
    public PrintScale Scale = PrintScale.Fit;
    /// <summary>Percent for <see cref="PrintScale.Custom"/>.</summary>
    public double Percent = 50;
    public bool Tile;
    public bool AutoRotate = true;
    /// <summary><c>"system"</c>, or a <see cref="PrintPaper"/> key.</summary>
    public string Paper = "system";
    public PrintColour Colour = PrintColour.Colour;
    public int Copies = 1;
    public bool Raster;
    /// <summary>See <see cref="RasterDpis"/>; unknown values land on <see cref="DefaultRasterDpi"/>.</summary>
    public int RasterDpi = DefaultRasterDpi;

    public PrintChoices Clone() => (PrintChoices)MemberwiseClone();

    /// <summary>From a stored blob; anything missing or wrong falls back to the defaults, so a hand-mangled settings file still opens.</summary>
    public static PrintChoices FromJson(JsonNode node)
    {
        var c = new PrintChoices();
        if (node is not JsonObject o) return c;
        c.Sheets = Str(o, "sheets") == "current" ? PrintSheets.Current : PrintSheets.All;
        c.Range = Str(o, "range") ?? "";
        c.Markups = Bool(o, "markups", true);
        c.Summary = Bool(o, "summary");
        c.Forms = Bool(o, "forms", true);
        c.Scale = Str(o, "scale") switch { "actual" => PrintScale.Actual, "custom" => PrintScale.Custom, _ => PrintScale.Fit };
        c.Percent = Math.Clamp(Num(o, "percent") ?? 50, 1, 1000);
        c.Tile = Bool(o, "tile");
        c.AutoRotate = Bool(o, "autoRotate", true);
        c.Paper = PrintPaper.Find(Str(o, "paper") ?? "") is { } p ? p.Key : "system";
        c.Colour = Str(o, "colour") switch { "gray" => PrintColour.Gray, "grayDrawing" => PrintColour.GrayDrawing, _ => PrintColour.Colour };
        c.Copies = (int)Math.Clamp(Math.Round(Num(o, "copies") ?? 1), 1, 999);
        c.Raster = Bool(o, "raster");
        c.RasterDpi = (o.TryGetPropertyValue("rasterDpi", out JsonNode? dpiNode) && dpiNode is JsonValue dpiValue
                       && dpiValue.TryGetValue(out int dpiInt) ? (double?)dpiInt : Num(o, "rasterDpi"))
                      is { } dpi && dpi == Math.Floor(dpi) && RasterDpis.Contains((int)dpi)
                    ? (int)dpi : DefaultRasterDpi;
        return c;
    }

    /// <summary>The choices as the stored blob; the range and the copies are not kept.</summary>
    public JsonObject Remembered() => new()
    {
        ["sheets"] = Sheets == PrintSheets.All ? "all" : "current",
        ["markups"] = Markups,
        ["summary"] = Summary,
        ["forms"] = Forms,
        ["scale"] = Scale switch { PrintScale.Actual => "actual", PrintScale.Custom => "custom", _ => "fit" },
        ["percent"] = Percent,
        ["tile"] = Tile,
        ["autoRotate"] = AutoRotate,
        ["paper"] = Paper,
        ["colour"] = Colour switch { PrintColour.Gray => "gray", PrintColour.GrayDrawing => "grayDrawing", _ => "color" },
        ["raster"] = Raster,
        ["rasterDpi"] = RasterDpi,
    };

    private static string? Str(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out JsonNode? n) && n is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static bool Bool(JsonObject o, string key, bool fallback = false)
        => o.TryGetPropertyValue(key, out JsonNode? n) && n is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
    private static double? Num(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out JsonNode? n) && n is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? d : null;
}

/// <summary>
/// The print choices remembered per printer in the settings, and the printer last used.
/// <see cref="Get"/> gives <c>null</c> where a printer has nothing stored.
/// </summary>
internal static class PrintStore
{
    public static PrintChoices? Get(string printer) =>
        AppSettings.PrintChoicesFor(printer) is { } choices ? PrintChoices.FromJson(choices) : null;

    /// <param name="choices">Stored as <see cref="PrintChoices.Remembered"/> gives them.</param>
    public static void Set(string printer, PrintChoices choices) =>
        AppSettings.SetPrintChoices(printer, choices.Remembered());

    public static string? LastPrinter => AppSettings.PrintLastPrinter is { Length: > 0 } name ? name : null;
}
