using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Reviewer replies, stored in the markup's <c>replies</c> array as a flat thread:
/// id, author, created, contents, nothing else.
/// </summary>
internal static class Replies
{
    /// <summary>Shown for a markup with no replies.</summary>
    public const string None = "No replies";

    /// <summary>Ghost text in the reply composer.</summary>
    public const string Placeholder = "Write a reply";

    public static JsonObject New(string author, System.DateTimeOffset now, string text) => new()
    {
        ["id"] = "r_" + System.Guid.NewGuid().ToString("N"),
        ["author"] = author,
        ["created"] = Markup.Iso(now),
        ["contents"] = text.Replace("\r\n", "\n").Trim(),
    };

    /// <summary>DeepClone when the reply already belongs to another node, so one reply
    /// can't end up on two markups.</summary>
    public static void Append(JsonObject markup, JsonObject reply)
    {
        if (markup["replies"] is not JsonArray replies) markup["replies"] = replies = [];
        replies.Add(reply.Parent is null ? reply : reply.DeepClone());
    }

    public static List<string> Lines(JsonObject markup, CultureInfo culture)
    {
        var lines = new List<string>();
        if (markup["replies"] is not JsonArray replies) return lines;
        foreach (var reply in replies.OfType<JsonObject>())
        {
            var created = Markup.Text(reply, "created");
            if (System.DateTimeOffset.TryParse(created, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var d))
            {
                created = MarkupTable.FormatDate(d, culture);
            }
            lines.Add($"{Markup.Text(reply, "author")} · {created}: {Markup.Text(reply, "contents")}");
        }
        return lines;
    }

    public static string Text(JsonObject markup, CultureInfo culture)
    {
        var lines = Lines(markup, culture);
        return lines.Count > 0 ? string.Join("\n", lines) : None;
    }
}
