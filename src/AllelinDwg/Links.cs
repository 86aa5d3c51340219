using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Everything the Link panel isn't: what it builds, what it reports, and the
/// small decisions in between. Kept apart so that the rules about a link can be
/// read and tested without a window, and without the document under the pen.
/// </summary>
internal static class Links
{
    /// <summary>The four things a link can do. A string, because that is what the document stores.</summary>
    public const string KindSheet = "sheet";
    public const string KindView = "view";
    public const string KindUrl = "url";
    public const string KindFile = "file";

    /// <summary>What a link gets when nothing else is given.</summary>
    public const string DefaultColour = "#2563C9";

    /// <summary>
    /// Whether the page's links API exists, and its spaces API: a viewer without
    /// the feature answers false, and the panel has to say so rather than pretend
    /// to have made a link. One round trip asks both questions.
    /// </summary>
    public const string DetectScript =
        "JSON.stringify([!!(window.allelin && window.allelin.links && typeof window.allelin.links.add === 'function')," +
        " !!(window.allelin && window.allelin.spaces && typeof window.allelin.spaces.add === 'function')])";

    public const string LinksFunction = "links.add";
    public const string SpacesFunction = "spaces.add";

    /// <summary>What the reviewer is asked before an address is opened.</summary>
    public const string OpenLinkTitle = "Open link?";

    public static readonly IReadOnlyList<(string Value, string Label)> Kinds =
    [
        (KindSheet, "Go to a sheet"),
        (KindView, "Go to a snapshot view"),
        (KindUrl, "Open a web address"),
        (KindFile, "Open a file"),
    ];

    public static readonly IReadOnlyList<(string Value, string Label)> Fits =
    [
        ("page", "Fit the page"),
        ("current", "Keep the zoom"),
        ("region", "Show a region"),
    ];

    public static readonly IReadOnlyList<(string Value, string Label)> Borders =
    [
        ("none", "No border"),
        ("underline", "Underline"),
        ("box", "Box"),
    ];

    /// <summary>
    /// Reads what <see cref="DetectScript"/> answered: whether links exist, then
    /// whether spaces do. Anything unreadable counts as neither.
    /// </summary>
    public static (bool, bool) ParseDetect(string? json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json) && JsonNode.Parse(json) is JsonArray { Count: >= 2 } a)
                return (a[0] is JsonValue l && l.TryGetValue<bool>(out var links) && links,
                        a[1] is JsonValue s && s.TryGetValue<bool>(out var spaces) && spaces);
        }
        catch (JsonException)
        {
        }
        return (false, false);
    }

    public static int KindIndex(string? kind) => Math.Max(0, Kinds.ToList().FindIndex(k => k.Value == kind));

    public static int FitIndex(string? fit) => Math.Max(0, Fits.ToList().FindIndex(k => k.Value == fit));

    public static int BorderIndex(string? border) => Math.Max(0, Borders.ToList().FindIndex(k => k.Value == border));

    /// <summary>The border a link is drawn with, written in the model's own words.</summary>
    public static string BorderKey(string? border) =>
        Borders.Any(b => b.Value == border) ? border! : "none";

    /// <summary>
    /// The sheets the picker lists: each numbered, with the document's own name
    /// where it has one. Always as many as the count says there are, so the list
    /// never offers fewer sheets than exist.
    /// </summary>
    public static IReadOnlyList<string> SheetChoices(IReadOnlyList<string> labels, int count)
    {
        count = Math.Max(count, labels.Count);
        return count == 0
            ? ["Sheet 1"]
            : Enumerable.Range(0, count)
                .Select(i => $"{i + 1} · " + (i < labels.Count && labels[i].Length > 0 ? labels[i] : $"Sheet {i + 1}"))
                .ToList();
    }

    /// <summary>
    /// One sheet's name per slot, from something that can say what sheet
    /// <c>i</c> is called. A missing name is left empty.
    /// </summary>
    public static IReadOnlyList<string> Labels(int count, Func<int, string> labelFor) =>
        Enumerable.Range(0, Math.Max(0, count))
            .Select(i =>
            {
                var name = labelFor(i);
                // A name that is just the number it is filed at says nothing.
                return name is { Length: > 0 } && name != (i + 1).ToString(CultureInfo.InvariantCulture) ? name : "";
            })
            .ToList();

    /// <summary>
    /// The name that goes with sheet <c>index</c>'s number, or the default form
    /// when the drawing gave it none.
    /// </summary>
    public static string SheetName(IReadOnlyList<string> labels, int index) =>
        index >= 0 && index < labels.Count && labels[index].Length > 0 ? labels[index] : $"Sheet {index + 1}";

    /// <summary>What a sheet reference framed on a region would open, in the panel's words.</summary>
    public static string RegionNote(LinkDraft d, IReadOnlyList<string> labels) =>
        d.Region != null ? "Region chosen on " + SheetName(labels, d.Sheet) : "";

    /// <summary>What a snapshot would open, in the panel's words.</summary>
    public static string ViewNote(LinkDraft d, IReadOnlyList<string> labels)
    {
        if (d.View == null)
            return "Pan and zoom to the view on the drawing";
        var zoom = Styles.Number(d.View["zoom"]) is { } z ? $"{(int)Math.Round(z * 100, MidpointRounding.AwayFromZero)}%" : "the same zoom";
        return SheetName(labels, d.Sheet) + " at " + zoom;
    }

    /// <summary>
    /// What the reviewer wrote, filled into something a browser will open — and an
    /// email address the way an email client reads it. Text that starts with a
    /// scheme (http, https, mailto) is left alone; a bare email address gets
    /// mailto; anything else is taken to be a web page and gets https.
    /// </summary>
    public static string NormalizedUrl(string text)
    {
        var t = text.Trim();
        // A scheme is letters, digits and +-. before a colon at its start — and those
        // letters are ASCII.
        if (t.Length > 1 && char.IsAsciiLetter(t[0]) && t.IndexOf(':') is > 0 and var at &&
            t[..at].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
            return t;
        return t.Contains('@') && !t.Contains('/') ? "mailto:" + t : "https://" + t;
    }

    /// <summary>
    /// Where a file is relative to the drawing's folder, with forward slashes.
    /// A file outside that folder, or anything that cannot be compared, falls
    /// back to the file as chosen.
    /// </summary>
    public static string RelativePath(string file, string? document)
    {
        if (string.IsNullOrEmpty(document))
            return file;
        try
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(document));
            if (dir == null)
                return file;
            var full = Path.GetFullPath(file);
            var stem = dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var ordinal = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(stem, ordinal) ? full[stem.Length..].Replace('\\', '/') : file;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return file;
        }
    }

    /// <summary>
    /// Whether the host allows raw uri navigation of this string. Left to every
    /// scheme, <c>ShellExecute</c> turns a <c>javascript:</c> address into someone
    /// else's code and a <c>file:</c> one into a process.
    /// </summary>
    public static bool IsOpenable(string href) =>
        Uri.TryCreate(href, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto);

    /// <summary>The heading of a link's menu, by what the link is rather than by what its address is.</summary>
    public static string PanelTitle(JsonObject link)
    {
        if (Bool(link, "auto"))
            return "Sheet Reference Link";
        return "Link";
    }

    /// <summary>What a link opens as far as the menu is allowed to say: a sheet, a snapshot, an address.</summary>
    public static string TargetOf(JsonObject link) => Markup.Text(link, "target");

    /// <summary>
    /// What a link's own note is allowed to say next to its menus: where it came
    /// from, or whether it moves with a markup.
    /// </summary>
    public static string PanelNote(JsonObject link, string modifier = "Ctrl-click")
    {
        if (Bool(link, "auto"))
            return "Made by Link Sheet References: running it again replaces it unless you edit it.";
        // A link on a markup moves with it. The modifier is the platform's own
        // word for it: ⌘-click on a Mac, Ctrl-click elsewhere.
        return Markup.Text(link, "markup") is { Length: > 0 } ? "On a markup: it moves with it. " + modifier + " the markup to follow." : "";
    }

    /// <summary>The border the link already has, or none.</summary>
    public static string BorderOf(JsonObject link) => BorderKey(Markup.Text(link, "border"));

    /// <summary>
    /// The colour the link opens with. A link with no valid colour of its own
    /// gets the same blue as a new one.
    /// </summary>
    public static string ColourOf(JsonObject link) =>
        Styles.Rgb(Markup.Text(link, "colour")) is null ? DefaultColour : Markup.Text(link, "colour");

    /// <summary>
    /// Whether this link has an action of a kind the panel did not write. A link
    /// with no action at all is not counted.
    /// </summary>
    public static bool IsOther(JsonObject link) =>
        link["action"] is JsonObject a && Markup.Text(a, "kind") is not (KindSheet or KindView or KindUrl or KindFile);

    /// <summary>Whether the link is a sheet reference the model created.</summary>
    public static bool IsAuto(JsonObject link) => Bool(link, "auto");

    /// <summary>What saving the border changes and nothing else.</summary>
    public static JsonObject BorderPatch(string? border, string? colour) =>
        new() { ["border"] = BorderKey(border), ["colour"] = colour };

    /// <summary>What saving the colour changes.</summary>
    public static JsonObject ColourPatch(string colour, string? currentBorder) =>
        // A colour against no border is invisible, so taking a colour shows the link.
        new() { ["colour"] = colour, ["border"] = BorderKey(currentBorder) == "none" ? "box" : BorderKey(currentBorder) };

    /// <summary>What hovering the link shows — with the Mac's ⌘-click written as Ctrl-click.</summary>
    public static string HoverText(string text) =>
        text.StartsWith("⌘-click:", StringComparison.Ordinal) ? "Ctrl-click:" + text["⌘-click:".Length..] : text;

    /// <summary>The link's two texts in one field, hover first.</summary>
    public static string Band(string hover, string rest) =>
        hover.Length > 0 && rest.Length > 0 ? hover + "  ·  " + rest : hover.Length > 0 ? hover : rest;

    /// <summary>A new link, from the whole link object <c>spec</c> returns.</summary>
    public static string AddScript(JsonObject spec) => Statement("add", spec);

    /// <summary>A whole link object, to take the link's place in any fields it carries.</summary>
    public static string UpdateScript(string id, JsonObject spec) => Statement("update", id, spec);

    /// <summary>Only these fields, so the action a link is confirmed around cannot be spoken for by someone else.</summary>
    public static string UpdatePatchScript(string id, JsonObject patch) => Statement("update", id, patch);

    /// <summary>The link under the last Ctrl-click, or nothing if none is selected.</summary>
    public static string RemoveScript() => Statement("remove");

    /// <summary>Follows the link with this id.</summary>
    public static string FollowScript(string id) => Statement("follow", id);

    /// <summary>Ask the model to prepare the shape it targets.</summary>
    public static string DrawForScript(string markupId) => Statement("drawFor", markupId);

    /// <summary>
    /// Ask the viewer for the next thing the reviewer chooses on it: a region
    /// (<see cref="LinkTargetMessage"/> mode <c>region</c>) or a snapshot's view
    /// (mode <c>view</c>). The page goes with it, so a pick made on another sheet
    /// is still on the sheet it was made for.
    /// </summary>
    public static string PickScript(string mode, int page) => Statement("pickTarget", mode == KindView ? KindView : "region", page);

    /// <summary>The links on the page shown or hidden.</summary>
    public static string SetVisibleScript(bool on) => Statement("setVisible", on);

    /// <summary>
    /// The QUOTED form goes out, never the raw one: an id reaching this statement
    /// unquoted would be spliced in as JavaScript, and an id is the perfect place
    /// to put a command.
    /// </summary>
    private static string Statement(string fn, params object?[] args) =>
        "window.allelin.links." + fn + "(" + string.Join(", ", args.Select(Js.Arg)) + "); 0";

    // ---- reading what the page said ------------------------------------------

    internal static IReadOnlyList<double> Numbers(JsonElement m, string key)
    {
        if (m.ValueKind != JsonValueKind.Object ||
            !m.TryGetProperty(key, out var a) ||
            a.ValueKind != JsonValueKind.Array)
            return new List<double>();
        return a.EnumerateArray()
            .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d) && double.IsFinite(d))
            .Select(x => x.GetDouble())
            .ToList();
    }

    /// <summary>The same, from a link the host has already parsed (the edit menu passes one).</summary>
    internal static IReadOnlyList<double> Numbers(JsonObject o, string key)
    {
        if (o[key] is not JsonArray a)
            return new List<double>();
        return a.Select(x => Styles.Number(x)).Where(d => d is { } v && double.IsFinite(v)).Select(d => d!.Value).ToList();
    }

    private static bool Bool(JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>The link as the message carries it, or nothing if there is none.</summary>
    public static JsonObject? SelectionOf(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object &&
        m.TryGetProperty("link", out var l) && l.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(l.GetRawText()) as JsonObject
            : null;

    /// <summary>The link a changed message describes, or nothing if it is the last one gone.</summary>
    public static JsonObject? EditOf(JsonElement m) => SelectionOf(m);
}
