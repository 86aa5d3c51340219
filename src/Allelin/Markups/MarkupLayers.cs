/*
 * Builds the JavaScript calls the Layers panel runs on window.allelin.layers, reads their JSON
 * replies into LayerResult values, and words the panel's texts. A ...Script method produces a call
 * string, and LayerResult.Parse reads its reply. The result's counts then feed DeleteNote,
 * MoveNote or LockNote. Layer lists pass through Rows before rows or the current name are taken,
 * so placed PDFs and traces never show there. NextName, however, checks every layer's name.
 */
using System.Text.Json;

namespace Allelin;

/// What a layer script answered. Message is the page's own line, or a generic one when it failed
/// without one.
internal sealed record LayerResult(bool Ok, string Reason, string Message, string Name,
    int Moved, int Deleted, int Changed, int Selected)
{
    /// Whatever came back could not be read.
    public static readonly LayerResult Failed = new(false, "", "That didn't work.", "", 0, 0, 0, 0);

    /// <summary>
    /// Never throws on bad JSON: any reply that is blank, not an object or malformed comes back as
    /// the shared Failed instance.
    /// </summary>
    public static LayerResult Parse(string raw)
    {
        // When Js.DecodeString yields null, the raw text is parsed as it stands.
        var text = Js.DecodeString(raw) ?? raw;
        if (string.IsNullOrWhiteSpace(text)) return Failed;
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // An array or bare value has no properties to read, so it is refused here rather than
            // left to fail at TryGetProperty.
            if (root.ValueKind != JsonValueKind.Object) return Failed;

            // Only the JSON literal true counts as success; a string "true" or the number 1 gives
            // false.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var message = PageMessage.Str(root, "message");

            // A failure with no message gets the generic line, while a success keeps its message
            // even when empty. Negative counts clamp to zero, so a moved of -2 reads as 0.
            return new LayerResult(ok, PageMessage.Str(root, "reason"), message.Length > 0 || ok ? message : "That didn't work.",
                PageMessage.Str(root, "name"), Math.Max(0, PageMessage.Int(root, "moved")), Math.Max(0, PageMessage.Int(root, "deleted")),
                Math.Max(0, PageMessage.Int(root, "changed")), Math.Max(0, PageMessage.Int(root, "selected")));
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception goes to the caller.
            return Failed;
        }
    }
}

/// The Layers panel: its texts, the scripts it runs on window.allelin.layers, and the lines it shows.
internal static class MarkupLayers
{
    public const string MenuPanel = "Layers Panel";
    public const string MenuNew = "New Layer…";
    public const string MenuPanelTip = "List the markup layers: add, rename and delete them, show, hide and lock them, and choose the one new markups go on";
    public const string MenuNewTip = "Add a markup layer; what you draw next goes on it";

    public const string PanelTitle = "Layers";
    public const string NewButton = "New Layer";
    public const string Rename = "Rename…";
    public const string Delete = "Delete…";
    public const string DrawHere = "Draw on This Layer";
    public const string MoveHere = "Move Selected Here";
    public const string NoLayer = "No layer";
    public const string DrawHereTip = "New markups go on the chosen layer (No layer: on none)";
    public const string MoveHereTip = "Put the selected markups on the chosen layer";
    public const string SelectFirstTip = "Select markups on the drawing first";
    public const string ChooseHint = "Choose a layer to rename, delete or draw on it.";
    public const string NoLayerTip = "Markups on no layer. Choose it, then Draw on This Layer, to draw on no layer.";

    public const string RowTip = "Double-click to rename. Right-click for more.";
    public const string CurrentTip = "New markups go here";
    public const string Show = "Show";
    public const string Hide = "Hide";
    public const string LockMarkups = "Lock Markups";
    public const string UnlockMarkups = "Unlock Markups";

    public const string Failed = "That didn't work.";

    public const string NewTitle = "New Layer";
    public const string NewBody = "What you draw next goes on this layer. Draw on This Layer in the Layers panel changes that.";
    public const string Add = "Add";
    public const string RenameTitle = "Rename Layer";
    /// Delete's two buttons: what becomes of the markups.
    public const string KeepMarkups = "Keep Markups";
    public const string DeleteMarkups = "Delete Markups";

    /// Whether the page has the layers API: '1' or '0'.
    public const string DetectScript = "(window.allelin && window.allelin.layers && typeof window.allelin.layers.add === 'function') ? '1' : '0'";
    public const string Function = "layers.add";

    public static string Empty
    {
        get
        {
            // The tour guide's text wins when its first part is non-empty, joined as "first.
            // second"; otherwise the built-in line is used.
            var t = TourGuide.Shared.Empty("layers");
            return t is { } x && !string.IsNullOrEmpty(x.Item1) ? $"{x.Item1}. {x.Item2}" : "No markup layers yet. New Layer adds one; what you draw next goes on it.";
        }
    }

    public static string RenameBody(string name) => "Every markup on “" + name + "” moves to the new name.";

    /// Only markup layers: placed PDFs and traces are left out.
    public static IReadOnlyList<LayerInfo> Rows(IEnumerable<LayerInfo> layers)
        => layers.Where(l => !l.IsPdf && !l.Trace).ToList();

    public static string? CurrentName(IEnumerable<LayerInfo> layers) => Rows(layers).FirstOrDefault(l => l.Current)?.Name;

    /// "Layer 1", or the first free "Layer N" not already in use.
    public static string NextName(IEnumerable<LayerInfo> layers)
    {
        // The comparison ignores case, so an existing "layer 2" also rules out "Layer 2". PDF and
        // trace names count as taken too. With {"Layer 1", "layer 3"} the loop returns "Layer 2".
        var taken = new HashSet<string>(layers.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        // Ends because the set is finite: at most one more number than there are names.
        for (var i = 1; ; i++)
        {
            var name = $"Layer {i}";
            if (!taken.Contains(name)) return name;
        }
    }

    /// Trimmed, with every run of whitespace folded to one space.
    public static string? Clean(string? name) => string.IsNullOrWhiteSpace(name) ? null : string.Join(" ", name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Each argument goes through Js.Arg and the results are joined with ", ", so Value("rename",
    /// a, b) gives window.allelin.layers.rename(arg a, arg b).
    /// </summary>
    private static string Value(string fn, params object?[] args) => $"window.allelin.layers.{fn}({string.Join(", ", args.Select(Js.Arg))})";

    public static string AddScript(string name) => Value("add", name);
    public static string RenameScript(string from, string to) => Value("rename", from, to);
    /// <summary>
    /// The page gets a mode word, "delete" or "unassign", rather than a bool.
    /// </summary>
    public static string RemoveScript(string name, bool deleteMarkups) => Value("remove", name, deleteMarkups ? "delete" : "unassign");
    public static string SetVisibleScript(string name, bool visible) => Value("setVisible", name, visible);
    public static string SetLockedScript(string name, bool locked) => Value("setLocked", name, locked);
    /// <summary>
    /// An empty or null name is sent as null, which picks no layer; MoveSelectionScript below does
    /// the same.
    /// </summary>
    public static string SetCurrentScript(string? name) => Value("setCurrent", string.IsNullOrEmpty(name) ? null : name);
    public static string MoveSelectionScript(string? name) => Value("moveSelection", string.IsNullOrEmpty(name) ? null : name);

    public static string CurrentNote(string? name) => string.IsNullOrEmpty(name) ? "New markups go on no layer." : "New markups go on “" + name + "”.";
    /// <summary>
    /// For a visible, unlocked, non-current layer named A holding 3 markups this gives "A, 3
    /// markups"; each flag appends its own clause in a fixed order.
    /// </summary>
    public static string RowName(LayerInfo l) => $"{l.Name}, {Count(l.Count)}{(l.Visible ? "" : ", hidden")}{(l.Locked ? ", locked" : "")}{(l.Current ? ", new markups go here" : "")}";
    public static string LockNote(string name, bool locked, int changed) => $"{(locked ? "Locked" : "Unlocked")} {Count(changed)} on “{name}”.";

    /// "3 markups", "1 markup" and "0 markups".
    public static string Count(int n) => n == 1 ? "1 markup" : $"{n} markups";

    /// The delete confirmation's title and body.
    public static string DeleteTitle(string name) => "Delete the layer “" + name + "”?";
    /// <summary>
    /// The count comes from the caller; nothing here checks it against the layer.
    /// </summary>
    public static string DeleteBody(int count) => "It has " + Count(count) + ". Keep Markups puts them on no layer; Delete Markups deletes them too (locked markups are kept, on no layer). Undo puts it all back.";

    /// What a delete left behind: the markups on the layer, both ways.
    public static string DeleteNote(LayerResult r) => r.Deleted > 0
        ? "Deleted " + Count(r.Deleted) + (r.Moved > 0 ? $"; {r.Moved} locked kept on no layer" : "") + "."
        : Count(r.Moved) + " now on no layer.";

    /// Move Selected Here's line. Zero moved is two different things, and the second names both:
    /// nothing was selected, or everything selected was already on that layer or locked.
    public static string MoveNote(string? name, LayerResult r)
    {
        // Selected is checked before Moved, because a zero Moved alone cannot tell nothing
        // selected from nothing movable.
        if (r.Selected == 0) return "Select markups on the drawing first.";

        var where = string.IsNullOrEmpty(name) ? "no layer" : "“" + name + "”";
        // With name "A" and Moved 2 this reads "Moved 2 markups to “A”."; with Moved 0 it gives
        // the already-there-or-locked line.
        return r.Moved != 0 ? $"Moved {Count(r.Moved)} to {where}." : $"The selected markups are already on {where} or locked.";
    }

    /// <summary>
    /// The tip names what a click would do, so a visible layer offers Hide.
    /// </summary>
    public static string ShowTip(string name, bool visible) => (visible ? Hide : Show) + " “" + name + "”";
    /// <summary>
    /// As with ShowTip, a locked layer offers Unlock.
    /// </summary>
    public static string LockTip(string name, bool locked) => (locked ? "Unlock" : "Lock") + " the markups on “" + name + "”";
}
