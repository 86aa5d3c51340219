using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The sync feature's user-facing text: dialog titles, bodies, buttons and the status chip.
/// </summary>
internal static class SyncText
{
    // Dialogs: a new issue of the sheet, a pull, an upload.

    public const string VersionTitle = "A new issue of this sheet was uploaded";
    public const string UpdateSheetsButton = "Update Sheets";
    public const string LaterButton = "Later";

    public const string PullFailedTitle = "Couldn't download the project's sheet";

    public const string NothingToUpdateTitle = "Nothing to update";
    public const string NothingToUpdateBody = "The project's PDF has no sheets matching this document's sheet numbers.";

    public const string ReplaceButton = "Replace";

    public const string UploadBody = "Everyone in the project will be offered the new issue; their markups stay in place.";
    public const string UploadButton = "Upload";
    public const string NotNowButton = "Not Now";

    public const string UploadFailedTitle = "Upload failed";

    /// <summary>The server product's name as shown to users.</summary>
    public const string ServerProduct = "Allelin PDF Server";

    /// <summary>A server on this domain is the hosted service, every other one is self-hosted.</summary>
    public const string HostedDomain = "hosted-sync.example";

    public const string JoinTitle = "Join a Sync Server";
    public const string JoinPrompt =
        "Enter your office's sync server and the invite code you were given." +
        $"\nSelf-hosted: the address your IT set up." +
        $"\nHosted by Example Cloud: https://yourfirm.{HostedDomain}";
    public const string ServerPlaceholder = "https://sync.yourfirm.com:8787";
    public const string CodePlaceholder = "J6GV-0WDS-ZJ3B";
    public const string EmailPlaceholder = "you@yourfirm.com";

    public const string ConnectPrompt = "Markups on this document will sync with everyone in the project. The path is where the sheet lives inside the project.";

    /// <summary>The status chip's text: filled for live, hollow for offline, the project named.</summary>
    public static string? Status(SyncLink? link, SyncStatus? status)
    {
        if (link is null) return null;
        var state = status?.State is { Length: > 0 } s ? s : "connecting";
        int pending = status?.Pending ?? 0;
        string dot = state == "live" ? "●" : state == "offline" ? "○" : "◌";
        string text = $"{dot} {link.DisplayName}";
        if (pending > 0) text += $" · {pending} pending";
        if (state == "offline") text += " · offline";
        return text;
    }

    /// <summary>The tooltip: what the document is linked to, then the latest problem.</summary>
    public static string Tooltip(SyncLink link, SyncStatus? status)
    {
        string text = $"Syncing \"{link.Path}\" with {link.DisplayName} on {link.Server}";
        string? error = status?.Error;
        if (error is { Length: > 0 }) text += "\n" + error;
        return text;
    }

    /// <summary>The dialog body for a new issue somebody else uploaded, named by path and by uploader when it knows them.</summary>
    public static string VersionBody(SyncVersion v, SyncLink? link)
    {
        string by = v.By.Length > 0 ? v.By : "Someone";
        string path = link?.Path is { Length: > 0 } p ? p : "this document";
        return string.Format(CultureInfo.CurrentCulture,
            "{0} uploaded version {1} of {2} to the project. Update Sheets slip-sheets it in: your markups stay in place and keep syncing.",
            by, v.DocRev, path);
    }

    /// <summary>The slip plan for the shared sheets the open document can match, titled with the file's name when it has one.</summary>
    public static SlipPlan? PullPlan(SheetMatch match, SyncLink link, int pageIndex, string pageLabel, int pageCount)
    {
        if (match.Matches.Count == 0) return null;
        string file = link.Path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? link.Path;
        return SlipPlan.For(match, file.Length > 0 ? file : link.DisplayName, pageIndex, pageLabel, pageCount);
    }

    /// <summary>The confirmation title for an upload a recipe's export offered.</summary>
    public static string UploadTitle(SyncLink link) => "Upload the new sheets to " + link.DisplayName + "?";

    /// <summary>
    /// Whether a finished export should offer to upload: only on a linked document when no
    /// other batch is running, and never when the export came from a sync update.
    /// </summary>
    public static bool OfferUpload(bool linked, bool batchRunning, bool fromSync) =>
        linked && !batchRunning && !fromSync;

    /// <summary>The confirmation after joining a server with a valid invite.</summary>
    public static string JoinedTitle(string projectName) => "Joined " + (projectName.Length > 0 ? projectName : "the project");
    public static string JoinedBody(string projectName, string server) =>
        $"This computer can now connect documents to {(projectName.Length > 0 ? projectName : "the project")} on {server}.";

    public static string ConnectTitle(string fileName) => "Connect \"" + fileName + "\" to a project";

    public static string NoProjects(string server) =>
        "You are not a member of any project on " + server + " yet. Ask for an invite code.";
}

/// <summary>
/// The scripts run in the page for sync: the message posts, the connect and disconnect
/// calls, and the async bodies whose answers are posted back as shellAsync messages.
/// </summary>
internal static class SyncScripts
{
    public const string WebView2Post = "window.chrome.webview.postMessage";
    public const string WebKitPost = "window.webkit.messageHandlers.allelin.postMessage";

    public const string Disconnect = "if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0";

    /// <summary>The body that redeems an invite code.</summary>
    public const string RedeemBody = "return await window.allelin.sync.redeem(server, code, name, email, existing);";

    /// <summary>The body that lists the projects the token is a member of.</summary>
    public const string ProjectsBody =
        "const r = await fetch(server + '/api/v1/projects', { headers: { Authorization: 'Bearer ' + token } }); " +
        "if (!r.ok) throw new Error('projects failed: ' + r.status); return await r.json();";

    /// <summary>The body that checks the project holds a document at this path, uploading it when it does not; returns "uploaded" or "exists".</summary>
    public const string EnsureDocumentBody =
        "const docs = await window.allelin.sync.documents(server, token, project); " +
        "if (!docs.some(function (d) { return String(d.path).toLowerCase() === path.toLowerCase(); })) " +
        "{ await window.allelin.sync.upload(server, token, project, path); return 'uploaded'; } return 'exists';";

    /// <summary>The body that finds the newest issue of the shared sheets.</summary>
    public const string PullVersionBody =
        "return JSON.parse(await window.allelin.sync.pullVersion(server, token, project, path));";

    /// <summary>The body that uploads the document.</summary>
    public const string UploadBody = "return await window.allelin.sync.upload(server, token, project, path);";

    /// <summary>The connect options the page merges; the native link always names its own server.</summary>
    public static JsonObject ConnectOptions(SyncLink link, string token, string client, JsonObject? inserts = null, JsonObject? projectTools = null)
    {
        JsonObject options = new()
        {
            ["server"] = link.Server,
            ["token"] = token,
            ["project"] = link.Project,
            ["path"] = link.Path,
            ["client"] = client,
            ["head"] = link.Head,
            ["queue"] = link.Queue.DeepClone(),
        };
        if (link.DocRev is { } rev) options["docRev"] = rev;
        if (link.Protocol is { } protocol) options["protocol"] = protocol;
        if (inserts is { Count: > 0 }) options["inserts"] = inserts.DeepClone();
        if (projectTools is not null) options["projectTools"] = projectTools.DeepClone();
        return options;
    }

    /// <summary>The connect call for the link, built from ConnectOptions.</summary>
    public static string Connect(SyncLink link, string token, string client, JsonObject? inserts = null, JsonObject? projectTools = null) =>
        $"window.allelin.sync.connect({ConnectOptions(link, token, client, inserts, projectTools).ToJsonString()}); 0";

    /// <summary>The argument object for the calls that take server/token/project/path.</summary>
    public static JsonObject LinkArgs(SyncLink link, string token) => new()
    {
        ["server"] = link.Server,
        ["token"] = token,
        ["project"] = link.Project,
        ["path"] = link.Path,
    };

    /// <summary>The argument object for the redeem call.</summary>
    public static JsonObject RedeemArgs(string server, string code, string name, string email, string? existing) => new()
    {
        ["server"] = server,
        ["code"] = code,
        ["name"] = name,
        ["email"] = email,
        ["existing"] = existing,
    };

    /// <summary>The argument object for the projects call.</summary>
    public static JsonObject ProjectsArgs(string server, string token) => new()
    {
        ["server"] = server,
        ["token"] = token,
    };

    /// <summary>The argument object for the ensureDocument body.</summary>
    public static JsonObject EnsureDocumentArgs(string server, string token, string project, string path) => new()
    {
        ["server"] = server,
        ["token"] = token,
        ["project"] = project,
        ["path"] = path,
    };

    /// <summary>A script that runs an async body, binds its arguments first, and posts the answer back as a shellAsync message.</summary>
    public static string Async(int id, string body, JsonObject args, string post)
    {
        StringBuilder bind = new();
        foreach ((string name, JsonNode? value) in args)
        {
            string key = name;
            if (key.Length == 0 || (!char.IsLetter(key[0]) && key[0] != '_') || !key.All(c => char.IsLetterOrDigit(c) || c == '_'))
                throw new ArgumentException("Not an argument name: " + key, nameof(args));
            bind.Append("const ").Append(key).Append(" = a.").Append(key).Append("; ");
        }
        string ident = id.ToString(CultureInfo.InvariantCulture);
        return "(async function (a) { " + bind + body + " })(" + args.ToJsonString()
            + $").then(function (v) {{ {post}({{ type: 'shellAsync', id: {ident}, ok: true, value: JSON.stringify(v === undefined ? null : v) }}); }}, function (e) {{ {post}({{ type: 'shellAsync', id: {ident}, ok: false, error: String(e && e.message || e) }}); }}); 0";
    }
}

/// <summary>
/// A page call's outcome: whether it answered, the page's own value on success, the page's own error on failure.
/// </summary>
internal sealed record PageCallResult(bool Ok, JsonElement Value, string Error)
{
    /// <summary>A failure carrying the page's reason.</summary>
    public static PageCallResult Failed(string error) => new(false, default, error);
}
