using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// The bug report bundle: a folder holding the report as human-readable text and as JSON, plus
/// the screenshot, diagnostics and crash record when there are any. It can be zipped, uploaded
/// or mailed.
public static class BugReportBundle
{
    /// `2026-05-31-1042-7F3A`: sortable and unique enough.
    public static string NewId(DateTime now, Random? random = null) =>
        now.ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture) + "-" +
        (random ?? Random.Shared).Next(0, 0x10000).ToString("X4", CultureInfo.InvariantCulture);

    /// Where bundles live: `Allelin/Reports` under the roaming profile on Windows, under XDG data
    /// elsewhere, `ALLELIN_REPORTS_DIR` overriding both.
    public static string ReportsFolder()
    {
        string? overridden = Environment.GetEnvironmentVariable("ALLELIN_REPORTS_DIR");
        if (overridden is { Length: > 0 }) return overridden;
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Allelin", "Reports");
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg &&
            Path.IsPathRooted(xdg) ? xdg : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        return Path.Combine(data, "allelin", "reports");
    }

    /// ≤ 200 MB attaches; over (or unreadable) and the report says so instead.
    public static DocumentCheck CheckDocument(string? path, Func<string, long>? size = null)
    {
        if (string.IsNullOrEmpty(path)) return new(false, 0, "Save the document first to include it.");
        long bytes;
        try { bytes = (size ?? (p => new FileInfo(p).Length))(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(false, 0, "Save the document first to include it.");
        }
        return bytes <= 200L << 20
            ? new(true, bytes, null)
            : new(false, bytes,
                "Over 200 MB, too large to send. Say so in the report and we'll send you a link to upload it.");
    }

    /// The mail subject: `Allelin PDF bug: …` / `Allelin PDF feature: …`.
    public static string Subject(BugReportDraft d) => "Allelin PDF " + d.Kind.ToLowerInvariant() +
        ": " + (d.Title.Length > 0 ? d.Title
            : d.Happened.Length > 60 ? d.Happened[..60] : d.Happened);

    /// The human-readable half of a bundle, also the body of the fallback mail.
    public static string ReportText(
        BugReportDraft d, string id, BugAppFacts app, IEnumerable<string> attached)
    {
        List<string> lines =
        [
            "Allelin PDF bug report " + id,
            "Type: " + d.Kind,
            "Title: " + (d.Title.Length == 0 ? "(none)" : d.Title),
            "From: " + (d.Email.Length == 0 ? "(no email given)" : d.Email),
            $"App: {app.AppName} {app.Version} ({app.Build}) · {app.Os}",
            "",
            "What happened:", d.Happened.Length == 0 ? "(not given)" : d.Happened, "",
            "What I expected:", d.Expected.Length == 0 ? "(not given)" : d.Expected, "",
            "Steps:", d.Steps.Length == 0 ? "(not given)" : d.Steps, "",
        ];
        List<string> files = [.. attached];
        lines.Add("Attached: " + (files.Count == 0 ? "nothing" : string.Join(", ", files)));
        return string.Join("\n", lines) + "\n";
    }

    /// The machine half: the keys the endpoint's `report` field takes (`edition` says pro/reader).
    public static string ReportJson(BugReportDraft d, string id, BugAppFacts app,
        IEnumerable<string> files, string? via, string? serverId, DateTime created)
    {
        JsonObject o = new()
        {
            ["id"] = id,
            ["kind"] = d.Kind,
            ["title"] = d.Title,
            ["happened"] = d.Happened,
            ["expected"] = d.Expected,
            ["steps"] = d.Steps,
            ["email"] = d.Email,
            ["app"] = app.AppName,
            ["version"] = app.Version,
            ["build"] = app.Build,
            ["edition"] = app.Pro ? "pro" : "reader",
            ["platform"] = app.Platform,
            ["os"] = app.Os,
            ["created"] = created.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture),
            ["files"] = new JsonArray([.. files.Select(f => (JsonNode)JsonValue.Create(f)!)]),
        };
        if (via != null) o["via"] = via;
        if (serverId != null) o["serverId"] = serverId;
        return o.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        });
    }

    /// The files a bundle holds: both reports, then the screenshot, diagnostics, crash record and
    /// document when the draft has them.
    public static IReadOnlyList<string> FileNames(BugReportDraft d)
    {
        List<string> names = ["report.txt", "report.json"];
        if (d.Screenshot != null) names.Add("screenshot.png");
        if (d.Diagnostics != null) names.Add("diagnostics.txt");
        if (d.Crash != null) names.Add("crash.txt");
        if (d.DocumentPath != null) names.Add(Path.GetFileName(d.DocumentPath));
        return names;
    }

    /// Writes the bundle folder and both report formats; `via`/`serverId` are filled only after
    /// the report has gone out. The document is named in the JSON but stays where it is.
    public static WrittenReport Write(BugReportDraft d, BugAppFacts app, string root,
        string id, DateTime now)
    {
        string folder = Path.Combine(root, id);
        Directory.CreateDirectory(folder);
        IReadOnlyList<string> names = FileNames(d);
        File.WriteAllText(Path.Combine(folder, "report.txt"),
            ReportText(d, id, app, names.Where(n => n is not "report.txt" and not "report.json")),
            new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(folder, "report.json"),
            ReportJson(d, id, app, names, null, null, now), new UTF8Encoding(false));
        if (d.Screenshot != null)
            File.WriteAllBytes(Path.Combine(folder, "screenshot.png"), d.Screenshot);
        if (d.Diagnostics != null)
            File.WriteAllText(Path.Combine(folder, "diagnostics.txt"), d.Diagnostics,
                new UTF8Encoding(false));
        if (d.Crash != null)
            File.WriteAllText(Path.Combine(folder, "crash.txt"), d.Crash.Text,
                new UTF8Encoding(false));
        var files = new[] { "report.txt", "report.json", "screenshot.png", "diagnostics.txt",
            "crash.txt" }.Select(n => Path.Combine(folder, n)).Where(File.Exists).ToList();
        return new(id, folder, files, d.DocumentPath, d);
    }

    /// The bundle as one zip: the folder's files first, the document last.
    public static void Zip(WrittenReport w, string zipPath)
    {
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (string file in w.Files)
            zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
        if (w.Document != null && File.Exists(w.Document))
            zip.CreateEntryFromFile(w.Document, Path.GetFileName(w.Document), CompressionLevel.Fastest);
    }

    /// Rewrites report.json once the report has gone out, recording how (`via`) and the
    /// server's reference (`serverId`).
    public static void MarkSent(WrittenReport w, BugAppFacts app, string via, string? serverId,
        DateTime now)
    {
        IEnumerable<string> files =
            w.Files.Select(Path.GetFileName).Select(n => n!).Concat(
            w.Document != null ? [Path.GetFileName(w.Document)!] : []);
        File.WriteAllText(Path.Combine(w.Folder, "report.json"),
            ReportJson(w.Draft, w.Id, app, files, via, serverId, now), new UTF8Encoding(false));
    }

    /// Past bundles the app can show, newest first: the sent ones (a `via` on record), labelled
    /// with the date part of their folder name, the title and the server's reference.
    public static IReadOnlyList<(string Label, string Folder)> Previous(string root)
    {
        if (!Directory.Exists(root)) return [];
        List<(string, string)> found = [];
        foreach (string dir in Directory.GetDirectories(root)
            .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal))
        {
            try
            {
                if (JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "report.json")))
                        is not JsonObject o || o["via"] == null) continue;
                string title = o["title"]?.GetValue<string>() is { Length: > 0 } t
                    ? t : o["kind"]?.GetValue<string>() ?? "Report";
                if (title.Length > 48) title = title[..47] + "…";
                string id = Path.GetFileName(dir);
                string? serverId = o["serverId"]?.GetValue<string>();
                found.Add((
                    (id.Length >= 10 ? id[..10] : id) + " · " + title
                    + (serverId != null ? " · " + serverId : ""), dir));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or JsonException or InvalidOperationException) { }
        }
        return found;
    }

    /// A complete `mailto:` link with subject and body; the body is cut to 6 000 chars.
    public static string Mailto(string subject, string body) =>
        "mailto:support@allelin.example?subject=" + Uri.EscapeDataString(subject) + "&body="
        + Uri.EscapeDataString(body.Length > 6000 ? body[..6000] : body);

    /// The mail body: the bundle note (when one will follow) plus the report text.
    public static string MailBody(string reportText, string? zipName) =>
        (zipName != null
            ? "Please attach “" + zipName + "”: it holds the screenshot, diagnostics and files.\n\n"
            : "") + reportText + "\n—\nSent from Allelin PDF's Help ▸ Report a Bug…\n";

    /// report + bundle as `multipart/form-data`.
    public static MultipartFormDataContent Multipart(string reportJson, byte[] zip, string id)
    {
        MultipartFormDataContent content = new("allelin-" + Guid.NewGuid().ToString("N"));
        StringContent report = new(reportJson, Encoding.UTF8, "application/json");
        content.Add(report, "report");
        ByteArrayContent bundle = new(zip);
        bundle.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        content.Add(bundle, "bundle", "allelin-report-" + id + ".zip");
        return content;
    }

    /// The server's reference from the reply's `id`, or empty when there is none or the reply
    /// isn't JSON.
    public static string ParseReply(string body)
    {
        try { return (JsonNode.Parse(body) as JsonObject)
                   ?.TryGetPropertyValue("id", out var id) == true && id is JsonValue v
                   && v.TryGetValue<string>(out string? s) ? s ?? "" : ""; }
        catch (JsonException) { return ""; }
    }

    /// Sends the bundle as a multipart POST and returns the server's reference. `null` means it
    /// didn't take (no network, a rejection, a zip over 25 MB) and the caller falls back to
    /// `mailto:`.
    public static async Task<string?> UploadAsync(WrittenReport w, string zipPath,
        string userAgent, HttpMessageHandler? handler = null)
    {
        try
        {
            byte[] zip = await File.ReadAllBytesAsync(zipPath);
            if (zip.Length > 25L << 20) return null;
            using HttpClient http = handler != null ? new(handler) : new();
            http.Timeout = TimeSpan.FromSeconds(60);
            using HttpRequestMessage req = new(HttpMethod.Post, BugReportConfig.Endpoint)
            {
                Content = Multipart(await File.ReadAllTextAsync(Path.Combine(w.Folder, "report.json")),
                    zip, w.Id),
            };
            req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            req.Headers.Accept.Add(new("application/json"));
            using HttpResponseMessage resp = await http.SendAsync(req);
            if (!resp.IsSuccessStatusCode) return null;
            return ParseReply(await resp.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException or UriFormatException
            or InvalidOperationException) { return null; }
    }
}
