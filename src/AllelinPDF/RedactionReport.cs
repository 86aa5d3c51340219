/*
 * Turns the JSON report printed by the redaction service into a record of counts, warnings and a
 * verification verdict, then words it for display. Parse reads the JSON into the record and falls
 * back to Empty when the input is not an object. Summary builds sentences from the counts through
 * Plural and List, then appends the unique warnings and VerificationLine. VerificationLine folds
 * FontsRemaining into the verdict.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What a run of permanent redaction did: how much is left behind, how many letters (and whole letter
/// shapes) came out, and anything not stripped out cleanly.
/// </summary>
/// <param name="Verification">The verdict the service gives on the copy just written.</param>
/// <param name="FontsRemaining">How many removed letters a font still holds after the check.</param>
internal sealed record RedactionReport(long Bytes, bool Replaced, int Marks, int Pages,
    int Glyphs, int Paths, int Images, int ImagesReplaced, int Forms, int Annotations, int Fields,
    IReadOnlyList<string> Warnings,
    int PathsCut = 0, int Shadings = 0, int Fonts = 0, int FontGlyphs = 0,
    int Bookmarks = 0, int EmbeddedFiles = 0,
    string Verification = "", int FontsRemaining = 0)
{
    /// <summary>
    /// All counts are zero, Replaced is false and there are no warnings; Parse returns this for
    /// unreadable input.
    /// </summary>
    public static readonly RedactionReport Empty = new(0, false, 0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<string>());

    /// <summary>Parses the report the service prints; <see cref="Empty"/> if it is not a JSON object.</summary>
    public static RedactionReport Parse(JsonElement value)
    {
        JsonNode? node;
        // A string value carries JSON text inside it, so its contents are parsed; a null string
        // becomes "null", which yields a null node and so Empty. Any other element is reparsed
        // from its raw text.
        try { node = value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString() ?? "null") : JsonNode.Parse(value.GetRawText()); }
        catch (JsonException) { return Empty; }

        if (node is not JsonObject o) return Empty;

        // N gives 0 when Styles.Number yields no finite value, and otherwise clamps to
        // 0..int.MaxValue before truncating, so -3 gives 0 and 2.7 gives 2.
        int N(string key)
        {
            var n = Styles.Number(o[key]);
            return n is { } d && double.IsFinite(d) ? (int)Math.Clamp(d, 0, int.MaxValue) : 0;
        }

        // Non-string entries and empty strings are dropped, so ["a", 3, ""] becomes ["a"].
        List<string> warnings = o["warnings"] is JsonArray arr
            ? arr.Select(w => w is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Where(s => s.Length > 0).ToList()
            : [];

        // Bytes is clamped only from below and may exceed the int range. Replaced is true only for
        // a JSON true. FontsRemaining comes from verified.fonts.remaining and is 0 when either
        // object is absent.
        return new(
            Bytes: Styles.Number(o["bytes"]) is { } b && double.IsFinite(b) ? (long)Math.Max(0, b) : 0,
            Replaced: o["replaced"] is JsonValue r && r.TryGetValue<bool>(out var f) && f,
            Marks: N("marks"),
            Pages: N("pages"),
            Glyphs: N("glyphs"),
            Paths: N("paths"),
            Images: N("images"),
            ImagesReplaced: N("imagesReplaced"),
            Forms: N("forms"),
            Annotations: N("annotations"),
            Fields: N("fields"),
            Warnings: warnings,
            PathsCut: N("pathsCut"),
            Shadings: N("shadings"),
            Fonts: N("fonts"),
            FontGlyphs: N("fontGlyphs"),
            Bookmarks: N("bookmarks"),
            EmbeddedFiles: N("embeddedFiles"),
            Verification: o["verification"] is JsonValue v && v.TryGetValue<string>(out var ver) ? ver.Trim() : "",
            FontsRemaining: o["verified"] is JsonObject verified && verified["fonts"] is JsonObject fonts
                ? Clamped(fonts["remaining"])
                : 0);

        // Uses the same rule as N, for a node that does not sit directly on the top object.
        static int Clamped(JsonNode? node)
        {
            var n = Styles.Number(node);
            return n is { } d && double.IsFinite(d) ? (int)Math.Clamp(d, 0, int.MaxValue) : 0;
        }
    }

    /// <summary>
    /// The verification verdict to show, with the count of removed letters still held in fonts folded
    /// in where the verdict does not already mention it.
    /// </summary>
    public string VerificationLine =>
        FontsRemaining <= 0 || Verification.Contains("in the fonts", StringComparison.Ordinal)
            ? Verification
            : $"in the fonts, {Plural(FontsRemaining, "removed letter", "removed letters")}"
                is var fontNote
              && Verification.StartsWith("Not verified: something is still under the marks (", StringComparison.Ordinal)
              && Verification.Contains(").")
                ? Verification.Replace(").", $"; {fontNote}).")
                : "Not verified: something is still under the marks (" + fontNote + "). Check the copy before you send it.";

    /// <summary>
    /// The count always comes before the word: 1 gives "1 mark" and 0 gives "0 marks".
    /// </summary>
    static string Plural(int n, string one, string many) => n == 1 ? $"1 {one}" : $"{n} {many}";
    /// <summary>
    /// Joins with commas and a final "and" but no serial comma: ["a","b","c"] gives "a, b and c",
    /// and an empty list gives "".
    /// </summary>
    static string List(IReadOnlyList<string> parts) => parts.Count <= 1
        ? parts.Count == 1 ? parts[0] : ""
        : $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[^1]}";

    /// <summary>The account under the document: what was taken out, worded precisely.</summary>
    public string Summary
    {
        get
        {
            // Only positive counts are listed, in this fixed order.
            var parts = new List<string>();
            if (Glyphs > 0) parts.Add(Plural(Glyphs, "character of text", "characters of text"));
            if (Paths > 0) parts.Add(Plural(Paths, "path", "paths")
                + (PathsCut > 0 ? $" ({PathsCut} cut at a mark's edge)" : ""));
            if (Shadings > 0) parts.Add(Plural(Shadings, "shading", "shadings"));
            // A single image is worded without a numeral.
            if (Images > 0) parts.Add(Images == 1 ? "a picture or part of one" : $"{Images} pictures or parts of them");
            if (Forms > 0) parts.Add(Plural(Forms, "nested drawing edited", "nested drawings edited"));
            if (Annotations > 0) parts.Add(Plural(Annotations, "comment", "comments"));
            if (Fields > 0) parts.Add(Plural(Fields, "form field", "form fields"));

            // The fallback text appears whenever none of the seven counts above is positive.
            string s = parts.Count == 0
                ? "Nothing was found under the marks; their areas were painted over."
                : $"Removed {List(parts)}.";
            // Marks and pages are always stated, even at zero, which gives "0 marks on 0 sheets.".
            s += $" {Plural(Marks, "mark", "marks")} on {Plural(Pages, "sheet", "sheets")}.";

            var extra = new List<string>();
            if (FontGlyphs > 0) extra.Add($"{Plural(FontGlyphs, "letter shape", "letter shapes")} taken out of {Plural(Fonts, "font", "fonts")}");
            if (Bookmarks > 0) extra.Add($"{Plural(Bookmarks, "bookmark", "bookmarks")} removed");
            if (EmbeddedFiles > 0) extra.Add($"{Plural(EmbeddedFiles, "embedded file", "embedded files")} removed");
            if (extra.Count > 0)
            {
                var list = List(extra);
                // The joined list starts a new sentence, so its first letter is raised; extra is
                // non-empty here, so list[0] exists.
                s += " " + char.ToUpperInvariant(list[0]) + list[1..] + ".";
            }

            // Warnings are deduplicated and sorted ordinally, so the text stays the same whatever
            // order the service used.
            var notes = Warnings.Distinct(StringComparer.Ordinal).OrderBy(w => w, StringComparer.Ordinal).ToList();
            if (notes.Count > 0) s += "\n\n" + string.Join("\n", notes);
            // The verdict line is empty only when Verification is empty and FontsRemaining is at
            // most 0.
            if (VerificationLine.Length > 0) s += "\n\n" + VerificationLine;
            return s;
        }
    }

    /// <summary>
    /// A report with removals counted but no marks and no pages still gives false.
    /// </summary>
    public bool Any => Marks > 0 || Pages > 0;
}
