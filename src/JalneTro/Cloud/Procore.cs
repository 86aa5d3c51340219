/*
 * Presents a Procore account as a browsable tree, with companies at the top, their projects
 * beneath, and under each project a Documents folder tree beside a Drawings branch of drawing
 * areas and their sheets. Every item id is a string joined by CloudIds: company first, then
 * project, then a local part such as "docs", "drawings", "area:…", "drawing:area:…" or a server
 * folder or file id. Parts splits it back, so each call knows which company header and project
 * query to send. Downloads first re-read the item to get a current link. Uploads and new folders
 * resolve the "docs" marker to the project's real root folder id.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Allelin;

/// Procore REST. Every request after company discovery carries the company header.
internal sealed class CloudProcore(CloudTransport transport) : ICloudClient
{
    private readonly CloudTransport _t = transport;

    public CloudProvider Provider => CloudProvider.Procore;
    private static string Api => CloudProviders.ProcoreApi;

    /// <summary>
    /// All company-scoped GETs go through here so the Procore-Company-Id header is attached. Only
    /// the company listing and the account lookup call the transport without it.
    /// </summary>
    private Task<JsonDocument> GetAsync(string company, string path, CancellationToken ct) =>
        _t.GetJsonAsync(Api + path, ct, r =>
            r.Headers.TryAddWithoutValidation("Procore-Company-Id", company));

    /// <summary>
    /// Collects every row of a paged endpoint at 100 per page, for at most 999 pages. For example,
    /// 250 projects come back as 100, 100 and 50, and the short third page ends the loop. A
    /// response that is not an array counts as an empty page and also stops it.
    /// </summary>
    private async Task<List<JsonElement>> PagesAsync(string company, string path, CancellationToken ct)
    {
        List<JsonElement> all = [];
        // Pages count from 1; stop when one comes back short.
        for (int page = 1; page < 1000; page++)
        {
            // Some callers' paths already carry a query string, so the page arguments must be
            // appended with '&' rather than a second '?'.
            char sep = path.Contains('?') ? '&' : '?';
            using var doc = await GetAsync(company,
                $"{path}{sep}page={page.ToString(CultureInfo.InvariantCulture)}&per_page=100", ct);
            // Each element is cloned because the JsonDocument is disposed at the end of the
            // iteration, and uncloned elements would point into freed memory.
            List<JsonElement> got = doc.RootElement.ValueKind == JsonValueKind.Array
                ? [.. doc.RootElement.EnumerateArray().Select(e => e.Clone())] : [];
            all.AddRange(got);
            if (got.Count < 100) break;
        }
        return all;
    }

    public async Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct)
    {
        using var doc = await _t.GetJsonAsync(Api + "/rest/v1.0/companies", ct);
        return ParseCompanies(doc.RootElement);
    }

    /// <summary>
    /// Keeps a company when "is_active" is absent or true, and drops it only when the flag is
    /// present and false. The result is sorted with the natural comparer, so "Site 2" comes before
    /// "Site 10".
    /// </summary>
    public static List<CloudItem> ParseCompanies(JsonElement r) =>
        (r.ValueKind == JsonValueKind.Array ? r.EnumerateArray() : [])
            .Where(c => !CloudJson.Has(c, "is_active") || CloudJson.Bool(c, "is_active"))
            .Select(c => new CloudItem
            {
                Id = CloudJson.Str(c, "id"),
                Name = CloudJson.Str(c, "name"),
                IsFolder = true,
                Kind = CloudRootKind.Company,
                CanUpload = false,
            })
            .OrderBy(c => c.Name, CloudSort.NaturalComparer.Instance)
            .ToList();

    /// <summary>
    /// Company and Project folders are answered from their own shape. Every deeper folder has a
    /// three-part id and falls through to the dispatch on its local part.
    /// </summary>
    public async Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct)
    {
        switch (folder.Kind)
        {
            case CloudRootKind.Company:
                string companyId = folder.Id;
                // The project listing is paged, and the company id is sent twice: as the header
                // and as the query filter.
                var projects = await PagesAsync(companyId,
                    "/rest/v1.0/projects?company_id=" + Uri.EscapeDataString(companyId), ct);
                // Project ids join company and project, so a project id has two parts. The Project
                // case below relies on that.
                return CloudClients.Children(folder,
                    projects.Select(p => new CloudItem
                    {
                        Id = CloudIds.Join(companyId, CloudJson.Str(p, "id")),
                        // The display name is what people recognise; the bare name is the fallback.
                        Name = CloudJson.Str(p, "display_name") is { Length: > 0 } n ? n : CloudJson.Str(p, "name"),
                        IsFolder = true,
                        Kind = CloudRootKind.Project,
                        CanUpload = false,
                    }));

            case CloudRootKind.Project:
                // Two places documents live, and they are not nested: the folder tree and the
                // drawing areas.
                var kind = CloudIds.Split(folder.Id, 2);
                // Both synthetic children share the same breadcrumb, which is the project's path
                // followed by the project itself.
                var step = folder.Path.Append(folder).ToList();
                return
                [
                    new CloudItem
                    {
                        // "docs" is a marker rather than a server id. FolderPath and
                        // RootFolderIdAsync translate it into the project's root folder.
                        Id = CloudIds.Join(kind[0], kind[1], "docs"),
                        Name = "Documents",
                        IsFolder = true,
                        Kind = CloudRootKind.Folder,
                        Path = step,
                    },
                    new CloudItem
                    {
                        Id = CloudIds.Join(kind[0], kind[1], "drawings"),
                        Name = "Drawings",
                        IsFolder = true,
                        Kind = CloudRootKind.Area,
                        CanUpload = false,
                        Path = step,
                    },
                ];
        }

        // Reached only for ids with three parts, meaning the Documents tree, the Drawings node or
        // a drawing area.
        var (company, project, id) = Parts(folder.Id);

        if (id == "drawings")
        {
            using var d = await GetAsync(company,
                "/rest/v1.1/projects/" + Uri.EscapeDataString(project) + "/drawing_areas", ct);
            return CloudClients.Children(folder, ParseAreas(d.RootElement, company, project));
        }
        // id[5..] strips the five-character "area:" prefix that ParseAreas added, which leaves the
        // server's area id.
        if (id.StartsWith("area:", StringComparison.Ordinal))
            return CloudClients.Children(folder,
                await DrawingsAsync(company, project, id[5..], ct));

        using var doc = await GetAsync(company, FolderPath(project, id), ct);
        return CloudClients.Children(folder, ParseFolder(doc.RootElement, company, project));
    }

    /// <summary>
    /// Sheets with no PDF come back null from Drawing and are filtered out by OfType, so they never
    /// appear in a listing.
    /// </summary>
    private async Task<List<CloudItem>> DrawingsAsync(string c, string project, string area, CancellationToken ct) =>
        [.. (await PagesAsync(c,
            $"/rest/v1.1/drawing_areas/{Uri.EscapeDataString(area)}/drawings" +
            $"?project_id={Uri.EscapeDataString(project)}", ct))
            .Select(d => Drawing(d, c, project, area)).OfType<CloudItem>()];

    /// <summary>
    /// For "docs" this lists the project's root folder. Any other id lists that specific folder,
    /// and both forms are scoped by project_id.
    /// </summary>
    private static string FolderPath(string project, string id) => id == "docs"
        ? "/rest/v1.0/folders?project_id=" + Uri.EscapeDataString(project)
        : "/rest/v1.0/folders/" + Uri.EscapeDataString(id) + "?project_id=" + Uri.EscapeDataString(project);

    /// <summary>
    /// Splits a three-part item id, so "c|p|123" yields ("c", "p", "123"), whatever separator
    /// CloudIds uses. A local part such as "drawing:area:id" is the third part whole.
    /// </summary>
    public static (string Company, string Project, string Id) Parts(string id)
    {
        var p = CloudIds.Split(id, 3);
        return (p[0], p[1], p[2]);
    }

    /// <summary>
    /// Reads both the "folders" and "files" arrays of one folder response. Folders come first, in
    /// server order.
    /// </summary>
    public static List<CloudItem> ParseFolder(JsonElement r, string company, string project)
    {
        List<CloudItem> items = [];
        foreach (var f in CloudJson.Arr(r, "folders"))
        {
            // The trash folder is not something to file into.
            if (CloudJson.Bool(f, "is_deleted") || CloudJson.Bool(f, "is_recycle_bin")) continue;
            items.Add(new CloudItem
            {
                Id = CloudIds.Join(company, project, CloudJson.Str(f, "id")),
                Name = CloudJson.Str(f, "name"),
                IsFolder = true,
                Kind = CloudRootKind.Folder,
                Modified = CloudFormat.ParseTime(CloudJson.Str(f, "updated_at")),
            });
        }
        foreach (var f in CloudJson.Arr(r, "files"))
        {
            if (CloudJson.Bool(f, "is_deleted")) continue;
            var item = FileItem(f, company, project);
            if (item != null) items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Returns null when the file has no id, and callers skip it or treat that as a failure.
    /// </summary>
    public static CloudItem? FileItem(JsonElement f, string company, string project)
    {
        string id = CloudJson.Str(f, "id");
        if (id.Length == 0) return null;
        // Every version is a row with its own size and URL; the download works from the first.
        var v = CloudJson.Arr(f, "file_versions").FirstOrDefault();
        return new CloudItem
        {
            Id = CloudIds.Join(company, project, id),
            Name = CloudJson.Str(f, "name"),
            // `size` on the file is sometimes null while the version's is right.
            Size = CloudJson.Long(f, "size") ?? (v.ValueKind == JsonValueKind.Object
                ? CloudJson.Long(v, "file_size") ?? CloudJson.Long(v, "size") : null),
            Modified = CloudFormat.ParseTime(CloudJson.Str(f, "updated_at")),
            VersionId = v.ValueKind == JsonValueKind.Object ? CloudJson.Str(v, "id") : null,
            DownloadUrl = v.ValueKind == JsonValueKind.Object ? CloudJson.Str(v, "url") is { Length: > 0 } u ? u : null : null,
        };
    }

    /// <summary>
    /// Area ids get the "area:" prefix, which is how ListAsync later tells an area apart from a
    /// documents folder id.
    /// </summary>
    public static List<CloudItem> ParseAreas(JsonElement r, string company, string project) =>
        (r.ValueKind == JsonValueKind.Array ? r.EnumerateArray() : [])
            .Select(a => new CloudItem
            {
                Id = CloudIds.Join(company, project, "area:" + CloudJson.Str(a, "id")),
                Name = CloudJson.Str(a, "name"),
                IsFolder = true,
                Kind = CloudRootKind.Area,
                CanUpload = false,
            })
            .ToList();

    /// A sheet opens as its PDF; there is nothing of it to write back, so it is browse-only.
    public static CloudItem? Drawing(JsonElement d, string company, string project, string area)
    {
        // A drawing without a current revision or a non-empty pdf_url is not shown at all.
        var rev = CloudJson.Obj(d, "current_revision");
        if (rev.ValueKind != JsonValueKind.Object || CloudJson.Str(rev, "pdf_url") is not { Length: > 0 } url)
            return null;
        // Number and title each fall back from the drawing to its revision. "A-101" and "Ground
        // floor" give "A-101 Ground floor.pdf", one empty part gives just the other, and both
        // empty give "Drawing.pdf".
        string number = CloudJson.Str(d, "number") is { Length: > 0 } n ? n : CloudJson.Str(rev, "number");
        string title = CloudJson.Str(d, "title") is { Length: > 0 } t ? t : CloudJson.Str(rev, "title");
        string label = string.Join(" ", new[] { number, title }.Where(s => s.Length > 0));
        return new CloudItem
        {
            Id = CloudIds.Join(company, project, "drawing:" + area + ":" + CloudJson.Str(d, "id")),
            Name = (label.Length > 0 ? label : "Drawing") + ".pdf",
            Mime = "application/pdf",
            VersionId = CloudJson.Str(rev, "id"),
            DownloadUrl = url,
            CanUpload = false,
            Modified = CloudFormat.ParseTime(CloudJson.Str(rev, "updated_at")),
        };
    }

    /// <summary>
    /// Uses a freshly read link rather than any URL stored on the item. The size hint prefers the
    /// server's current size.
    /// </summary>
    public async Task<CloudItem> DownloadAsync(
        CloudItem item, string destination, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        var fresh = await FreshAsync(item, ct)
            ?? throw new CloudException(CloudErrorKind.NotFound, "");
        var url = fresh.DownloadUrl ?? throw new CloudException(CloudErrorKind.NotFound, "");
        // The request is sent with authenticate set to false, so it goes to the link exactly as
        // the server returned it.
        await _t.DownloadAsync(() => new HttpRequestMessage(HttpMethod.Get, url),
            destination, fresh.Size ?? item.Size, progress, ct, authenticate: false);
        // The returned copy carries the newest known version id and no download link.
        return item with { VersionId = fresh.VersionId ?? item.VersionId, DownloadUrl = null };
    }

    /// The item as the server has it now, with a current download link.
    private async Task<CloudItem?> FreshAsync(CloudItem item, CancellationToken ct)
    {
        var (company, project, id) = Parts(item.Id);
        try
        {
            // A drawing id splits as "drawing", area id and drawing id. The whole area is
            // re-listed and matched on the full composite id, because that is how a sheet is found
            // again.
            if (id.StartsWith("drawing:", StringComparison.Ordinal))
            {
                var p = id.Split(':', 3);
                return (await DrawingsAsync(company, project, p[1], ct)).FirstOrDefault(d => d.Id == item.Id);
            }
            using var doc = await GetAsync(company,
                "/rest/v1.0/files/" + Uri.EscapeDataString(id) + "?project_id=" + Uri.EscapeDataString(project), ct);
            return FileItem(doc.RootElement, company, project);
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound) { return null; }
    }

    public async Task<CloudItem> UploadAsync(
        string file, CloudItem folder, string name, CloudItem? replacing,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // Drawing areas are browse-only — a new document in one is refused.
        if (!folder.CanUpload || replacing is { CanUpload: false })
            throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to");

        string path = file, url;
        // The length is read once up front and serves as the total for the progress reporter.
        long size = new FileInfo(path).Length;
        // When replacing, the id is the existing file's, which then receives a PATCH. Otherwise it
        // is the target folder's id.
        var (company, project, id) = Parts((replacing ?? folder).Id);
        string? parent = null;
        if (replacing != null)
        {
            url = $"{Api}/rest/v1.0/files/{Uri.EscapeDataString(id)}?project_id={Uri.EscapeDataString(project)}";
        }
        else
        {
            url = Api + "/rest/v1.0/files?project_id=" + Uri.EscapeDataString(project);
            // The "docs" marker costs one extra request to learn the root folder id, because the
            // server needs a real parent_id.
            parent = id == "docs" ? await RootFolderIdAsync(company, project, ct) : id;
        }
        // The multipart form is rebuilt per request — a spent stream stays spent.
        using var doc = await _t.JsonAsync(() =>
        {
            // The whole request is built inside the factory, so each send gets a new form and a
            // new file stream.
            var form = new MultipartFormDataContent();
            // Parent and name are sent only for new files. A replacement keeps its place, and the
            // name travels only as the data part's file name.
            if (parent != null)
            {
                form.Add(new StringContent(parent), "file[parent_id]");
                form.Add(new StringContent(name), "file[name]");
            }
            form.Add(FileSliceContent.Whole(path, CloudClients.Sent(progress, 0, size), "application/pdf"),
                "file[data]", name);
            var m = new HttpRequestMessage(replacing != null ? HttpMethod.Patch : HttpMethod.Post, url)
            {
                Content = form,
            };
            m.Headers.TryAddWithoutValidation("Procore-Company-Id", company);
            return m;
        }, ct, CloudSend.Transfer with { Retry = false });
        // A response without a file id is treated as a failed upload. The breadcrumb is rebuilt
        // from the target folder.
        return (FileItem(doc.RootElement, company, project)
            ?? throw new CloudException(CloudErrorKind.Unknown, ""))
            with { Path = folder.Path.Append(folder).ToList() };
    }

    /// <summary>
    /// Listing the project root returns an object whose own "id" is the root folder. An empty id is
    /// reported as NotFound.
    /// </summary>
    private async Task<string> RootFolderIdAsync(string company, string project, CancellationToken ct)
    {
        using var doc = await GetAsync(company, FolderPath(project, "docs"), ct);
        string id = CloudJson.Str(doc.RootElement, "id");
        return id.Length > 0 ? id : throw new CloudException(CloudErrorKind.NotFound, "");
    }

    /// <summary>
    /// Gives null when the item is gone, and otherwise the first version row's id, or for a sheet
    /// its current revision id.
    /// </summary>
    public async Task<string?> ItemVersionAsync(CloudItem item, CancellationToken ct) =>
        (await FreshAsync(item, ct))?.VersionId;

    public async Task<CloudIdentity> AccountAsync(CancellationToken ct)
    {
        using var doc = await _t.GetJsonAsync(Api + "/rest/v1.0/me", ct);
        return ParseAccount(doc.RootElement);
    }
    public static CloudIdentity ParseAccount(JsonElement r) => new(
        CloudJson.Str(r, "id"),
        CloudJson.Str(r, "name"),
        CloudJson.Str(r, "login"));

    public async Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct)
    {
        if (!parent.CanUpload)
            throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to");
        var (company, project, id) = Parts(parent.Id);
        // As with uploads, the "docs" marker is swapped for the real root folder id before it goes
        // out as parent_id.
        if (id == "docs") id = await RootFolderIdAsync(company, project, ct);
        using var doc = await _t.SendJsonAsync(HttpMethod.Post,
            Api + "/rest/v1.0/folders?project_id=" + Uri.EscapeDataString(project),
            new System.Text.Json.Nodes.JsonObject { ["folder"] = new System.Text.Json.Nodes.JsonObject
            { ["name"] = name, ["parent_id"] = id } }, ct,
            "application/json", r => r.Headers.TryAddWithoutValidation("Procore-Company-Id", company));
        return new CloudItem
        {
            Id = CloudIds.Join(company, project, CloudJson.Str(doc.RootElement, "id")),
            Name = CloudJson.Str(doc.RootElement, "name") is { Length: > 0 } n ? n : name,
            IsFolder = true,
            Kind = CloudRootKind.Folder,
            Path = parent.Path.Append(parent).ToList(),
        };
    }
}
