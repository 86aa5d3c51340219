using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One stop on the tour. `Id` keys the step's material under `steps` in tour.json.
/// `Target` names the element to point at, or is empty for the centred orientation step.
/// `Pane`, `Tool` and `Wait` drive which tools are lit while the tour runs. `WaitTypes`
/// lists the events the drawing view relays that advance the step.
/// </summary>
internal sealed record TourStep(
    string Id, string Target, string Title, string Text,
    string? Pane = null, string? Tool = null, string? Wait = null,
    IReadOnlyList<string>? WaitTypes = null, bool Editing = false)
{
    public IReadOnlyList<string> Types => WaitTypes ?? System.Array.Empty<string>();
}

/// Reads `tour.json`, the single source all shells draw the tour from.
/// Missing, unreadable or malformed degrades to an empty guide, so the app never blocks on it.
internal sealed class TourGuide
{
    public const string Platform = "win";
    public string PlatformKey { get; }
    private readonly JsonObject _root;
    private static TourGuide? _shared;

    public TourGuide(string? json, string platform = Platform)
    {
        PlatformKey = platform;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try { _root = JsonNode.Parse(json) as JsonObject ?? new JsonObject(); }
            catch (Exception x) when (x is JsonException or ArgumentException or InvalidOperationException)
            { _root = new JsonObject(); }
        }
        else _root = new JsonObject();
    }

    public static TourGuide Shared => _shared ??= new TourGuide(LoadText(), Platform);

    static string? LoadText()
    {
        try
        {
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("tour.json");
            if (s != null) using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                var p = Path.Combine(d.FullName, "Resources", "tour.json");
                if (File.Exists(p)) return File.ReadAllText(p);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or SecurityException) { }
        return null;
    }

    // JsonValue.TryGetValue throws for a value of the wrong shape, e.g. a number where a
    // string is wanted, so every read goes through these rather than TryGetValue directly.
    static string? Str(JsonNode? n) { try { return (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null; } catch (InvalidOperationException) { return null; } }
    static bool Bool(JsonNode? n) { try { return (n as JsonValue)?.TryGetValue<bool>(out var b) == true && b; } catch (InvalidOperationException) { return false; } }
    static List<string> Strings(JsonNode? n) => n is JsonArray a ? a.Select(Str).Where(s => s != null).Select(s => s!).ToList() : new();

    TourStep? Step(JsonObject? o)
    {
        if (o == null || Str(o["id"]) is not { Length: > 0 } id) return null;
        if (Str(o[PlatformKey]) is not { Length: > 0 } text) return null;
        if (o["only"] is JsonArray only && !Strings(only).Contains(PlatformKey)) return null;
        string? Optional(string k) => Str(o![k]) is { Length: > 0 } v ? v : null;
        return new TourStep(id, Str(o["target"]) ?? "", Str(o["title"]) ?? "", text,
            Optional("pane"), Optional("tool"), Optional("wait"), Strings(o["waitTypes"]), Bool(o["editing"]));
    }

    /// The tour's steps. `viewOnly` swaps each editing step for the `viewOnly` set, once.
    public IReadOnlyList<TourStep> Steps(bool viewOnly)
    {
        var all = ((_root["steps"] as JsonArray) ?? new JsonArray())
            .Select(n => Step(n as JsonObject)).Where(s => s != null).Select(s => s!).ToList();
        if (!viewOnly) return all;
        var outList = new List<TourStep>();
        var folded = false;
        foreach (var s in all)
        {
            if (!s.Editing) { outList.Add(s); continue; }
            if (folded) continue;
            folded = true;
            if (Step(_root["viewOnly"] as JsonObject) is { } replacement) outList.Add(replacement);
        }
        return outList;
    }

    public string Word(string key, string fallback) => Str(((_root["words"] as JsonObject)?[key])) ?? fallback;
    public string StepCount(int n, int total) => Word("of", "%1 of %2")
        .Replace("%1", n.ToString(), StringComparison.Ordinal)
        .Replace("%2", total.ToString(), StringComparison.Ordinal);

    /// The once-per-document invitation's wording, for this platform.
    public (string Title, string Text, string Yes, string No) Offer
    {
        get
        {
            var o = _root["offer"] as JsonObject;
            return (Str(o?["title"]) ?? "Take a quick tour?", Str(o?[PlatformKey]) ?? "",
                Str(o?["yes"]) ?? "Take the Tour", Str(o?["no"]) ?? "Not Now");
        }
    }

    /// A tip's text for this platform, or null for an unknown id or a missing platform.
    public string? Tip(string id) => Str(((_root["tips"] as JsonObject)?[id] as JsonObject)?[PlatformKey]);
    public IReadOnlyList<string> TipIds =>
        (_root["tips"] as JsonObject)?.Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal).ToList() ?? new();

    /// The empty-state wording for a view, for this platform: title, text, button.
    /// Null for an unknown id.
    public (string Title, string Text, string Button)? Empty(string id)
    {
        if ((_root["empty"] as JsonObject)?[id] is not JsonObject o) return null;
        var own = o[PlatformKey] as JsonObject;
        string W(string k) => Str(own?[k]) ?? Str(o[k]) ?? "";
        return (W("title"), W("text"), W("button"));
    }
}
