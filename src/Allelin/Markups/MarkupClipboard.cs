using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The outcome of pasting markups into the drawing. The view fills it in when the page answers.
internal sealed record PasteResult(bool Ok, int Count, int Skipped, string Reason)
{
    /// The page answered with nothing: not an OK with 0 pasted, nothing happened.
    public static readonly PasteResult None = new(false, 0, 0, "");
}

/// What Copy puts on the clipboard and what Paste does with it. The markups travel as text.
/// Cut is copy-then-delete inside the page, one gesture.
internal static class MarkupClipboard
{
    public const string WindowsFormat = "Allelin.Markups";
    public const string CopyFunction = "copyMarkups";
    public const string CutFunction = "cutMarkups";
    public const string PasteFunction = "pasteMarkups";

    public const string PasteInPlaceTitle = "Paste in Place";
    public const string PasteInPlaceTip = "Paste the copied markups where they were on their sheet";

    public const string SnapshotMessage = "snapshotCopied";
    public const string SnapshotFailed = "The snapshot couldn't be made. Try a smaller area.";

    public static string CopyScript => Js.Value(CopyFunction);
    public static string CutScript => Js.Value(CutFunction);
    public static string PasteScript(string text, PasteAt at) => Js.Value(PasteFunction, text, Options(at));

    /// paste's second argument: at the pointer, at the context menu, or in place.
    public static JsonObject Options(PasteAt at) => at switch
    {
        PasteAt.Context => new JsonObject { ["at"] = "context" },
        PasteAt.InPlace => new JsonObject { ["inPlace"] = true },
        _ => new JsonObject { ["at"] = "pointer" }
    };

    /// Whether a clipboard text is allelin's own markup and not some other text.
    public static bool IsMarkups(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.TrimStart()[0] != '{') return false;

        try
        {
            if (JsonNode.Parse(text) is not JsonObject o) return false;
            if (o["markups"] is not JsonArray { Count: > 0 }) return false;
            return o["kind"] is { } k && k.GetValueKind() == JsonValueKind.String
                   && o["kind"]!.GetValue<string>() == "allelin-markups"
                || o["allelinMarkups"] is not null; // an older one, from before "kind" was written
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// What paste did, read from what pasteMarkups returned. An empty string is None, not an OK.
    public static PasteResult ReadResult(string json)
    {
        if (string.IsNullOrEmpty(json)) return PasteResult.None;

        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return PasteResult.None;
            var ok = o["ok"] is { } n && n.GetValueKind() == JsonValueKind.True;
            return new PasteResult(ok, N(o["n"]), N(o["skipped"]),
                o["reason"] is { } r && r.GetValueKind() == JsonValueKind.String ? o["reason"]!.GetValue<string>() : "");
        }
        catch (JsonException)
        {
            return PasteResult.None;
        }
    }

    /// The status line a paste leaves behind: null where there is nothing to say.
    public static string? Note(PasteResult r)
    {
        if (r.Ok && r.Skipped == 0) return null;

        if (r.Ok) return $"Pasted {Plural(r.Count, "markup")}; {Plural(r.Skipped, "placed PDF")} left out (a placed PDF pastes only into the document it was placed in)";
        return r.Reason.Length == 0 ? null : "Couldn't paste: " + r.Reason;
    }

    private static string Plural(int n, string word) => n == 1 ? "1 " + word : $"{n} {word}s";

    /// What a snapshot copy sent back: nothing, a failure, or the copied markups and the picture.
    public static SnapshotCopy ReadSnapshot(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return SnapshotCopy.None;

        if (m.TryGetProperty("failed", out var failed) && failed.ValueKind == JsonValueKind.True)
            return new SnapshotCopy(true);

        var clip = m.TryGetProperty("clip", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : "";
        var png = m.TryGetProperty("png", out var p) && p.ValueKind == JsonValueKind.String ? DataUrlBytes(p.GetString()) : null;

        return new SnapshotCopy(false, IsMarkups(clip) ? clip : "", png);
    }

    /// A base64 data: URL's bytes; anything else is null.
    public static byte[]? DataUrlBytes(string? url)
    {
        if (url is null || !url.StartsWith("data:", StringComparison.Ordinal)) return null;

        var comma = url.IndexOf(',');
        if (comma < 0 || !url.AsSpan(0, comma).EndsWith(";base64", StringComparison.Ordinal)) return null;

        try { return Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// A count off the wire: 0 if the page omitted it or said something that is not a number.
    internal static int N(JsonNode? n) => n is not null && n.GetValueKind() == JsonValueKind.Number ? n.GetValue<int>() : 0;
}

/// A snapshot copy's answer, read off the page: the clip (text) and the picture (PNG), each on
/// its own. Failed is one that could not make a picture and said so.
internal sealed record SnapshotCopy(bool Failed, string Clip = "", byte[]? Png = null)
{
    /// The page did not answer.
    public static readonly SnapshotCopy None = new(false);
}
