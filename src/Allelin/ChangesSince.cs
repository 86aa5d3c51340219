using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The "show changes since" tool: its words, its calls into the viewer, and the reading of their answers.</summary>
internal static class ChangesSince
{
    public const string ShowMenu = "Show Changes Since…";

    public const string ClearMenu = "Clear Changes";

    public const string ShowTitle = "Show Changes Since";

    public const string ListTitle = "List Markups Changed Since";

    public const string PromptBody = "Markups created or modified at or after this time.";

    public const string ShowButton = "Show";

    public const string DateChoice = "Since a date and time";

    public const string ShowTip = "Halo every markup created or modified after a time, and list only those";

    /// <remarks>Answers null where the viewer has no history bridge.</remarks>
    public const string LastRevisionBody = "return window.allelin.history ? window.allelin.history.lastRevisionTime() : null;";

    public const string ShowBody = "return window.allelin.history.showChanges(since);";

    public static string RevisionChoice(DateTimeOffset? lastRevision, CultureInfo culture) =>
        "Since the last revision tag (" + (lastRevision is { } r ? HistoryText.When(r, culture) : "none") + ")";

    /// <remarks>
    /// The first ask's seed: the window's last filter, else the revision tag's time, in local time, else today's
    /// midnight.
    /// </remarks>
    public static DateTime Start(DateTimeOffset? previous, DateTimeOffset? lastRevision, DateTime now) =>
        (previous ?? lastRevision) is { } anchor ? anchor.LocalDateTime : now.Date;

    /// <summary>A call's answer read as a time: no time unless it succeeded with a readable date string.</summary>
    public static DateTimeOffset? ParseTime(PageCallResult answer) =>
        answer.Ok && answer.Value.ValueKind == JsonValueKind.String ? HistoryRows.Date(answer.Value.GetString() ?? "") : null;

    /// <summary>A call's arguments: an ISO string, or an explicit null.</summary>
    public static JsonObject ShowArgs(DateTimeOffset? since) => new()
    {
        ["since"] = since is { } s ? Iso(s) : null,
    };

    /// <remarks>UTC, to the millisecond, with a "Z", which a browser's <c>new Date(since)</c> reads unambiguously.</remarks>
    public static string Iso(DateTimeOffset date) =>
        date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The answer's number, 0 where none could be had.</summary>
    public static int Count(PageCallResult answer) =>
        answer.Ok && answer.Value.ValueKind == JsonValueKind.Number && answer.Value.TryGetInt32(out int n) ? n : 0;

    /// <summary>Whether the tool may run: a Pro licence and a ready document.</summary>
    public static bool ShowEnabled(bool pro, bool documentReady) => pro && documentReady;

    /// <summary>Clear needs the tool's conditions and changes currently shown.</summary>
    public static bool ClearEnabled(bool pro, bool documentReady, bool changesShown) =>
        ShowEnabled(pro, documentReady) && changesShown;
}
