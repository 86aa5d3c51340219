using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
namespace Allelin;
/// <summary>
/// The one description of every chooseable command, parsed from Resources/shortcuts.json. Entries: id
/// (stable; keys the override map), menu (the settings sheet's display path), title (the menu or toolbar
/// item), mac and win defaults, tool (the drawing tool it picks), aka, activeTool and fixed (chooseable but
/// not remappable).
/// </summary>
sealed class KeyCatalog
{
    readonly Dictionary<string, CatalogCommand> _byId;
    readonly Dictionary<string, CatalogCommand> _byTool;
    readonly List<(KeySpec Key, string Owner)> _extraFixed = new();

    public IReadOnlyList<CatalogCommand> Commands { get; }
    public IReadOnlyList<(KeySpec Key, string Owner)> Reserved { get; }
    public IReadOnlyDictionary<string, string> Retired { get; }

    public KeyCatalog(IEnumerable<CatalogCommand> commands, IEnumerable<(KeySpec Key, string Owner)> reserved,
                      IReadOnlyDictionary<string, string> retired = null)
    {
        Commands = commands.ToList();
        Reserved = reserved.ToList();
        Retired = retired ?? new Dictionary<string, string>(StringComparer.Ordinal);
        _byId = Commands.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _byTool = Commands.Where(c => c.IsTool).GroupBy(c => c.Tool).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        _extraFixed.Add((new KeySpec("q", true, false, false), "Quit"));
    }

    public static KeyCatalog Empty { get; } = new KeyCatalog(System.Array.Empty<CatalogCommand>(), System.Array.Empty<(KeySpec, string)>());

    static readonly Dictionary<string, string> WinFallbacks = new(StringComparer.Ordinal)
    {
        ["view.detachProperties"] = "ctrl+alt+shift+p", ["view.detachMarkupsList"] = "ctrl+alt+shift+m",
    };
    /// <summary>The Windows wording for items whose catalog title uses the Mac's wording.</summary>
    public static readonly IReadOnlyDictionary<string, string> WinTitles = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Forget This Mac's Servers"] = "Forget This Computer's Servers",
        ["Show in Finder"] = "Open Document Folder",
    };

    public static KeyCatalog Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root) return Empty;
            var commands = new List<CatalogCommand>();
            foreach (var n in root["commands"] as JsonArray ?? [])
            {
                var o = n as JsonObject;
                string Text(string name)
                => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
                if (o == null) continue;
                var id = Text("id");
                if (id.Length == 0 || Text("menu").Length == 0 || Text("title").Length == 0) continue;
                if (CloudFeature.Holds(Text("feature"))) continue;
                commands.Add(new CatalogCommand(id, Text("menu"), WinTitle(Text("title")),
                    Text("mac"), WinDefault(id, Text("win")),
                    Text("tool") is { Length: > 0 } tool ? tool : null,
                    o["fixed"] is JsonValue v && v.TryGetValue<bool>(out var fixedFlag) && fixedFlag)
                {
                    Aka = Text("aka"),
                    ActiveTool = Text("activeTool") is { Length: > 0 } at ? at : null,
                });
            }
            var reserved = new List<(KeySpec Key, string Owner)>();
            if ((root["reserved"] as JsonObject)?["win"] is JsonArray reservedWin)
            {
                foreach (var n in reservedWin)
                {
                    if (n is not JsonObject o) continue;
                    if (o["key"] is JsonValue kv && kv.TryGetValue<string>(out var spec)
                     && KeySpec.Parse(spec) is KeySpec k)
                        reserved.Add((k, o["owner"] is JsonValue w && w.TryGetValue<string>(out var s) ? s : "Windows"));
                }
            }
            var retired = new Dictionary<string, string>(StringComparer.Ordinal);
            if (root["retired"] is JsonObject retiredObj)
                foreach (var (id, value) in retiredObj)
                    if (value is JsonValue rv && rv.TryGetValue<string>(out var successor) && successor.Length > 0)
                        retired[id] = successor;
            return new KeyCatalog(commands, reserved, retired);
        }
        catch (System.Text.Json.JsonException) { return Empty; }
    }

    /// <summary>The Windows wording of a catalog title, or the title itself.</summary>
    static string WinTitle(string title) => WinTitles.TryGetValue(title, out var w) ? w : title;

    /// <summary>The record's win default, or the fallback for the command where the record gives none.</summary>
    static string WinDefault(string id, string win)
    => win.Length == 0 && WinFallbacks.TryGetValue(id, out var w) ? w : win;

    public static KeyCatalog Shared => _shared ??= LoadShared();
    static KeyCatalog? _shared;

    /// <summary>The aka of the menu command with this top-level group and title, or "".</summary>
    public string AkaOf(string top, string title)
    => Commands.FirstOrDefault(c => !c.IsTool && c.Aka.Length > 0 && c.Group == top
        && ShortcutCatalog.CleanTitle(c.Title) == ShortcutCatalog.CleanTitle(title))?.Aka ?? "";

    /// <summary>The keymap shipped with the app. Normally the manifest resource compiled into the package;
    /// without it, ALLELIN_SHORTCUTS_CATALOG names a file, and a walk up from the executable finds one
    /// shipped loose beside the binary.</summary>
    static KeyCatalog LoadShared()
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("shortcuts.json");
            if (stream != null)
                using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                    return Parse(reader.ReadToEnd());
            var variable = System.Environment.GetEnvironmentVariable("ALLELIN_SHORTCUTS_CATALOG");
            if (!string.IsNullOrEmpty(variable) && System.IO.File.Exists(variable))
                return Parse(System.IO.File.ReadAllText(variable));
            for (var dir = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var candidate = System.IO.Path.Combine(dir.FullName, "Resources", "shortcuts.json");
                if (System.IO.File.Exists(candidate)) return Parse(System.IO.File.ReadAllText(candidate));
            }
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
        return Empty;
    }

    public CatalogCommand? Command(string id) => _byId.GetValueOrDefault(id);
    public CatalogCommand? ForTool(string toolName) => _byTool.GetValueOrDefault(toolName);

    /// <summary>The key the command currently takes: the user's override, else the platform default (always
    /// the default for fixed commands).</summary>
    public KeySpec? Effective(CatalogCommand c, IReadOnlyDictionary<string, string> map)
        => c.Fixed || map == null || !map.TryGetValue(c.Id, out var s) ? c.DefaultKey : KeySpec.Parse(s);

    /// <summary>A map made sane for this binary: a command that does not exist is not carried, a remap
    /// to the default is not a remap, a fixed command takes no binding, a retired command is carried forward
    /// under the command that replaced it unless the map already holds that command.</summary>
    public Dictionary<string, string> Clean(IReadOnlyDictionary<string, string> map)
    {
        var clean = new Dictionary<string, string>(StringComparer.Ordinal);
        if (map == null) return clean;
        foreach (var (id, _, value) in map
                     .Select(e => (Id: Retired.TryGetValue(e.Key, out var s) ? s : e.Key,
                                   Retired: Retired.ContainsKey(e.Key), e.Value))
                     .Where(e => !e.Retired || !map.ContainsKey(e.Id)).ToList())
        {
            if (!_byId.TryGetValue(id, out var c) || c.Fixed || value == null) continue;
            if (value.Length == 0) { if (c.Win.Length > 0) clean[id] = ""; continue; }
            if (KeySpec.Parse(value) is not KeySpec k) continue;
            if (c.DefaultKey is KeySpec d && d.Matches(k)) continue;
            clean[id] = k.Base.Spec;
        }
        return clean;
    }

    /// <summary>Why a key may not be bound (external is the host's own fixed claims, asked lazily).</summary>
    public Refusal Check(KeySpec k, CatalogCommand c, System.Func<KeySpec, string> external = null)
    {

        if (c.IsTool)
            return k.IsAlphanumeric && !k.Ctrl && (!k.IsDigit || !k.Shift && !k.Alt)
                ? null : new Refusal(RefusalKind.ToolKey, "");
        foreach (var (key, owner) in Reserved)
            if (key.Matches(k)) return new Refusal(RefusalKind.Reserved, owner);
        bool described = k.Key == "delete" || k.Key == "forwarddelete";
        if (c.ActiveTool != null && !k.Ctrl && !k.Alt && !k.IsFunctionKey && k.Key.Length == 1 && !k.IsAlphanumeric)
            described = true;
        if (!k.Ctrl && !k.IsFunctionKey && !described)
            return new Refusal(RefusalKind.NeedsModifier, "");
        foreach (var other in Commands)
            if (other.Fixed && other.Id != c.Id && other.DefaultKey is KeySpec fix && fix.Matches(k))
                return new Refusal(RefusalKind.Fixed, other.DisplayTitle);
        foreach (var (key, owner) in _extraFixed)
            if (key.Matches(k)) return new Refusal(RefusalKind.Fixed, owner);
        var theirs = external?.Invoke(k);
        return theirs is { Length: > 0 } ? new Refusal(RefusalKind.Fixed, theirs) : null;
    }

    /// <summary>The other command a key would take from, among commands on the same side (menu or drawing)
    /// as this one.</summary>
    public CatalogCommand Conflict(KeySpec k, CatalogCommand c, IReadOnlyDictionary<string, string> map)
    => Commands.FirstOrDefault(o => o.Id != c.Id && o.FromDrawing == c.FromDrawing
        && Effective(o, map) is KeySpec other && other.Matches(k));

    /// <summary>Every command whose effective key an earlier command on the same side already takes, paired
    /// with that first command and the key.</summary>
    public IReadOnlyList<(CatalogCommand Kept, CatalogCommand Dropped, KeySpec Key)> Conflicts(
        IReadOnlyDictionary<string, string> map)
    {
        var seen = new Dictionary<string, CatalogCommand>(StringComparer.Ordinal);
        var edges = new List<(CatalogCommand Kept, CatalogCommand Dropped, KeySpec Key)>();
        foreach (var c in Commands)
            if (Effective(c, map) is KeySpec k)
            {
                var key = (c.FromDrawing ? "tool:" : "menu:") + k.MatchKey;
                if (seen.TryGetValue(key, out var first)) edges.Add((first, c, k));
                else seen[key] = c;
            }
        return edges;
    }

    /// <summary>Drawing tool name -> its effective key text ("" for none), for the tools the map
    /// overrides.</summary>
    public Dictionary<string, string> ToolKeys(IReadOnlyDictionary<string, string> map)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (map == null) return d;
        foreach (var c in Commands.Where(c => c.IsTool && map.ContainsKey(c.Id)))
            d[c.Tool] = Effective(c, map)?.ToolText ?? "";
        return d;
    }
}
