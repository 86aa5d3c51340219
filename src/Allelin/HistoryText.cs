using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>The words of one history entry, for the band's rows and the window's list.</summary>
/// <remarks>Pure: nothing here touches a control, so both read the same strings.</remarks>
internal static class HistoryText
{
    public const string Section = "History";
    public const string Loading = "…";

    /// <summary>What a markup with no server history says.</summary>
    public const string NoHistory = "No history yet";

    /// <summary>The title of the window that lists every entry.</summary>
    public const string ShowAllTitle = "History";

    /// <summary>The markup list's switch to the longer answer: "Show All {n}…".</summary>
    public static string ShowAll(int count) => $"Show All {count}…";

    /// <summary>The line shown when the server answers with an error.</summary>
    public static string ServerUnavailable(string error) => "The server's history is unavailable: " + error;

    /// <summary>
    /// "2 May 2018 at 2:31 pm", to the minute, and 24-hour whenever the user's culture writes one, because
    /// <see cref="DateTimeFormatInfo.ShortTimePattern"/> is where that is decided.
    /// </summary>
    public static string When(DateTimeOffset date, CultureInfo culture, TimeZoneInfo? zone = null)
    {
        DateTimeOffset local = TimeZoneInfo.ConvertTime(date, zone ?? TimeZoneInfo.Local);
        return local.ToString("d MMM yyyy", culture) + " at " + local.ToString("t", culture);
    }

    public static string What(HistoryEvent e)
    {
        string verb = e.Kind switch
        {
            "created" => "Created",
            "modified" => "Modified",
            "status" when e.From.Length == 0 || e.From == "None" => "Status set to " + e.To,
            "status" => "Status: " + e.From + " → " + e.To,
            "replied" => Reply(e.Text),
            "moved" => "Moved from " + e.From + " to " + e.To,
            "deleted" => "Deleted",
            _ => e.Kind.Length == 0 ? "Changed" : char.ToUpperInvariant(e.Kind[0]) + e.Kind[1..],
        };
        return e.Source == "server" ? verb + "  ⇅" : verb;
    }

    private static string Reply(string text)
    {
        string oneLine = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        if (oneLine.Length == 0)
        {
            return "Replied";
        }
        return "Replied: “" + (oneLine.Length > 60 ? oneLine[..60] + "…" : oneLine) + "”";
    }

    /// <summary>Who made the change and when, joined by a middle dot, or just the part the event has.</summary>
    public static string Who(HistoryEvent e, CultureInfo culture, TimeZoneInfo? zone = null)
    {
        string by = e.By.Length == 0 ? "Someone" : e.By;
        return string.Join(" · ", new[] { by, e.At is { } at ? When(at, culture, zone) : "" }
            .Where(s => s.Length > 0));
    }

    /// <summary>The row's two faces, for the window's list: what happened, over who and when.</summary>
    public static (string What, string Who) Describe(HistoryEvent e, CultureInfo culture, TimeZoneInfo? zone = null) =>
        (What(e), Who(e, culture, zone));

    /// <summary>The two faces joined on one line.</summary>
    public static string Spoken(HistoryEvent e, CultureInfo culture, TimeZoneInfo? zone = null)
    {
        (string what, string whoLine) = Describe(e, culture, zone);
        return what + ", " + whoLine;
    }

    /// <summary>Every entry as text: two lines each, the second indented, in the order given.</summary>
    public static string AllText(IEnumerable<HistoryEvent> newestFirst, CultureInfo culture, TimeZoneInfo? zone = null) =>
        string.Join("\n", newestFirst.Select(e => { (string what, string whoLine) = Describe(e, culture, zone); return what + "\n    " + whoLine; }));
}
