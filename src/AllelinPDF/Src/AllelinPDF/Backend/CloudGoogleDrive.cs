namespace Allelin;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

/// <summary>Google's Drive v3 REST API. Docs: developers.google.com/workspace/drive/api/reference/rest/v3.</summary>
sealed class CloudGoogleDrive(CloudTransport transport) : ICloudClient
{
    const string Api = "https://www.googleapis.com/drive/v3/";
    const string UploadApi = "https://www.googleapis.com/upload/drive/v3/files";
    /// <summary>The MIME type Google gives its folders. Also how to tell them from PDFs when browsing.</summary>
    public const string FolderMime = "application/vnd.google-apps.folder";

    /// <summary>Synthetic folder id for Drive's "Shared with Me" view.</summary>
    public const string SharedId = "sharedWithMe";

    const string FileFields = "id,name,mimeType,size,modifiedTime,headRevisionId,md5Checksum,driveId,capabilities/canAddChildren";

    public CloudProvider Provider => CloudProvider.GoogleDrive;

    /// <summary>The roots the account can browse: "My Drive", "Shared with Me" and every shared drive.</summary>
    public async Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct)
    {
        var roots = new List<CloudItem>
        {
            new() { Id = "root", Name = "My Drive", IsFolder = true, Kind = CloudRootKind.Drive },
            new() { Id = SharedId, Name = "Shared with Me", IsFolder = true, Kind = CloudRootKind.Folder, CanUpload = false },
        };
        // Shared drives come in pages.
        string page = "";
        while (page != null)
        {
            using var doc = await transport.GetJsonAsync(DrivesUrl(page), ct);
            roots.AddRange(ParseDrives(doc.RootElement));
            page = CloudJson.Str(doc.RootElement, "nextPageToken") is { Length: > 0 } next ? next : null;
        }
        return roots;
    }

    public static string DrivesUrl(string page) =>
        Api + "drives?pageSize=100&fields=" + Uri.EscapeDataString("nextPageToken,drives(id,name,capabilities/canAddChildren)") +
        (page.Length > 0 ? "&pageToken=" + Uri.EscapeDataString(page) : "");

    public static IEnumerable<CloudItem> ParseDrives(JsonElement r) =>
        CloudJson.Arr(r, "drives").Select(d =>
        {
            string id = CloudJson.Str(d, "id");
            return new CloudItem
            {
                Id = CloudIds.Join(id, id),     // "<drive>|<folder>": the drive's own root.
                Name = CloudJson.Str(d, "name"),
                IsFolder = true,
                Kind = CloudRootKind.Drive,
                CanUpload = CanAdd(d)
            };
        }).ToList();

    /// <summary>Google only says when the account *can't* add, so anything but an explicit no is a yes.</summary>
    public static bool CanAdd(JsonElement e) =>
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("capabilities", out var c)
        || c.ValueKind != JsonValueKind.Object || !c.TryGetProperty("canAddChildren", out var a)
        || a.ValueKind != JsonValueKind.False;

    /// <summary>The Drive file id an item id carries: the part after the last `|`, or the whole id
    /// when it has no drive prefix.</summary>
    public static string FileId(string id)
    {
        int i = id.LastIndexOf('|');
        return i < 0 ? id : id[(i + 1)..];
    }

    /// <summary>"<drive>|<folder>" → drive. Null = the user's own drive, the folder's bare id. Works
    /// for an *item's* id too: a file's folder is the same drive it lives in.</summary>
    public static string DriveId(string id)
    {
        int i = id.IndexOf('|');
        return i > 0 ? id[..i] : null;
    }

    static string Id(string drive, string file) => drive == null ? file : CloudIds.Join(drive, file);

    /// <summary>The query for a folder's children. Folder ids are synthetic: "sharedWithMe" and
    /// "<drive>|<folder>", so every read knows which drive it's in.</summary>
    public static string ListUrl(string folderId, string pageToken, bool viaSharedWithMe = false)
    {
        bool shared = folderId == SharedId;
        string drive = shared ? null : DriveId(folderId);
        string folder = FileId(folderId);
        string q = shared ? "sharedWithMe=true and trashed=false"
                          : $"'{folder.Replace("\\", "\\\\").Replace("'", "\\'")}' in parents and trashed=false";
        string corpora = drive == null ? "&corpora=user"
                       : viaSharedWithMe ? "&corpora=allDrives"
                       : "&corpora=drive&driveId=" + Uri.EscapeDataString(drive);
        string url = Api + "files?q=" + Uri.EscapeDataString(q)
            + "&fields=" + Uri.EscapeDataString("nextPageToken,files(" + FileFields + ")")
            + "&pageSize=1000" + corpora + "&supportsAllDrives=true&includeItemsFromAllDrives=true"
            + (shared ? "" : "&orderBy=folder,name_natural");
        if (pageToken is { Length: > 0 }) url += "&pageToken=" + Uri.EscapeDataString(pageToken);
        return url;
    }

    public async Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct)
    {
        var items = new List<CloudItem>();
        string page = null;
        do
        {
            using var doc = await transport.GetJsonAsync(ListUrl(folder.Id, page, ViaSharedWithMe(folder)), ct);
            var (batch, next) = ParseList(doc.RootElement, folder.Id == SharedId ? null : DriveId(folder.Id));
            items.AddRange(batch);
            page = next;
        } while (page != null);
        return CloudClients.Children(folder, items);
    }

    /// <summary>True when the folder was reached through "Shared with Me", i.e. the top of its path
    /// is the synthetic id.</summary>
    public static bool ViaSharedWithMe(CloudItem folder) => folder.Path.Count > 0 && folder.Path[0].Id == SharedId;

    public static (List<CloudItem> Items, string NextPage) ParseList(JsonElement r, string drive = null)
    {
        var items = CloudJson.Arr(r, "files")
            .Select(e => Item(e, drive)).OfType<CloudItem>().ToList();
        string next = CloudJson.Str(r, "nextPageToken");
        return (items, next is { Length: > 0 } ? next : null);
    }

    /// <summary>A file or folder item, or null for anything but PDFs and folders. `drive` is the drive
    /// of the folder being listed; a `driveId` in the response takes its place.</summary>
    public static CloudItem Item(JsonElement e, string drive = null)
    {
        string mime = CloudJson.Str(e, "mimeType");
        bool folder = mime == FolderMime;
        if (!folder && mime != "application/pdf") return null;
        string actual = CloudJson.Str(e, "driveId");
        if (actual is { Length: > 0 }) drive = actual;
        return new CloudItem
        {
            Id = Id(drive, CloudJson.Str(e, "id")),
            Name = CloudJson.Str(e, "name"),
            IsFolder = folder,
            Kind = folder ? CloudRootKind.Folder : CloudRootKind.Regular,
            Mime = mime,
            Size = folder ? null : CloudJson.Long(e, "size"),
            Modified = CloudFormat.ParseTime(CloudJson.Str(e, "modifiedTime")),
            VersionId = folder ? null : CloudJson.Str(e, "headRevisionId") is { Length: > 0 } r ? r : null,
            CanUpload = !folder || CanAdd(e)
        };
    }

    // ---- Download ------------------------------------------------------------------------------

    public async Task<CloudItem> DownloadAsync(CloudItem item, string destination,
        IProgress<CloudProgress> progress, CancellationToken ct)
    {
        string version = await CloudClients.CurrentVersionAsync(this, item, ct);
        await transport.DownloadAsync(() => new HttpRequestMessage(HttpMethod.Get,
            Api + "files/" + Uri.EscapeDataString(FileId(item.Id)) + "?alt=media&supportsAllDrives=true"),
            destination, item.Size, progress, ct, true);
        return item with { VersionId = version };
    }

    // ---- Upload --------------------------------------------------------------------------------

    /// <summary>The file's metadata for a create; an empty object for a replace.</summary>
    public static JsonObject Metadata(CloudItem folder, string name, CloudItem replacing) =>
        replacing == null
            ? new JsonObject { ["name"] = name, ["parents"] = new JsonArray(FileId(folder.Id)), ["mimeType"] = "application/pdf" }
            : new JsonObject();     // A replace keeps the file's name by not sending one.

    public async Task<CloudItem> UploadAsync(string file, CloudItem folder, string name, CloudItem replacing,
        IProgress<CloudProgress> progress, CancellationToken ct)
    {
        // A create needs a real parent folder; a replace carries its own drive in its id.
        if (folder.Id == SharedId && replacing == null)
            throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to", 0, 0, null);
        long size = new FileInfo(file).Length;
        var method = replacing == null ? HttpMethod.Post : HttpMethod.Patch;
        string drive = replacing != null ? DriveId(replacing.Id)        // Where the file LIVES.
            : folder.Id == SharedId ? null                              // No parent from here: My Drive.
            : DriveId(folder.Id);                                       // Where the folder is.
        string url = (replacing != null ? UploadApi + "/" + Uri.EscapeDataString(FileId(replacing.Id)) : UploadApi)
            + "?supportsAllDrives=true&fields=" + Uri.EscapeDataString(FileFields);
        var meta = Metadata(folder, name, replacing);
        var plan = CloudUploadRules.Plan(Provider, size);
        JsonDocument doc;
        if (plan.Mode == CloudUploadMode.Multipart)
        {
            doc = await transport.JsonAsync(() =>
            {
                var body = new MultipartContent("related")
                {
                    new StringContent(meta.ToJsonString(), Encoding.UTF8, "application/json"),
                    FileSliceContent.Whole(file, CloudClients.Sent(progress, 0, size), "application/pdf")
                };
                return new HttpRequestMessage(method, url + "&uploadType=multipart") { Content = body };
            }, ct, CloudSend.Transfer with { Retry = false });
        }
        else
        {
            // Open the resumable session, then send the file in chunks.
            string session;
            using (var start = await transport.SendAsync(() =>
            {
                var request = new HttpRequestMessage(method, url + "&uploadType=resumable") { Content = CloudTransport.JsonBody(meta, "application/json") };
                request.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "application/pdf");
                request.Headers.TryAddWithoutValidation("X-Upload-Content-Length", size.ToString(CultureInfo.InvariantCulture));
                return request;
            }, ct))
            session = start.Headers.Location?.ToString()
                ?? throw new CloudException(CloudErrorKind.Http, "Google Drive didn't start the upload", 0, 0, null);

            var parts = CloudUploadRules.Chunks(size, plan.ChunkSize);
            JsonDocument result = null;
            for (int i = 0; i < parts.Count; i++)
            {
                var (offset, length) = parts[i];
                bool last = i == parts.Count - 1;
                // Mid-session chunks are answered with 308, which counts as success; only those
                // chunks are retried.
                var send = CloudSend.Transfer with { Retry = !last, Accept = s => s == HttpStatusCode.PermanentRedirect };
                using var resp = await transport.SendAsync(() =>
                {
                    var body = new FileSliceContent(file, offset, length, CloudClients.Sent(progress, offset, size), "application/pdf");
                    body.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + length - 1, size);
                    return new HttpRequestMessage(HttpMethod.Put, session) { Content = body };
                }, ct, send)!;
                if (last)
                {
                    // The final chunk's answer is the created or replaced file.
                    string text = await resp.Content.ReadAsStringAsync(ct);
                    result = JsonDocument.Parse(text);
                }
            }
            doc = result;
        }
        using var _ = doc;
        return (Item(doc.RootElement, drive)
                ?? throw new CloudException(CloudErrorKind.Unknown, "", 0, 0, null))
            with { Path = [.. folder.Path, folder] };
    }

    /// <summary>The file's head revision, or null when it's gone or trashed.</summary>
    public async Task<string> ItemVersionAsync(CloudItem item, CancellationToken ct)
    {
        try
        {
            using var doc = await transport.GetJsonAsync(Api + "files/" + Uri.EscapeDataString(FileId(item.Id))
                + "?fields=headRevisionId,trashed&supportsAllDrives=true", ct);
            // A trashed file counts as gone.
            return CloudJson.Bool(doc.RootElement, "trashed") ? null
                : CloudJson.Str(doc.RootElement, "headRevisionId") is { Length: > 0 } v ? v : null;
        }
        catch (CloudException e) when (e.Kind == CloudErrorKind.NotFound) { return null; }
    }

    // ---- Account ------------------------------------------------------------------------------

    public async Task<CloudIdentity> AccountAsync(CancellationToken ct)
    {
        using var doc = await transport.GetJsonAsync(Api + "about?fields=user", ct);
        return ParseAccount(doc.RootElement);
    }

    public static CloudIdentity ParseAccount(JsonElement r)
    {
        var user = CloudJson.Obj(r, "user");
        return new CloudIdentity(
            CloudJson.Str(user, "permissionId"),
            CloudJson.Str(user, "displayName"),
            CloudJson.Str(user, "emailAddress"));
    }

    // ---- Folders ------------------------------------------------------------------------------

    public async Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct)
    {
        if (parent.Id == SharedId) throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to", 0, 0, null);
        var body = new JsonObject { ["name"] = name, ["mimeType"] = FolderMime, ["parents"] = new JsonArray(FileId(parent.Id)) };
        using var doc = await transport.SendJsonAsync(HttpMethod.Post, Api + "files?supportsAllDrives=true"
            + "&fields=" + Uri.EscapeDataString(FileFields), body, ct);
        return (Item(doc.RootElement, DriveId(parent.Id))
                ?? throw new CloudException(CloudErrorKind.Unknown, "", 0, 0, null))
            with { Path = [.. parent.Path, parent] };
    }
}
