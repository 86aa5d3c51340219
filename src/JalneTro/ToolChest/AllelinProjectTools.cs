using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The sync project a document belongs to, and the tools shared in it.
internal sealed record ProjectToolsContext(bool Synced, string Project, IReadOnlyList<ToolPreset> Shared)
{
    public static readonly ProjectToolsContext None = new(false, "", Array.Empty<ToolPreset>());
}

/// Project Tools: one shelf of presets shared by everyone in a document's
/// sync project. This file holds the parse of the shelf, its cache entry,
/// and the commands the shelf's own buttons send.
internal static class ProjectTools
{
    /// The shelf's name in Tool Chest, and the button that shares with it.
    public const string Group = "Project Tools";
    public const string Tooltip = "Tools shared with everyone in this document's sync project";
    public const string ProjectButton = "Project Tools";
    public const string ShareMenu = "Share with Project…";
    public const string RemoveMenu = "Remove from Project Tools";
    public const string RemoveAllMenu = "Remove All Project Tools";
    public const string NotConnected = "Connect this document to a sync project to share tools";
    public const string ShareButton = "Share";
    public const string ShareInfo =
        "Everyone in the project sees them under Tool Chest ▸ Project Tools " +
        "while a document of the project is open. A tool there with the same name " +
        "and set is replaced.";
    public const string ShareFailed = "The tools weren't shared";
    public const string RemoveFailed = "Project Tools weren't changed";
    public const string ProjectTip =
        "Share the selected tool or set with this document's sync project, " +
        "or take tools off the project's list";
    /// The page calls behind the share and remove commands.
    public const string ShareBody =
        "return await window.allelin.projectTools.share(arg)";
    public const string RemoveBody =
        "return await window.allelin.projectTools.remove(arg)";

    /// Reads a projectTools message: whether the project is available and,
    /// when it is, even when empty, the shelf.
    public static ProjectToolsState Parse(JsonElement m)
    {
        var tools = new List<ToolPreset>();
        if (m.TryGetProperty("tools", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in arr.EnumerateArray())
            {
                if (e.ValueKind == JsonValueKind.Object &&
                    ToolPreset.Parse(e.GetRawText()) is { } t)
                {
                    tools.Add(t);
                }
            }
        }

        bool available = m.TryGetProperty("available", out var a) &&
                         a.ValueKind == JsonValueKind.True;
        long pseq = m.TryGetProperty("pseq", out var p) &&
                    p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : 0;
        return new ProjectToolsState(
            available,
            PageMessage.Str(m, "server"),
            PageMessage.Str(m, "project"),
            available ? tools : Array.Empty<ToolPreset>(),
            pseq,
            PageMessage.Str(m, "by"),
            PageMessage.Str(m, "at"));
    }

    /// The cache's key: the normalized server and the project.
    public static string CacheKey(string server, string project) =>
        SyncServers.Normalize(server) + "|" + project;

    /// The cache entry of an available shelf, or null.
    public static JsonObject CacheEntry(ProjectToolsState s) =>
        s.Available
            ? new JsonObject
            {
                ["tools"] = new JsonArray(s.Tools.Select(t => (JsonNode)JsonNode.Parse(t.Json)!).ToArray()),
                ["pseq"] = s.Pseq,
                ["by"] = s.By,
                ["at"] = s.At,
            }
            : null;

    /// The share button's label, with the selection's name when there is one.
    public static string ShareLabel(string selectedName) =>
        selectedName is { Length: > 0 } n ? $"Share “{n}” with Project…" : ShareMenu;

    /// The share confirmation's title.
    public static string ShareTitle(
        IReadOnlyList<System.Text.Json.Nodes.JsonObject> entries, string project)
    {
        var p = project.Trim().Length > 0 ? project.Trim() : "the project";
        if (entries.Count != 1)
        {
            return $"Share {entries.Count} tools with {p}?";
        }

        var name = Markup.Text(entries[0], "name");
        return $"Share “{(name is { Length: > 0 } ? name : "Tool")}” with {p}?";
    }

    /// The entries to share: each tool's own entry, with its set named
    /// unless the set is the user's own.
    public static List<System.Text.Json.Nodes.JsonObject> ShareEntries(ChestSet? set, ChestTool? tool) =>
        (tool != null ? new[] { tool } : set?.Tools.ToArray() ?? Array.Empty<ChestTool>())
        .Select(t =>
        {
            var e = (System.Text.Json.Nodes.JsonObject)t.Entry.DeepClone();
            if (set == null || set.IsMine)
            {
                e.Remove("set");
            }
            else
            {
                e["set"] = set.Name;
            }

            return e;
        })
        .ToList();

    /// The share command's single argument: the entries.
    public static System.Text.Json.Nodes.JsonObject ShareArgs(
        IEnumerable<System.Text.Json.Nodes.JsonObject> entries) =>
        new() { ["arg"] = new System.Text.Json.Nodes.JsonArray(entries.Select(e => (System.Text.Json.Nodes.JsonNode)e.DeepClone()).ToArray()) };

    /// The removal command's single argument: the tool's name and set.
    public static System.Text.Json.Nodes.JsonObject RemoveArgs(ToolPreset tool) =>
        new()
        {
            ["arg"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = tool.Name,
                ["set"] = tool.Set.Length > 0 ? tool.Set : null,
            }),
        };

    /// The removal command's argument for several entries: the indices
    /// from 0 up to count − 1.
    public static System.Text.Json.Nodes.JsonObject RemoveAllArgs(int count) =>
        new()
        {
            ["arg"] = new System.Text.Json.Nodes.JsonArray(
                Enumerable.Range(0, count).Select(i => (System.Text.Json.Nodes.JsonNode)i).ToArray()),
        };

    /// A tool's name with its set, when it has one — the list row's label.
    public static string Label(ToolPreset t) =>
        t.Set.Length > 0 ? t.Set + " ▸ " + t.Name : t.Name;

    /// The expression a share click runs, ending in 0.
    public static string ShareScript(IEnumerable<ToolPreset> tools) =>
        "window.allelin.projectTools.share(" +
        new JsonArray(tools
            .Select(t => (JsonNode)JsonNode.Parse(t.Json)!)
            .ToArray()).ToJsonString() +
        "); 0";

    /// The removal expression: the one tool's name and set, or, with no
    /// single tool, the indices of the first count entries. Ends in 0.
    public static string RemoveScript(ToolPreset? tool, int count) =>
        "window.allelin.projectTools.remove(" +
        (tool != null
            ? RemoveArgs(tool)["arg"]!.ToJsonString()
            : RemoveAllArgs(count)["arg"]!.ToJsonString()) +
        "); 0";
}
