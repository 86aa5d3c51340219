using System.Text.Json;

namespace Allelin;

/// <summary>The hint that a sheet's drawing is very dense: whether to show
/// it, and which sheet the reader clicked.</summary>
internal static class RasterizeHint
{
    public const string Type = "slowSheet";

    /// <summary>Whether the hint has been shown this session.</summary>
    public static bool ShownThisSession { get; set; }

    /// <summary>It appears for a Pro reader on a document that is not
    /// read-only: not when the reader turned it off, not once this session
    /// has seen it.</summary>
    public static bool ShouldShow(bool hintOff, bool shownThisSession, bool pro, bool readOnly) =>
        !hintOff && !shownThisSession && pro && !readOnly;

    /// <summary>Which sheet the reader clicked, zero-based
    /// (<c>-1</c> when the message has no usable page).</summary>
    public static int Page(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object
        && m.TryGetProperty("page", out var p)
        && p.ValueKind == JsonValueKind.Number
        && p.TryGetInt32(out var n)
            ? n
            : -1;
}
