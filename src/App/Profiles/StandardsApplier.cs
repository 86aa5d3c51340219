using System.Text.Json.Nodes;

namespace Allelin;

// Writes the installed standard into one seat's settings. Only what is fresh, or
// what the rules say is locked, is changed.
internal static class StandardsApplier
{
    // force: reapply everything, the way an install does.
    public static List<string> Apply(StandardsState state, IStandardsTarget target, bool force)
    {
        var notes = new List<string>();
        JsonObject? std = state.Installed;
        if (std == null) return notes;

        // An enforced seat picks up a new standard whenever it's seen; locked
        // items are reapplied every time.
        string canon = ProfileFile.Canonical(std);
        bool fresh = force || canon != state.Applied;
        bool Due(StandardItem k) => fresh || StandardRules.IsLocked(std, k);

        // Tools and colours.
        JsonObject? tools = StandardRules.Item(std, StandardItem.ToolStyles);
        if (tools is not null)
        {
            int n = 0;
            foreach ((string name, JsonNode? node) in tools)
            {
                if (node is not JsonObject e) continue;
                if (e["style"] is not JsonObject patch) continue;
                if (!fresh && !(e["locked"] is JsonValue lv
                               && lv.TryGetValue<bool>(out bool locked) && locked))
                    continue;
                JsonObject cur = target.ToolStyle(name) ?? new JsonObject();
                foreach ((string key, JsonNode? v) in patch)
                    if (v is null) cur.Remove(key); else cur[key] = v.DeepClone();
                // The profile stores stroke; the settings key is color.
                if (patch["stroke"] is JsonValue sv && sv.TryGetValue<string>(out string? half)
                    && !patch.ContainsKey("color"))
                    cur["color"] = half;
                if (Styles.Validate(cur.ToJsonString(), out _) != null) continue;
                target.SetToolStyle(name, cur);
                n++;
            }
            if (n > 0) notes.Add($"Tool styles: {n}.");
        }

        // Scale.
        if (Due(StandardItem.Scale) && StandardRules.DefaultScale(std) is { } scale)
        {
            target.SetDefaultScale(StandardRules.Formatted(scale, std));
            string? unit = StandardRules.DepthUnit(std);
            if (unit is not null) target.SetDepthUnit(unit);
            notes.Add($"Default scale: {(Markup.Text(scale, "name") is { Length: > 0 } name2 ? name2 : "set")}.");
        }
        else if (Due(StandardItem.MeasureFormats) && StandardRules.Item(std, StandardItem.MeasureFormats) is not null
                 && target.DefaultScale is { } keep)
        {
            // A formats field on its own changes how a scale shows: re-stamp the
            // seat's default. A scale change already did this above.
            target.SetDefaultScale(StandardRules.Formatted(keep, std));
        }

        // Author rule.
        if (Due(StandardItem.Author) && StandardRules.Item(std, StandardItem.Author)?["rule"]
                is JsonValue rv && rv.TryGetValue<string>(out string? rule))
        {
            state.AuthorRule = rule == "initials" ? "initials" : "fullName";
        }

        // Stamps.
        if (Due(StandardItem.Stamps) && StandardRules.Item(std, StandardItem.Stamps)?["items"]
                is JsonArray)
        {
            List<JsonObject> of = StandardRules.Stamps(std);
            target.ToolChest = target.ToolChest
                .Where(e => !ProfileFile.IsStamp(e))
                .Concat(of.Select(x => (JsonObject)x.DeepClone()))
                .ToList();
            notes.Add($"Stamps: {of.Count}.");
        }

        // Tool sets.
        if (Due(StandardItem.ToolSets)
            && StandardRules.Item(std, StandardItem.ToolSets)?["tools"] is JsonArray sets
            && sets.Count > 0)
        {
            List<JsonObject> ts = sets.OfType<JsonObject>().Select(x => (JsonObject)x.DeepClone()).ToList();
            var names = ts.Select(t => Markup.Text(t, "set")).ToHashSet(StringComparer.Ordinal);
            target.ToolChest = target.ToolChest
                .Where(e => !ProfileFile.IsTool(e) || !names.Contains(Markup.Text(e, "set")))
                .Concat(ts)
                .ToList();
            notes.Add($"Tool sets: {names.Count}.");
        }

        state.Applied = canon;
        return notes;
    }
}
