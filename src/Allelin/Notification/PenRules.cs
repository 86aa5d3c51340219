using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The pen tool's rules, as data: what the pen can do beyond drawing,
/// and how each control maps to JSON and back.
///
/// Pressure, the pressure curve, straightening, Ortho, the eraser and
/// the highlighter are sent to the viewer as scripts on
/// <c>window.allelin</c>.
///
/// Pen favourites are chest entries of type <c>pen</c> in the
/// <see cref="FavouritesSet"/> set, each carrying the whole look
/// (<c>style</c>, plus <c>pen.pressure</c> and <c>pen.pressureCurve</c>);
/// picking one applies the entry through <c>applyPenFavourite</c>.
/// </summary>
static class PenRules
{
    /// <summary>Pressure curves, from light to firm. Normal is the
    /// default.</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> Curves =
    [
        ("light", "Light"),
        ("normal", "Normal"),
        ("firm", "Firm"),
    ];

    public const string DefaultCurve = "normal";

    public static string Curve(string? value) =>
        Curves.Any(c => c.Id == value) ? value! : DefaultCurve;

    public static int CurveIndex(string? value)
    {
        var id = Curve(value);
        for (var i = 0; i < Curves.Count; i++)
        {
            if (Curves[i].Id == id) return i;
        }
        return 1; // Normal
    }

    /// <summary>Stroke steadying levels: how strongly the pen's line
    /// leans against a shaky hand. The first entry means off; 0.25 is
    /// the pen's built-in value, so it is the default.</summary>
    public static readonly IReadOnlyList<(double Amount, string Label)> Steadying =
    [
        (0, "Off"),
        (0.12, "Light"),
        (0.25, "Normal"),
        (0.5, "Strong"),
    ];

    public const double DefaultSteadying = 0.25;

    public static int SteadyingIndex(double? value)
    {
        var amount = value is { } v && double.IsFinite(v) ? v : DefaultSteadying;
        var best = 0;
        for (var i = 1; i < Steadying.Count; i++)
        {
            if (Math.Abs(Steadying[i].Amount - amount) <
                Math.Abs(Steadying[best].Amount - amount)) best = i;
        }
        return best;
    }

    public static JsonObject SteadyingPatch(int index) =>
        new() { ["streamline"] = Steadying[Math.Clamp(index, 0, Steadying.Count - 1)].Amount };

    public const string SteadyingTip =
        "Steadying: smooths the pen's line against a shaky hand";

    public const string FavouritesSet = "Pen Favourites";

    /// <summary>One per digit key.</summary>
    public const int MaxFavourites = 9;

    public const string OrthoKeyName = "F8";

    /// <summary>The tools Ortho applies to.</summary>
    public static readonly IReadOnlySet<string> OrthoTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "pen", "line", "arrow", "polyline", "polygon", "cloud", "revcloud",
        "measureLength", "measurePolylength", "measureArea", "measurePerimeter",
        "measureVolume", "measureAngle",
    };

    /// <summary>The pen options object sent to the viewer.</summary>
    public static string OptionsScript(bool pressure, string curve, bool straighten) =>
        "window.allelin.setPenOptions && window.allelin.setPenOptions(" +
        new JsonObject
        {
            ["pressure"] = pressure,
            ["pressureCurve"] = Curve(curve),
            ["straighten"] = straighten,
        }.ToJsonString() + "); 0";

    public static string OrthoScript(bool on) =>
        "window.allelin.setOrtho && window.allelin.setOrtho(" + (on ? "true" : "false") + "); 0";

    // Eraser and highlighter size/mode controls.

    public const string PressureTip =
        "Pressure: the line follows how hard the pen presses (a mouse draws an even line)";

    public const string CurveTip =
        "Pressure curve: Light widens the line with a light hand, Firm needs a firmer press";

    public const string StraightenTip = "Pause to straighten: hold the pen still at the end " +
        "of a stroke to make it a straight line";

    public const string OrthoTip = "Ortho (" + OrthoKeyName +
        "): lines snap in steps from the sheet's Ortho angle";

    public const string AddFavouriteTip =
        "Save this pen as a favourite (1-9 choose them while the Pen is out)";

    public const string WindowsInkNote = "Pen pressure on Windows comes through Windows Ink: " +
        "in a Huion or XP-Pen driver, turn on Windows Ink.";

    public const string TypeTip = "Pen type: a technical pen, fineliner, pencil, marker, " +
        "charcoal or brush pen. Each type keeps its own width, colour and opacity";

    public static readonly IReadOnlyList<(string Id, string Label)> EraserModes =
    [
        ("whole", "Whole Markup"),
        ("part", "Part of Stroke"),
    ];

    public const string DefaultEraserMode = "whole";

    public static readonly IReadOnlyList<int> EraserSizes = [4, 8, 12, 16, 24, 32, 48, 64];

    public const int DefaultEraserSize = 16;

    public static readonly IReadOnlyList<(string Id, string Label)> HighlighterModes =
    [
        ("auto", "Auto"),
        ("freehand", "Freehand"),
        ("area", "Area"),
    ];

    public const string DefaultHighlighterMode = "auto";

    public static readonly IReadOnlyList<double> HighlighterSizes = [4, 6, 8, 12, 16, 24, 32, 48];

    public const double DefaultHighlighterSize = 12;

    /// <summary>The options objects the eraser and highlighter controls
    /// send to the viewer, the same shape as <see cref="OptionsScript"/>.</summary>
    public static string InkScript(string? eraserMode, int? eraserSize,
        string? highlighterMode, double? highlighterSize) =>
        "window.allelin.setEraser && window.allelin.setEraser(" + new JsonObject
        {
            ["mode"] = EraserMode(eraserMode),
            ["size"] = EraserSize(eraserSize),
        }.ToJsonString() + "); window.allelin.setHighlighter && window.allelin.setHighlighter(" + new JsonObject
        {
            ["mode"] = HighlighterMode(highlighterMode),
            ["size"] = HighlighterSize(highlighterSize),
        }.ToJsonString() + "); 0";

    public static string EraserMode(string? value) =>
        EraserModes.Any(m => m.Id == value) ? value! : DefaultEraserMode;
    public static int EraserModeIndex(string? value)
    {
        var id = EraserMode(value);
        for (var i = 0; i < EraserModes.Count; i++)
            if (EraserModes[i].Id == id) return i;
        return 0;
    }

    public static int EraserSize(int? value) =>
        value is { } v && EraserSizes.Contains(v) ? v : DefaultEraserSize;
    public static int EraserSizeIndex(int? value) => EraserSizes.ToList().IndexOf(EraserSize(value));
    public static string EraserSizeTitle(int size) => size.ToString(CultureInfo.InvariantCulture) + " px";

    public static string HighlighterMode(string? value) =>
        HighlighterModes.Any(m => m.Id == value) ? value! : DefaultHighlighterMode;
    public static int HighlighterModeIndex(string? value)
    {
        var id = HighlighterMode(value);
        for (var i = 0; i < HighlighterModes.Count; i++)
            if (HighlighterModes[i].Id == id) return i;
        return 0;
    }

    public static double HighlighterSize(double? value) =>
        value is { } v && HighlighterSizes.Contains(v) ? v : DefaultHighlighterSize;
    public static int HighlighterSizeIndex(double? value) => HighlighterSizes.ToList().IndexOf(HighlighterSize(value));
    public static string HighlighterSizeTitle(double size) => size.ToString("0.##", CultureInfo.InvariantCulture) + " pt";

    public const string EraserModeTip = "Whole Markup erases every markup the eraser touches; " +
        "Part of Stroke erases only the part of pen and highlighter strokes under it";
    public const string EraserSizeTip = "Eraser size: how wide the eraser is on screen";
    public const string HighlighterModeTip = "Auto highlights the text under a drag that starts " +
        "on text and draws freehand anywhere else; Freehand always draws; Area drags a box";
    public const string HighlighterSizeTip = "Highlighter width for freehand strokes";

    // Ortho angle tools.

    /// <summary>The sheet's Ortho step choices, in degrees.</summary>
    public static readonly IReadOnlyList<int> OrthoSteps = [15, 30, 45, 90];

    public const int DefaultOrthoStep = 45;

    /// <summary>Tips for the Ortho angle controls.</summary>
    public const string OrthoAngleTip = "Ortho angle: the sheet's base angle for Ortho";
    public const string OrthoPickTip = "Pick Ortho Angle from Drawing";
    public const string OrthoStepTip = "Ortho step";

    /// <summary>The Ortho angle as the status word shows it: plain when
    /// the angle is 0 and the step is the default 45 degrees, with the
    /// angle and the step naming only what differs from that.</summary>
    public static string StatusText(bool ortho) => StatusText(ortho, 0, DefaultOrthoStep);

    public static string StatusText(bool ortho, double angle, int step)
    {
        if (!ortho) return "";
        var text = "Ortho";
        if (Math.Abs(angle) > 1e-9) text += " " + FormatDegrees(angle) + "°";
        if (StepOf(step) != DefaultOrthoStep) text += " · " + StepOf(step).ToString(CultureInfo.InvariantCulture) + "° steps";
        return text;
    }

    public static int StepOf(int value) =>
        OrthoSteps.Contains(value) ? value : DefaultOrthoStep;
    public static int StepIndex(int value) => OrthoSteps.ToList().IndexOf(StepOf(value));
    public static string StepTitle(int step) => StepOf(step).ToString(CultureInfo.InvariantCulture) + "°";

    /// <summary>An angle for display and the angle field: short
    /// decimals, no trailing zeros (45, not 45.00000001; 12.5, not
    /// 12.499999999999998).</summary>
    public static string FormatDegrees(double deg)
    {
        // Round at the precision shown (0.01), then turn a negative
        // zero into plain zero so it doesn't print as "-0".
        var rounded = Math.Round(deg + Math.Sign(deg) * 1e-9,
            2, MidpointRounding.AwayFromZero);
        if (rounded == 0) rounded = 0;
        return rounded.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>The angle field's text parsed back: a number of
    /// degrees (a trailing °, spaces and a comma as a decimal separator
    /// are tolerated).</summary>
    public static double? ParseDegrees(string text)
    {
        var t = (text ?? "").Trim().TrimEnd('°').Trim().Replace(',', '.');
        return t.Length == 0 || !double.TryParse(t, NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) || !double.IsFinite(d) ? null : d;
    }

    public static string OrthoAngleScript(double? deg) =>
        "window.allelin.setOrthoAngle && window.allelin.setOrthoAngle(null, " +
        (deg is { } d && double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "0") + "); 0";

    public static string OrthoResetScript() =>
        "window.allelin.resetOrthoAngle && window.allelin.resetOrthoAngle(null); 0";

    public static string OrthoPickScript() =>
        "window.allelin.pickOrthoAngle && window.allelin.pickOrthoAngle(); 0";

    public static string OrthoStepScript(int step) =>
        "window.allelin.setOrthoStep && window.allelin.setOrthoStep(" +
        StepOf(step).ToString(CultureInfo.InvariantCulture) + "); 0";

    /// <summary>A drawing's Ortho angle message: the angle, and with
    /// it its step, or the default 45 when the message carries no
    /// known step.</summary>
    public static (double Angle, int Step)? OrthoAngleFrom(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object ||
            !m.TryGetProperty("angle", out var a) || a.ValueKind != JsonValueKind.Number ||
            !a.TryGetDouble(out var angle) || !double.IsFinite(angle)) return null;
        var step = m.TryGetProperty("step", out var s) && s.ValueKind == JsonValueKind.Number &&
            s.TryGetInt32(out var n) ? StepOf(n) : DefaultOrthoStep;
        return (angle, step);
    }

    /// <summary>The viewer's pick state: whether a pick is active, and
    /// the prompt it shows, if any.</summary>
    public static (bool Active, string? Prompt)? OrthoPickFrom(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object ||
            !m.TryGetProperty("active", out var a) ||
            (a.ValueKind != JsonValueKind.True && a.ValueKind != JsonValueKind.False))
            return null;
        var prompt = m.TryGetProperty("prompt", out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() : null;
        return (a.GetBoolean(), prompt);
    }

    public static bool? OrthoFrom(JsonElement m) =>
        m.TryGetProperty("on", out var v) &&
            (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    /// <summary>True when a chest entry is a pen favourite.</summary>
    public static bool IsFavourite(JsonObject? o) =>
        o != null && Str(o, "type") == "pen" && Str(o, "set") == FavouritesSet;

    /// <summary>The chest's favourites, lowest slot first, at most
    /// nine; the index that comes back is the chest slot.</summary>
    public static List<(int Index, JsonObject Entry)> Favourites(
        IReadOnlyList<string> chest)
    {
        var list = new List<(int, JsonObject)>();
        for (var i = 0; i < chest.Count && list.Count < MaxFavourites; i++)
        {
            // Cheap check first: a favourite's text holds the set's name.
            if (!chest[i].Contains(FavouritesSet, StringComparison.Ordinal)) continue;
            try
            {
                if (JsonNode.Parse(chest[i]) is JsonObject o && IsFavourite(o))
                    list.Add((i, o));
            }
            // A corrupt entry is skipped.
            catch (Exception e) when (
                e is System.Text.Json.JsonException or ArgumentException)
            {
            }
        }
        return list;
    }

    /// <summary>The favourite a digit key picks (1 = the first), or
    /// null when fewer favourites are saved.</summary>
    public static JsonObject? ForDigit(IReadOnlyList<string> chest, int digit)
    {
        var list = Favourites(chest);
        return digit < 1 || digit > list.Count ? null : list[digit - 1].Entry;
    }

    /// <summary>A favourite entry for a pen look: the style's stroke,
    /// width, opacity, dash, steadying and pen type, plus the pressure
    /// settings. Without a given name the entry is named after its
    /// type and look.</summary>
    public static JsonObject NewFavourite(JsonObject? style, bool pressure,
        string curve, string? name = null)
    {
        var built = new JsonObject();
        foreach (var k in new[] { "stroke", "width", "opacity", "dash", "streamline", "penType" })
        {
            var v = style?[k];
            if (v != null) built[k] = v.DeepClone();
        }
        // Technical Pen is the built-in default; only the others record
        // a type.
        if (TypeId(built) == "technical") built.Remove("penType");
        // A missing stroke, or a zero or negative width or opacity,
        // falls back to the default.
        if (Str(built, "stroke").Length == 0) built["stroke"] = "#E00000";
        var width = Num(built["width"], 1);
        var opacity = Num(built["opacity"], 1);
        built["width"] = width > 0 ? width : 1;
        built["opacity"] = opacity > 0 ? opacity : 1;
        // The type name leads; Technical Pen adds nothing.
        var typeId = TypeId(built);
        var baseName = (typeId == "technical" ? "" : TypeTitle(typeId) + " ") +
            AutoName(Str(built, "stroke"),
                width > 0 ? width : 1, opacity > 0 ? opacity : 1);
        var given = (name ?? "").Trim();
        if (given.Length > 80) given = given[..80];
        return new JsonObject
        {
            ["name"] = given.Length > 0 ? given : baseName,
            ["type"] = "pen",
            ["set"] = FavouritesSet,
            ["style"] = built,
            ["preset"] = new JsonObject(),
            ["pen"] = new JsonObject
            {
                ["pressure"] = pressure,
                ["pressureCurve"] = Curve(curve),
            },
        };
    }
    /// <summary>A look's natural name: the width and colour, with the
    /// opacity as a percentage when not full.</summary>
    public static string AutoName(string stroke, double width, double opacity) =>
        (width == Math.Round(width)
            ? width.ToString("0", CultureInfo.InvariantCulture)
            : width.ToString("0.0", CultureInfo.InvariantCulture)) + " pt " +
        stroke.ToUpperInvariant() +
        (opacity < 1 ? $" {Math.Round(opacity * 100)}%" : "");

    /// <summary>The entry with its name replaced (trimmed, capped at
    /// 80, unchanged when the name is blank), as a copy.</summary>
    public static JsonObject Renamed(JsonObject entry, string name)
    {
        var o = (JsonObject)entry.DeepClone();
        var n = (name ?? "").Trim();
        if (n.Length > 0) o["name"] = n.Length > 80 ? n[..80] : n;
        return o;
    }

    /// <summary>The look a favourite draws with; missing values fall
    /// back to the defaults.</summary>
    public static (string Stroke, double Width, double Opacity, bool Pressure, string Curve) Look(JsonObject entry)
    {
        var style = entry["style"] as JsonObject;
        var p = entry["pen"] as JsonObject;
        var stroke = Str(style, "stroke");
        return (stroke.Length > 0 ? stroke : "#E00000",
            Num(style?["width"], 1), Num(style?["opacity"], 1),
            p?["pressure"] is JsonValue pv && pv.TryGetValue(out bool pr) && pr,
            Curve(Str(p, "pressureCurve")));
    }

    /// <summary>The menu and manage-list label for a favourite.</summary>
    public static string Tip(JsonObject entry, int number)
    {
        var name = Str(entry, "name");
        var typeId = TypeId((entry["style"] as JsonObject));
        var typeTitle = typeId == "technical" ? "" : " · " + TypeTitle(typeId);
        return $"{number}. {name}" +
            (typeTitle.Length == 0 || name.StartsWith(TypeTitle(typeId), StringComparison.Ordinal)
                ? "" : typeTitle) +
            (Look(entry).Pressure ? " · pressure" : "");
    }

    /// <summary>The favourite's style as the viewer applies it, cleaned
    /// the way a new favourite's is, with its colour and pen type
    /// spelled out, plus its pressure settings.</summary>
    public static (JsonObject Style, bool Pressure, string Curve) Applied(
        JsonObject entry)
    {
        var style = (JsonObject)NewFavourite(
            entry["style"] as JsonObject, Look(entry).Pressure,
            Look(entry).Curve, Str(entry, "name"))["style"]!.DeepClone();
        // The colour follows the stroke; the pen type is always written.
        style["color"] = Str(style, "stroke");
        style["penType"] = TypeId(style);
        return (style, Look(entry).Pressure, Look(entry).Curve);
    }

    public static string ApplyScript(JsonObject entry) =>
        "window.allelin.applyPenFavourite && window.allelin.applyPenFavourite(" +
        entry.ToJsonString() + "); 0";

    // Pen types.

    /// <summary>The pen types in menu order, each with its default
    /// stroke, width and opacity.</summary>
    public static readonly IReadOnlyList<(string Id, string Title, string Stroke, double Width, double Opacity)> Types =
    [
        ("technical", "Technical Pen", "#E00000", 1, 1.0),
        ("fineliner", "Fineliner", "#1F1F1F", 0.6, 1.0),
        ("pencil", "Pencil", "#3C3C3C", 1.2, 0.9),
        ("marker", "Marker", "#F5C400", 9, 0.55),
        ("charcoal", "Charcoal", "#262626", 5, 0.85),
        ("brush", "Brush Pen", "#111111", 2.5, 1.0),
    ];

    public static string TypeId(JsonObject? style)
    {
        var id = Str(style, "penType");
        return Types.Any(x => x.Id == id) ? id : "technical";
    }

    public static int TypeIndex(JsonObject? style)
    {
        var id = TypeId(style);
        for (var i = 0; i < Types.Count; i++)
            if (Types[i].Id == id) return i;
        return 0;
    }

    public static string TypeTitle(string id) =>
        Types.FirstOrDefault(x => x.Id == id).Title ?? "Technical Pen";

    /// <summary>A type's own look: copies of the style's stroke, width
    /// and opacity.</summary>
    public static JsonObject TypeLook(JsonObject? style)
    {
        var o = new JsonObject();
        foreach (var k in new[] { "stroke", "width", "opacity" })
        {
            var v = style?[k];
            if (v != null) o[k] = v.DeepClone();
        }
        return o;
    }

    /// <summary>The type-change patch: the departing type's look is
    /// kept in <c>looks</c> under its id, and the chosen type starts
    /// from the look kept for it, or from its own defaults.</summary>
    public static JsonObject TypePatch(string id, JsonObject? current,
        JsonObject looks)
    {
        var typeId = TypeId(current);
        var away = TypeLook(current);
        if (away.Count > 0) looks[typeId] = away;
        var t = Types.FirstOrDefault(x => x.Id == id);
        if (t.Id == null) t = Types[0];
        var look = looks[t.Id] as JsonObject;
        var stroke = Str(look, "stroke");
        stroke = stroke is { Length: > 0 } ? stroke
            : t.Stroke;
        return new JsonObject
        {
            ["penType"] = t.Id,
            ["stroke"] = stroke,
            ["color"] = stroke,
            ["width"] = Num(look?["width"], t.Width),
            ["opacity"] = Num(look?["opacity"], t.Opacity),
        };
    }

    private static string Str(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s ?? "" : "";

    private static double Num(JsonNode? n, double fallback)
    {
        if (n is not JsonValue v) return fallback;
        if (v.TryGetValue(out double d) && double.IsFinite(d)) return d;
        if (v.TryGetValue(out int i)) return i;
        return fallback;
    }
}
