namespace Allelin;

using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Parses the messages the page posts, into values the window acts on. Nothing here touches a
/// window: what comes out is, for example, a <see cref="SearchBatch"/> with its hits already
/// rectangles and its <c>match</c>es already numbers. What still lives in the window is the act on the result.
/// </summary>
internal static class PageMessage
{
    /// <summary>A message's <c>type</c>, or empty when it has none.</summary>
    public static string Type(JsonElement m) => m.ValueKind == JsonValueKind.Object ? Str(m, "type") : "";

    /// <summary>
    /// The sheet the page has switched to, with the badge already resolved to a string: the label the
    /// page sent, else the one-based sheet number.
    /// </summary>
    public static PageShown Page(JsonElement m)
    {
        var index = Int(m, "index");
        var label = Str(m, "label");
        return new PageShown(index, Math.Max(0, Int(m, "count")), Num(m, "width"), Num(m, "height"),
            label.Length > 0 ? label : (index + 1).ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The selection: which markup ids are selected, and the content summary of what they mean —
    /// null when the page sent none.
    /// </summary>
    public static SelectionChanged Selection(JsonElement m)
    {
        SelectionSummary? summary = null;
        if (m.TryGetProperty("summary", out var s) && s.ValueKind == JsonValueKind.Object)
        {
            var style = s.TryGetProperty("style", out var v) && v.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(v.GetRawText()) as JsonObject : null;
            var measure = s.TryGetProperty("measure", out var md) && md.ValueKind == JsonValueKind.String
                ? md.GetString() : null;
            summary = new SelectionSummary(Str(s, "type"), style, Str(s, "subject"), Str(s, "contents"), Str(s, "author"), measure)
            {
                TakesPhotos = Bool(s, "takesPhotos"),
                Photos = Math.Max(0, Int(s, "photos")),
                SiteItem = Bool(s, "siteItem"),
            };
        }
        return new SelectionChanged(Strings(m, "ids"), summary);
    }

    /// <summary>Which markups the page reports as changed or removed.</summary>
    public static MarkupsChanged Markups(JsonElement m)
        => new(Strings(m, "changed"), Strings(m, "removed"), Bool(m, "dirty"), Str(m, "reason"), Str(m, "delta"));

    /// <summary>
    /// A calibrate request from the page: its sheet, the picked points, and the length those points
    /// should measure.
    /// </summary>
    public static CalibrateRequest Calibrate(JsonElement m)
    {
        // Only numeric pairs are kept: a malformed pair is dropped rather than passed on.
        var points = new List<(double X, double Y)>();
        if (m.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
            foreach (var p in pts.EnumerateArray())
                if (p.ValueKind == JsonValueKind.Array && p.GetArrayLength() >= 2)
                    if (p[0].ValueKind == JsonValueKind.Number && p[1].ValueKind == JsonValueKind.Number)
                        points.Add((p[0].GetDouble(), p[1].GetDouble()));
        return new(Int(m, "pageIndex"), points, Num(m, "pointsLength"));
    }

    /// <summary>
    /// Whether the page has an active text editor, which markup it edits, and whether it is typing.
    /// </summary>
    public static EditingMessage Editing(JsonElement m) => new(
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null,
        Bool(m, "active"),
        Bool(m, "typing"));

    /// <summary>
    /// The page's answer about a typed length: whether it succeeded (null when the message carries no
    /// boolean <c>ok</c>), the text it read, and the length in metres when that is a finite number.
    /// </summary>
    public static TypedLengthMessage TypedLength(JsonElement m)
    {
        // `ok` has a value only when it is a boolean, and that value is true exactly when it is `true`.
        var ok = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("ok", out var okEl)
            && okEl.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? okEl.ValueKind == JsonValueKind.True
            : (bool?)null;
        var text = Str(m, "text");
        double? metres = m.ValueKind == JsonValueKind.Object
            && m.TryGetProperty("metres", out var mEl) && mEl.ValueKind == JsonValueKind.Number
            && mEl.TryGetDouble(out var n) && double.IsFinite(n)
            ? n : null;
        return new(ok, text, metres);
    }

    /// <summary>
    /// A right-click on the page: where it is, what is selected, what text it carries, and, when
    /// the surface sent them, the callout leaders, counts and measure labels it can offer.
    /// </summary>
    public static ContextRequest Context(JsonElement m)
        => new(Num(m, "x"), Num(m, "y"), Strings(m, "ids"), Str(m, "text"), CalloutLeaders.Parse(m), Counts.ParseContext(m), MeasureLabels.ParseContext(m));

    /// <summary>The text the reader selected on the page.</summary>
    public static string TextSelection(JsonElement m) => Str(m, "text");

    /// <summary>
    /// A save that failed: its status, clamped to int the same way <see cref="Int"/> is, and its message.
    /// </summary>
    public static SaveFailure SaveFailed(JsonElement m) => new(Int(m, "status"), Str(m, "message"));

    /// <summary>
    /// The viewer couldn't open the sheet: its own message when it has one, else the text it sends.
    /// </summary>
    public static string OpenFailed(JsonElement m)
    {
        var message = Str(m, "message");
        return message is { Length: > 0 } ? message : Str(m, "text");
    }

    /// <summary>
    /// The layers panel's rows. A row is visible unless its <c>visible</c> is literally false.
    /// </summary>
    public static IReadOnlyList<LayerInfo> Layers(JsonElement m)
    {
        var e = m.ValueKind == JsonValueKind.Array ? m
            : m.ValueKind == JsonValueKind.Object && m.TryGetProperty("layers", out var v) ? v
            : default;
        if (e.ValueKind != JsonValueKind.Array) return Array.Empty<LayerInfo>();
        var list = new List<LayerInfo>();
        foreach (var l in e.EnumerateArray())
        {
            bool Flag(string key) => l.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
            var id = Str(l, "id");
            // A PDF id is a string; a markup id is a number, taken as its JSON text.
            // A row with neither is skipped.
            if (id.Length == 0)
            {
                if (l.ValueKind != JsonValueKind.Object || !l.TryGetProperty("id", out var idEl)
                    || idEl.ValueKind != JsonValueKind.Number) continue;
                id = idEl.GetRawText();
            }
            var kind = Str(l, "kind");
            if (kind.Length == 0) kind = id.StartsWith("name:", StringComparison.Ordinal) ? "markup" : "pdf";
            var visible = !l.TryGetProperty("visible", out var vis) || vis.ValueKind != JsonValueKind.False;
            list.Add(new(id, Str(l, "name"), visible, kind, Math.Max(0, Int(l, "depth")), Math.Max(0, Int(l, "count")), Flag("locked"), Flag("current"), Flag("trace")));
        }
        return list;
    }

    /// <summary>
    /// <see cref="Layers"/> from raw JSON text; empty when the text is empty or not valid JSON.
    /// </summary>
    public static IReadOnlyList<LayerInfo> ParseLayers(string json)
    {
        if (string.IsNullOrEmpty(json)) return Array.Empty<LayerInfo>();

        try
        {
            using var doc = JsonDocument.Parse(json);
            return Layers(doc.RootElement);
        }
        catch (JsonException) { return Array.Empty<LayerInfo>(); }
    }

    /// <summary>
    /// A search batch: the matches parsed into <see cref="TextHit"/>s — rectangles to jump to, and the
    /// page-local <c>match</c> the viewer reports (non-negative offsets, start before end, or neither — not
    /// a half), so a jump lands on the typed characters rather than the whole item. The batch identities
    /// stay verbatim: the search compares them (see <see cref="SearchSession.Accept"/>).
    /// </summary>
    public static SearchBatch SearchResults(JsonElement m)
    {
        var hits = new List<TextHit>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("hits", out var hs) && hs.ValueKind == JsonValueKind.Array)
            foreach (var h in hs.EnumerateArray())
            {
                if (h.ValueKind != JsonValueKind.Object || !h.TryGetProperty("page", out var page) || page.ValueKind != JsonValueKind.Number) continue;
                // The JSON numbers are parsed into typed doubles here, once; anything else reads as 0.
                var rect = h.TryGetProperty("rect", out var r) && r.ValueKind == JsonValueKind.Array
                    ? r.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number
                        && x.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0.0).ToList()
                    : new List<double>();
                // The match is page-local: non-negative start before end, or no match at all (a half
                // — or a negative/inverted offset — is dropped, not clamped).
                var start = -1;
                var end = -1;
                if (h.TryGetProperty("match", out var m2) && m2.ValueKind == JsonValueKind.Array && m2.GetArrayLength() == 2
                    && m2[0].ValueKind == JsonValueKind.Number && m2[1].ValueKind == JsonValueKind.Number
                    && m2[0].TryGetInt32(out var ms) && m2[1].TryGetInt32(out var me)
                    && ms >= 0 && me >= ms) { start = ms; end = me; }
                var kind = Str(h, "kind");
                hits.Add(new(Int(h, "page"), Str(h, "text"), Str(h, "snippet"), rect,
                    kind.Length > 0 ? kind : "text", Str(h, "sheet"), start, end,
                    Str(h, "markupId"), Str(h, "field"), Str(h, "fieldLabel"), Math.Max(1, Int(h, "count")),
                    Str(h, "file"), Str(h, "key")));
            }
        return new(Str(m, "query"), hits, Bool(m, "done"), Math.Max(0, Int(m, "pagesSearched")),
            Str(m, "error"), Str(m, "scope"), Str(m, "file"), Str(m, "key"),
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty("fileIndex", out var fi)
                && fi.ValueKind == JsonValueKind.Number && fi.TryGetInt32(out var fiv) ? fiv : -1,
            Str(m, "cached"), Bool(m, "cancelled"));
    }

    /// <summary>
    /// One rendered sheet's thumbnail, its <c>dataUrl</c> decoded to the image's bytes. Missing sizes
    /// read as zero; a non-positive <c>dpr</c> is read as 1.
    /// </summary>
    public static SheetThumbnail Thumbnail(JsonElement m)
    {
        var index = Int(m, "index");
        var width = Math.Max(0, Int(m, "width"));
        var height = Math.Max(0, Int(m, "height"));
        var bytes = DataUrlBytes(Str(m, "dataUrl"));
        var dpr = Num(m, "dpr");
        return new(index, width, height, bytes, dpr > 0 ? dpr : 1);
    }

    /// <summary>
    /// A <c>data:…;base64,</c> URL's payload decoded. <c>null</c> where there is no payload to
    /// deliver: not a data URL, no <c>;base64</c> marker before the comma (case-insensitive), or an
    /// undecodable tail.
    /// </summary>
    public static byte[]? DataUrlBytes(string url)
    {
        if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return null;
        var at = url.IndexOf(',');
        if (at < 0) return null;
        if (!url.AsSpan(0, at).EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
        try { return Convert.FromBase64String(url[(at + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// The sheet labels from a <c>labels</c> message: sheet number (an integer string key) -> label
    /// ("A-101"). Negative or malformed numbers and blank labels are dropped.
    /// </summary>
    public static IReadOnlyDictionary<int, string> SheetLabels(JsonElement m)
    {
        var map = new Dictionary<int, string>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("labels", out var ls) && ls.ValueKind == JsonValueKind.Object)
            foreach (var p in ls.EnumerateObject())
                if (int.TryParse(p.Name, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0
                    && p.Value.ValueKind == JsonValueKind.String
                    && p.Value.GetString() is { Length: > 0 } label)
                    map[n] = label;
        return map;
    }

    // MARK: - Navigation (same-file link)

    /// <summary>
    /// A link request: the href the viewer sent plus, when it resolved a same-file destination, its zero-based
    /// page — without the host re-resolving the URI, which it cannot read.
    /// </summary>
    public static LinkTarget Link(JsonElement m)
    {
        var href = Str(m, "href");
        var o = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("href", out var h) && h.ValueKind == JsonValueKind.Object ? h : m;
        int? page = o.ValueKind == JsonValueKind.Object && o.TryGetProperty("page", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var pv) ? pv : null;
        return new(href, page, Str(m, "file"), Math.Max(0, Int(m, "filePage")));
    }

    /// <summary>
    /// The reader's viewport on a sheet. A rect with anything but finite numbers yields an empty
    /// <see cref="ViewportRequest.Rect"/>.
    /// </summary>
    public static ViewportRequest Viewport(JsonElement m)
    {
        var rect = new List<double>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("rect", out var r) && r.ValueKind == JsonValueKind.Array)
            foreach (var x in r.EnumerateArray())
            {
                if (x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d) && double.IsFinite(d)) rect.Add(d);
                else return new(Int(m, "pageIndex"), Array.Empty<double>());
            }
        return new(Int(m, "pageIndex"), rect);
    }

    /// <summary>A string member of a message object, "" when it isn't one.</summary>
    public static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>A finite number member of a message object, 0 when it isn't one.</summary>
    public static double Num(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;

    /// <summary>An integer member: the number rounded, then clamped into int32.</summary>
    public static int Int(JsonElement e, string name)
        => (int)Math.Clamp(Math.Round(Num(e, name)), int.MinValue, int.MaxValue);

    /// <summary>A boolean member; only literal <c>true</c> counts.</summary>
    public static bool Bool(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A string-array member: its string elements in order, anything else skipped.
    /// </summary>
    public static IReadOnlyList<string> Strings(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : Array.Empty<string>();
}
