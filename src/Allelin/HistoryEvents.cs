using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One entry in a markup's history.</summary>
internal sealed record HistoryEvent(
    string Kind, DateTimeOffset? At, string By, string From, string To, string Text, string Source, int? Rev);

internal sealed record HistoryAnswer(
    IReadOnlyList<HistoryEvent> Events, bool Synced, string Error, string ModifiedBy);

/// <summary>The viewer's answer about a markup's history, read into events.</summary>
internal static class HistoryEvents
{
    /// <remarks>Answers null where the viewer has no history bridge.</remarks>
    public const string Body = "return window.allelin.history ? await window.allelin.history.events(id) : null;";

    /// <summary>The markups window's shorter answer, then "Show All {n}…".</summary>
    public const int Shown = 8;

    public static JsonObject Args(string id) => new JsonObject { ["id"] = id };

    public static HistoryAnswer? Parse(PageCallResult answer) => answer.Ok ? Parse(answer.Value) : null;

    /// <summary>The page's result, as an object or as a JSON string; anything else, or bad JSON, reads as no answer.</summary>
    public static HistoryAnswer? Parse(JsonElement value)
    {
        JsonNode? node;
        try
        {
            node = value.ValueKind switch
            {
                JsonValueKind.Object => JsonNode.Parse(value.GetRawText()),
                JsonValueKind.String => JsonNode.Parse(value.GetString() ?? ""),
                _ => null,
            };
        }
        catch (JsonException)
        {
            return null;
        }
        return node is JsonObject o ? Parse(o) : null;
    }

    public static HistoryAnswer Parse(JsonObject o)
    {
        List<HistoryEvent> events = [];
        foreach (JsonObject e in (o["events"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            events.Add(new HistoryEvent(
                Markup.Text(e, "kind"),
                HistoryRows.Date(Markup.Text(e, "at")),
                Markup.Text(e, "by"),
                Markup.Text(e, "from"),
                Markup.Text(e, "to"),
                Markup.Text(e, "text"),
                Markup.Text(e, "source"),
                Styles.Number(e["rev"]) is { } rev && double.IsFinite(rev) ? (int)rev : (int?)null));
        }
        return new HistoryAnswer(
            events,
            (o["synced"] as JsonValue) is { } synced && synced.TryGetValue<bool>(out bool b) && b,
            Markup.Text(o, "error"),
            Markup.Text(o, "modifiedBy"));
    }

    /// <summary>Newest first: the order people read a history in.</summary>
    public static List<HistoryEvent> NewestFirst(IEnumerable<HistoryEvent> events) =>
        events.Reverse().ToList();
}
