using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The flags of Find, shared by the document search and the in-page search.
/// </summary>
internal sealed record SearchOptions(bool MatchCase = false, bool WholeWord = false, bool Regex = false, bool Markups = true)
{
    /// <summary>The page's <c>SearchOpts</c> object.</summary>
    public JsonObject ToJson() => new()
    {
        ["matchCase"] = MatchCase,
        ["wholeWord"] = WholeWord,
        ["regex"] = Regex,
        ["markups"] = Markups,
        ["text"] = true,
    };

    /// <summary>The page's <c>SearchOpts</c> object for a mode: the markups mode searches markups only.</summary>
    public JsonObject ToJson(SearchMode mode)
    {
        var json = ToJson();
        if (mode == SearchMode.Markups)
        {
            json["text"] = false;
            json["markups"] = true;
        }
        return json;
    }

    /// <summary>The page's <c>ReplaceOpts</c> object: <paramref name="dryRun"/> is passed on when set.</summary>
    public JsonObject ToReplaceJson(bool dryRun)
    {
        var json = ToJson();
        if (dryRun) json["dryRun"] = true;
        return json;
    }

    /// <summary>The settings row value, the whole object in minified JSON.</summary>
    public string ToSetting() => ToJson().ToJsonString();

    /// <summary>The options read from a JSON object; anything else gives the defaults.</summary>
    public static SearchOptions FromJson(JsonNode? node)
    {
        var o = node as JsonObject;
        bool Flag(string key, bool fallback) => (o?[key] as JsonValue)?.TryGetValue(out bool value) == true ? value : fallback;
        return o is null
            ? new SearchOptions()
            : new SearchOptions(Flag("matchCase", false), Flag("wholeWord", false), Flag("regex", false), Flag("markups", true));
    }

    public static SearchOptions FromSetting(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new SearchOptions();
        try { return FromJson(JsonNode.Parse(text)); }
        catch (System.Text.Json.JsonException) { return new SearchOptions(); }
    }
}

/// <summary>One progress message of a search: its counts, where it is, whether it finished or was cancelled, and its time.</summary>
internal sealed record SearchProgressMessage(string Query, int Done, int Total, string File, string Key, bool Finished, bool Cancelled, int Ms)
{
    public static SearchProgressMessage Parse(JsonElement m) => new(
        PageMessage.Str(m, "query"),
        Math.Max(0, PageMessage.Int(m, "done")),
        Math.Max(0, PageMessage.Int(m, "total")),
        PageMessage.Str(m, "file"),
        PageMessage.Str(m, "key"),
        PageMessage.Bool(m, "finished"),
        PageMessage.Bool(m, "cancelled"),
        Math.Max(0, PageMessage.Int(m, "ms")));
}

/// <summary>The index stamp of a document as the page found it or built it.</summary>
internal sealed record SearchIndexMessage(string Key, string Name, string Stamp, string Index)
{
    /// <summary>Whether the key, the stamp and the index are all present.</summary>
    public bool Valid => Key.Length > 0 && Stamp.Length > 0 && Index.Length > 0;

    public static SearchIndexMessage Parse(JsonElement m) => new(
        PageMessage.Str(m, "key"),
        PageMessage.Str(m, "name"),
        PageMessage.Str(m, "stamp"),
        PageMessage.Str(m, "index"));
}

/// <summary>
/// The answer to a replacement: the markups it changed and how many occurrences of the found text it rewrote.
/// </summary>
internal sealed record ReplaceResult(int Markups, int Replacements, string Error)
{
    public static ReplaceResult Parse(JsonElement value)
    {
        JsonNode? node;
        try
        {
            node = value.ValueKind == JsonValueKind.String
                ? JsonNode.Parse(value.GetString() ?? "null")
                : JsonNode.Parse(value.GetRawText());
        }
        catch (System.Text.Json.JsonException) { return new ReplaceResult(0, 0, "The drawing view's answer couldn't be read."); }

        if (node is not JsonObject o) return new ReplaceResult(0, 0, "The drawing view's answer couldn't be read.");
        int Whole(string key) => Styles.Number(o[key]) is { } n && double.IsFinite(n) && n is >= 0 and < int.MaxValue ? (int)n : 0;
        return new ReplaceResult(Whole("markups"), Whole("replacements"), (o["error"] as JsonValue)?.TryGetValue(out string? e) == true ? e! : "");
    }
}

/// <summary>
/// One row of the search panel's results.
/// </summary>
internal sealed record SearchRow(SearchRowKind Kind, string Title, int Count, int Hit = -1, bool Open = false);
