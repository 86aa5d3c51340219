/*
 * Browses, downloads and uploads files in a cloud document store through the Autodesk Data
 * Management and OSS REST APIs, sending every request through one shared CloudTransport. Browsing
 * goes from hubs to projects to top folders to folder contents. Each list is gathered across all
 * of its pages, and each folder or item id carries its project, so Parts can rebuild
 * project-scoped URLs later. A download resolves an item's tip version to a storage object, asks
 * for a signed URL and streams the file to disk. An upload must run in order: create storage, get
 * signed part URLs, PUT each part, finish, then post a new version or a new item.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>"Docs in the cloud": Autodesk, Forge Data Management + OSS. Browse hubs → projects → folders;
/// download a version; save a new version (new item, or save-new-version onto an item we opened).
/// Everything funnels through CloudTransport which owns the token.</summary>
internal sealed class CloudAcc : ICloudClient
{
    private const string Api = "https://developer.api.autodesk.com";
    /// <summary>
    /// JSON:API media type, sent as the content type of every Data Management POST here; the OSS
    /// finish call in UploadAsync sends plain application/json instead.
    /// </summary>
    private const string JsonApi = "application/vnd.api+json";
    /// <summary>
    /// Transport shared by every call in this class; all GETs, POSTs, PUTs and streamed downloads
    /// go through it.
    /// </summary>
    private readonly CloudTransport _t;

    public CloudAcc(CloudTransport transport) { _t = transport; }

    public CloudProvider Provider => CloudProvider.Acc;

    // ---- paging: every REST list page carries `links.next`; take whole pages, not just the first

    private async Task<(List<JsonElement> Data, List<JsonElement> Included)> PagesAsync(string url, CancellationToken ct)
    {
        // Gathers the `data` and `included` arrays of every page, so callers see one combined
        // list.
        var data = new List<JsonElement>();
        var included = new List<JsonElement>();
        string? next = url;
        while (next != null)
        {
            // The page document is disposed at the end of each loop pass, so the elements taken
            // from it are cloned first; an uncloned JsonElement would point into released memory.
            using var doc = await _t.GetJsonAsync(next, ct);
            data.AddRange(CloudJson.Arr(doc.RootElement, "data").Select(e => e.Clone()));
            included.AddRange(CloudJson.Arr(doc.RootElement, "included").Select(e => e.Clone()));
            // The loop only ends when NextPage yields null, so a chain of `next` links is followed
            // to its last page.
            next = NextPage(doc.RootElement);
        }
        return (data, included);
    }

    /// <summary>
    /// Reads links.next.href; an empty href counts the same as none, so a last page carrying
    /// `"href": ""` stops paging.
    /// </summary>
    public static string? NextPage(JsonElement r) =>
        CloudJson.Str(CloudJson.Obj(CloudJson.Obj(r, "links"), "next"), "href") is { Length: > 0 } nx ? nx : null;

    // ---- browse

    public async Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct)
    {
        // Hubs are the roots and get CanUpload false, so UploadAsync and NewFolderAsync refuse
        // them.
        var (data, _) = await PagesAsync(Api + "/project/v1/hubs", ct);
        return data.Select(h => new CloudItem
        {
            Id = CloudJson.Str(h, "id"),
            Name = CloudJson.Str(CloudJson.Obj(h, "attributes"), "name"),
            IsFolder = true, Kind = CloudRootKind.Hub, CanUpload = false,
        }).OrderBy(h => h.Name, CloudSort.NaturalComparer.Instance).ToList();
    }

    public async Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct)
    {
        // Kind picks the endpoint; Folder and every other kind fall to the default branch, which
        // expects an id that Parts can split into a project and a folder urn.
        switch (folder.Kind)
        {
            case CloudRootKind.Hub:
            {
                // Each project id is joined with its hub id, because the topFolders call below
                // needs both.
                var (projects, _) = await PagesAsync($"{Api}/project/v1/hubs/{Uri.EscapeDataString(folder.Id)}/projects", ct);
                return CloudClients.Children(folder, projects.Select(p => new CloudItem
                {
                    Id = CloudIds.Join(folder.Id, CloudJson.Str(p, "id")),
                    Name = CloudJson.Str(CloudJson.Obj(p, "attributes"), "name"),
                    IsFolder = true, Kind = CloudRootKind.Project, CanUpload = false,
                }));
            }
            case CloudRootKind.Project:
            {
                // Splits the joined id back into hub (hp[0]) and project (hp[1]); the project
                // becomes the prefix of each folder id, which is the form the default branch and
                // Parts expect.
                var hp = CloudIds.Split(folder.Id, 2);
                // the project's top folders, resolved via /project/v1/…/topFolders
                var (tops, _) = await PagesAsync(
                    $"{Api}/project/v1/hubs/{Uri.EscapeDataString(hp[0])}/projects/{Uri.EscapeDataString(hp[1])}/topFolders", ct);
                // OfType drops the nulls that Folder returns for hidden top folders.
                return CloudClients.Children(folder, tops.Select(f => Folder(f, hp[1])).OfType<CloudItem>());
            }
            default:
            {
                var (project, folderUrn) = Parts(folder.Id);
                var (data, included) = await PagesAsync(
                    $"{Api}/data/v1/projects/{Uri.EscapeDataString(project)}/folders/{Uri.EscapeDataString(folderUrn)}/contents", ct);
                // `included` is passed along so that item names, sizes and times can come from
                // each item's tip version.
                return CloudClients.Children(folder, ParseContents(data, included, project));
            }
        }
    }

    /// <summary>
    /// Splits a joined id into two pieces. Folder and ParseContents build every folder and item id
    /// from a project and a urn, and the other methods rely on this to get them back.
    /// </summary>
    public static (string Project, string Folder) Parts(string id)
    {
        var p = CloudIds.Split(id, 2);
        return (p[0], p[1]);
    }

    /// <summary>
    /// Builds a folder entry under the given project, or null when the folder is marked hidden;
    /// displayName wins over name when it is non-empty.
    /// </summary>
    public static CloudItem? Folder(JsonElement f, string project)
    {
        // hidden entries aren't shown at all
        var a = CloudJson.Obj(f, "attributes");
        if (CloudJson.Bool(a, "hidden"))
            return null;
        return new CloudItem
        {
            Id = CloudIds.Join(project, CloudJson.Str(f, "id")),
            Name = CloudJson.Str(a, "displayName") is { Length: > 0 } dn ? dn : CloudJson.Str(a, "name"),
            IsFolder = true, Kind = CloudRootKind.Folder,
            Modified = CloudFormat.ParseTime(CloudJson.Str(a, "lastModifiedTime")),
        };
    }

    /// <summary>
    /// Turns one folder's contents into entries: folders go through Folder, and items take their
    /// name, size, time and type from the matching tip version.
    /// </summary>
    public static List<CloudItem> ParseContents(IEnumerable<JsonElement> data, IEnumerable<JsonElement> included, string project)
    {
        // versions arrive as compound documents in `included` — index by id for the tip lookups
        var versions = included.Where(v => CloudJson.Str(v, "type") == "versions")
            .GroupBy(v => CloudJson.Str(v, "id")).ToDictionary(g => g.Key, g => g.First());
        var items = new List<CloudItem>();
        foreach (var d in data)
        {
            // Entries whose type is neither "folders" nor "items" are left out.
            switch (CloudJson.Str(d, "type"))
            {
                case "folders":
                    if (Folder(d, project) is { } f) items.Add(f);
                    break;
                case "items":
                {
                    var a = CloudJson.Obj(d, "attributes");
                    // hidden items are skipped
                    if (CloudJson.Bool(a, "hidden"))
                        break;
                    // Path to the tip version id: relationships.tip.data.id.
                    var tip = CloudJson.Str(CloudJson.Obj(CloudJson.Obj(CloudJson.Obj(d, "relationships"), "tip"), "data"), "id");
                    // When the tip isn't in `included`, v stays a default JsonElement, so the
                    // version-based fields below get nothing from a version.
                    var v = versions.TryGetValue(tip, out var found) ? CloudJson.Obj(found, "attributes") : default;
                    // Name order is: the item's displayName, then the version's displayName, then
                    // the version's name.
                    var name = CloudJson.Str(a, "displayName") is { Length: > 0 } dn ? dn
                        : (CloudJson.Str(v, "displayName") is { Length: > 0 } vn ? vn : CloudJson.Str(v, "name"));
                    // the version's file type decides whether the item ships as PDF
                    var fileType = CloudJson.Str(v, "fileType");
                    // The file type is compared without regard to case: "PDF" or "pdf" gives
                    // application/pdf, and "dwg" gives null. An empty tip id leaves VersionId
                    // null.
                    items.Add(new CloudItem
                    {
                        Id = CloudIds.Join(project, CloudJson.Str(d, "id")),
                        Name = name,
                        Mime = fileType.Equals("pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : null,
                        Size = CloudJson.Long(v, "storageSize"),
                        Modified = CloudFormat.ParseTime(CloudJson.Str(v, "lastModifiedTime") is { Length: > 0 } lm ? lm : CloudJson.Str(a, "lastModifiedTime")),
                        VersionId = tip.Length > 0 ? tip : null,
                    });
                    break;
                }
            }
        }
        return items;
    }

    // ---- download

    /// <summary>Autodesk hands back an OSS "urn:adsk.objects:os.object:<bucket>/<object>" — accept
    /// either form.</summary>
    public static (string Bucket, string Object) StorageParts(string storageId)
    {
        // An id such as "urn:adsk.objects:os.object:bucket/dir/file.pdf" and a bare
        // "bucket/dir/file.pdf" both yield bucket "bucket" and object "dir/file.pdf".
        const string prefix = "urn:adsk.objects:os.object:";
        var path = storageId.StartsWith(prefix, StringComparison.Ordinal)
            ? storageId[prefix.Length..] : storageId;
        // Only the first slash splits, so the object keeps any later slashes. A missing slash, or
        // a slash at index 0 (an empty bucket), raises NotFound.
        var slash = path.IndexOf('/');
        if (slash <= 0) throw new CloudException(CloudErrorKind.NotFound);
        return (path[..slash], path[(slash + 1)..]);
    }

    /// <summary>
    /// A single GET of the item's tip returns the version id, the storage object id and the stored
    /// size. The storage id drives downloads, and the version id serves as the change marker.
    /// </summary>
    private async Task<(string Version, string Storage, long? Size)> TipAsync(string project, string itemUrn, CancellationToken ct)
    {
        using var doc = await _t.GetJsonAsync(
            $"{Api}/data/v1/projects/{Uri.EscapeDataString(project)}/items/{Uri.EscapeDataString(itemUrn)}/tip", ct);
        var attr = CloudJson.Obj(doc.RootElement, "data");
        var storage = CloudJson.Str(CloudJson.Obj(CloudJson.Obj(CloudJson.Obj(attr, "relationships"), "storage"), "data"), "id");
        return (CloudJson.Str(attr, "id"), storage, CloudJson.Long(CloudJson.Obj(attr, "attributes"), "storageSize"));
    }

    /// <summary>
    /// Bucket and object are both escaped, so a slash inside the object key goes out as %2F.
    /// </summary>
    private static string Oss(string bucket, string obj) =>
        $"{Api}/oss/v2/buckets/{Uri.EscapeDataString(bucket)}/objects/{Uri.EscapeDataString(obj)}";

    public async Task<CloudItem> DownloadAsync(CloudItem item, string destination, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        var (project, itemUrn) = Parts(item.Id);
        var (version, storage, size) = await TipAsync(project, itemUrn, ct);
        var (bucket, obj) = StorageParts(storage);
        // stream straight into the destination file
        string url;
        using (var doc = await _t.GetJsonAsync(Oss(bucket, obj) + "/signeds3download", ct))
        {
            url = CloudJson.Str(doc.RootElement, "url");
            // The signed-download reply's size is used only when the tip gave none; if both are
            // missing, the caller's item.Size is used.
            size ??= CloudJson.Long(doc.RootElement, "size");
        }
        // An empty signed URL is reported as NotFound before any bytes are fetched.
        if (url.Length == 0) throw new CloudException(CloudErrorKind.NotFound);
        // Passes a request factory rather than one request, since an HttpRequestMessage can be
        // sent only once.
        await _t.DownloadAsync(() => new HttpRequestMessage(HttpMethod.Get, url), destination, size ?? item.Size,
            progress, ct);
        // The returned item records the version that was fetched; an empty tip version keeps the
        // item's old VersionId.
        return item with { VersionId = version.Length > 0 ? version : item.VersionId };
    }

    // ---- upload

    /// <summary>"Save to the cloud": create the storage object in the folder, upload the bytes
    /// (chunked per the platform rule), then either save a new version of the item we opened
    /// (`replacing` — versions POST) or create a new item (any folder — items POST).</summary>
    public static JsonObject ItemBody(string folderUrn, string name, string storageId) => new()
    {
        ["jsonapi"] = new JsonObject { ["version"] = "1.0" },
        ["data"] = new JsonObject
        {
            ["type"] = "items",
            ["attributes"] = new JsonObject
            {
                ["displayName"] = name,
                ["extension"] = new JsonObject { ["type"] = "items:autodesk.bim360:File", ["version"] = "1.0" },
            },
            ["relationships"] = new JsonObject
            {
                ["tip"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "versions", ["id"] = "1" } },
                ["parent"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "folders", ["id"] = folderUrn } },
            },
        },
        ["included"] = new JsonArray(new JsonObject
        {
            ["type"] = "versions", ["id"] = "1",
            ["attributes"] = new JsonObject
            {
                ["name"] = name,
                ["extension"] = new JsonObject { ["type"] = "versions:autodesk.bim360:File", ["version"] = "1.0" },
            },
            ["relationships"] = new JsonObject
            {
                ["storage"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "objects", ["id"] = storageId } },
            },
        }),
    };

    /// <summary>
    /// Body for a versions POST that adds a version to an existing item; itemUrn is the bare urn,
    /// with no project prefix.
    /// </summary>
    public static JsonObject VersionBody(string itemUrn, string name, string storageId) => new()
    {
        ["jsonapi"] = new JsonObject { ["version"] = "1.0" },
        ["data"] = new JsonObject
        {
            ["type"] = "versions",
            ["attributes"] = new JsonObject
            {
                ["name"] = name,
                ["extension"] = new JsonObject { ["type"] = "versions:autodesk.bim360:File", ["version"] = "1.0" },
            },
            ["relationships"] = new JsonObject
            {
                ["item"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "items", ["id"] = itemUrn } },
                ["storage"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "objects", ["id"] = storageId } },
            },
        },
    };

    /// <summary>
    /// Body for the storage POST that reserves an object for the target folder; UploadAsync passes
    /// the returned id to StorageParts.
    /// </summary>
    public static JsonObject StorageBody(string folderUrn, string name) => new()
    {
        ["jsonapi"] = new JsonObject { ["version"] = "1.0" },
        ["data"] = new JsonObject
        {
            ["type"] = "objects",
            ["attributes"] = new JsonObject { ["name"] = name },
            ["relationships"] = new JsonObject { ["target"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "folders", ["id"] = folderUrn } } },
        },
    };

    /// <summary>"Item @ latest version" for the both-changed detector; null when the item
    /// isn't found.</summary>
    public async Task<string?> ItemVersionAsync(CloudItem item, CancellationToken ct)
    {
        // Only NotFound is turned into null; every other failure of the tip lookup still
        // propagates to the caller.
        var (project, itemUrn) = Parts(item.Id);
        try
        {
            var (version, _, _) = await TipAsync(project, itemUrn, ct);
            return version.Length > 0 ? version : null;
        }
        catch (CloudException x) when (x.Kind == CloudErrorKind.NotFound)
        {
            return null;
        }
    }

    /// <summary>Account identity for the Cloud settings panel. Tries the userinfo endpoint, then
    /// the userprofile one.</summary>
    public async Task<CloudIdentity> AccountAsync(CancellationToken ct)
    {
        // Tries the first endpoint; an Http or NotFound failure switches to the second one. Other
        // error kinds, and any failure of the second call, propagate.
        try
        {
            using var doc = await _t.GetJsonAsync("https://api.userprofile.autodesk.com/userinfo", ct);
            return ParseAccount(doc.RootElement);
        }
        catch (CloudException x) when (x.Kind is CloudErrorKind.Http or CloudErrorKind.NotFound)
        {
            using var doc = await _t.GetJsonAsync("https://developer.api.autodesk.com/userprofile/v1/users/@me", ct);
            return ParseAccount(doc.RootElement);
        }
    }

    /// <summary>
    /// Builds the identity with fallbacks. The id is userId, else sub. The name is `name`, else
    /// non-empty first and last names joined by a space (firstName "Ana", lastName "" gives "Ana"),
    /// else userName. The email is emailId, else email.
    /// </summary>
    public static CloudIdentity ParseAccount(JsonElement r)
    {
        var name = CloudJson.Str(r, "name") is { Length: > 0 } n ? n
            : string.Join(" ", new[] { CloudJson.Str(r, "firstName"), CloudJson.Str(r, "lastName") }.Where(s => s.Length > 0));
        return new CloudIdentity(
            (CloudJson.Str(r, "userId") is { Length: > 0 } u ? u : CloudJson.Str(r, "sub")),
            name.Length > 0 ? name : CloudJson.Str(r, "userName"),
            (CloudJson.Str(r, "emailId") is { Length: > 0 } e ? e : CloudJson.Str(r, "email")));
    }

    /// <summary>"New folder…": a Folders POST in any folder we can upload into. Returns the created
    /// folder as a CloudItem the caller can navigate into.</summary>
    public async Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct)
    {
        // Same guard as UploadAsync: hubs and projects carry CanUpload false, so a folder can't be
        // created directly under them.
        if (!parent.CanUpload)
            throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to");
        var (project, folderUrn) = Parts(parent.Id);
        var body = new JsonObject
        {
            ["jsonapi"] = new JsonObject { ["version"] = "1.0" },
            ["data"] = new JsonObject
            {
                ["type"] = "folders",
                ["attributes"] = new JsonObject
                {
                    ["name"] = name,
                    ["extension"] = new JsonObject { ["type"] = "folders:autodesk.bim360:Folder", ["version"] = "1.0" },
                },
                ["relationships"] = new JsonObject
                {
                    ["parent"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "folders", ["id"] = folderUrn } },
                },
            },
        };
        using var doc = await _t.SendJsonAsync(HttpMethod.Post, $"{Api}/data/v1/projects/{Uri.EscapeDataString(project)}/folders", body, ct, JsonApi);
        var f = CloudJson.Obj(doc.RootElement, "data");
        // The new folder's Path is the parent's path plus the parent, so the caller can navigate
        // into it. If Folder returns null because the created folder is marked hidden, Unknown is
        // thrown.
        return Folder(f, project) is { } item ? item with { Path = parent.Path.Append(parent).ToList() }
            : throw new CloudException(CloudErrorKind.Unknown);
    }

    public async Task<CloudItem> UploadAsync(string file, CloudItem folder, string name, CloudItem? replacing,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        if (!folder.CanUpload)
            throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to");
        // Size is read once up front, and both the part split and progress reporting are based on
        // it.
        var size = new FileInfo(file).Length;
        var (project, folderUrn) = Parts(folder.Id);
        var projectUrl = $"{Api}/data/v1/projects/{Uri.EscapeDataString(project)}";

        // 1 — storage object for this folder
        string storageId;
        // Step 1 must come first: its storage id supplies the OSS bucket and object for every
        // later step, and the final POST links to it.
        using (var doc = await _t.SendJsonAsync(HttpMethod.Post, projectUrl + "/storage", StorageBody(folderUrn, name), ct, JsonApi))
            storageId = CloudJson.Str(CloudJson.Obj(doc.RootElement, "data"), "id");
        var (bucket, obj) = StorageParts(storageId);

        // 2 — signed upload sessions (one per part), finish assembles the object
        var chunk = CloudUploadRules.ChunkSize(Provider);
        // Splits the file into (offset, length) parts. The part count goes in the query, and the
        // signed URLs are asked to last 60 minutes.
        var parts = CloudUploadRules.Chunks(size, chunk);
        string uploadKey;
        List<string> urls;
        using (var session = await _t.GetJsonAsync(
            $"{Oss(bucket, obj)}/signeds3upload?parts={parts.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
            $"&minutesExpiration=60", ct))
        {
            uploadKey = CloudJson.Str(session.RootElement, "uploadKey");
            urls = CloudJson.Arr(session.RootElement, "urls").Select(u => u.GetString() ?? "").ToList();
        }
        // Fails before any PUT if fewer URLs than parts come back; any extra URLs are ignored.
        if (urls.Count < parts.Count)
            throw new CloudException(CloudErrorKind.Http, "Autodesk didn't give an upload address for every part");

        // 3 — part PUTs: signed URLs, no tokens on the wire; each sends offset+length bytes of the
        // source from disk
        for (var i = 0; i < parts.Count; i++)
        {
            // Part i goes to URL i. Auth is off because the signed URLs carry their own
            // authorisation. The content is built inside the factory so each attempt reopens its
            // own slice, and progress is offset against the whole file's size.
            var (offset, length) = parts[i];
            var url = urls[i];
            using var resp = await _t.SendAsync(
                () => new HttpRequestMessage(HttpMethod.Put, url) { Content = new FileSliceContent(file, offset, length, CloudClients.Sent(progress, offset, size), "application/octet-stream") },
                ct, CloudSend.Transfer with { Auth = false });
        }

        // 4 — finish
        using (await _t.SendJsonAsync(HttpMethod.Post, Oss(bucket, obj) + "/signeds3upload",
            new JsonObject { ["uploadKey"] = uploadKey }, ct, "application/json")) { }

        // Retry is turned off for the versions and items POSTs, unlike the part PUTs, since
        // repeating one that had already gone through could add a second version or item.
        var noRetry = CloudSend.Default with { Retry = false };
        if (replacing is not null)
        {
            // Item2 is the bare item urn, which the versions body needs.
            var itemUrn = Parts(replacing.Id).Item2;
            using var doc = await _t.SendJsonAsync(HttpMethod.Post, projectUrl + "/versions",
                VersionBody(itemUrn, name, storageId), ct, JsonApi, send: noRetry);
            var v = CloudJson.Obj(doc.RootElement, "data");
            // Keeps the replaced item's id and sets the new version id. Modified is the local
            // clock at the time the call returns, not the server's time.
            return replacing with
            {
                VersionId = CloudJson.Str(v, "id"), Size = size, Modified = DateTimeOffset.UtcNow,
                Name = name, Path = folder.Path.Append(folder).ToList(),
            };
        }
        // ItemBody links the item's tip to its included version through the local id "1", so one
        // POST creates both the item and its first version.
        using (var doc = await _t.SendJsonAsync(HttpMethod.Post, projectUrl + "/items", ItemBody(folderUrn, name, storageId), ct, JsonApi, send: noRetry))
        {
            var item = CloudJson.Obj(doc.RootElement, "data");
            // Takes the first version in `included`; if there is none, FirstOrDefault gives an
            // Undefined element and VersionId stays null.
            var version = CloudJson.Arr(doc.RootElement, "included").FirstOrDefault(e => CloudJson.Str(e, "type") == "versions");
            return new CloudItem
            {
                Id = CloudIds.Join(project, CloudJson.Str(item, "id")), Name = name, Size = size,
                Modified = DateTimeOffset.UtcNow, Mime = "application/pdf", Path = folder.Path.Append(folder).ToList(),
                // record the new version urn
                VersionId = version.ValueKind == JsonValueKind.Object ? CloudJson.Str(version, "id") : null,
            };
        }
    }
}
