using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Lays out a tool's default appearance as preview shapes for a 160x96 tile. The shapes come from the
/// catalog entry's preset parts. When the preset has no parts, one synthetic part at a sample geometry
/// is used instead. All of it is fitted onto the tile by its bounding box.
/// </summary>
internal static class ToolPreview
{
    public const double Width = 160, Height = 96;
    static readonly HashSet<string> ClosedTypes = new(StringComparer.Ordinal)
        { "polygon", "cloud", "measureArea", "measureVolume", "measurePerimeter" };

    /// <summary>The shapes that draw the entry's parts, each carrying the part's style. A part-less tool
    /// (other than "place") gets one synthetic part at its family's sample geometry, with the preset's
    /// contents and stamp.
    ///
    /// Scale: the parts' bounding box is fitted onto the tile. k = min((width - 28) / geo.width,
    /// (height - 24) / geo.height, 4), and the box is centred on the tile with y flipped.</summary>
    public static IReadOnlyList<PreviewShape> Layout(JsonObject entry, double width = Width, double height = Height)
    {
        var style = entry["style"] as JsonObject ?? new JsonObject();
        var preset = entry["preset"] as JsonObject ?? new JsonObject();
        var type = Markup.Text(entry, "type");
        // Non-object items in the preset's parts drop out.
        var parts = (preset["parts"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new();
        if (parts.Count == 0 && type.Length > 0 && type != "place")
            parts.Add(new JsonObject {
                ["type"] = type,
                ["style"] = style.DeepClone(),
                ["geometry"] = SampleGeometry(type),
                ["contents"] = preset["contents"]?.DeepClone() ?? "",
                ["stamp"] = preset["stamp"]?.DeepClone(),
            });

        // Fit every part's drawing into the tile, so a tool with room to be bigger (an ellipse, a
        // stamp's rectangle) fills it.
        var allX = new List<double>();
        var allY = new List<double>();
        foreach (var p in parts)
            foreach (var (x, y) in GeometryPoints(p["geometry"] as JsonObject))
            {
                allX.Add(x); allY.Add(y);
            }
        var shapes = new List<PreviewShape>();
        if (allX.Count == 0) return shapes;

        var minX = allX.Min(); var maxX = allX.Max();
        var minY = allY.Min(); var maxY = allY.Max();
        var k = Math.Min(Math.Min((width - 28) / Math.Max(maxX - minX, 1),
                                  (height - 24) / Math.Max(maxY - minY, 1)), 4);
        var ox = width / 2 - (minX + maxX) / 2 * k;
        var oy = height / 2 - (minY + maxY) / 2 * k;

        foreach (var part in parts)
        {
            var t = Markup.Text(part, "type");
            var g = part["geometry"] as JsonObject ?? new();
            var s = part["style"] as JsonObject ?? new();
            var stroke = Hex(s["stroke"]); var fill = Hex(s["fill"]);
            // The stroke on the tile is the part's stroke width times the fit scale (capped at 1.5),
            // clamped to 0.75..4.
            var lw = Math.Max(0.75, Math.Min(4, Num(s["width"], 1.5) * Math.Min(k, 1.5)));
            var dash = s["dash"] is JsonArray dl && dl.Count == 2
                ? new[] { Num(dl[0]) * k, Num(dl[1]) * k } : null;
            var opacity = s["opacity"] is null ? 1.0 : Math.Min(1, Num(s["opacity"], 1));
            // A pen part always draws its stroke; every other part only at a positive width.
            var drawStroke = Num(s["width"], 1) > 0 || t == "pen";
            (double, double, double, double)? rect = null;
            if (g["rect"] is JsonArray r && r.Count == 4)
            {
                var (x1, y1) = PDF(Num(r[0]), Num(r[1])); var (x2, y2) = PDF(Num(r[2]), Num(r[3]));
                rect = (Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            }
            var points = (g["points"] as JsonArray)?.Select(Pt).ToList() ?? new();

            switch (t)
            {
                case "snapshot":
                    if (rect is not { } sr) break;
                    if (Markup.Text(part, "image") is not { Length: > 0 } image) break;
                    if (DataUrlBytes(image) is not { } bytes) break;
                    shapes.Add(new PreviewShape(PreviewKind.Image) {
                        X = sr.Item1, Y = sr.Item2, Width = sr.Item3, Height = sr.Item4,
                        ImageBytes = bytes,
                    });
                    break;
                case "ellipse" or "measureCount":
                    if (rect is { } e)
                    {
                        shapes.Add(new PreviewShape(PreviewKind.Ellipse) {
                            X = e.Item1, Y = e.Item2, Width = e.Item3, Height = e.Item4,
                            Stroke = drawStroke ? stroke : null, Fill = fill,
                            FillOpacity = opacity, LineWidth = lw, Dash = dash,
                        });
                    }
                    else
                    {
                        foreach (var (x, y) in points)
                        {
                            shapes.Add(new PreviewShape(PreviewKind.Ellipse) {
                                X = x - 4, Y = y - 4, Width = 8, Height = 8,
                                Stroke = drawStroke ? stroke : null, Fill = fill,
                                FillOpacity = opacity, LineWidth = lw, Dash = dash,
                            });
                        }
                    }
                    break;
                case "pen":
                    var ink = (g["paths"] as JsonArray)?.OfType<JsonArray>() ?? Enumerable.Empty<JsonArray>();
                    foreach (var path in ink)
                        shapes.Add(new PreviewShape(PreviewKind.Polyline) {
                            Points = path.Select(Pt).ToList(),
                            Stroke = stroke, LineWidth = lw, Dash = dash,
                        });
                    break;
                case "highlight" or "underline" or "strikeout":
                    var quads = (g["quads"] as JsonArray)?.OfType<JsonArray>().Where(q => q.Count >= 8)
                                ?? Enumerable.Empty<JsonArray>();
                    foreach (var q in quads)
                    {
                        // The strip's box spans the quad's first and third corners.
                        var (x3, y3) = PDF(Math.Min(Num(q[0]), Num(q[4])), Math.Max(Num(q[5]), Num(q[1])));
                        var (x4, y4) = PDF(Math.Max(Num(q[0]), Num(q[4])), Math.Min(Num(q[5]), Num(q[1])));
                        if (t == "highlight")
                        {
                            shapes.Add(new PreviewShape(PreviewKind.Rect) {
                                X = x3, Y = y3, Width = x4 - x3, Height = y4 - y3,
                                Fill = fill ?? "#FFD426", FillOpacity = 0.5,
                            });
                        }
                        else
                        {
                            // Underline one point above the strip's bottom edge; strikeout across the middle.
                            var y = t == "underline" ? y4 - 1 : (y3 + y4) / 2;
                            shapes.Add(new PreviewShape(PreviewKind.Polyline) {
                                Points = new[] { (x3, y), (x4, y) },
                                Stroke = stroke, LineWidth = lw,
                            });
                        }
                    }
                    break;
                case "callout" or "note" or "text" or "stamp":
                    if (rect is not { } rr) break;
                    // The knee and leaders draw first, under the frame and label.
                    if ((g["callout"] as JsonArray)?.Count >= 2)
                        shapes.Add(new PreviewShape(PreviewKind.Polyline) {
                            Points = (g["callout"] as JsonArray)!.Select(Pt).ToList(),
                            Stroke = stroke ?? "#000000", LineWidth = 1,
                        });
                    if (g["callout"] is JsonArray && g["leaders"] is JsonArray leaders)
                        foreach (var leader in leaders.OfType<JsonArray>().Where(l => l.Count >= 2))
                            shapes.Add(new PreviewShape(PreviewKind.Polyline) {
                                Points = leader.Select(Pt).ToList(),
                                Stroke = stroke ?? "#000000", LineWidth = 1,
                            });
                    if (t == "note")
                    {
                        shapes.Add(new PreviewShape(PreviewKind.Rect) {
                            X = rr.Item1, Y = rr.Item2,
                            Width = rr.Item3, Height = rr.Item4,
                            Fill = stroke ?? "#FFCC00",
                        });
                        break;
                    }
                    shapes.Add(new PreviewShape(t == "stamp" ? PreviewKind.Stamp : PreviewKind.Text) {
                        X = rr.Item1, Y = rr.Item2,
                        Width = rr.Item3, Height = rr.Item4,
                        Fill = fill, FillOpacity = 1,
                        Stroke = drawStroke && !NoBorder(t, s) ? stroke : null,
                        LineWidth = lw, Dash = dash,
                    });
                    var label = t == "stamp"
                        ? (part["stamp"] as JsonObject) is { } sp && Markup.Text(sp, "title") is { Length: > 0 } title
                            ? title : "STAMP"
                        : Markup.Text(part, "contents") is { Length: > 0 } c ? c : "Text";
                    shapes.Add(new PreviewShape(PreviewKind.Text) {
                        X = rr.Item1 + 3, Y = rr.Item2 + 2,
                        Width = Math.Max(0, rr.Item3 - 6), Height = Math.Max(0, rr.Item4 - 4),
                        Text = label,
                        FontSize = Math.Max(6, Math.Min(rr.Item4 * 0.45, 14)),
                        Bold = t == "stamp",
                        Color = Hex(s["color"]) ?? stroke ?? "#000000",
                        // A stamp centres its label; callout and text default to the top-left.
                        Align = t == "stamp" ? "center" : Markup.Text(s, "align") is { Length: > 0 } a ? a : "left",
                        VAlign = t == "stamp" ? "middle" : Markup.Text(s, "valign") is { Length: > 0 } va ? va : "top",
                    });
                    break;
                default:
                    // Every other part draws its rect, or else its points as a polyline, closed for
                    // the closed families.
                    if (rect is { } fr)
                        shapes.Add(new PreviewShape(PreviewKind.Rect) {
                            X = fr.Item1, Y = fr.Item2, Width = fr.Item3, Height = fr.Item4,
                            Fill = fill, FillOpacity = opacity,
                            Stroke = drawStroke ? stroke : null, LineWidth = lw, Dash = dash,
                        });
                    else if (points.Count > 0)
                        shapes.Add(new PreviewShape(PreviewKind.Polyline) {
                            Points = points, Closed = ClosedTypes.Contains(t),
                            Fill = fill, FillOpacity = opacity,
                            Stroke = drawStroke ? stroke : null, LineWidth = lw, Dash = dash,
                        });
                    break;
            }
        }
        return shapes;

        (double, double) PDF(double x, double y) => (ox + x * k, height - (oy + y * k));
        (double, double) Pt(JsonNode? n) => n is JsonArray { Count: >= 2 } arr ? PDF(Num(arr[0]), Num(arr[1])) : (0, 0);
    }

    static double Num(JsonNode? n, double fallback = 0) => Styles.Number(n) ?? fallback;

    static string? Hex(JsonNode? n) => Styles.Colour(n);

    /// A text part whose style sets "border" to false draws no frame stroke.
    static bool NoBorder(string type, JsonObject style)
    {
        if (type == "text" && style["border"] is JsonValue v && v.TryGetValue<bool>(out var border))
            return !border;
        return false;
    }

    /// Every control point a part's geometry carries, for the bbox fit: the rect's two corners, the
    /// points / callout through-points, every leader arm, each pen path and each quad's corners.
    static IEnumerable<(double, double)> GeometryPoints(JsonObject? g)
    {
        if (g is null) yield break;
        if (g["rect"] is JsonArray r && r.Count == 4)
        {
            yield return (Num(r[0]), Num(r[1]));
            yield return (Num(r[2]), Num(r[3]));
        }
        foreach (var key in new[] { "points", "callout" })
            if (g[key] is JsonArray pts)
                foreach (var p in pts.OfType<JsonArray>().Where(a => a.Count >= 2))
                    yield return (Num(p[0]), Num(p[1]));
        if (g["leaders"] is JsonArray leaders)
            foreach (var leader in leaders.OfType<JsonArray>())
                foreach (var p in leader.OfType<JsonArray>().Where(a => a.Count >= 2))
                    yield return (Num(p[0]), Num(p[1]));
        if (g["paths"] is JsonArray paths)
            foreach (var path in paths.OfType<JsonArray>())
                foreach (var p in path.OfType<JsonArray>().Where(a => a.Count >= 2))
                    yield return (Num(p[0]), Num(p[1]));
        if (g["quads"] is JsonArray quads)
            foreach (var q in quads.OfType<JsonArray>())
                for (var i = 0; i + 1 < q.Count; i += 2)
                    yield return (Num(q[i]), Num(q[i + 1]));
    }

    /// The payload of a data URL after its comma, base64-decoded; null on anything that is not a
    /// decodable data URL.
    public static byte[]? DataUrlBytes(string url)
    {
        var comma = url.IndexOf(',');
        if (!url.StartsWith("data:", StringComparison.Ordinal) || comma < 0) return null;
        try { return System.Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    static JsonObject SampleGeometry(string type) => type switch
    {
        "line" or "arrow" or "measureLength" => new JsonObject { ["points"] = Pts((0, 0), (100, 40)) },
        "polyline" or "measurePolylength" => new JsonObject {
            ["points"] = Pts((0, 0), (40, 40), (70, 10), (100, 40))
        },
        "polygon" or "measureArea" or "measurePerimeter" or "cloud" or "measureVolume" => new JsonObject {
            ["points"] = Pts((0, 0), (100, 0), (100, 50), (0, 50))
        },
        // Three counting dots in a row.
        "measureCount" => new JsonObject { ["points"] = Pts((10, 25), (50, 25), (90, 25)) },
        "pen" => new JsonObject { ["paths"] = new JsonArray { Pts((0, 10), (25, 45), (55, 5), (80, 40), (100, 20)) } },
        "highlight" or "underline" or "strikeout" => new JsonObject {
            ["quads"] = new JsonArray { new JsonArray(0, 20, 100, 20, 0, 0, 100, 0) }
        },
        "callout" => new JsonObject {
            ["rect"] = new JsonArray(40, 30, 100, 60),
            ["callout"] = Pts((0, 0), (25, 45), (40, 45)),
        },
        "note" => new JsonObject { ["rect"] = new JsonArray(40, 15, 60, 35) },
        _ => new JsonObject { ["rect"] = new JsonArray(0, 0, 100, 50) },
    };

    static JsonArray Pts(params (double x, double y)[] points) =>
        new(points.Select(p => (JsonNode)new JsonArray(p.x, p.y)).ToArray());
}
