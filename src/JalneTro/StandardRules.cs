using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Reading and writing the authored options of <see cref="StandardItems"/> and their locks.
/// </summary>
/// <remarks>
/// Locks are one flag per item, kept inside the item.
/// </remarks>
internal static class StandardRules
{
    private static bool Bool(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    private static bool? OptBool(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;

    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static IEnumerable<JsonObject> Objects(JsonNode? n)
        => n is JsonArray a ? a.OfType<JsonObject>() : [];

    /// <summary>An item's authored options; <c>null</c> if not set.</summary>
    public static JsonObject? Item(JsonObject? s, StandardItem k)
        => s?[StandardItems.Key(k)] as JsonObject;

    /// <summary>The whole-item lock for <paramref name="k"/>.</summary>
    public static bool IsLocked(JsonObject? s, StandardItem k)
        => Bool(Item(s, k)?["locked"]);

    /// <summary>The stored entry for one tool.</summary>
    public static JsonObject? ToolEntry(JsonObject? s, string tool)
        => Item(s, StandardItem.ToolStyles)?[tool] as JsonObject;

    /// <summary>Every tool the standard styles, in toolbar order.</summary>
    public static List<string> StyledTools(JsonObject? s)
    {
        int Order(string t)
        {
            var index = Tools.All.ToList().FindIndex(x => x.Name == t);
            return index >= 0 ? index : int.MaxValue;
        }
        List<string> tools = Item(s, StandardItem.ToolStyles) is not { } ts
            ? []
            : [.. ts.Select(p => p.Key)];
        return [.. tools.OrderBy(Order).ThenBy(t => t, StringComparer.Ordinal)];
    }

    /// <summary>The style keys a tool has locked, by name — <c>stroke</c> also covers
    /// <c>color</c>.</summary>
    public static SortedSet<string> LockedKeys(JsonObject? s, string tool)
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        if (ToolEntry(s, tool) is not { } entry || !Bool(entry["locked"]) || entry["style"] is not JsonObject style)
            return keys;
        foreach (var (k, _) in style)
            keys.Add(k);
        if (keys.Contains("stroke"))
            keys.Add("color");
        return keys;
    }

    /// <summary>The style keys locked for any of <paramref name="types"/>.</summary>
    public static SortedSet<string> LockedKeys(JsonObject? s, IEnumerable<string> types)
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var t in types.Distinct())
            keys.UnionWith(LockedKeys(s, t));
        return keys;
    }

    /// <summary>A style with the tool's locked style laid over it; when
    /// <paramref name="storing"/>, keys left as <c>null</c> are dropped.</summary>
    public static JsonObject Enforce(JsonObject? s, string tool, JsonObject style, bool storing)
    {
        var o = (JsonObject)style.DeepClone();
        if (ToolEntry(s, tool) is { } entry && Bool(entry["locked"]) && entry["style"] is JsonObject locked)
        {
            foreach (var (k, v) in locked)
                o[k] = v?.DeepClone();
            if (locked.ContainsKey("stroke") && !locked.ContainsKey("color") && locked["stroke"] is { } stroke)
                o["color"] = stroke.DeepClone();
        }
        if (storing)
            foreach (var k in o.Where(p => p.Value is null).Select(p => p.Key).ToList())
                o.Remove(k);
        return o;
    }

    /// <summary>A style patch for objects of <paramref name="types"/> with their locked keys
    /// dropped.</summary>
    public static JsonObject Filter(JsonObject? s, JsonObject patch, IEnumerable<string> types)
    {
        var locked = LockedKeys(s, types);
        var kept = new JsonObject();
        foreach (var (k, v) in patch)
            if (!locked.Contains(k))
                kept[k] = v?.DeepClone();
        return kept;
    }

    /// <summary>The panel controls an item's options lock; names of <see cref="LockedOptions"/>.</summary>
    private static readonly Dictionary<string, string> OptionByKey = new(StringComparer.Ordinal)
    {
        ["stroke"] = "colour",
        ["color"] = "colour",
        ["fill"] = "fill",
        ["width"] = "width",
        ["border"] = "border",
        ["opacity"] = "opacity",
        ["lineStart"] = "ends",
        ["lineEnd"] = "ends",
        ["cloud"] = "cloud",
        ["font"] = "font",
        ["fontSize"] = "size",
        ["bold"] = "emphasis",
        ["italic"] = "emphasis",
        ["underline"] = "emphasis",
        ["strike"] = "emphasis",
        ["align"] = "align",
    };

    /// <summary>The controls a tool's stored lock reaches.</summary>
    public static SortedSet<string> LockedOptions(JsonObject? s, IEnumerable<string> types)
        => new(LockedKeys(s, types).Where(OptionByKey.ContainsKey).Select(k => OptionByKey[k]),
            StringComparer.Ordinal);

    /// <summary>The standard's own hot colours — <c>null</c> if it has none, so the panel
    /// supplies its set.</summary>
    public static IReadOnlyList<(string Name, string Hex)>? HotColours(JsonObject? s)
    {
        var list = Objects(Item(s, StandardItem.HotColours)?["colours"])
            .Select(c => (hex: Str(c["hex"]) is { Length: > 0 } hx && Theme.Rgb(hx) is { } rgb
                ? $"#{rgb.R:X2}{rgb.G:X2}{rgb.B:X2}" : null,
                name: Str(c["name"])))
            .Where(c => c.hex is not null)
            .Select(c => (name: c.name is { Length: > 0 } n ? n : c.hex!, hex: c.hex!))
            .ToList();
        return list.Count == 0 ? null : list;
    }

    /// <summary>An item's values, in order, and whether anything else is allowed; <c>null</c>
    /// if it has none.</summary>
    public static (List<string> Values, bool FreeText)? List(JsonObject? s, StandardItem k)
    {
        if (Item(s, k) is not { } o || o["values"] is not JsonArray arr)
            return null;
        var values = arr.Select(Str).Where(v => !string.IsNullOrEmpty(v)).Select(v => v!).ToList();
        return values.Count == 0 ? null : (values, OptBool(o["freeText"]) ?? true);
    }

    /// <summary>The status list to use, starting with "None": the standard's values, followed
    /// by the built-in set and what the user has added when it allows others; <c>null</c> when
    /// the standard has no status list.</summary>
    public static List<string>? StatusValues(JsonObject? s, IEnumerable<string> custom)
    {
        if (List(s, StandardItem.Statuses) is not ({ } values, var freeText))
            return null;
        var list = new List<string> { "None" };
        list.AddRange(values.Where(v => v != "None").Distinct());
        if (freeText)
            foreach (var v in ProfileFile.StandardStatuses.Concat(custom))
                if (v.Length > 0 && !list.Contains(v))
                    list.Add(v);
        return list;
    }

    /// <summary>The standard's subject list, empty if it has none — where the menu hides it.</summary>
    public static List<string> SubjectValues(JsonObject? s)
        => List(s, StandardItem.Subjects) is ({ } values, _) ? values : [];

    /// <summary>True when the standard accepts a subject: it allows others, the value is
    /// empty, or it is on the list.</summary>
    public static bool SubjectAllowed(JsonObject? s, string value)
    {
        if (List(s, StandardItem.Subjects) is not ({ } values, var freeText) || freeText)
            return true;
        var v = (value ?? "").Trim();
        return v.Length == 0 || values.Any(x => string.Equals(x, v, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The scale that opens a document: the standard's, else none.</summary>
    public static JsonObject? DefaultScale(JsonObject? s)
        => Item(s, StandardItem.Scale)?["scale"] as JsonObject;

    /// <summary>The depth unit a standard's volume takes — its scale's, else none.</summary>
    public static string? DepthUnit(JsonObject? s)
        => Str(Item(s, StandardItem.Scale)?["volumeDepthUnit"]);

    /// <summary>A scale as the annotations panel shows and types it; with no standard in force
    /// the scale itself.</summary>
    public static JsonObject Formatted(JsonObject scale, JsonObject? s)
    {
        var o = (JsonObject)scale.DeepClone();
        if (Item(s, StandardItem.MeasureFormats) is not { } mf
            || mf[MeasureFormats.IsImperial(scale) ? "imperial" : "metric"] is not JsonObject f)
            return o;
        if (Str(f["display"]) is { } d)
            o["display"] = d;
        if (Styles.Number(f["precision"]) is { } p)
            o["precision"] = p;
        return o;
    }

    /// <summary>The author rule the document is stamped under: the standard's when it has one
    /// and has locked it, else the document's own saved choice (defaulting to full name when
    /// that is absent too).</summary>
    public static string AuthorRule(JsonObject? s, string? stored)
    {
        var rule = Str(Item(s, StandardItem.Author)?["rule"]);
        return IsLocked(s, StandardItem.Author) && rule is not null ? Normal(rule) : Normal(stored ?? rule ?? "fullName");
    }

    private static string Normal(string rule) => rule is "initials" ? "initials" : "fullName";

    /// <summary>Up to three initials of a name: the first letter or digit of each word
    /// separated by spaces, hyphens or tabs, upper-cased; empty when there is none.</summary>
    public static string Initials(string name)
    {
        var chars = new System.Text.StringBuilder();
        foreach (var token in name.Split([' ', '-', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var first = token.FirstOrDefault(char.IsLetterOrDigit);
            if (first != default)
                chars.Append(char.ToUpper(first, System.Globalization.CultureInfo.InvariantCulture));
            if (chars.Length == 3) break;
        }
        return chars.ToString();
    }

    /// <summary>The author text to stamp under <paramref name="rule"/>.</summary>
    public static string Author(string name, string rule) => rule is "initials" ? Initials(name) : name;

    /// <summary>The standard's header arrangements; empty if it has none.</summary>
    public static List<JsonObject> HeaderPresets(JsonObject? s)
        => Objects(Item(s, StandardItem.Headers)?["presets"]).Where(p => p["spec"] is JsonObject).ToList();

    /// <summary>The standard's legend templates; empty if it has none.</summary>
    public static List<JsonObject> LegendTemplates(JsonObject? s)
        => Objects(Item(s, StandardItem.Legends)?["templates"]).ToList();

    /// <summary>The stamp presets of the standard.</summary>
    public static List<JsonObject> Stamps(JsonObject? s)
        => Objects(Item(s, StandardItem.Stamps)?["items"]).ToList();

    /// <summary>A standards document as an editor receives it: with the profile's own tool sets
    /// when it omits them, and past <b>Apply</b> (<paramref name="profile"/> null) as given.</summary>
    public static JsonObject Prepare(JsonObject std, JsonObject? profile)
    {
        var d = (JsonObject)std.DeepClone();
        if (d["toolSets"] is JsonObject ts && !ts.ContainsKey("tools") && profile is not null)
            ts["tools"] = new JsonArray([.. ProfileFile.Tools(profile)]);
        return d;
    }

    /// <summary>What is written wherever a standard is exported: <c>null</c> — no file — when
    /// nothing is authored, and never carrying the tool sets' tool list.</summary>
    public static JsonObject? ForExport(JsonObject? s)
    {
        if (s is not { Count: > 0 })
            return null;
        var e = (JsonObject)s.DeepClone();
        if (e["toolSets"] is JsonObject ts)
            ts.Remove("tools");
        return e;
    }

    /// <summary>The payload a standard is applied to a page with: the authored sections
    /// plus the document's own author rule.</summary>
    public static JsonObject PagePayload(JsonObject? s, string name, string authorRule)
    {
        var d = new JsonObject { ["author"] = new JsonObject { ["rule"] = authorRule } };
        if (s is null) return d;
        d["name"] = name ?? "";
        foreach (var k in new[] {
            StandardItem.ToolStyles, StandardItem.MeasureFormats,
            StandardItem.Subjects, StandardItem.Statuses,
        })
            if (s[StandardItems.Key(k)] is { } n)
                d[StandardItems.Key(k)] = n.DeepClone();
        return d;
    }

    /// <summary>What a profile's standards field will change, in the words of the prompt.</summary>
    public static string ImportDetail(JsonObject profile)
    {
        if (profile["standards"] is not JsonObject s)
            return "none";
        if (s.Count == 0)
            return "removes the standards installed here";
        var sections = StandardItems.All.Where(k => s.ContainsKey(StandardItems.Key(k))).ToList();
        var locked = sections.Count(k => IsLocked(s, k))
            + (Item(s, StandardItem.ToolStyles) is { } ts
                ? ts.Count(p => p.Value is JsonObject o && Bool(o["locked"])) : 0);
        return string.Join(", ", sections.Take(4).Select(k => StandardItems.Title(k).ToLowerInvariant()))
            + (sections.Count > 4 ? " …" : "")
            + (locked > 0 ? $" ({locked} locked)" : "");
    }

    /// <summary>How many options are locked — by item and by tool — for the button's count.</summary>
    public static int LockedCount(JsonObject? s)
        => s is null ? 0
            : StandardItems.All.Count(k => k != StandardItem.ToolStyles && IsLocked(s, k))
                + (Item(s, StandardItem.ToolStyles) is { } ts
                    ? ts.Count(p => p.Value is JsonObject o && Bool(o["locked"])) : 0);

    /// <summary>A copy with <paramref name="k"/> set, keeping its lock — or removed.</summary>
    public static JsonObject WithItem(JsonObject? s, StandardItem k, JsonObject? value, bool? locked = null)
    {
        var o = (JsonObject?)s?.DeepClone() ?? new JsonObject();
        var key = StandardItems.Key(k);
        if (value is null)
        {
            o.Remove(key);
            return o;
        }
        var v = (JsonObject)value.DeepClone();
        if (k != StandardItem.ToolStyles)
            v["locked"] = locked ?? IsLocked(s, k);
        o[key] = v;
        return o;
    }

    /// <summary>A copy with an item's whole lock set.</summary>
    public static JsonObject WithLock(JsonObject? s, StandardItem k, bool locked)
    {
        var o = (JsonObject?)s?.DeepClone() ?? new JsonObject();
        var key = StandardItems.Key(k);
        if (k == StandardItem.ToolStyles)
        {
            if (o[key] is JsonObject map)
                foreach (var (_, v) in map)
                    if (v is JsonObject t)
                        t["locked"] = locked;
            return o;
        }
        if (o[key] is JsonObject existing)
            existing["locked"] = locked;
        else if (k == StandardItem.ToolSets)
            o[key] = new JsonObject { ["locked"] = locked };
        return o;
    }

    /// <summary>A copy with one tool's style stored, kept, or removed.</summary>
    public static JsonObject WithToolStyle(JsonObject? s, string tool, JsonObject? style, bool locked)
    {
        var o = (JsonObject?)s?.DeepClone() ?? new JsonObject();
        var map = o["toolStyles"] as JsonObject ?? new JsonObject();
        if (style is null)
            map.Remove(tool);
        else
            map[tool] = new JsonObject { ["style"] = style.DeepClone(), ["locked"] = locked };
        if (map.Count == 0)
            o.Remove("toolStyles");
        else
            o["toolStyles"] = map;
        return o;
    }

    /// <summary>A values list for the form: distinct, trimmed, in order, plus its freeText flag.</summary>
    public static JsonObject ListItem(string text, bool freeText) => new()
    {
        ["values"] = new JsonArray([.. text.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().Select(l => (JsonNode?)l)]),
        ["freeText"] = freeText,
    };

    /// <summary>What a standards document takes from the settings it is captured from: the
    /// captured options laid over the base, each lock carried over as it stood in the base.</summary>
    public static JsonObject Capture(JsonObject? baseStd, StandardsCaptureInput i)
    {
        var o = (JsonObject?)baseStd?.DeepClone() ?? new JsonObject();
        void Put(StandardItem k, JsonObject v)
        {
            v["locked"] = IsLocked(baseStd, k);
            o[StandardItems.Key(k)] = v;
        }

        var toolStyles = new JsonObject();
        foreach (var (t, st) in i.ToolDefaults.OrderBy(p => p.Key, StringComparer.Ordinal))
            if (st.Count > 0)
                toolStyles[t] = new JsonObject
                {
                    ["style"] = st.DeepClone(),
                    ["locked"] = Bool(ToolEntry(baseStd, t)?["locked"]),
                };
        if (toolStyles.Count > 0)
            o["toolStyles"] = toolStyles;
        Put(StandardItem.HotColours, new JsonObject
        {
            ["colours"] = new JsonArray([.. i.HotColours.Select(c => (JsonNode?)new JsonObject
                { ["name"] = c.Name, ["hex"] = c.Hex })]),
        });
        var subjects = i.Subjects.Where(x => x.Length > 0).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        if (subjects.Count > 0)
            Put(StandardItem.Subjects, ListItem(string.Join("\n", subjects), List(baseStd, StandardItem.Subjects)?.FreeText ?? true));
        Put(StandardItem.Statuses, ListItem(string.Join("\n", i.Statuses), List(baseStd, StandardItem.Statuses)?.FreeText ?? true));
        if (i.DefaultScale is { } sc)
        {
            Put(StandardItem.Scale, new JsonObject
                { ["scale"] = sc.DeepClone(), ["volumeDepthUnit"] = i.DepthUnit });
            var mf = (JsonObject?)Item(baseStd, StandardItem.MeasureFormats)?.DeepClone() ?? new JsonObject();
            var imperial = MeasureFormats.IsImperial(sc);
            mf[imperial ? "imperial" : "metric"] = new JsonObject
            {
                ["display"] = Str(sc["display"]) ?? (imperial ? "ftin" : "mm"),
                ["precision"] = Styles.Number(sc["precision"]) ?? (imperial ? 16 : 0),
            };
            mf.Remove("locked");
            Put(StandardItem.MeasureFormats, mf);
        }
        Put(StandardItem.Author, new JsonObject { ["rule"] = Normal(i.AuthorRule) });
        if (i.LastHeaderSpec is { Count: > 0 } hs)
        {
            var presets = HeaderPresets(baseStd).Where(p => Str(p["name"]) != "Last used")
                .Select(p => (JsonNode?)p.DeepClone()).ToList();
            presets.Add(new JsonObject { ["name"] = "Last used", ["spec"] = hs.DeepClone() });
            Put(StandardItem.Headers, new JsonObject { ["presets"] = new JsonArray([.. presets]) });
        }
        if (i.Stamps.Count > 0)
            Put(StandardItem.Stamps, new JsonObject
            {
                ["items"] = new JsonArray([.. i.Stamps.Select(x => (JsonNode?)x.DeepClone())]),
            });
        if (i.LastLegend is { Count: > 0 } ll)
        {
            var templates = LegendTemplates(baseStd).Where(p => Str(p["name"]) != "Last used")
                .Select(p => (JsonNode?)p.DeepClone()).ToList();
            var saved = (JsonObject)ll.DeepClone();
            saved["name"] = "Last used";
            templates.Add(saved);
            Put(StandardItem.Legends, new JsonObject { ["templates"] = new JsonArray([.. templates]) });
        }
        Put(StandardItem.ToolSets, new JsonObject());
        return o;
    }

    /// <summary>The plan for bringing a document into line with a standard: the merged custom
    /// columns when any are added, the scale for pages that have none, and a plain-sentence
    /// description of the change.</summary>
    public static StandardsDocumentPlan DocumentPlan(
        JsonObject? s,
        IReadOnlyList<JsonObject> documentColumns,
        IEnumerable<JsonObject> profileColumns,
        IReadOnlyList<int> unscaledPages)
    {
        var changes = new List<string>();
        var merged = ProfileFile.MergedColumns(documentColumns, profileColumns);
        var added = merged.Count - documentColumns.Count;
        if (added > 0)
            changes.Add($"{ProfileText.Count(added, "custom column")} added");
        JsonObject? scale = null;
        var retarget = new List<int>();
        if (DefaultScale(s) is { } sc)
        {
            scale = Formatted(sc, s);
            retarget.AddRange(unscaledPages);
            if (retarget.Count > 0)
                changes.Add($"{ProfileText.Count(retarget.Count, "sheet")} without a scale set to "
                    + (Str(sc["name"]) is { Length: > 0 } n ? n : "the default scale"));
        }
        var description = changes.Count == 0
            ? "The document already follows the standard."
            : string.Join("; ", changes) + ".";
        return new StandardsDocumentPlan(added > 0 ? merged : null, added, retarget.Count > 0 ? scale : null,
            retarget, description);
    }

    private static string Num(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Plain words for a stored tool style, joined by " · "; the program's defaults
    /// when it sets nothing.</summary>
    public static string StyleSummary(JsonObject st)
    {
        var v = new List<string>();
        if (Str(st["stroke"]) is { } stroke)
            v.Add(Theme.BuiltInHot.FirstOrDefault(h => string.Equals(h.Hex, stroke, StringComparison.OrdinalIgnoreCase)).Name
                ?? stroke.ToUpperInvariant());
        if (st.ContainsKey("fill") && st["fill"] is null)
            v.Add("no fill");
        else if (Str(st["fill"]) is { } fill)
            v.Add("fill " + fill.ToUpperInvariant());
        if (Hatches.Summary(st) is { } pattern)
            v.Add(pattern);
        if (Styles.Number(st["width"]) is { } w)
            v.Add(Num(w) + " pt");
        if (Styles.Number(st["opacity"]) is { } o && o < 1)
            v.Add(Math.Round(o * 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        if (Str(st["lineStart"]) is { } a && a != "none")
            v.Add("start " + a);
        if (Str(st["lineEnd"]) is { } b && b != "none")
            v.Add("end " + b);
        if (Bool(st["cloud"]))
            v.Add("cloud");
        if (Str(st["font"]) is { } font)
            v.Add(font);
        if (Styles.Number(st["fontSize"]) is { } size)
            v.Add(Num(size) + " pt text");
        if (Bool(st["bold"]))
            v.Add("bold");
        if (Bool(st["italic"]))
            v.Add("italic");
        if (Bool(st["underline"]))
            v.Add("underlined");
        if (Bool(st["strike"]))
            v.Add("struck through");
        if (Str(st["align"]) is { } align && align != "left")
            v.Add(align);
        return v.Count > 0 ? string.Join(" · ", v) : "JalneTro's defaults";
    }

    private static string Count(int c, string w) => ProfileText.Count(c, w);

    private static string? FormatText(JsonNode? x)
    {
        if (x is not JsonObject o || Str(o["display"]) is not { } d)
            return null;
        var p = (int)(Styles.Number(o["precision"]) ?? 0);
        var word = MeasureFormats.Displays.FirstOrDefault(m => m.Id == d).Label ?? d;
        return word + (d == "ftin" ? $" to 1/{p}\""
            : p <= 0 ? "" : $" to {p} decimal{(p == 1 ? "" : "s")}");
    }

    /// <summary>What an item the standard carries amounts to, for its table.</summary>
    public static string Summary(StandardItem k, JsonObject? s)
    {
        if (Item(s, k) is not { } o)
            return k == StandardItem.ToolSets ? "Not locked" : "—";
        switch (k)
        {
            case StandardItem.ToolStyles:
                return Count(o.Count, "tool");
            case StandardItem.HotColours:
            {
                var names = Objects(o["colours"]).Select(x => Str(x["name"]) ?? Str(x["hex"]))
                    .Where(x => x is not null).Select(x => x!).ToList();
                return names.Count > 0 ? string.Join(", ", names) : "JalneTro's colours";
            }
            case StandardItem.Subjects or StandardItem.Statuses:
            {
                if (List(s, k) is not ({ } values, var freeText))
                    return "—";
                return string.Join(", ", values.Take(5)) + (values.Count > 5 ? $" … ({values.Count})" : "")
                    + (freeText ? " · others allowed" : " · only these");
            }
            case StandardItem.Scale:
                return string.Join(" · ", new[] { Str((o["scale"] as JsonObject)?["name"]),
                    Str(o["volumeDepthUnit"]) is { } du ? "depth in " + du : null }.Where(x => x is not null));
            case StandardItem.MeasureFormats:
                return string.Join(" · ", new[] { FormatText(o["imperial"]), FormatText(o["metric"]) }
                    .Where(x => x is not null));
            case StandardItem.Author:
                return Str(o["rule"]) == "initials" ? "Initials" : "Full name";
            case StandardItem.Headers:
            {
                var names = string.Join(", ", Objects(o["presets"]).Select(p => Str(p["name"])).Where(n => n is not null));
                return names.Length > 0 ? names : "No presets";
            }
            case StandardItem.Stamps:
            {
                var list = Objects(o["items"]).ToList();
                return list.Count > 0
                    ? Count(list.Count, "stamp") + ": " + string.Join(", ",
                        list.Take(3).Select(x => Str(x["name"])).Where(n => n is not null))
                    : "None";
            }
            case StandardItem.Legends:
            {
                var names = string.Join(", ", Objects(o["templates"]).Select(p => Str(p["name"])).Where(n => n is not null));
                return names.Length > 0 ? names : "No templates";
            }
            default: // ToolSets
                return Bool(o["locked"]) ? "The profile's tool sets, put back at each launch"
                    : "The profile's tool sets";
        }
    }
}
