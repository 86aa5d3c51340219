using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Work out a PDF file you want to place on the desk before you commit to it: how
/// many pages it has, how big each one is and what each is drawn at. The window of
/// <see cref="Shell.Place"/> opens on a question rather than on a file dialog, because the question has
/// to be asked and because putting a fifty-page datasheet on the tracing paper
/// has to be a decision rather than an accident. The widgets take the answers they
/// would be showing, so the copy and the maths can be checked without a window.
/// </summary>
internal static class PlacePdf
{
    public const string MenuTitle = "Place PDF…";
    public const string ContextTitle = "Place PDF Here…";
    public const string ToolTip =
        "Lay a page of another PDF over this sheet as a drawing you can move, scale, turn, fade and tint";

    public const string DialogTitle = "Place PDF";
    public const string MatchTitle = "Match the sheet's scale";

    /// <summary>
    /// The body the command handler hands the script engine, so the route is covered
    /// without giving a test a window to open. The page calls the same method with
    /// its own arguments, so the test exercises the path the button does.
    /// </summary>
    public const string ProbeBody = "return await window.allelin.placed.probe(url)";
    public const string PlaceBody = "return await window.allelin.placed.place(url, options)";

    /// <summary>The member the failure dialog names, so the example a person is shown
    /// is one that is really there rather than a plausible guess.</summary>
    public const string Function = "placed.probe";

    /// <summary>A body that lists the members <c>window.allelin.placed</c> really has,
    /// which <see cref="WorksheetScripts.FunctionNames"/> reads back.</summary>
    public const string FunctionNamesScript =
        "(window.allelin && window.allelin.placed" +
        " ? Object.keys(window.allelin.placed).filter(function (k) { return typeof window.allelin.placed[k] === 'function'; }).map(function (k) { return 'placed.' + k; })" +
        " : [])";

    public const string Unreadable = "The file has no pages that can be read.";

    /// <summary>
    /// The argument list for the probe: the same message every time, so a test can
    /// pin the wire down, and not a map the dialog would build more than once.
    /// </summary>
    public static JsonObject ProbeArgs(string? url)
        => new() { ["url"] = url };

    /// <summary>The argument list for the placement itself.</summary>
    public static JsonObject PlaceArgs(string? url, int page, bool match, string name,
        double? x = null, double? y = null)
    {
        JsonObject o = new JsonObject
        {
            ["page"] = page,
            ["matchScale"] = match,
            ["name"] = name
        };
        if (x is not null and { } px && y is not null and { } py)
        {
            o["atClient"] = new JsonArray(px, py);
        }
        return new JsonObject { ["url"] = url, ["options"] = o };
    }

    /// <summary>
    /// Read what the page's <c>placed.probe</c> returned. <c>null</c> when there is
    /// nothing the file could be made of, which is reported rather than guessed at.
    /// </summary>
    public static Probe? ParseProbe(JsonElement value)
    {
        try
        {
            string? raw = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.GetRawText();
            JsonObject? o = raw is { Length: > 0 }
                ? JsonNode.Parse(raw) as JsonObject
                : null;
            JsonArray? pages = o?["pages"] as JsonArray;
            if (o is null || pages is not { Count: > 0 })
            {
                return null;
            }

            IReadOnlyList<PageInfo> list = pages
                .OfType<JsonObject>()
                .Select(p => new PageInfo(
                    Num(p["w"]) ?? 0,
                    Num(p["h"]) ?? 0,
                    Str(p["scale"]),
                    Num(p["mpp"])))
                .ToList();
            JsonObject? sheet = o["sheet"] as JsonObject;
            return new Probe(list,
                Str(sheet?["name"]),
                Num(sheet?["mpp"]),
                sheet?["calibrated"]?.GetValueKind() == JsonValueKind.True);
        }
        catch (JsonException)
        {
            // A shape that isn't what the script promises. Reported as the file not
            // being readable, which is the truth the person cares about.
            return null;
        }
    }

    /// <summary>One row of the page list: the page, its size and what it is drawn at.</summary>
    public static string PageTitle(int i, PageInfo p, bool metric)
    {
        string size = metric
            ? $"{Math.Round(p.W / 72 * 25.4).ToString(CultureInfo.CurrentCulture)}" +
              $" × {Math.Round(p.H / 72 * 25.4).ToString(CultureInfo.CurrentCulture)} mm"
            : $"{Math.Round(p.W / 72, 1).ToString(CultureInfo.CurrentCulture)}" +
              $" × {Math.Round(p.H / 72, 1).ToString(CultureInfo.CurrentCulture)} in";
        return $"Page {i + 1}  ({size}{(p.Scale is { Length: > 0 } s ? ", " + s : "")})";
    }

    /// <summary>What the page's own scale note reads as, for the person told to choose.</summary>
    public static string ScaleNote(Probe p, int i)
    {
        if (!p.CanMatch(i))
        {
            return "It goes in at its true size (100 %). Once it is placed, drag a corner to scale it.";
        }
        return $"The page is drawn at {p.Pages[i].Scale ?? "its own scale"}, this sheet at {p.SheetScale ?? "its scale"}:" +
            $" matching places it at {Math.Round(p.MatchPercent(i), 1).ToString(CultureInfo.CurrentCulture)} % so their lengths agree." +
            " Otherwise it goes in at its true size (100 %).";
    }

    /// <param name="file">Only the file name is used, never the whole path, so a long path doesn't push the command buttons off the right-hand edge.</param>
    public static string FailedTitle(string file) => "Couldn't place \"" + file + "\"";

    private static double? Num(JsonNode? n) => (n as JsonValue)?.TryGetValue(out double v) == true ? v : null;
    private static string? Str(JsonNode? n) => (n as JsonValue)?.TryGetValue(out string? v) == true ? v : null;

    /// <summary>
    /// What the page lets an agent read off one page of the file: its own size and
    /// the scale it is drawn at. <paramref name="Mpp"/> is the same scale stated as
    /// page units to a metre, which is what the maths compares here.
    /// </summary>
    public sealed record PageInfo(double W, double H, string? Scale, double? Mpp);

    /// <summary>
    /// What the file and the sheet being written on have to say to one another:
    /// every page of the file, and both scales, where the sheet has one. Neither is
    /// required, because a sheet without a scale still has a size and still takes a
    /// file laid over it at 100 %.
    /// </summary>
    public sealed record Probe(
        IReadOnlyList<PageInfo> Pages,
        string? SheetScale,
        double? SheetMpp,
        bool Calibrated)
    {
        /// <summary>
        /// The page can be drawn at the scale the sheet is drawn at only when the
        /// sheet is calibrated and both sides have a positive value: anything else is
        /// an answer that isn't one, and the 100 % it leaves is the honest fallback.
        /// </summary>
        public bool CanMatch(int i) =>
            i >= 0 && i < Pages.Count
            && Calibrated && SheetMpp is > 0
            && Pages[i].Mpp is > 0;

        /// <summary>What matching makes of the placement as a percentage, 100 %
        /// where there is nothing to match against.</summary>
        public double MatchPercent(int i)
            => !CanMatch(i) ? 100 : Pages[i].Mpp!.Value / SheetMpp!.Value * 100;

        /// <summary>
        /// Ask something at all. One page with nothing to match is placed, once it is
        /// known it can be read: a dialog nobody has to answer teaches nothing.
        /// </summary>
        public bool NeedsChoice => Pages.Count > 1 || CanMatch(0);
    }
}
