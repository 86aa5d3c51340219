using System;
using System.Collections.Generic;
using System.IO;

namespace Allelin;

/// <summary>The Help menu's words, and where its items lead.</summary>
public static class HelpText
{
    /// <summary>The Help menu's main item.</summary>
    public const string MenuItem = "Allelin PDF Help";

    /// <summary>What the item is called while no help guide is bundled, so it opens the online one.</summary>
    public const string OnlineMenuItem = "Online Documentation";

    /// <summary>The item that writes a report.</summary>
    public const string ReportMenuItem = "Report a Bug…";

    /// <summary>F1 is the conventional key for help.</summary>
    public const string Shortcut = "F1";

    /// <summary>Where the help guide is hosted.</summary>
    public const string OnlineUrl = "https://www.vendor.example/software/cellapdf/docs/";

    public const string WhatsNewMenuItem = "What’s New";

    /// <summary>The site's release notes.</summary>
    public const string WhatsNewUrl = "https://www.vendor.example/software/cellapdf/#whats-new";

    /// <summary>Where a report goes.</summary>
    public const string SupportAddress = "support@vendor.example";

    /// <summary>The subject a report leaves with.</summary>
    public const string ReportSubject = "Allelin PDF problem report";

    /// <summary>The window the notes open in.</summary>
    public const string WhatsNewTitle = "What’s New in Allelin PDF";

    /// <summary>The bundled guide's file, in the Help folder beside the application.</summary>
    public static string GuidePath(string baseDirectory) => Path.Combine(baseDirectory, "Help", "index.html");

    /// <summary>
    /// What address the menu item opens: the bundled guide where the build carries it, so it works without a
    /// network, and the online guide otherwise.
    /// </summary>
    public static string GuideTarget(string baseDirectory, Func<string, bool>? exists = null) =>
        (exists ?? File.Exists)(GuidePath(baseDirectory)) ? GuidePath(baseDirectory) : OnlineUrl;

    /// <summary>
    /// Whether an address stays in the help window rather than going to the browser: only file addresses inside
    /// the help folder, which is how the guide's pages link to each other.
    /// </summary>
    public static bool StaysInHelpWindow(string uri, string helpFolder)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed) || !parsed.IsFile)
        {
            return false;
        }
        string folder = Path.GetFullPath(helpFolder).TrimEnd(Path.DirectorySeparatorChar);
        return Path.GetFullPath(parsed.LocalPath).StartsWith(folder + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The notes' file, beside the guide.</summary>
    public static string WhatsNewPath(string baseDirectory) => Path.Combine(baseDirectory, "Help", "whatsnew.html");

    /// <summary>The notes the menu item opens, with the site where they weren't bundled.</summary>
    public static string WhatsNewTarget(string baseDirectory, Func<string, bool>? exists = null) =>
        (exists ?? File.Exists)(WhatsNewPath(baseDirectory)) ? WhatsNewPath(baseDirectory) : WhatsNewUrl;

    /// <summary>
    /// The lines a report carries: the application with its version, and its build where that differs, then the
    /// system, then the edition.
    /// </summary>
    public static IReadOnlyList<string> ReportLines(
        string shortVersion, string build, string system, string edition, bool developer) => new[]
    {
        "Allelin PDF " + shortVersion + (string.IsNullOrEmpty(build) || build == shortVersion ? "" : " (" + build + ")")
            + (developer ? " · developer build" : ""),
        system,
        edition,
    };

    /// <summary>What a report starts with: a prompt, room to answer, then the report lines beneath a dash.</summary>
    public static string ReportBody(IEnumerable<string> lines) =>
        "What happened, and what did you expect? If it's about a drawing, attach the PDF if you can.\n\n\n\n—\n"
        + string.Join("\n", lines) + "\n";

    /// <summary>The mail address the report item opens, with the subject and the body escaped as URI data.</summary>
    public static string ReportMailto(IEnumerable<string> lines) =>
        "mailto:" + SupportAddress + "?subject=" + Uri.EscapeDataString(ReportSubject)
        + "&body=" + Uri.EscapeDataString(ReportBody(lines));

    /// <summary>The second line of <see cref="ReportLines"/>: the operating system and the architecture.</summary>
    public static string SystemLine(string osDescription, string architecture) =>
        osDescription.Trim() + " · " + architecture;
}
