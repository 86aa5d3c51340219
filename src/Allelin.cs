using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;

namespace Allelin;

/// <summary>
/// What a PDF/A copy came out as: which fonts were embedded, which could not be,
/// and what was flattened, dropped or removed on the way, read back out of the
/// worker's reply.
/// </summary>
sealed record PdfAReport(
    int Part, long After, string Refused,
    IReadOnlyList<(string name, string as_)> Embedded,
    IReadOnlyList<string> Missing, int Flattened,
    int Notes, int LinksDropped, IReadOnlyList<string> LinkNotes,
    IReadOnlyList<string> Found, IReadOnlyList<string> Dropped, IReadOnlyList<string> Kept,
    int Scripts, int Hidden, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// The worker's <c>pdfa</c> object. A field it did not send is read as an
    /// empty one, so an older worker still gives a report instead of a crash.
    /// </summary>
    public static PdfAReport Parse(JsonElement value) => From(DocToolsPage.Object(value));

    public static PdfAReport From(JsonObject o)
    {
        JsonObject Obj(JsonObject j, string k) => j[k] as JsonObject ?? new JsonObject();
        List<string> Strings(JsonObject m, string k) =>
            (m[k] as JsonArray ?? new JsonArray())!.Select(ReadString).Where(t => t.Length > 0).ToList();

        JsonObject fonts = Obj(o, "fonts"), links = Obj(o, "links"), attach = Obj(o, "attachments"), marks = Obj(o, "annotations");
        // The fonts that were brought in, with the base name each one became.
        var embedded = ((fonts["embedded"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>()
            .Select(f => (name: ReadString(f["name"]), as_: ReadString(f["as"]))).ToList();

        string refused = ReadString(o["refused"]);
        return new PdfAReport(
            DocToolsPage.Int(o, "part") == 3 ? 3 : 2,
            DocToolsPage.Long(o, "after"), refused.Length > 0 ? refused : null,
            embedded, Strings(fonts, "missing"), DocToolsPage.Int(o, "markupsFlattened"),
            DocToolsPage.Int(marks, "notes"),
            DocToolsPage.Int(links, "dropped"), Strings(links, "notes"),
            Strings(attach, "found"), Strings(attach, "dropped"), Strings(attach, "kept"),
            // JavaScript and open-actions are the scripting a copy must not carry.
            DocToolsPage.Int(o, "javascript") + DocToolsPage.Int(Obj(o, "actions"), "removed"),
            DocToolsPage.Int(marks, "hidden"), Strings(o, "warnings"));
    }

    /// <summary>There is a copy to write and the document lets it be read.</summary>
    public bool CanWrite => Refused == null && After > 0;

    /// <summary>The copy would carry files inside it, which a Part 2 copy cannot.</summary>
    public bool HasAttachments => Found.Count > 0;

    public string Title => Refused != null
        ? "Can't make a PDF/A copy"
        : $"Ready: PDF/A-{Part}b, {DocToolsSize.Format(After)}";

    /// <summary>The first eight, then how many more, so eleven fonts do not push the controls down.</summary>
    static string FirstEight(IReadOnlyList<string> items, string separator)
        => string.Join(separator, items.Take(8))
            + (items.Count > 8 ? string.Create(CultureInfo.CurrentCulture, $"{separator}and {items.Count - 8} more") : "");

    /// <summary>The report, one line per finding.</summary>
    public IReadOnlyList<string> Lines()
    {
        if (Refused != null) return new[] { Refused };
        var lines = new List<string>
        {
            Embedded.Count > 0
                ? "Fonts embedded: " + FirstEight(Embedded.Select(e => e.name + " (as " + e.as_ + ")").ToList(), ", ")
                : "Fonts: all already embedded"
        };
        if (Flattened > 0)
            lines.Add(string.Create(CultureInfo.CurrentCulture, $"Markups flattened into the sheets: {Flattened}"));
        if (Notes > 0)
            lines.Add(string.Create(CultureInfo.CurrentCulture, $"Notes given an icon: {Notes}"));
        if (LinksDropped > 0)
            lines.Add(string.Create(CultureInfo.CurrentCulture, $"Links dropped: {LinksDropped} — ")
                + FirstEight(LinkNotes, "; "));
        if (Dropped.Count > 0) lines.Add("Attachments dropped: " + string.Join(", ", Dropped));
        if (Kept.Count > 0) lines.Add("Attachments kept (PDF/A-3): " + string.Join(", ", Kept));
        if (Scripts > 0) lines.Add(string.Create(CultureInfo.CurrentCulture, $"Scripts and actions removed: {Scripts}"));
        if (Hidden > 0) lines.Add(string.Create(CultureInfo.CurrentCulture, $"Hidden annotations dropped: {Hidden}"));
        lines.AddRange(Warnings.Select(w => "Note: " + w));
        return lines;
    }

    public string Body => string.Join("\n", Lines());

    /// <summary>The text of a JSON string value, or empty for anything else.</summary>
    internal static string ReadString(JsonNode n)
        => n is JsonValue v && v.TryGetValue(out string s) ? s : "";
}
