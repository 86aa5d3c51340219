namespace Allelin;

/// <summary>Scopes a drawing scale: which sheets a scale dialog's OK applies it to.</summary>
internal static class ScaleScopes
{
    /// <summary>The dialogs' "Apply to" label and hover text.</summary>
    public const string Label = "Apply to";

    /// <summary>The same-size scope spelled out for the combo's hover text.</summary>
    public const string Tooltip = "Sheets of the same size: every sheet whose paper is this sheet's size, either way round";

    /// <summary>The key naming the scope to the viewer.</summary>
    public static string Key(ScaleScope scope) => scope switch
    {
        ScaleScope.SameSize => "sameSize",
        ScaleScope.All => "all",
        _ => "sheet",
    };

    /// <summary>
    /// The scope list: always "this sheet"; other scopes are enabled only when they are non-trivial, that is,
    /// the set has more than one member (on a one-sheet document every scope acts on that sheet).
    /// </summary>
    public static IReadOnlyList<ScaleScopeChoice> Choices(int sameSizeCount, int sheetCount) =>
    [
        new(ScaleScope.Sheet, "Apply to this sheet", true),
        new(ScaleScope.SameSize, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Apply to sheets of the same size ({Math.Max(sameSizeCount, 1)})"), sameSizeCount > 1),
        new(ScaleScope.All, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Apply to all sheets ({Math.Max(sheetCount, 1)})"), sheetCount > 1),
    ];

    /// <summary>
    /// The script asking the viewer which pages count as the same size as the given one. The result parses
    /// through <see cref="ParseSameSizeCount"/>.
    /// </summary>
    public static string SameSizeScript(int page) =>
        Js.Value("sameSizeSheets", page);

    /// <summary>
    /// The same-size count the viewer returns: a JSON array of page indices; the dialog's own sheet always
    /// counts. A malformed answer is one sheet — the dialog opens regardless.
    /// </summary>
    public static int ParseSameSizeCount(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 1;
        }
        try
        {
            return System.Text.Json.Nodes.JsonNode.Parse(json) is System.Text.Json.Nodes.JsonArray array
                ? Math.Max(1, array.Count)
                : 1;
        }
        catch (System.Text.Json.JsonException)
        {
            return 1;
        }
    }

    /// <summary>
    /// The pages the same-size scope covers: every page whose paper is this one's width × height,
    /// with the orientation swapped counting the same (a drawing on its side). The page itself is always
    /// included. Pure over the page models, so no viewer round trip.
    /// </summary>
    public static IReadOnlyList<int> SameSizeSheets(System.Text.Json.Nodes.JsonArray pages, int page)
    {
        static (double width, double height)? Size(System.Text.Json.Nodes.JsonArray array, int i)
        {
            if (i < 0 || i >= array.Count || array[i] is not System.Text.Json.Nodes.JsonObject page)
            {
                return null;
            }
            var width = Styles.Number(page["width"]);
            var height = Styles.Number(page["height"]);
            return width is { } w && height is { } h ? (w, h) : null;
        }
        if (Size(pages, page) is not ({ } width, { } height) || width <= 0)
        {
            return [page];
        }
        const double Tolerance = 0.5;
        var sheets = new List<int>();
        for (var i = 0; i < pages.Count; ++i)
        {
            if (i == page)
            {
                sheets.Add(i);
                continue;
            }
            if (Size(pages, i) is not ({ } w, { } h))
            {
                continue;
            }
            var same = Math.Abs(w - width) <= Tolerance && Math.Abs(h - height) <= Tolerance;
            var swapped = Math.Abs(w - height) <= Tolerance && Math.Abs(h - width) <= Tolerance;
            if (same || swapped)
            {
                sheets.Add(i);
            }
        }
        return sheets;
    }

    /// <summary>The viewer statement applying a scope's scale.</summary>
    public static string SetScale(ScaleScope scope, int page, Scale scale) => scope switch
    {
        ScaleScope.SameSize => Js.Statement("setScaleSameSize", page, scale.ToJson()),
        ScaleScope.All => Js.Statement("setScaleAll", scale.ToJson()),
        _ => Js.Statement("setScale", page, scale.ToJson()),
    };

    /// <summary>
    /// The viewer statement calibrating a scope from a two-point distance: <c>calibrateFrom</c>
    /// carries the scope's key as its trailing argument.
    /// </summary>
    public static string CalibrateFrom(
        int page,
        IEnumerable<(double x, double y)> points,
        double worldLength,
        string worldUnit,
        ScaleScope scope) =>
        Js.Statement(
            "calibrateFrom",
            page,
            new System.Text.Json.Nodes.JsonArray(points
                .Select(p => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonArray(p.x, p.y))
                .ToArray()),
            worldLength,
            worldUnit,
            Key(scope));

    /// <summary>
    /// Whether the scope's viewer function is present; the single-sheet scope is always supported.
    /// </summary>
    public static bool Supports(ScaleScope scope, Func<string, bool> hasFunction) => scope switch
    {
        ScaleScope.SameSize => hasFunction("setScaleSameSize"),
        ScaleScope.All => hasFunction("setScaleAll"),
        _ => true,
    };
}

/// <summary>One entry of the scope combo: the scope, the dialog's wording for it, and whether it is offered.</summary>
internal sealed record ScaleScopeChoice(ScaleScope Scope, string Title, bool Enabled)
{
    /// <summary>The combo entry: the choice's title.</summary>
    public override string ToString() => Title;
}
