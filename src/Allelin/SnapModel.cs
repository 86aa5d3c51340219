using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Snap band's behaviour: one master toggle and one toggle per snap
/// source.  It owns everything about them that callers must agree on: the names,
/// the defaults, the menu rows, the persisted shape and the script call
/// <c>setSnap({ on, linework, text, images, markups, guides, spacing })</c>.
/// The menu items are data (<see cref="Items"/>), so every menu is built from the
/// same rows.
/// </summary>
internal static class SnapModel {
    public const string MasterTitle = "Snap";
    public const string SubmenuTitle = "Snap To";
    public const string FreeHint = "Hold Ctrl to Draw Free";
    public const string MasterKeys = "Ctrl+Alt+N";
    public const string BandTooltip = "Snap (Ctrl+Alt+N): what drawing snaps to; hold Ctrl to draw free";
    public const string ProTip = "Buy Allelin PDF to use this";
    public const string AccessibleName = "Snap";

    /// <summary>The band tooltip plus one line per source ("Linework: the
    /// drawing's lines: endpoints ..."), each source's tip with its first letter
    /// lowered.</summary>
    public static string BandSourcesTooltip =>
        BandTooltip + string.Concat(Sources.Select(s => $"\n{s.Title}: {char.ToLowerInvariant(s.Tip[0])}{s.Tip[1..]}"));

    /// <summary>Resolves a saved set: returns every defined source in fixed order,
    /// taking the saved value where there is one; keys the sources don't define are
    /// dropped and an unset source defaults on.</summary>
    public static IReadOnlyDictionary<string, bool> Normalize(IEnumerable<KeyValuePair<string, bool>>? saved)
    {
        var have = new Dictionary<string, bool>(StringComparer.Ordinal);
        if (saved is not null)
        {
            foreach (var kv in saved)
            {
                have[kv.Key] = kv.Value;
            }
        }

        return Sources.ToDictionary(s => s.Key, s => !have.TryGetValue(s.Key, out var v) || v, StringComparer.Ordinal);
    }

    /// <summary>The same sources with one key flipped; an unknown key changes
    /// nothing.</summary>
    public static IReadOnlyDictionary<string, bool> Toggled(IReadOnlyDictionary<string, bool> sources, string key)
    {
        var next = Normalize(sources).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        if (next.TryGetValue(key, out var v))
        {
            next[key] = !v;
        }

        return next;
    }

    /// <summary>The mode object for these flags: "on" first, then every source in
    /// canonical order, nothing else.</summary>
    public static JsonObject Mode(bool on, IReadOnlyDictionary<string, bool> sources)
    {
        var all = Normalize(sources);
        var mode = new JsonObject { ["on"] = on };
        foreach (var source in Sources)
        {
            mode[source.Key] = all[source.Key];
        }

        return mode;
    }

    /// <summary>The <c>setSnap</c> call for these flags, without the
    /// <c>window.allelin.</c> prefix and without a trailing expression.</summary>
    public static string Call(bool on, IReadOnlyDictionary<string, bool> sources)
    {
        return "setSnap(" + Mode(on, sources).ToJsonString() + ")";
    }

    /// <summary>The full script the web view runs: the call above behind the
    /// <c>window.allelin.</c> prefix, followed by "<c>; 0</c>".</summary>
    public static string Script(bool on, IReadOnlyDictionary<string, bool> sources)
    {
        return "window.allelin." + Call(on, sources) + "; 0";
    }

    /// <summary>The Snap menu, as data: optionally the master toggle with its keys
    /// and a separator, then one toggle row per source with the source's tip, then
    /// a separator and the free-drawing hint row.</summary>
    public static IReadOnlyList<SnapItem> Items(bool master, bool on, IReadOnlyDictionary<string, bool> sources, bool pro)
    {
        var all = Normalize(sources);
        var items = new List<SnapItem>();
        if (master)
        {
            items.Add(new SnapItem(SnapItemKind.Master, "", MasterTitle, MasterKeys, on, pro, pro ? "" : ProTip));
            items.Add(SnapItem.Separator);
        }

        foreach (var source in Sources)
        {
            items.Add(new SnapItem(SnapItemKind.Source, source.Key, source.Title, "", all[source.Key], pro && on, pro ? source.Tip : ProTip));
        }

        items.Add(SnapItem.Separator);
        items.Add(new SnapItem(SnapItemKind.Hint, "", FreeHint, "", false, false, ""));
        return items;
    }

    /// <summary>A short summary of the state: "off", "on" or "on, not " followed by
    /// the titles of the sources that are turned off.</summary>
    public static string Value(bool on, IReadOnlyDictionary<string, bool> sources)
    {
        if (!on)
        {
            return "off";
        }

        var all = Normalize(sources);
        var excluded = Sources.Where(s => !all[s.Key]).Select(s => s.Title).ToList();
        return excluded.Count == 0 ? "on" : "on, not " + string.Join(", ", excluded);
    }

    /// <summary>The band's visibility: shown only with Pro.</summary>
    public static bool BandVisible(bool pro)
    {
        return pro;
    }

    /// <summary>The sources set read from the config node: members that are not
    /// flags are ignored, and a missing node or member takes the default.</summary>
    public static IReadOnlyDictionary<string, bool>? FromJson(JsonNode? node)
    {
        var obj = node as JsonObject;
        return Normalize(obj?.Where(p => p.Value is JsonValue v && v.TryGetValue(out bool _))
            .Select(p => KeyValuePair.Create(p.Key, p.Value!.GetValue<bool>())));
    }

    /// <summary>The config node a sources set persists under: every source, fixed
    /// order, nothing else — no master flag.</summary>
    public static JsonObject ToJson(IReadOnlyDictionary<string, bool> sources)
    {
        var all = Normalize(sources);
        var node = new JsonObject();
        foreach (var source in Sources)
        {
            node[source.Key] = all[source.Key];
        }

        return node;
    }

    public static readonly IReadOnlyList<SnapSource> Sources = new SnapSource[]
    {
        new("linework", "Linework", "The drawing's lines: endpoints, midpoints, intersections and points on a line"),
        new("text", "Text", "Words on the sheet: the corners and baseline of each run of text and of each note block"),
        new("images", "Images", "Pictures placed on the sheet: their corners and edges"),
        new("markups", "Markups", "Other markups: their endpoints, corners, midpoints and centres"),
        new("guides", "Guides", "Line up with another markup's edge or centre (a dashed guide shows it)"),
        new("spacing", "Spacing", "Space evenly: the same gap as between the next two markups, or midway between two (the gaps and their distance show)"),
    };
}

/// <summary>One row of the snap menu: its kind, source key, title, shortcut
/// keys, checked and enabled state, and tooltip.</summary>
internal sealed record SnapItem(
    SnapItemKind Kind,
    string Key,
    string Title,
    string Keys,
    bool Checked,
    bool Enabled,
    string Tip)
{
    public static readonly SnapItem Separator = new(SnapItemKind.Separator, "", "", "", false, false, "");
}
