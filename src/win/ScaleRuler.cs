using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Scale Ruler: a see-through ruler that lives in the drawing view and reads in the sheet's scale. The page
/// says with its "ruler" message whether the ruler shows, and reports the settings a person gives it — how long
/// it is and whether strokes are held to it — which are kept here for every window and every run, and handed back
/// to each page as it opens or when they change.
/// </summary>
internal static class ScaleRuler
{
    /// <summary>Whether the page's message says the ruler is showing.</summary>
    public static bool ParseOn(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True;

    /// <summary>Keeps what the message reports: the ruler's length when it gives a positive one, and whether
    /// strokes are held to it when it says.</summary>
    public static void Remember(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return;
        if (m.TryGetProperty("length", out var length) && length.ValueKind == JsonValueKind.Number
            && length.TryGetDouble(out var l) && double.IsFinite(l) && l > 0)
            AppSettings.RulerLength = l;
        if (m.TryGetProperty("constrain", out var constrain) && constrain.ValueKind is JsonValueKind.True or JsonValueKind.False)
            AppSettings.RulerConstrain = constrain.ValueKind == JsonValueKind.True;
    }

    /// <summary>The script that hands the page the kept settings; with no length kept, the page keeps its own.</summary>
    public static string CurrentPrefsScript() =>
        "window.allelin.ruler && window.allelin.ruler.prefs(" + new JsonObject
        {
            ["constrain"] = AppSettings.RulerConstrain,
            ["length"] = AppSettings.RulerLength > 0 ? AppSettings.RulerLength : null,
        }.ToJsonString() + ")";
}
