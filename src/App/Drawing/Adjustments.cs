namespace Allelin;

/// <summary>
/// Compare mode, as data: the state a compare-sheets message reports.
/// </summary>
internal sealed record CompareState(bool Active, int PageIndex, int PageCount, string Url)
{
    public static CompareState Parse(System.Text.Json.JsonElement m) => new(
        PageMessage.Bool(m, "active"),
        Math.Max(0, PageMessage.Int(m, "pageIndex")),
        Math.Max(0, PageMessage.Int(m, "pageCount")),
        PageMessage.Str(m, "url"));

    /// <summary>What the title bar shows while comparing with the sheet
    /// stepped to.</summary>
    public string StatusText(string fileName) =>
        $"comparing with sheet {PageIndex + 1} of {(string.IsNullOrEmpty(fileName) ? "other file" : fileName)}";

    /// <summary>
    /// The other sheet's index after a step, never before the first.
    /// </summary>
    public int Step(int delta) => Math.Max(0, PageIndex + delta);
}

/// <summary>Linking a set's sheet references, as data.</summary>
internal static class AutoLink
{
    public const string ConfirmTitle = "Link sheet references?";
    public const string LinkButton = "Link";
    public const string FailedTitle = "Couldn't link";

    public const string Body =
        "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); " +
        "return JSON.parse(await window.allelin.autoLink({ external: external }));";

    public const string MissingTitle = "Sheet not found";

    /// <summary>Every other file of the set, by the sheet it's labelled
    /// with. The current file is left out; when two files cover the same
    /// sheet, the later one wins.</summary>
    public static Dictionary<string, string> External(
        IEnumerable<SetFile>? set, string? current,
        Func<string, string, bool> samePath)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (set is null) return map;
        foreach (var file in set)
        {
            if (current is not null && samePath(file.Path, current)) continue;
            map[SheetSets.SheetKey(file.Path).ToUpperInvariant()] = Path.GetFileName(file.Path);
        }
        return map;
    }

    public static string ConfirmBody(bool external) =>
        "Every sheet number found in the text (like 12/A-512) becomes a clickable link to that sheet" +
        (external ? ", in this document or in another file of the set." : ".") +
        " Links from an earlier run are replaced. Save afterwards.";

    public static string DoneTitle(AutoLinkResult r) =>
        r.Links == 1 ? "Linked 1 reference" : $"Linked {r.Links} references";

    public static string DoneBody(AutoLinkResult r) =>
        $"{r.Internal} to sheets in this document, {r.External} to other files of the set.";

    /// <summary>The other files of the set, as autoLink's argument.</summary>
    public static System.Text.Json.Nodes.JsonObject Args(IReadOnlyDictionary<string, string> external)
    {
        var map = new System.Text.Json.Nodes.JsonObject();
        foreach (var (key, value) in external)
        {
            map[key] = value;
        }
        return new System.Text.Json.Nodes.JsonObject { ["external"] = map };
    }

    /// <summary>A link's file part, resolved next to the document; null
    /// when it has none or it isn't a usable path.</summary>
    public static string? LinkedFile(string document, string file)
    {
        string name = file.Split('#')[0].Trim();
        if (name.Length == 0) return null;
        try
        {
            name = Uri.UnescapeDataString(name);
            return Path.GetFullPath(Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(document)) ?? ".", name));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or PathTooLongException or UriFormatException)
        {
            return null;
        }
    }

    public static string MissingBody(string file) =>
        file.Split('#')[0] + " is not next to this document.";
}

/// <summary>What autoLink answers with: how many links were written,
/// split by where they point.</summary>
internal sealed record AutoLinkResult(int Links, int Internal, int External)
{
    public static AutoLinkResult Parse(System.Text.Json.JsonElement m) => new(
        Math.Max(0, PageMessage.Int(m, "links")),
        Math.Max(0, PageMessage.Int(m, "internal")),
        Math.Max(0, PageMessage.Int(m, "external")));
}
