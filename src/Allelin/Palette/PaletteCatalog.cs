using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The palette's catalogue: the rows for menu items, tools, presets, stamps,
/// sheets, markups and settings.</summary>
internal static class PaletteCatalog {
    /// <summary>A title stripped of its accelerator markers — a single ampersand or
    /// underscore goes, a doubled one stands for one literal character — and trimmed.</summary>
    public static string Clean(string text) {
        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            if (c is '&' or '_') {
                // A doubled marker is one literal mark; a lone one is the accelerator,
                // and goes.
                if (i + 1 < text.Length && text[i + 1] == c) {
                    sb.Append(c);
                    i++;
                }
            } else {
                sb.Append(c);
            }
        }
        return sb.ToString().Trim();
    }

    // ——— Menu —————————————————————

    /// <summary>Menu items into the catalogue: one row per identity (the mark-search-results
    /// command always under one shared id), the path above the parent as the cue, and the
    /// path, former titles, other names and spoken keys as keywords.</summary>
    public static List<PaletteEntry> Menu(IEnumerable<PaletteMenuItem> items) {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var entries = new List<PaletteEntry>();
        foreach (var (path, title, keys, enabled, isChecked, identity, run) in items) {
            string label = Clean(title);
            if (label.Length == 0) continue;
            bool markSearch = Redaction.IsMarkSearchTitle(label);
            string id = markSearch ? "menu:redact-mark-search" : "menu:" + identity;
            if (!seen.Add(id)) continue;
            var raw = path.Select(Clean).Where(p => p.Length > 0).ToList();
            string own = raw.Count > 1 ? raw[^1] : "";
            string cue = string.Join(" ▸ ", raw[..^(own.Length > 0 ? 1 : 0)]);
            // The found-in line names the parent menu beside the item.
            string foundIn = own.Length > 0 ? own + " ▸ " + label : label;
            IReadOnlyList<string> olds = MenuLayout.OldTitlesOf(foundIn);
            var keywords = $"{cue}{(own.Length > 0 ? $" {own} {label}" : "")}" + (olds.Count > 0
                ? " " + string.Join(" ", olds)
                : "") + (raw.Count > 0 ? " " + KeyCatalog.Shared.AkaOf(raw[0], label) : "") + (markSearch ? " Mark Search Results for Redaction" : "") + $" {(keys.Length > 0 ? KeyText.Spoken(keys) : "")}";
            entries.Add(new(id, PaletteKind.Menu, foundIn, cue) {
                Keys = keys, Enabled = enabled, Checked = isChecked,
                Keywords = keywords, Glyph = PaletteGlyphs.ForMenu(path.Count > 0 ? path[0] : ""), Run = run });
        }
        return entries;
    }

    // ——— Tools ——————————————
    // Measuring tools are filed under Tools ▸ Measure, every other tool under Tools.

    /// <summary>One row per listed tool: enabled as given, checked while it is the
    /// current one, its key spoken among the keywords.</summary>
    public static List<PaletteEntry> Tools(string currentTool, Func<ToolInfo, bool> enabled, Func<ToolInfo, Action> choose)
        => [.. Allelin.Tools.Listed.Select(t => new PaletteEntry("tool:" + t.Name, PaletteKind.Tool, t.Title,
            t.Group == ToolGroup.Measure ? "Tools ▸ Measure" : "Tools") {
            Keys = t.Key, Enabled = enabled(t), Checked = t.Name == currentTool,
            Keywords = "tool " + (t.Key.Length > 0 ? KeyText.Spoken(t.Key) : ""),
            Glyph = "tool:" + t.Name, Run = choose(t) })];

    // ——— Presets ————

    /// <summary>One row per stored tool chest preset in its order; stamps are left to
    /// <see cref="StampEntries"/>.</summary>
    public static List<PaletteEntry> Presets(IReadOnlyList<string> stored, bool pro, Func<ToolPreset, Action> use)
        => [.. ToolChest.Entries(stored).Where(e => e.Item2.ToolName != "stamp")
            .Select(e => new PaletteEntry(
                "preset:" + (e.Item2.Set.Length > 0 ? e.Item2.Set + "/" : "") + e.Item2.Name,
                PaletteKind.Tool, e.Item2.Name,
                "Tool Chest" + (e.Item2.Set.Length > 0 ? " ▸ " + e.Item2.Set : "")) {
                Enabled = pro, Keywords = $"tool chest preset {e.Item2.ToolName}", Glyph = "swatch",
                Stroke = e.Item2.SwatchStroke, Fill = e.Item2.SwatchFill, Run = use(e.Item2) })];

    /// <summary>The project's shared tools: no rows while the project tools aren't shown,
    /// stamps left to <see cref="StampEntries"/>.</summary>
    public static List<PaletteEntry> ProjectToolEntries(ProjectToolsState state, bool pro, Func<ToolPreset, Action> use) {
        if (!state.Shown) return [];
        return [.. state.Tools.Where(p => p.ToolName != "stamp")
            .Select(p => new PaletteEntry(
                "project:" + (p.Set.Length > 0 ? p.Set + "/" : "") + p.Name, PaletteKind.Tool, p.Name,
                "Tool Chest" + " ▸ " + "Project Tools" + (p.Set.Length > 0 ? " ▸ " + p.Set : "")) {
                Enabled = pro, Keywords = $"tool chest project shared {p.ToolName}", Glyph = "swatch",
                Stroke = p.SwatchStroke, Fill = p.SwatchFill, Run = use(p) })];
    }

    /// <summary>The ready-made stamps first, then the stored custom ones under My Stamps.</summary>
    public static List<PaletteEntry> StampEntries(IReadOnlyList<ToolPreset> library, IReadOnlyList<string> stored, bool pro, Func<ToolPreset, Action> use)
        => [.. library.Select(p => (preset: p, custom: false)).Concat(Stamps.Custom(stored).Select(e => (preset: e.Item2, custom: true)))
            .Select(x => new PaletteEntry("stamp:" + x.preset.Name, PaletteKind.Stamp, x.preset.Name,
                x.custom ? "Tools" + " ▸ " + "Stamps" + " ▸ " + "My Stamps" : "Tools" + " ▸ " + "Stamps") {
                Enabled = pro, Keywords = "stamp", Glyph = "swatch",
                Stroke = x.preset.SwatchStroke, Fill = x.preset.SwatchFill, Run = use(x.preset) })];

    // ——— Sheets & markups ——

    /// <summary>The sheet's title: the page's label when it has one, otherwise
    /// "Sheet N".</summary>
    public static string SheetTitle(DocumentModel model, int index)
        => model.PageInfo(index)?["label"] is JsonValue label
           && label.TryGetValue<string>(out var title) && title.Length > 0
            ? title
            : "Sheet " + (index + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>One row per sheet in page order: "Sheet N of M", the scale's name when
    /// the page doesn't use the default scale, and "current" on the sheet in view, which
    /// is also checked.</summary>
    public static List<PaletteEntry> Sheets(DocumentModel model, int current, Func<int, Action> goTo)
    {
        var entries = new List<PaletteEntry>();
        for (int index = 0; index < model.PageCount; index++)
        {
            string scale = model.UsesDefaultScale(index) ? "" : model.ScaleFor(index).Name ?? "";
            string foundIn = string.Join(" · ", new[] {
                "Sheet " + (index + 1).ToString(CultureInfo.InvariantCulture) + " of " + model.PageCount.ToString(CultureInfo.InvariantCulture), scale,
                index == current ? "current" : ""}.Where(p => p.Length > 0));
            entries.Add(new(
                "sheet:" + index.ToString(CultureInfo.InvariantCulture), PaletteKind.Sheet,
                SheetTitle(model, index), foundIn)
            {
                Checked = index == current,
                Keywords = "sheet " + (index + 1).ToString(CultureInfo.InvariantCulture),
                Remembered = false, Glyph = "sheet", Sheet = index,
                Run = goTo(index),
            });
        }
        return entries;
    }

    /// <summary>The document's review comments, one row each: the subject as the title,
    /// else the type; sheet · author · status · the start of the words in the sub; the
    /// words and type as keywords. The first 2,000 in document order.</summary>
    public static List<PaletteEntry> Markups(DocumentModel model, Func<int, string, Action> show)
    {
        var entries = new List<PaletteEntry>();
        foreach (JsonObject item in model.Markups.Take(2000))
        {
            string id = Markup.Id(item);
            if (id.Length == 0) continue;
            int page = Markup.Page(item);
            string type = Markup.Type(item), subject = Markup.Subject(item) ?? "";
            string title = subject.Length > 0 ? subject : Capitalized(type.Length > 0 ? type : "markup");
            string contents = Markup.Contents(item).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
            string foundIn = string.Join(" · ", new[] {
                SheetTitle(model, page), Markup.Author(item), Markup.Status(item) ?? "",
                contents.Length > 60 ? contents[..60] : contents }.Where(p => p.Length > 0));
            JsonNode? style = item["style"];
            // The swatch's stroke falls back to the style's colour.
            entries.Add(new("markup:" + id, PaletteKind.Markup, title, foundIn)
            {
                Keywords = contents + " " + type,
                Remembered = false, Glyph = "swatch",
                Stroke = Styles.Colour(style?["stroke"]) ?? Styles.Colour(style?["color"]),
                Fill = Styles.Colour(style?["fill"]), Sheet = -1,
                Run = show(page, id)
            });
        }
        return entries;
    }

    // ——— Settings ——————————

    /// <summary>One row per setting, its path the sub, and the path, pane title and the
    /// setting's own words as keywords; a switch that is on shows as checked.</summary>
    public static List<PaletteEntry> Settings(IEnumerable<SettingEntry> settings, Func<SettingEntry, Action> open, Func<SettingEntry, bool>? isOn = null)
        => [.. settings.Select(s => new PaletteEntry("setting:" + s.Id, PaletteKind.Setting, s.Label,
        SettingsCatalog.PathOf(s)) {
        Keywords = $"{SettingsCatalog.PathOf(s)} {SettingsCatalog.PaneTitle(s.Pane)} settings options preferences {s.Keywords}",
        Checked = s.On is not null && isOn is not null && isOn(s),
        Remembered = false, Glyph = "gear",
        Run = open(s) })];

    private static string Capitalized(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
