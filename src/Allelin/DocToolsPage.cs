using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the document tools (Combine, Reduce, Headers &amp; Footers, and the page tools and
/// Rasterize that share their runs) hand the page, and how their answers are read. An answer is read
/// leniently: a field the page did not send, or sent as something else, reads as zero or false, so an
/// older drawing view still gives a report instead of a crash.</summary>
internal static class DocToolsPage
{
    /// <summary>How long a whole-document run may take: joining many files or recompressing every
    /// picture of a large set is minutes of work, and the progress dialog's Stop ends it sooner.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    /// <summary>The width in pixels of the headers preview the page draws: twice the dialog's
    /// 300-pixel picture, so it stays sharp on a 200 % screen.</summary>
    const int PreviewWidth = 600;

    /// <summary>The sources of <c>combine.run(sources, options)</c>, in the order they are joined:
    /// each file's address (<paramref name="urlFor"/> registers it) and its name, which the page uses
    /// for the bookmarks, the page labels made from file names, and its progress.</summary>
    public static JsonObject CombineArgs(IEnumerable<string> files, Func<string, string> urlFor, JsonObject options)
    {
        var sources = new JsonArray();
        foreach (var file in files)
            sources.Add(new JsonObject { ["url"] = urlFor(file), ["name"] = Path.GetFileName(file) });
        return new() { ["sources"] = sources, ["options"] = options };
    }

    /// <summary>The options of <c>optimize.run(options)</c>, as Reduce's dialog made them.</summary>
    public static JsonObject ReduceRunArgs(JsonObject options) => new() { ["options"] = options };

    /// <summary>Where <c>optimize.write(url)</c> puts the reduced file: a registered address for a
    /// copy, or null to replace the open document.</summary>
    public static JsonObject ReduceWriteArgs(string? url) => new() { ["url"] = url };

    /// <summary>The spec and width of <c>headers.preview(spec, width)</c>.</summary>
    public static JsonObject PreviewArgs(JsonObject spec) => new() { ["spec"] = spec, ["width"] = PreviewWidth };

    /// <summary>The spec of <c>headers.apply(spec)</c>.</summary>
    public static JsonObject HeadersArgs(JsonObject spec) => new() { ["spec"] = spec };

    /// <summary>The preview's picture: the PNG bytes of the <c>data:image/png;base64,</c> URL the
    /// page answers with, or null for anything else.</summary>
    public static byte[]? PreviewPng(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } url) return null;
        var comma = url.IndexOf(',');
        if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0
            || !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
        try { return Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>A tool's answer as an object. The bridge hands some answers over as JSON text, which
    /// is parsed; anything that is not an object reads as an empty one.</summary>
    public static JsonObject Object(JsonElement value)
    {
        try
        {
            var node = value.ValueKind switch
            {
                JsonValueKind.Object => JsonNode.Parse(value.GetRawText()),
                JsonValueKind.String => JsonNode.Parse(value.GetString() ?? ""),
                _ => null,
            };
            return node as JsonObject ?? new();
        }
        catch (JsonException) { return new(); }
    }

    /// <summary>A count: the field's number rounded and held within <see cref="int"/>, or 0.</summary>
    public static int Int(JsonObject o, string key)
        => (int)Math.Clamp(Long(o, key), int.MinValue, int.MaxValue);

    /// <summary>A byte size: the field's number rounded, or 0.</summary>
    public static long Long(JsonObject o, string key)
    {
        if (o[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return 0;
        var text = v.ToJsonString();
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole)) return whole;
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || double.IsNaN(d)) return 0;
        return d >= long.MaxValue ? long.MaxValue : d <= long.MinValue ? long.MinValue : (long)Math.Round(d);
    }

    /// <summary>True only where the field is <c>true</c>.</summary>
    public static bool Flag(JsonObject o, string key)
        => o[key] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
}
