using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Which account is signed in to a provider (model §3.5).</summary>
internal sealed record CloudIdentity(string Id, string DisplayName, string? Email);

/// <summary>
/// A cloud failure the service reports as data (model §4.2). The service is
/// `N=5_C=1` — its error model is the exception model, but an exception cannot
/// cross `JSONRPC` (`CONVENTION.md` T-7) — so its failures ride in the result
/// value, and the sender throws this on the way out (§9.5).
/// </summary>
internal sealed class CloudException : Exception
{
    public CloudErrorKind Kind { get; }
    public int Status { get; }
    public long Limit { get; }
    public string Detail { get; }

    public CloudException(
        CloudErrorKind kind,
        string detail = "",
        int status = 0,
        long limit = 0,
        Exception? inner = null)
        : base(CloudWords.Error(kind, detail, status, limit), inner)
    {
        Kind = kind;
        Detail = detail;
        Status = status;
        Limit = limit;
    }

    /// <summary>Map a failure onto the service's vocabulary (the TS `From`).</summary>
    public static CloudException From(Exception e)
    {
        if (e is CloudException ce) return ce;
        if (e is OperationCanceledException)
            return new CloudException(CloudErrorKind.Cancelled, inner: e);
        if (e is HttpRequestException or System.Net.Sockets.SocketException)
            return new CloudException(CloudErrorKind.Network, e.Message, inner: e);
        if (e is JsonException)
            return new CloudException(CloudErrorKind.Http,
                "The service's answer couldn't be read", inner: e);
        return new CloudException(CloudErrorKind.Unknown, e.Message, inner: e);
    }
}

/// <summary>Which names are PDFs, and the shared arrangement (model §2.1.2).</summary>
internal static class CloudSort
{
    public static bool IsPdf(string name, string? mime) =>
        string.Equals(mime, "application/pdf", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>Folders first, then PDFs, each natural-ordered by name.</summary>
    public static List<CloudItem> Arrange(IEnumerable<CloudItem> items) =>
        items.Where(i => i.IsFolder || i.IsPdf)
             .OrderBy(i => i.IsFolder ? 0 : 1)
             .ThenBy(i => i.Name, NaturalComparer.Instance)
             .ToList();

    /// <summary>
    /// Case-insensitive, with runs of digits compared by value — byte for byte
    /// the TS <c>NATURAL</c> collator (model §2.1.1), so the two legs order one
    /// listing the same way.
    /// </summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        public int Compare(string? x, string? y)
        {
            x ??= "";
            y ??= "";
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int a = i, b = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string dx = x[a..i].TrimStart('0');
                    string dy = y[b..j].TrimStart('0');
                    if (dx.Length != dy.Length) return dx.Length.CompareTo(dy.Length);
                    int cmp = string.CompareOrdinal(dx, dy);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    int cmp = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                    if (cmp != 0) return cmp;
                    i++;
                    j++;
                }
            }
            int lenCmp = (x.Length - i).CompareTo(y.Length - j);
            return lenCmp != 0 ? lenCmp : string.CompareOrdinal(x, y);
        }
    }
}

/// <summary>The two renderings the contract fixes (model §2.2.2).</summary>
internal static class CloudFormat
{
    /// <summary>Whole decimals under a thousand, one decimal above, with a unit.</summary>
    public static string Size(long bytes, CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        if (bytes < 1000) return bytes.ToString(culture) + " bytes";
        if (bytes < 1000_000)
            return Math.Round(bytes / 1000.0, MidpointRounding.AwayFromZero).ToString(culture) + " KB";
        if (bytes < 1000_000_000)
            return Math.Round(bytes / 1000_000.0, MidpointRounding.AwayFromZero).ToString(culture) + " MB";
        return (bytes / 1000_000_000.0).ToString("0.0", culture) + " GB";
    }

    public static string Modified(DateTimeOffset? when, CultureInfo? culture = null) =>
        when is { } d ? d.ToLocalTime().ToString("g", culture ?? CultureInfo.CurrentCulture) : "";

    public static string Time(DateTimeOffset when, CultureInfo? culture = null) =>
        when.ToLocalTime().ToString("t", culture ?? CultureInfo.CurrentCulture);

    /// <summary>Parse the wire's `o`-format instant back, for equality (§2.2.2).</summary>
    public static DateTimeOffset? ParseTime(string? s) =>
        DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;
}

/// <summary>A <see cref="CloudItem"/>'s wire envelope (model §2.1).</summary>
internal static class CloudItemJson
{
    /// <summary>Encode onto the envelope — defaulted and empty fields omitted.</summary>
    public static JsonObject ToJson(CloudProvider provider, CloudItem item)
    {
        var o = new JsonObject
        {
            ["id"] = item.Id,
            ["name"] = item.Name,
            ["isFolder"] = item.IsFolder,
        };
        if (item.Size is { } size) o["size"] = size;
        if (item.Modified is { } when)
            o["modified"] = when.ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        if (item.VersionId is { } version) o["versionID"] = version;
        if (item.Mime is { } mime) o["mime"] = mime;
        if (item.Path.Count > 0)
        {
            var path = new JsonArray();
            // v1.4's deliberate caching convention: ancestors only, no nesting
            // (`BRIDGE.md` §13.2 — the payoff's lean is "level ancestors").
            foreach (var ancestor in item.Path)
                path.Add(ToJson(provider, ancestor with { Path = Array.Empty<CloudItem>() }));
            o["path"] = path;
        }
        // Hub, project and company roots, and the Drive `shared` / OneDrive
        // `sharedWithMe` scopes, are places to *list* by, not places a file
        // can be copied from as a whole.
        bool downloadDeny = item.IsFolder && !item.CanUpload
            && (item.Kind is CloudRootKind.Hub or CloudRootKind.Project or CloudRootKind.Company
                || item.Id is "shared" or "sharedWithMe");
        // Only where it deviates from the default, so the common file entry
        // stays unchanged and a `v1.3` leg reads it `upload` defaulting on
        // (`BRIDGE.md` §16.4). A folder that can't be uploaded *into* says so;
        // a download-only file says `upload: false` too.
        if (!item.CanUpload)
        {
            o["capabilities"] = new JsonObject
            {
                ["download"] = !downloadDeny,
                ["upload"] = false,
                ["newFolder"] = false,
            };
        }
        // Only where the service marked it, so an unlabeled listing reads as
        // it did (`BRIDGE.md` §14: `100e10c`).
        if (item.Kind != CloudRootKind.None)
            o["kind"] = item.Kind.ToString().ToLowerInvariant();
        var context = Context(provider, item);
        if (context.Count > 0)
        {
            var c = new JsonObject();
            foreach (var (k, v) in context) c[k] = v;
            o["context"] = c;
        }
        return o;
    }

    /// <summary>
    /// The opaque <c>CMISObject</c> context, reconstructed from v1.4's typed
    /// fields (model §2.2.4).
    /// </summary>
    public static Dictionary<string, string> Context(CloudProvider provider, CloudItem item)
    {
        var ctx = new Dictionary<string, string>(StringComparer.Ordinal);
        var ids = item.Id.Split('|');
        switch (provider)
        {
            case CloudProvider.OneDrive:
            case CloudProvider.GoogleDrive:
                if (ids.Length == 2) ctx["driveID"] = ids[0];
                break;
            case CloudProvider.Acc:
                if (item.Kind == CloudRootKind.Project && ids.Length == 2)
                { ctx["hubID"] = ids[0]; ctx["projectID"] = ids[1]; }
                else if (ids.Length == 2)
                    ctx["projectID"] = ids[0];
                break;
            case CloudProvider.Procore:
                if (ids.Length >= 2)
                { ctx["companyID"] = ids[0]; ctx["projectID"] = ids[1]; }
                break;
        }
        if (item.PathLower is { Length: > 0 } path) ctx["path"] = path;
        if (item.DownloadUrl is { Length: > 0 } url) ctx["downloadURL"] = url;
        return ctx;
    }

    /// <summary>A decoded envelope; the path's own ancestry is rebuilt (§2.1.5).</summary>
    public static CloudItem? Parse(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        string id = CloudAccount.Str(o, "id");
        var caps = o["capabilities"] as JsonObject;
        var path = (o["path"] as JsonArray)?.OfType<JsonNode>()
            .Select(Parse).OfType<CloudItem>().ToList() ?? new List<CloudItem>();
        for (int i = 0; i < path.Count; i++)
            path[i] = path[i] with { Path = path.Take(i).ToList() };
        var ctx = o["context"] as JsonObject;
        long? parsedSize = o["size"] is JsonValue v && v.TryGetValue<long>(out var s) ? s : null;
        CloudRootKind kind = Enum.TryParse<CloudRootKind>(
            CloudAccount.Str(o, "kind"), ignoreCase: true, out var label)
            ? label : CloudRootKind.None;
        bool isFolder = Bool(o, "isFolder", false);
        return new CloudItem
        {
            Id = id,
            Name = CloudAccount.Str(o, "name"),
            IsFolder = isFolder,
            Size = parsedSize,
            Modified = CloudFormat.ParseTime(CloudAccount.Str(o, "modified")),
            VersionId = CloudAccount.Str(o, "versionID") is { Length: > 0 } v2 ? v2 : null,
            Mime = CloudAccount.Str(o, "mime") is { Length: > 0 } mime ? mime : null,
            Path = path,
            PathLower = ctx is null ? null : CloudAccount.Str(ctx, "path") is { Length: > 0 } p ? p : null,
            DownloadUrl = ctx is null ? null : CloudAccount.Str(ctx, "downloadURL") is { Length: > 0 } u ? u : null,
            CanUpload = Bool(caps, "upload", true),
            Kind = kind == CloudRootKind.None && isFolder ? CloudRootKind.Folder : kind,
        };
    }

    /// <summary>
    /// Read a JSON boolean strictly — a host that hand-edits the wire must
    /// not be able to flip what <c>Parse</c> trusts to a default. A number
    /// `1` is not a yes, and a string `"true"` is not one either.
    /// </summary>
    internal static bool Bool(JsonObject? x, string key, bool fallback) =>
        x?[key] is JsonValue v && v.TryGetValue<bool>(out var b)
            ? b
            : fallback;
}

/// <summary>PKCE (`source/AllelinCloud/protocol.md` §11.1), testable with no tab.</summary>
internal static class OAuthPkce
{
    /// <summary>A verifier at RFC 7636's 43-character floor.</summary>
    public static string NewVerifier() => Base64Url(RandomNumberGenerator.GetBytes(32));

    public static string Challenge(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    public static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
