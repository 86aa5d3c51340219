using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allelin;

/// <summary>Where overlay.apply has got to — the payload the surface's progress dialog shows. Cancelled is true
/// when the message reports a break.</summary>
internal sealed record OverlayProgressMessage(string Phase, int Done, int Total, bool Cancelled)
{
    /// <summary>The wire object's phase, its counts and whether it reports a user's break.</summary>
    public static OverlayProgressMessage Parse(JsonElement m) => new(
        Phase: PageMessage.Str(m, "phase"),
        Done: Math.Max(0, PageMessage.Int(m, "done")),
        Total: Math.Max(0, PageMessage.Int(m, "total")),
        Cancelled: PageMessage.Bool(m, "cancelled") || PageMessage.Str(m, "phase") == "cancelled");

    /// <summary>What sits behind this phase on the overall bar: a start and how much it covers.</summary>
    private (double Start, double Span) Range => Phase switch
    {
        "open" => (0.0, .1),
            "render" => (.1, .5),
            "align" => (.6, .1),
            "compose" => (.7, .1),
            "encode" => (.8, .1),
            "write" => (.9, .1),
            "cancelled" => (-1, 0),
            _ => (1, 0),
    };

    /// <summary>The bar fraction this message implies, clamped to 0..1; a cancelled message holds the bar at
    /// <paramref name="previous"/>.</summary>
    public double Fraction(double previous)
    {
        var (start, span) = Range;
        if (start < 0)
            return Math.Clamp(previous, 0, 1);
        var on = start + span * Done / Math.Max(1, Total);
        return Math.Clamp(on, 0, 1);
    }

    /// <summary>What the dialog words the apply as while this phase is running. render's own wording names the
    /// sheet being drawn, counted one more than the engine's 0-based count.</summary>
    public string Text => Phase switch
    {
        "open" => "Opening the sheets…",
        "render" => string.Create(CultureInfo.InvariantCulture, $"Drawing sheet {Math.Min(Done + 1, Math.Max(1, Total))} of {Math.Max(1, Total)}…"),
        "align" => "Lining the sheets up…",
        "compose" => "Combining the colours…",
        "encode" => "Writing the picture…",
        "write" => "Saving…",
        "cancelled" => "Cancelled",
        _ => "Done",
    };
}

/// <summary>The saved overlay's own outcome: its label, the inserted-cell total when the engine gave one, the
/// bytes written, and whether the file was written.</summary>
internal sealed record OverlayResult(string Label, int? Inserted, long Bytes, bool Written)
{
    /// <summary>The wire object's label, its inserted total when given, its byte count and its written flag.</summary>
    public static OverlayResult Parse(JsonElement m) => new(
        Label: m.ValueKind == JsonValueKind.Object ? PageMessage.Str(m, "label") : "",
        Inserted: m.ValueKind == JsonValueKind.Object &&
                  m.TryGetProperty("inserted", out var n) && n.ValueKind == JsonValueKind.Number &&
                  n.TryGetInt32(out var v)
            ? v
            : null,
        Bytes: m.ValueKind == JsonValueKind.Object &&
                m.TryGetProperty("bytes", out var b) && b.ValueKind == JsonValueKind.Number &&
                b.TryGetInt64(out var x)
            ? x
            : 0,
        Written: PageMessage.Bool(m, "written"));
}

/// <summary>The preview an apply leaves behind: the PNG bytes, taken from a <c>data:</c> URL, its size in pixels
/// and its label.</summary>
internal sealed record OverlayPreview(byte[]? Png, int Width, int Height, string Label)
{
    /// <summary>The wire object's PNG data URL, size and label, or the empty no-preview value when the object is absent.</summary>
    public static OverlayPreview Parse(JsonElement m) => m.ValueKind != JsonValueKind.Object
        ? new(null, 0, 0, "")
        : new(OverlayPages.DataUrlBytes(PageMessage.Str(m, "png")),
            Math.Max(0, PageMessage.Int(m, "w")), Math.Max(0, PageMessage.Int(m, "h")),
            PageMessage.Str(m, "label"));
}

/// <summary>What a supplied stream gathered as a picture to trace — the PNG, its size, the placement transform,
/// how many pages the gathering used, and its name. <c>PageCount == 0</c> with a null Png means nothing was
/// gathered.</summary>
internal sealed record OverlaySourcePicture(byte[]? Png, int Width, int Height, double[] Transform, int PageCount, string Name)
{
    /// <summary>The identity transform.</summary>
    public static readonly double[] Identity = [1, 0, 0, 1, 0, 0];

    /// <summary>The wire object's PNG data URL, size, transform, page count and name, or the empty value when
    /// the object is absent: the identity transform stands in unless the wire names exactly six terms forming an
    /// invertible transform.</summary>
    public static OverlaySourcePicture Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object)
            return new(null, 0, 0, Identity, 0, "");
        var terms = new List<double>();
        if (m.TryGetProperty("transform", out var t) && t.ValueKind == JsonValueKind.Array)
            foreach (var x in t.EnumerateArray())
                if (x.ValueKind == JsonValueKind.Number)
                    terms.Add(x.GetDouble());
        return new(OverlayPages.DataUrlBytes(PageMessage.Str(m, "png")),
            Math.Max(1, PageMessage.Int(m, "w")), Math.Max(1, PageMessage.Int(m, "h")),
            terms.Count == 6 && Math.Abs(terms[0] * terms[3] - terms[1] * terms[2]) > 1e-12
                ? terms.ToArray()
                : Identity,
            Math.Max(0, PageMessage.Int(m, "pageCount")), PageMessage.Str(m, "name"));
    }
}
