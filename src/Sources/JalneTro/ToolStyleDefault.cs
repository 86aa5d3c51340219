using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>"Set as default for tool" and "Reset tool defaults", the tools' per-tool standards.</summary>
internal static class ToolStyleDefault
{
    /// <summary>How long the confirmation note stays behind.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(4);

    public const string SetTitle = "Set as Default for Tool";
    public const string ResetTitle = "Reset Tool Defaults";
    public const string SetButton = "Set as Default";
    public const string ResetButton = "Reset Defaults";
    public const string SetTip = "The next markup you draw with this tool looks like this one (its colours, line, text and ends; not its text, place or author)";
    public const string ResetTip = "Put this tool's look back to how it starts (a firm standard's style stays)";
    public const string MixedWhy = "Select markups of one kind.";

    /// <summary>The tool the selection was drawn with, when the menu may offer the pair: one
    /// markup, or several all of one kind; null when nothing is selected, the kinds are mixed or
    /// the tool can't hold a standard. Matches <c>toolStyleDefaultTool</c>.</summary>
    public static string? ToolOf(IReadOnlyList<JsonObject> markups)
    {
        if (markups.Count == 0) return null;
        var first = DrawnBy(markups[0]);
        return EditOps.HasTool(first) && markups.All(m => DrawnBy(m) == first) ? first : null;
    }

    /// <summary>The kind among the tools; a callout point wears the callout's tool.</summary>
    public static string DrawnBy(JsonObject markup) =>
        CloudCallouts.Has(markup) ? "cloudCallout" : Markup.Type(markup);

    public static string UpdatedNote(string tool) => $"{TitleOf(tool)} defaults updated";

    public static string ResetNote(string tool) => $"{TitleOf(tool)} defaults reset";

    private static string TitleOf(string tool) => Tools.Find(tool)?.Title ?? tool;

    // --- the expressions and the parses the viewer answers to ------------------

    /// <summary>The style a default is taken from: the given markups, or, without any, the
    /// tool's fixed inks. Matches <c>toolStyleDefaultFromExpression</c>.</summary>
    public static string FromExpression(IReadOnlyList<string> ids) =>
        ids is { Count: > 0 }
            ? Js.Value("toolStyleFrom", new JsonArray(ids.Select(i => (JsonNode?)JsonValue.Create(i)).ToArray()))
            : Js.Value("toolStyleFrom");

    /// <summary>The expression that puts a tool back to its compiled defaults; the kept entries
    /// stay (a firm standard's style belongs to the standard). Matches
    /// <c>toolStyleDefaultResetExpression</c>.</summary>
    public static string ResetExpression(string tool, JsonObject? kept) =>
        Js.Value("resetToolStyle", tool, kept ?? new JsonObject());

    /// <summary>What the store keeps for a reset: the style of the standard's entry, reduced to
    /// the keys a style supports. Null when there is nothing left to store.</summary>
    public static JsonObject? ResetStorage(JsonObject? standardEntry)
    {
        if (standardEntry?["style"] is not JsonObject style) return null;
        var kept = ForStorage(null, style);
        return kept is { Count: > 0 } ? kept : null;
    }

    /// <summary>Reads the viewer's answer: the tool and its style, or null when the tool can't
    /// hold one or the answer is unreadable. Matches <c>parseToolStyleDefault</c>.</summary>
    public static (string tool, JsonObject style)? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject obj
                || obj["tool"] is not JsonValue v || !v.TryGetValue<string>(out var tool) || tool.Length == 0
                || obj["style"] is not JsonObject style)
                return null;
            var info = Tools.Find(tool);
            return info != null && info.Creates ? (tool, style) : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // --- the stored shape -------------------------------------------------------

    /// <summary>The style folded onto a tool's stored entry: every key of the viewer's tool style
    /// that passes validation on its own. The entry keeps what it has. Matches
    /// <c>toolStyleDefaultForStorage</c>.</summary>
    public static JsonObject ForStorage(JsonObject? stored, JsonObject style)
    {
        var next = stored == null ? new JsonObject() : (JsonObject)stored.DeepClone();
        foreach (var (key, node) in style)
        {
            var candidate = new JsonObject { [key] = node?.DeepClone() };
            if (Styles.Validate(candidate.ToJsonString(), out _) == null) next[key] = node?.DeepClone();
        }
        return next;
    }

    /// <summary>The session map a fresh annotation takes this style's keys from: the style over
    /// the session's. Matches <c>toolStyleDefaultForSession</c>.</summary>
    public static JsonObject ForSession(JsonObject? session, JsonObject style) => Styles.Merge(session, style);
}
