using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// Where the "Report a Bug" form sends what it collects, and how big a document may be sent with it.
/// Point <c>ALLELIN_REPORT_ENDPOINT</c> at a receiving script to turn sending on.
/// </summary>
public static class BugReportConfig
{
    /// <summary>Where reports go when no other endpoint is given.</summary>
    public const string DefaultEndpoint = "https://www.halvard.example/api/allelin/report";

    /// <summary>
    /// Reports only send when the endpoint env var is set: no URL, no upload.
    /// </summary>
    public const bool EnabledByDefault = false;

    /// <summary>The largest body uploaded with a report.</summary>
    public const long MaxUploadBytes = 26_214_400;

    /// <summary>The largest document that may go with a report.</summary>
    public const long MaxDocumentBytes = 200L * 1024 * 1024;

    /// <summary>Tail of Allelin PDF's own log sent with the report, so what failed comes with it.</summary>
    public const int LogLines = 300;

    public static string Endpoint =>
        Environment.GetEnvironmentVariable("ALLELIN_REPORT_ENDPOINT") is { Length: > 0 } url ? url : DefaultEndpoint;

    /// <summary>True only when an endpoint is explicitly configured (ALLELIN_REPORT_ENDPOINT).</summary>
    public static bool Enabled =>
        Environment.GetEnvironmentVariable("ALLELIN_REPORT_ENDPOINT") is { Length: > 0 };
}

/// <summary>The screen's words and the rules about what goes into a report, kept out of the
/// application so they can be tested.</summary>
public static class BugReportText
{
    public const string MenuItem = "Report a Bug…";
    public const string PreviousMenuItem = "Previous Bug Reports";
    public const string ShowFolder = "Show Reports Folder";
    public const string NoReports = "No reports sent yet";
    public const string Shortcut = "Ctrl+Alt+B";

    public const string Title = "Report a Bug";
    public const string TypeLabel = "Type:";
    public const string TitleLabel = "Title:";
    public const string HappenedLabel = "What happened:";
    public const string ExpectedLabel = "What you expected:";
    public const string StepsLabel = "Steps:";
    public const string EmailLabel = "Your email:";
    public const string IncludeLabel = "Include:";
    public const string TitlePlaceholder = "One line: what went wrong";

    /// <summary>Optional: only needed if we should be able to reply.</summary>
    public const string EmailPlaceholder = "So we can reply (optional)";
    public const string StepsPlaceholder = "Optional: 1. Open… 2. Click… 3. …";

    public const string ScreenshotBox = "Include a screenshot";
    public const string DiagnosticsBox = "Include diagnostics";
    public const string DocumentBoxPlain = "Include this document";
    public const string WindowSource = "This window";
    public const string ScreenSource = "Whole screen";
    public const string Retake = "Retake";
    public const string WhatIsSentLabel = "What is sent";
    public const string Send = "Send";
    public const string Cancel = "Cancel";

    public const string DiagnosticsTip =
        "Allelin PDF's version and edition, the computer's system and displays, the document's name, size and sheet sizes (never its content), your settings and recent logs";

    public const string SaveFirst = "Save the document first to include it.";

    /// <summary>Shown when the document is too large to send.</summary>
    public const string TooBig = "Over 200 MB, too large to send. Say so in the report and we'll send you a link to upload it.";

    /// <summary>What's really sent, said where it's chosen.</summary>
    public const string DocumentNote =
        "The drawing itself goes with the report. Include it only if you may share it with Halvard Studio; we use it to find the bug and delete it after.";

    public const string NeedSomething = "Give it a title or say what happened.";
    public const string BadEmail = "That email address doesn't look right.";

    /// <summary>What offering the last crash's report is commonly called, and the buttons it's asked with.</summary>
    public const string CrashQuestion = "Allelin PDF crashed last time. Send the report?";
    public const string CrashSend = "Send…";
    public const string CrashNotNow = "Not Now";
    public const string CrashNeverAsk = "Never Ask";
    public const string CrashTitle = "Allelin PDF crashed";
    public const string SentTitle = "Report sent";
    public const string AttachTitle = "Attach the report to the email";
    public const string Reveal = "Reveal";

    /// <summary>
    /// The note above the form.
    /// </summary>
    public static string Note =>
        $"It goes to Halvard Studio support ({BugReportClient.SupportEmail}). Tell us what you did and what went wrong; the screenshot and diagnostics do the rest.";

    /// <summary>The document row, with the file's name and size.</summary>
    public static string DocumentBox(string name, long bytes) =>
        $"{DocumentBoxPlain} (“{name}”, {Size(bytes)})";

    /// <summary>The reminder shown when an uncollected crash report is found.</summary>
    public static string CrashDetail(DateTime when, string where)
        => $"{where} kept a crash report ({when.ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture)}). Sending it to Halvard Studio, with a line on what you were doing, helps us fix it. You see everything before it goes.";

    public static string SentDetail(string serverId, string email) =>
        (string.IsNullOrEmpty(serverId) ? "" : $"Its reference is {serverId}. ")
        + (string.IsNullOrEmpty(email) ? "Thank you." : $"We'll reply to {email}.");

    /// <summary>Shown when the report goes by email, saved as a zip to attach.</summary>
    public static string AttachDetail(string zipPath) =>
        $"Your mail app has a message to {BugReportClient.SupportEmail} ready. The report is saved as “{zipPath}”: attach it to that message, then send it.";

    public static string Size(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double shown = bytes;
        int unit = 0;
        while (shown >= 1000 && unit < units.Length - 1) { shown /= 1000; unit++; }
        return unit == 0
            ? $"{bytes} bytes"
            : shown.ToString(shown < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + units[unit];
    }

    /// <summary>The report's kinds, first one the default.</summary>
    public static readonly IReadOnlyList<string> Kinds =
        ["Bug", "Something looks wrong", "Feature request", "Question"];

    /// <summary>
    /// "What is sent": exactly the parts that will go, so a user can see what they're sending
    /// before they press Send and when the screenshot or document is left out.
    /// </summary>
    public static IReadOnlyList<string> WhatIsSent(bool email, (int Width, int Height)? screenshot,
        bool wholeScreen, bool diagnostics, bool hasDocument, string? documentName, long documentBytes,
        string? crashName, bool online, string platform)
    {
        var lines = new List<string> { "• report.txt: the type, title, what you wrote" + (email ? " and your email" : "") };
        if (screenshot is { } shot)
            lines.Add($"• screenshot.png: {(wholeScreen ? "the whole screen" : "this window, as it was before this dialog opened")} ({shot.Width} × {shot.Height})");
        if (diagnostics)
        {
            var what = "Allelin PDF's version and edition (never the licence key), this computer's " + platform
                + " version, displays, language and free disk space, your settings";
            if (hasDocument) what += $", the document's name, size, page count and sheet sizes (not its content), the last {BugReportConfig.LogLines} lines of its .allelin save log";
            lines.Add("• diagnostics.txt: " + what);
        }
        if (crashName != null) lines.Add($"• crash.txt: the record of {BugReportClient.BugApp}'s last crash ({crashName})");
        if (documentName != null)
            lines.Add($"• {documentName} ({Size(documentBytes)}): the document itself");
        lines.Add(online
            ? "Sent to Halvard Studio's server; by email to support@halvard.example if that fails. A copy stays in Help ▸ Previous Bug Reports."
            : "Sent by email to support@halvard.example: the report is saved as a zip for you to attach. A copy stays in Help ▸ Previous Bug Reports.");
        return lines;
    }

    /// <summary>Enough to tell a mistyped address from one that could be right. We'll find that out by replying.</summary>
    public static bool EmailLooksRight(string email) =>
        email.Length == 0 || Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}

/// <summary>What we know about the open document. No content ever: only the kind of thing it is.</summary>
/// <param name="Path">The file on disk, with its own name, so a bug can be reproduced from the document itself.</param>
public sealed record BugDocumentFacts(
    string Name,
    long? Bytes,
    int Pages,
    IReadOnlyList<(double Width, double Height)> PageSizes,
    bool Unsaved,
    string? Path);

/// <summary>Allelin PDF's last crash report, if it kept one.</summary>
public sealed record BugCrash(string Name, DateTime When, string Text);

/// <summary>Everything about this machine and Allelin PDF that's useful with a bug report. Nothing private.</summary>
public sealed class BugDiagnosticsFacts
{
    public string AppName { get; init; } = "Allelin PDF";
    public string Version { get; init; } = "?";
    public string Build { get; init; } = "?";
    public bool Pro { get; init; }
    public string License { get; init; } = "";
    public string Platform { get; init; } = BugReportClient.BugPlatform;
    public string Os { get; init; } = "";
    public string Hardware { get; init; } = "";
    public IReadOnlyList<string> Displays { get; init; } = [];
    public string Language { get; init; } = "";
    public long? FreeDisk { get; init; }
    public IReadOnlyList<string> Settings { get; init; } = [];

    /// <summary>The document Allelin PDF was working with, if one was open.</summary>
    public BugDocumentFacts? Document { get; init; }

    /// <summary>Lines from that document's .allelin save log.</summary>
    public IReadOnlyList<string>? DocumentLog { get; init; }

    /// <summary>The last saved crash report, if Allelin PDF kept one.</summary>
    public BugCrash? Crash { get; init; }
    public IReadOnlyList<string> AppLog { get; init; } = [];
    public DateTime Generated { get; init; } = DateTime.UtcNow;
}
