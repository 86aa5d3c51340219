using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The front end's stencil catalog and the few rules around it that are
/// testable as data: what to say before anything is picked, the recent
/// list, the markup that ends up in the sheet, and the shortcut keys
/// that would fight the stencil's own.
/// </summary>
internal static class Stencils
{
    public const string ToolName = "stencil";
    public const string Label = "Stencil";
    public const string ChooseFirst = "Choose a stencil";

    /// <summary>What a set the user saved is called.</summary>
    public const string MySet = "My Stencils";

    public const int RecentCount = 8;

    /// <summary>The page's message when a stencil is picked.</summary>
    public const string Message = "stencil";

    /// <summary>The page's one-shot note about a pick: the stencil worked, but say how.</summary>
    public const string NoteMessage = "stencilNote";
    public const string ChooseTitle = "Choose Stencil…";
    public const string SaveTitle = "Save Selection as Stencil…";
    public const string SaveDialogTitle = "Save as Stencil";
    public const string SaveLabel = "Name";
    public const string SaveHint = "Saved to My Stencils in the Tool Chest. Its real size comes from the sheet's scale.";
    public const string DefaultName = "Stencil";
    public const string RealSizeLabel = "Real size";
    public const string NotMade = "That selection can't be made into a stencil.";

    private const string Api = "window.allelin && window.allelin.stencils";

    /// <summary>Brings up the stencil catalog. Safe before the page has the API, so a startup race does nothing.</summary>
    public const string ShowPickerScript =
        "if (window.allelin && window.allelin.stencils) window.allelin.stencils.showPicker(); 0";

    /// <summary>The tool's status-bar hint: what it will place, the way it turns, when a stencil's armed.</summary>
    public static string Tip(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? ChooseFirst
            : $"Stencil to place: {name}. R turns it 90° (Shift+R 15°), F flips it, [ and ] step through its category.";

    /// <summary>The status line after a stencil lands in the sheet's set.</summary>
    public static string Saved(string name) => $"Saved “{name}” to {MySet}.";

    /// <summary>The page's pick, decoded; null when the message is some other shape.</summary>
    public static Chosen? Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return null;
        var recent = new List<string>();
        if (m.TryGetProperty("recent", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var k in list.EnumerateArray())
                if (k.ValueKind == JsonValueKind.String && k.GetString() is { Length: > 0 } key) recent.Add(key);
        var name = PageMessage.Str(m, "name");
        if (name.Length == 0) return null;
        return new Chosen(PageMessage.Str(m, "key"), name, PageMessage.Str(m, "category"),
            PageMessage.Str(m, "thumb"), Remember(recent));
    }

    /// <summary>The page's one-shot note about a pick (its real size); for the status bar.</summary>
    public static string ParseNote(JsonElement m) => PageMessage.Str(m, "text").Trim();

    /// <summary>Most recent first, without repeats, trimmed to the menu.</summary>
    public static List<string> Remember(IEnumerable<string>? recent)
        => (recent ?? Array.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.Ordinal).Take(RecentCount).ToList();

    /// <summary>
    /// Whether a Tool Chest key is taken by the stencil's own controls,
    /// which only step over the keys it "reserved" and would otherwise
    /// leave the user's key both bound and dead. Only while stencilling:
    /// the keys go back to being freely bindable the moment the tool
    /// changes (its reserve() no longer lists them).
    /// </summary>
    public static bool KeyTaken(string tool, char key, bool shift)
        => tool == ToolName && PageKeys.Contains(((shift ? "shift+" : "") + char.ToLowerInvariant(key)), StringComparer.Ordinal);

    /// <summary>Same, for a key already in the page's own notation ("shift+r").</summary>
    public static bool ForwardedTaken(string tool, string forwarded, IReadOnlyDictionary<string, string> pageKeyMap)
        => tool == ToolName && PageKeys.Any(k => pageKeyMap.TryGetValue(k, out var f) && f == forwarded);

    /// <summary>The user's stencils, as the page's "setMine" argument: every saved stencil, nothing else.</summary>
    public static string MineJson(IReadOnlyList<string> stored)
    {
        var arr = new JsonArray();
        foreach (var json in stored)
            try
            {
                if (JsonNode.Parse(json) is JsonObject o && Markup.Text(o, "type") == ToolName) arr.Add(o);
            }
            catch (JsonException) { } // a saved stencil that no longer parses is simply not offered
        return arr.ToJsonString();
    }

    /// <summary>Hands the page the recent list.</summary>
    public static string SetRecentScript(IEnumerable<string> recent)
        => $"if ({Api}) window.allelin.stencils.setRecent({JsonSerializer.Serialize(Remember(recent))}); 0";

    /// <summary>Hands the page the user's stencils.</summary>
    public static string SetMineScript(string mineJson)
        => $"if ({Api}) window.allelin.stencils.setMine({mineJson}); 0";

    /// <summary>Expression form: the page turns its selection into a stencil saved under the name (null when the API is not there).</summary>
    public static string FromSelectionExpression(string name)
        => $"({Api}) ? window.allelin.stencils.fromSelection({JsonSerializer.Serialize(name)}) : null";

    /// <summary>
    /// Reads what the page made (a marking's markup JSON, or its own
    /// refusal), names it and files it in the user's own set; the error
    /// when it made nothing.
    /// </summary>
    public static (string? Error, string? Json) ParseSaved(string? json, string name)
    {
        if (string.IsNullOrWhiteSpace(json)) return (NotMade, null);
        try
        {
            if (JsonNode.Parse(json) is not JsonObject stencil)
                return (NotMade, null);
            // The page's own refusal (the nothing-selected message, say) is the message.
            if ((Markup.Text(stencil, "error") is { Length: > 0 } refused)) return (refused, null);
            if (Markup.Text(stencil, "type") != ToolName) return (NotMade, null);
            stencil["set"] = MySet;
            if (!string.IsNullOrWhiteSpace(name)) stencil["name"] = name.Trim();
            return (null, stencil.ToJsonString());
        }
        catch (JsonException) { return (NotMade, null); }
    }

    /// <summary>
    /// The name a save dialog starts from: what the drawing is called
    /// when there is one.
    /// </summary>
    public static string DefaultNameFor(string? subject)
        => string.IsNullOrWhiteSpace(subject) ? DefaultName : subject.Trim();

    /// <summary>
    /// The real size a stencil was saved at, for the Gallery's tile: the
    /// page's ready-made label ("8 ft", say, or a "centre to centre"
    /// distance), empty when the markup is no stencil.
    /// </summary>
    public static string RealSize(JsonObject? markup)
        => markup == null || !(Markup.Type(markup) == ToolName)
            ? "" : Markup.Text(markup, "stencilText");

    /// <summary>The thumbnail bytes out of its data URL; null if it is none (the Gallery draws a placeholder).</summary>
    public static byte[]? ThumbBytes(string? dataUrl)
    {
        const string prefix = "data:image/png;base64,";
        if (string.IsNullOrEmpty(dataUrl) || !dataUrl.StartsWith(prefix, StringComparison.Ordinal)) return null;
        try { return Convert.FromBase64String(dataUrl[prefix.Length..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>How long the placement note stays in the bar before the success message comes back.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The keys the stencil's own controls use (both live there only
    /// while stencilling; its reserve() excludes exactly these from an
    /// armed key), all in the page's forwarded notation.
    /// </summary>
    public static readonly IReadOnlyList<string> PageKeys =
        ["r", "shift+r", "f", "[", "]"];

    /// <summary>A stencil the user can stamp: the catalog's key, its display name and category.</summary>
    /// <param name="Thumb">The stencil's thumbnail (a data: URL), for the Gallery's tile; "" when the catalog has none (the Gallery draws a placeholder).</param>
    /// <param name="Recent">most recent first, at the moment of the pick</param>
    public sealed record Chosen(string Key, string Name, string Category, string Thumb,
        IReadOnlyList<string> Recent);
}
