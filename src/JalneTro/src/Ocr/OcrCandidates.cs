/*
 * Turns a JSON payload of OCR page candidates into immutable records. Parse accepts either an
 * object or a string holding JSON, hands each entry of the "pages" array to ParsePage and keeps
 * only the entries it returns, then reads "count" and "minGlyphs" from the top level. Each
 * candidate then derives a display name and page geometry from its own fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Allelin;

internal sealed record OcrCandidate(
    int Index,
    string Sheet,
    string Label,
    int Glyphs,
    int Words,
    double[] Region,
    double[] View,
    int Rotate,
    double Width,
    double Height)
{
    /// <summary>
    /// Index is zero-based, so an unlabeled page with index 2 shows as "Sheet 3".
    /// </summary>
    public string Name => Label.Length > 0 ? Label : $"Sheet {Index + 1}";

    /// <summary>
    /// Being expression-bodied, this is recomputed from View and Rotate on every read.
    /// </summary>
    public OcrPageGeometry Geometry => OcrPageGeometry.From(View, Rotate);

    /// replace the crop, and do not touch anything else.
    public OcrCandidate WithRegion(double[] region) => this with { Region = region };
}

internal sealed record OcrCandidates(
    IReadOnlyList<OcrCandidate> Pages,
    int Count,
    int MinGlyphs)
{
    /// <summary>
    /// Uses the same minGlyphs default of 20 that Parse applies when the key is absent.
    /// </summary>
    public static readonly OcrCandidates Empty = new(Array.Empty<OcrCandidate>(), 0, 20);

    /// malformed input is treated as nothing, not an error.
    public static OcrCandidates Parse(JsonElement value)
    {
        try
        {
            // The string's contents are parsed as JSON and handled recursively; a null string
            // becomes the text "null", whose root is not an Object, so the result is Empty.
            if (value.ValueKind == JsonValueKind.String)
            {
                using JsonDocument inner = JsonDocument.Parse(value.GetString() ?? "null");
                return Parse(inner.RootElement);
            }
            if (value.ValueKind != JsonValueKind.Object)
            {
                return Empty;
            }
            List<OcrCandidate> pages = new();
            if (value.TryGetProperty("pages", out JsonElement list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement p in list.EnumerateArray())
                {
                    // Entries that are not objects or lack a usable view come back null and are
                    // dropped, so Pages can be shorter than the source array.
                    if (ParsePage(p) is OcrCandidate c)
                    {
                        pages.Add(c);
                    }
                }
            }
            return new OcrCandidates(
                pages,
                (int)Ocr.Num(value, "count"),
                value.TryGetProperty("minGlyphs", out _) ? (int)Ocr.Num(value, "minGlyphs") : 20);
        }
        catch (JsonException)
        {
            // Only JsonException is caught here; other exception types still reach the caller.
            return Empty;
        }
    }

    private static OcrCandidate ParsePage(JsonElement p)
    {
        if (p.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        double[] view = Ocr.Box(p, "view");
        if (view == null)
        {
            return null;
        }
        // Sheet falls back to the raw index, not the one-based display number.
        int index = (int)Ocr.Num(p, "index");
        string sheet = Str("sheet");
        return new OcrCandidate(
            index,
            sheet.Length > 0 ? sheet : index.ToString(CultureInfo.InvariantCulture),
            Str("label"),
            (int)Ocr.Num(p, "glyphs"),
            (int)Ocr.Num(p, "words"),
            Ocr.Box(p, "region"),
            view,
            (int)Ocr.Num(p, "rotate"),
            Ocr.Num(p, "width"),
            Ocr.Num(p, "height"));

        // Missing keys and non-string values both yield "", which makes Name fall back to the
        // sheet number and sheet fall back to the index.
        string Str(string key)
        {
            return p.TryGetProperty(key, out JsonElement e) && e.ValueKind == JsonValueKind.String
                ? e.GetString() ?? ""
                : "";
        }
    }
}
