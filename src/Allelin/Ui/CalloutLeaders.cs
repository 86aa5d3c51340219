/*
 * Helpers for the page's callout markups: Parse turns a page message about the selected callout
 * into a CalloutContext, and AddCall and DeleteCall build the script calls that add or remove a
 * leader. CloudCallouts holds the offered scallop intensities, maps a stored intensity to the
 * nearest choice, and tests whether a markup is a callout with a cloud edge, with one overload for
 * JsonObject nodes and one for JsonElement, both applying the same rule.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Allelin;

/// <summary>What the page reports about the selected callout: its markup id and whether it can
/// take or give a leader.</summary>
internal sealed record CalloutContext(string Id, int Leader, int Leaders, bool Locked)
{
    public bool CanAdd => !Locked;
    /// <summary>
    /// Deleting needs more than one leader, so a callout keeps at least one, and a pointed leader
    /// index within range; -1 from Parse means none is under the pointer.
    /// </summary>
    public bool CanDelete => !Locked && Leaders > 1 && Leader >= 0 && Leader < Leaders;
}

/// <summary>Edit a Callout's leaders: add one, or delete the one under the pointer.</summary>
internal static class CalloutLeaders
{
    public const string AddTitle = "Add Leader";
    public const string DeleteTitle = "Delete Leader";
    public const string AddTip = "Add another leader to the selected callout: its tip follows the pointer, click what it points at (Esc cancels)";
    public const string DeleteTip = "Remove the leader under the pointer (a callout keeps at least one)";

    public static CalloutContext? Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("callout", out var c)
            || c.ValueKind != JsonValueKind.Object)
            return null;
        string id = PageMessage.Str(c, "id");
        if (id.Length == 0) return null;
        // A missing or non-numeric "leader" becomes -1, which makes CanDelete false.
        bool pointed = c.TryGetProperty("leader", out var l) && l.ValueKind == JsonValueKind.Number;
        return new(id, pointed ? PageMessage.Int(c, "leader") : -1,
                   PageMessage.Int(c, "leaders"), PageMessage.Bool(c, "locked"));
    }

    /// <summary>
    /// A null id becomes the script literal null; otherwise JSON serialization quotes and escapes
    /// it, so an id of a"b becomes placeLeader("a\"b").
    /// </summary>
    public static string AddCall(string? id) => $"placeLeader({(id == null ? "null" : JsonSerializer.Serialize(id))})";
    public static string DeleteCall(string id, int index) => $"deleteLeader({JsonSerializer.Serialize(id)}, {index})";
}

/// <summary>Cloud callouts: the scallop intensities to choose from, and which markups have a
/// cloud edge.</summary>
internal static class CloudCallouts
{
    public const string Tool = "cloudCallout";
    public const string Title = "Cloud Callout";
    public const string IntensityTitle = "Cloud intensity";
    public const string IntensityTip = "How big the cloud's scallops are (the PDF's cloud intensity; other PDF markup apps' cloud callouts use 2)";
    public static readonly IReadOnlyList<(string Text, double Value)> Intensities =
        new[] { ("0.5", 0.5), ("1", 1), ("1.5", 1.5), ("2", 2) };

    public static int IntensityIndex(double? v)
    {
        // A null value counts as 1; the search starts at index 1 and moves only on a strictly
        // closer entry, so ties keep the earlier one: 1.75 is 0.25 from both 1.5 and 2 and picks
        // 1.5.
        double want = v ?? 1;
        int best = 1;
        for (int i = 0; i < Intensities.Count; i++)
            if (Math.Abs(Intensities[i].Value - want) < Math.Abs(Intensities[best].Value - want))
                best = i;
        return best;
    }

    /// <summary>A markup a cloud-callout intent can resize: a callout with a cloud edge.</summary>
    public static bool Has(System.Text.Json.Nodes.JsonObject? markup)
    {
        // A cloud edge here means geometry.cloud is an array with at least three entries.
        return markup?["type"] is System.Text.Json.Nodes.JsonValue t && t.TryGetValue<string>(out var type) && type == "callout"
            && markup["geometry"] is System.Text.Json.Nodes.JsonObject g
            && g["cloud"] is System.Text.Json.Nodes.JsonArray c && c.Count >= 3;
    }

    public static bool Has(JsonElement markup) =>
        markup.ValueKind == JsonValueKind.Object && PageMessage.Str(markup, "type") == "callout"
        && markup.TryGetProperty("geometry", out var g) && g.ValueKind == JsonValueKind.Object
        && g.TryGetProperty("cloud", out var c) && c.ValueKind == JsonValueKind.Array && c.GetArrayLength() >= 3;
}
