using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>Annexe 2's diagnostics section: every fact the maintainer reads about the app,
/// the computer and the document, as plain text.</summary>
public static class BugReportDiagnostics
{
    /// <summary>The settings an Annexe 2 reader needs (not window geometry, nothing personal).</summary>
    public static readonly IReadOnlyList<string> SettingKeys = new[]
    {
        "Theme", "AutosaveMinutes", "CompactAfter", "OcrAutomatic", "ReopenDocuments", "ShowWelcomeAtLaunch", "OpenInTabs",
        "SheetsPlacement", "ThumbnailsPosition", "ToolbarPosition", "OverlayPanels", "OverlayPanelsBelow", "SidebarVisible",
        "InspectorVisible", "ListVisible", "ListGroupHeaders", "ToolPaletteVisible", "Snap", "DefaultScale", "DefaultPrecision",
        "InvertDrawing", "SplitView", "FormHighlight", "ShowLinks", "ShowSpaces", "ShowCollaborators", "AutoCheckUpdates",
        "ShareUsageStatistics", "ToolDefaults"
    };

    private static readonly Regex PathPattern = new(
        @"(?:/home/|/Users/|/Volumes/|/mnt/|/media/|~/|[A-Za-z]:\\\\?|\\\\\\\\)[^""\n,;]*",
        RegexOptions.Compiled);

    /// <summary>Annexe 2: file paths become "(path left out)" everywhere they are written.</summary>
    public static string ScrubPaths(string s) => PathPattern.Replace(s, "(path left out)");

    /// <summary>The JS returns width/height in points of every page (at most 2000) at scale 1,
    /// rounded to two decimals.</summary>
    public const string PageSizesScript = "const d = window.allelin && window.allelin.state && window.allelin.state.doc; if (!d) return []; const out = []; for (let i = 1; i <= Math.min(d.numPages, 2000); i++) { const v = (await d.getPage(i)).getViewport({ scale: 1 }); out.push([Math.round(v.width * 100) / 100, Math.round(v.height * 100) / 100]); } return out;";

    /// <summary>Annexe 2: every listed setting with its VALUE. Long values are truncated, paths
    /// are scrubbed; unset settings read as "(default)".</summary>
    public static IReadOnlyList<string> SettingLines(JsonObject? settings)
    {
        var lines = new List<string>();
        foreach (var key in SettingKeys)
        {
            var node = settings?.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
            if (node is null)
            {
                lines.Add($"{key}: (default)");
                continue;
            }
            var text = node is JsonValue value && value.TryGetValue<string>(out var s) ? s : node.ToJsonString();
            text = ScrubPaths(text);
            if (text.Length > 1200) text = text[..1200] + $"… ({text.Length} characters)";
            lines.Add($"{key}: {text}");
        }
        return lines;
    }

    /// <summary>The last <paramref name="count"/> complete lines of a text file, tolerant of
    /// another process appending at the same time (Annexe 2). Each line caps at <paramref name="maxLine"/> characters.</summary>
    public static IReadOnlyList<string>? Tail(string path, int count, int maxLine = 2000)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Only the end of a long file matters: seek rather than read everything.
            const long window = 4L * 1024 * 1024;
            var seeked = stream.Length > window;
            if (seeked) stream.Seek(-window, SeekOrigin.End);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            // A seek can cut the first line in half.
            if (seeked && lines.Count > 0) lines.RemoveAt(0);
            return lines.Skip(Math.Max(0, lines.Count - count))
                .Select(l => l.Length > maxLine ? l[..maxLine] + $"… ({l.Length} characters)" : l).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The document's own log (Annexe 2), where <see cref="SaveLog"/> keeps it.</summary>
    public static string LogPath(string document) => SaveLog.LogPath(document);

    /// <summary>A page width or height as inches for a human, never the PDF point count: 612 is
    /// "8.5", 792 is "11", 841.9 is "11.69".</summary>
    public static string Inches(double points)
    {
        var inches = Math.Round(points / 72d * 100d) / 100d;
        return inches == Math.Round(inches)
            ? ((long)inches).ToString(CultureInfo.InvariantCulture)
            : inches.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>"8.5 × 11 in; 8.27 × 11.69 in" for a sample of pages, the distinct sizes in page
    /// order with how often each came up: 50 A3 pages then 3 A4 pages give "11.69 × 16.54 in ×50; 8.27 × 11.69 in ×3".</summary>
    public static string PageSizes(IEnumerable<(double width, double height)> sizes)
    {
        var distinct = new List<string>();
        var counts = new Dictionary<string, int>();
        foreach (var (width, height) in sizes)
        {
            var size = Inches(width) + " × " + Inches(height) + " in";
            if (!counts.ContainsKey(size))
            {
                distinct.Add(size);
                counts[size] = 0;
            }
            counts[size]++;
        }
        return string.Join("; ", distinct.Select(k => counts[k] > 1 ? $"{k} ×{counts[k]}" : k));
    }

    /// <summary>The JS side returns every page's width and height at scale 1; anything else is nothing.</summary>
    public static IReadOnlyList<(double width, double height)> ParsePageSizes(System.Text.Json.JsonElement e)
    {
        var list = new List<(double width, double height)>();
        if (e.ValueKind != System.Text.Json.JsonValueKind.Array) return list;
        foreach (var pair in e.EnumerateArray())
        {
            if (pair.ValueKind == System.Text.Json.JsonValueKind.Array && pair.GetArrayLength() == 2)
            {
                if (pair[0].TryGetDouble(out var width) && pair[1].TryGetDouble(out var height)) list.Add((width, height));
            }
        }
        return list;
    }

    /// <summary>"developer build" / "licensed (confirmed 2 days ago)" / "trial, 22 days left" /
    /// "trial ended, no licence (view only)" / "no licence, trial not started".</summary>
    internal static string LicenseState(bool developer, bool licensed, DateTimeOffset? checkedAt, bool needsCheck, TrialStatus trial, DateTimeOffset now)
    {
        if (developer) return "developer build (every feature unlocked)";
        if (licensed)
        {
            var days = checkedAt is { } at ? (int)(now - at).TotalDays : 0;
            return "licensed (confirmed " + (days switch { 0 => "today", 1 => "1 day ago", _ => $"{days} days ago" }) + ")";
        }
        if (needsCheck) return "licensed, not confirmed for over 30 days";
        return trial.Phase switch
        {
            TrialPhase.Active => trial.DaysLeft == 1 ? "trial, 1 day left" : $"trial, {trial.DaysLeft} days left",
            TrialPhase.Expired => "trial ended, no licence (view only)",
            _ => "no licence, trial not started"
        };
    }

    /// <summary>The whole report, plain text: app, system, document and settings headers
    /// (Annexe 2). Null fact = the line stays with "unknown"/"none" rather than disappearing.</summary>
    public static string Build(string id, BugDiagnosticsFacts f)
    {
        var lines = new List<string>
        {
            "Allelin PDF diagnostics",
            "Report: " + id,
            "Generated: " + f.Generated.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ""
        };
        lines.AddRange(new[] { "== App ==",
            "Name: " + f.AppName,
            $"Version: {f.Version} ({f.Build})",
            "Edition: " + (f.Pro ? "editing" : "view only"),
            "License: " + f.License,
            "Platform: " + f.Platform,
            "" });
        lines.AddRange(new[] { "== System ==",
            "OS: " + f.Os,
            "Hardware: " + f.Hardware,
            $"Displays: {f.Displays.Count}: " + string.Join("; ", f.Displays),
            "Language: " + f.Language,
            "Free disk: " + (f.FreeDisk is { } b ? BugReportText.Size(b) : "unknown"),
            "" });

        lines.Add("== Document ==");
        if (f.Document is { } doc)
        {
            lines.Add("File: " + doc.Name);
            lines.Add("Size: " + (doc.Bytes is { } n ? $"{BugReportText.Size(n)} ({n} bytes)" : "not saved yet"));
            lines.Add($"Pages: {doc.Pages}");
            // Never the bare point count: sizes are written in inches.
            lines.Add("Page sizes: " + (doc.PageSizes.Count == 0 ? "unknown" : PageSizes(doc.PageSizes)));
            lines.Add("Unsaved changes: " + (doc.Unsaved ? "yes" : "no"));
        }
        else lines.Add("No document open");
        lines.Add("");

        lines.Add("== Settings ==");
        lines.AddRange(f.Settings);
        lines.Add("");

        if (f.Document?.Path is { } documentPath)
        {
            if (f.DocumentLog is { } docLines)
            {
                lines.Add($"== Document log (.allelin/{Path.GetFileName(BugReportDiagnostics.LogPath(documentPath))}, last {docLines.Count} lines) ==");
                lines.AddRange(docLines.Select(ScrubPaths));
            }
            else
            {
                lines.Add("== Document log ==");
                lines.Add("none yet (the document hasn't been saved by Allelin PDF)");
            }
            lines.Add("");
        }

        lines.Add("== App log ==");
        lines.AddRange(f.AppLog.Count == 0 ? new[] { "none" } : f.AppLog);
        lines.Add("");

        if (f.Crash is { } crash)
        {
            lines.Add($"== Crash report ({crash.Name}, {crash.When.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)}) ==");
            lines.AddRange(crash.Text.Split('\n').Take(400).Select(l => l.TrimEnd('\r')));
        }
        else { lines.Add("== Crash report =="); lines.Add("none newer than the last report"); }
        lines.Add("");
        return string.Join("\n", lines);
    }
}

/// <summary>Whether the open document may go with the report, its size, and why not.</summary>
public sealed record DocumentCheck(bool Allowed, long Bytes, string Refusal);

/// <summary>What the diagnostics knew about the app (Annexe 2): the running version, the platform build, the feature level, the platform, and what the OS calls itself.</summary>
public sealed record BugAppFacts(string AppName, string Version, string Build, bool Pro, string Platform, string Os);

public sealed class BugReportDraft
{
    public string Kind { get; set; } = BugReportText.Kinds[0];
    public string Title { get; set; } = "";
    public string Happened { get; set; } = "";
    public string Expected { get; set; } = "";
    public string Steps { get; set; } = "";
    public string Email { get; set; } = "";
    public byte[]? Screenshot { get; set; }
    public string? Diagnostics { get; set; }
    /// <summary>The document that goes with the report; null = none.</summary>
    public string? DocumentPath { get; set; }
    /// <summary>The crash the report is about, if any.</summary>
    public BugCrash? Crash { get; set; }

    /// <summary>Whether the report has something to say: a title or a description.</summary>
    public bool SaysSomething => Title.Trim().Length > 0 || Happened.Trim().Length > 0;
}

/// <summary>A report as written: its id, folder, files, the document sent with it, and the draft.</summary>
public sealed record WrittenReport(string Id, string Folder, IReadOnlyList<string> Files, string? Document, BugReportDraft Draft);
