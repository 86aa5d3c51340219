using System.Text.Json;

namespace Allelin;

/// <summary>
/// The see-through drafting tools — set square (#68) and protractor (#81). They live in the
/// WebView, and every call each makes here is a round trip into JS.
/// </summary>
internal static class DraftingAids
{
    public const string TriangleItem = "Triangle";
    public const string TriangleTip = "A see-through set square over the drawing: 45° or 30°/60°, draw along its edges, and slide it along the Scale Ruler for parallel and square lines";
    public const string TriangleCommandId = "view.triangle";
    public const string ProtractorItem = "Protractor";
    public const string ProtractorTip = "A see-through protractor over the drawing: put its centre on a point, read or set an angle with its arm, and draw along the arm";
    public const string ProtractorCommandId = "view.protractor";

    public const string TriangleScript = "window.allelin.drafting && window.allelin.drafting.toggle('triangle')";
    public const string ProtractorScript = "window.allelin.drafting && window.allelin.drafting.toggle('protractor')";

    public const string Message = "drafting";
    public const string CopyTextMessage = "copyText";

    public static bool ParseTriangle(JsonElement m) => Flag(m, "triangle");
    public static bool ParseProtractor(JsonElement m) => Flag(m, "protractor");

    private static bool Flag(JsonElement m, string name) =>
        m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The tools' own settings, in the shape JS wrote them: a small JSON object.
    /// One string field, relayed as is — this side doesn't read its shape, so the tools can grow new prefs without a change here. Empty is no settings.</summary>
    public static string? ParsePrefs(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty("prefs", out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString() is { Length: > 0 and < 2000 } s ? s : null;

    /// <summary>What a tool asks the clipboard for — the angle readout, through the real Clipboard
    /// API. Small bounded strings after one shape and size check; anything else is dropped.</summary>
    public static string? ParseCopyText(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty("text", out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString() is { Length: > 0 and < 10000 } s ? s : null;

    public static string PrefsScript(string? prefs) =>
        "window.allelin.drafting && window.allelin.drafting.prefs(" + JsonSerializer.Serialize(string.IsNullOrEmpty(prefs) ? "{}" : prefs) + ")";

    /// <summary>The saved settings as the script that applies them to the tools; with nothing
    /// saved, the tools get {}.</summary>
    public static string CurrentPrefsScript() =>
        PrefsScript(AppSettings.DraftingPrefs);

    /// <summary>Save one tool's tab preferences (angle units, fine increments). What gets saved is
    /// the state, so a restored or reopened tool carries them where it was put.</summary>
    public static void Remember(JsonElement m)
    {
        if (ParsePrefs(m) is { } p) AppSettings.DraftingPrefs = p;
    }
}
