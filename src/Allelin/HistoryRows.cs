using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What "Show Modified By" adds: the menu item, and the markups window's columns, detail and Changed Since.</summary>
internal static class HistoryRows
{
    public const string ModifiedByKey = "modifiedBy";

    /// <remarks>The column and the detail both use it, so the two cannot drift apart.</remarks>
    public const string ModifiedByTitle = "Modified By";

    public const string ShowModifiedByMenu = "Show Modified By";

    public const string ShowModifiedByTip = "Who last changed each markup, on its row and as a column of the CSV";

    public const string ChangedSinceMenu = "Changed Since…";

    public const string ShowAllMarkupsMenu = "Show All Markups";

    public const string ChangedSinceTip = "List only the markups created or modified after a time";

    /// <remarks>An ISO date read with the invariant culture; empty or unreadable text is no date.</remarks>
    public static DateTimeOffset? Date(string text) =>
        text.Length > 0 && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out DateTimeOffset at) ? at : null;

    /// <summary>The markup's "changedAt" field as a date.</summary>
    public static DateTimeOffset? ChangedAt(JsonObject m) => Date(Markup.Text(m, "changedAt"));

    /// <summary>"Changed Since…", dated once a time is chosen, so the item says what the current rows are.</summary>
    public static string ChangedSinceTitle(DateTimeOffset? since, CultureInfo culture) =>
        since is { } s ? "Changed Since " + HistoryText.When(s, culture) + "…" : ChangedSinceMenu;

    /// <summary>
    /// The window's columns for the "Modified By" menu item: left out unless shown, and then inserted right after
    /// Author, or at the end where there is none.
    /// </summary>
    public static List<MarkupColumn> Columns(IEnumerable<MarkupColumn> columns, bool show)
    {
        List<MarkupColumn> rest = columns.Where(c => c.Key != ModifiedByKey).ToList();
        if (!show)
        {
            return rest;
        }
        int insertAt = rest.FindIndex(c => c.Key == "author");
        rest.Insert(insertAt < 0 ? rest.Count : insertAt + 1, new MarkupColumn(ModifiedByKey, ModifiedByTitle, false, "text"));
        return rest;
    }

    /// <summary>The row's detail line: "modified by …" once someone changed it and the column is shown, empty otherwise.</summary>
    public static string Detail(MarkupRow row, IReadOnlyList<MarkupColumn>? columns) =>
        row.ModifiedBy.Length > 0 && columns != null && columns.Any(c => c.Key == ModifiedByKey)
            ? "modified by " + row.ModifiedBy
            : "";

    /// <summary>
    /// Whether a row was created or modified at or after <paramref name="since"/>: by its change time, or, for a
    /// markup from a file that carries no change time, by its own date.
    /// </summary>
    public static bool Changed(MarkupRow row, DateTimeOffset since) =>
        row.File.Length != 0 && row.ChangedAt is null
            ? row.Date is { } date && date >= since
            : (row.ChangedAt ?? DateTimeOffset.MinValue) >= since;

    /// <summary>The rows a Changed Since picks: all of them while no time is chosen.</summary>
    public static List<MarkupRow> Filter(IEnumerable<MarkupRow> rows, DateTimeOffset? since) =>
        since is not { } s ? rows.ToList() : rows.Where(r => Changed(r, s)).ToList();

    /// <summary>The caption's changed-since suffix.</summary>
    public static string CaptionSuffix(DateTimeOffset since, CultureInfo culture) =>
        " · changed since " + HistoryText.When(since, culture);
}
