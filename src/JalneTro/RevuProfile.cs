using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Reading a Bluebeam Revu profile (<c>.bpx</c>) into a Allelin profile object through the drawing
/// view, and summing up what carried over.</summary>
internal static class RevuProfile
{
    public const string Extension = ".bpx";

    // The drawing view's page function and the body that calls it.
    public const string PageFunction = "importRevuProfile";
    public const string PageBody = "return await window.allelin.importRevuProfile(data, name);";
    /// <summary>A Revu profile is read in the drawing view, so importing one needs a drawing open.</summary>
    public const string NeedsDocument = "Open a drawing first: JalneTro reads a Revu profile's tool sets in the drawing view.";
    /// <summary>The status line while the drawing view reads it.</summary>
    public const string Reading = "Reading Revu profile…";

    public static bool IsRevuProfile(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>The <c>importRevuProfile</c> page function's arguments: the file as base64, and its name.</summary>
    public static JsonObject PageArgs(byte[] data, string name) => new()
    {
        ["data"] = Convert.ToBase64String(data),
        ["name"] = name,
    };

    /// <summary>The drawing view's answer, read through: a profile object comes back as it is; an error
    /// passes its message through verbatim.</summary>
    public static JsonObject FromAnswer(string? json, string file)
    {
        JsonObject? answer = null;
        try { answer = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { /* unreadable */ }
        if (answer is null)
            throw new InvalidDataException("“" + file + "”: the drawing view couldn't read it.");
        var error = Markup.Text(answer, "error");
        if (error is { Length: > 0 }) throw new InvalidDataException(error);
        if (Markup.Text(answer, "format") != "allelin-profile")
            throw new InvalidDataException(ProfileFile.NotAProfile(file));
        return answer;
    }

    /// <summary>The page call's result through the same read.</summary>
    public static JsonObject FromAnswer(PageCallResult answer, string file)
    {
        if (!answer.Ok) throw new InvalidDataException(
            "“" + file + "”: " + (answer.Error.Length > 0 ? answer.Error : "the drawing view couldn't read it."));
        var json = answer.Value.ValueKind == System.Text.Json.JsonValueKind.Object
            ? answer.Value.GetRawText()
            : answer.Value.ValueKind == System.Text.Json.JsonValueKind.String
                ? answer.Value.GetString()
                : null;
        return FromAnswer(json, file);
    }
    // The shared part reads: only non-empty strings out of a node that may be anything.
    private static List<string> Strings(JsonNode? n) =>
        (n as JsonArray ?? []).Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
            .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList();

    /// <summary>The import confirmation's note for a Revu profile: what carries over (tool sets, custom
    /// columns, saved views) and what doesn't (<c>notCarried</c>, plus the <c>notes</c> and per-tool
    /// <c>skipped</c> rows). Empty for a profile without a Revu section.</summary>
    public static string? Summary(JsonObject p)
    {
        if (p["revu"] is not JsonObject revu) return "";
        var sets = revu["toolSets"] as JsonArray ?? [];
        var setNames = sets.OfType<JsonObject>().Select(s => Markup.Text(s, "name")).Where(n => n.Length > 0).ToList();
        var carried = ProfileFile.Columns(p).Count;
        var views = ListViews.FromJsonArray(p["views"]);
        var got = new List<string>();
        if (setNames.Count > 0) got.Add(ProfileText.Count(setNames.Count, "tool set") + " (" + string.Join(", ", setNames) + ")");
        if (carried > 0) got.Add(ProfileText.Count(carried, "custom column"));
        if (views.Count > 0) got.Add("the view “" + views[0].Name + "”");
        var lines = new List<string> { "Read from the Revu profile “" + Markup.Text(revu, "file")
            + "”: " + (got.Count > 0 ? string.Join(", ", got) : "nothing JalneTro carries") + "." };
        var notCarried = Strings(revu["notCarried"]);
        if (notCarried.Count > 0) lines.Add("Not carried: " + string.Join(", ", notCarried) + ".");
        lines.AddRange(Strings(revu["notes"]));
        var skipped = (revu["skipped"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(s => Markup.Text(s, "name") + " (" + Markup.Text(s, "reason") + ")").ToList();
        if (skipped.Count > 0)
            lines.Add($"Tools not imported ({skipped.Count}): " + string.Join(", ", skipped.Take(8)) + (skipped.Count > 8 ? ", …" : ""));
        return string.Join("\n", lines);
    }
}
