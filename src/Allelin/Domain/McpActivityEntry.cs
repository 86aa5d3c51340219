using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One line of the activity log (<see cref="McpActivityLog"/>): which client
/// ran which tool, when, how long it took, whether it succeeded, what it named.</summary>
internal sealed record McpActivityEntry(
    System.DateTimeOffset At,
    string Session,
    string Client,
    string Tool,
    IReadOnlyList<string> Touched,
    int Ms,
    bool Ok,
    string? Error)
{
    /// <summary>The line <see cref="McpActivityLog.Entry"/> wrote, read back into a value;
    /// null on a line without a readable time.</summary>
    public static McpActivityEntry? FromJson(JsonObject o)
    {
        string? Str(string s) => o[s] is JsonValue v && v.TryGetValue(out string x) ? x : null;
        if (o["at"] is not JsonValue atv || !atv.TryGetValue(out string? at)
            || !System.DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var when)) return null;
        var touched = o["touched"] is JsonArray arr
            ? [.. arr.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null).OfType<string>()]
            : new List<string>();
        return new McpActivityEntry(
            when,
            Str("session") ?? "",
            Str("client") ?? "",
            Str("tool") ?? "",
            touched,
            o["ms"] is JsonValue mv && mv.TryGetValue(out int ms) ? ms : 0,
            o["ok"] is not JsonValue okv || !okv.TryGetValue(out bool ok) || ok,
            o["error"] is JsonValue ev && ev.TryGetValue(out string? e) ? e : null);
    }

    /// <summary>The touched markups, comma-joined.</summary>
    public string TouchedText => string.Join(", ", Touched);

    /// <summary>The entry's time in local time, formatted for the given culture.</summary>
    public string TimeText(CultureInfo? culture = null) =>
        At.ToLocalTime().ToString("G", culture ?? CultureInfo.CurrentCulture);

    /// <summary>A detail line for the entry — client, tool, touched markups, time and
    /// any error, empty parts dropped.</summary>
    public string Description(CultureInfo? culture = null) => string.Join(" · ",
        new[] { Client, Tool, TouchedText, TimeText(culture), Ok ? "" : "error " + Error }
            .Where(s => !string.IsNullOrEmpty(s)));
}
