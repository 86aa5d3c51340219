/*
 * Implements the cloud client against the Dropbox HTTP API. Calls without file bytes go to the Api
 * host with a JSON body through RpcAsync. Calls with file bytes go to the Content host, with their
 * arguments in the Dropbox-API-Arg header built by Request. Both routes accept a 409 and pass the
 * document through Checked, which uses Error to turn an error_summary into a CloudException.
 * Listing follows cursors until has_more is false. Uploads either go in one call or as a session
 * of start, append and finish, and Commit builds the target path and write mode for both.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// Folders are addressed by their lower-cased path, files by their id
internal sealed class CloudDropbox : ICloudClient
{
    /// <summary>
    /// Host for endpoints that take a JSON body, used by RpcAsync and AccountAsync.
    /// </summary>
    const string Api = "https://api.dropboxapi.com/2/";
    /// <summary>
    /// Host for endpoints whose arguments travel in a header so the body can carry file bytes.
    /// </summary>
    const string Content = "https://content.dropboxapi.com/2/";

    /// <summary>
    /// Transport that sends each request; the callers here pass it request factories and the
    /// statuses it should accept.
    /// </summary>
    readonly CloudTransport _t;

    public CloudDropbox(CloudTransport transport) => _t = transport;

    public CloudProvider Provider => CloudProvider.Dropbox;

    // Opens at the Dropbox root
    public Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<CloudItem>>(new[] { Root });

    // The root is addressed as the empty path
    public static CloudItem Root => new()
    {
        Id = "",
        Name = "Dropbox",
        IsFolder = true,
        Kind = CloudRootKind.Folder
    };

    /// <summary>
    /// Gathers all pages of one folder level and then hands them, with the folder, to
    /// CloudClients.Children.
    /// </summary>
    public async Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct)
    {
        var items = new List<CloudItem>();

        using (var first = await RpcAsync("files/list_folder", new JsonObject
        {
            ["path"] = folder.Id,            // the empty string is the root
            ["recursive"] = false,
            ["limit"] = 2000
        }, ct))
        {
            // The cursor from each page feeds the next continue call, and has_more decides whether
            // another round happens.
            var (page, cursor, more) = ParseList(first.RootElement);
            items.AddRange(page);

            while (more)
            {
                using var doc = await RpcAsync("files/list_folder/continue", new JsonObject
                {
                    ["cursor"] = cursor
                }, ct);
                (page, cursor, more) = ParseList(doc.RootElement);
                items.AddRange(page);
            }
        }

        return CloudClients.Children(folder, items);
    }

    /// <summary>
    /// Entries that Item cannot map come back null and are dropped by OfType, so a page may hold
    /// fewer items than it has entries.
    /// </summary>
    public static (List<CloudItem> Items, string Cursor, bool More) ParseList(JsonElement r)
    {
        var items = CloudJson.Arr(r, "entries").Select(Item)
                             .OfType<CloudItem>().ToList();
        return (items, CloudJson.Str(r, "cursor"), CloudJson.Bool(r, "has_more"));
    }

    /// <summary>
    /// A folder is identified by path_lower, and a file by its id, with rev kept as VersionId. An
    /// entry with an empty tag is read as a file, which is how UploadAsync reads its result. Any
    /// other tag gives null.
    /// </summary>
    public static CloudItem? Item(JsonElement e)
    {
        var tag = CloudJson.Str(e, ".tag");
        var name = CloudJson.Str(e, "name");
        if (tag == "folder")
            return new CloudItem
            {
                Id = CloudJson.Str(e, "path_lower"), Name = name, IsFolder = true,
                Kind = CloudRootKind.Folder,
                PathLower = CloudJson.Str(e, "path_lower")
            };

        // A file without an id can't be addressed
        if (tag is "file" or "" && CloudJson.Str(e, "id").Length > 0)
            return new CloudItem
            {
                Id = CloudJson.Str(e, "id"), Name = name,
                Size = CloudJson.Long(e, "size"),
                Modified = CloudFormat.ParseTime(CloudJson.Str(e, "server_modified")),
                VersionId = CloudJson.Str(e, "rev"),
                PathLower = CloudJson.Str(e, "path_lower")
            };
        return null;
    }

    public async Task<CloudItem> DownloadAsync(CloudItem item, string destination,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // Set only by the header callback below, so it stays null if the response lacks the header
        // or its JSON is malformed.
        string? rev = null;
        try
        {
            await _t.DownloadAsync(
                () => Request(Content + "files/download",
                    new JsonObject { ["path"] = item.Id }),
                destination, item.Size, progress, ct, true,
                response =>
                {
                    // The rev of the bytes actually served rides in the result header
                    if (!response.Headers.TryGetValues("Dropbox-API-Result", out var values))
                        return;
                    try
                    {
                        // Only the first header value is read, and a parse failure is swallowed so
                        // the download itself still succeeds.
                        using var doc = JsonDocument.Parse(values.First());
                        rev = CloudJson.Str(doc.RootElement, "rev");
                    }
                    catch (JsonException)
                    {
                    }
                });
        }
        catch (CloudException ex) when (ex.Status == 409
                                        && ex.Kind == CloudErrorKind.Conflict)
        {
            // A 409 carries Dropbox's error summary: read it the way the other
            // calls do
            throw Error(ex.Detail);
        }

        // Falls back to the item's known VersionId when the response named no rev.
        return item with { VersionId = rev is { Length: > 0 } ? rev : item.VersionId };
    }

    /// <summary>
    /// The path is the replaced item's id when it has one. Otherwise it is the folder path plus the
    /// name, with any trailing slash trimmed: root "" gives "/name" and "/a/" gives "/a/name". Mode
    /// "update" ties the write to the replaced item's rev, or "add" is used if there is none. With
    /// autorename off, a name clash comes back as an error rather than a renamed file.
    /// </summary>
    public static JsonObject Commit(CloudItem folder, string name, CloudItem? replacing) => new()
    {
        ["path"] = replacing is { Id.Length: > 0 }
            ? replacing.Id : $"{folder.Id.TrimEnd('/')}/{name}",
        ["mode"] = replacing is { VersionId.Length: > 0 } r
            ? new JsonObject { [".tag"] = "update", ["update"] = r.VersionId }
            : "add",
        ["autorename"] = false,
        ["mute"] = true                       // no notification for our own write
    };

    public async Task<CloudItem> UploadAsync(string file, CloudItem folder, string name,
        CloudItem? replacing, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        var size = new FileInfo(file).Length;
        var commit = Commit(folder, name, replacing);
        // The plan picks a single call or a session, and gives the chunk size the session uses.
        var plan = CloudUploadRules.Plan(Provider, size);

        JsonDocument ok;
        if (plan.Mode == CloudUploadMode.Single)
            ok = await ContentAsync("files/upload", commit, ct: ct,
                body: () => FileSliceContent.Whole(file,
                    CloudClients.Sent(progress, 0, size)), retry: false);
        else
        {
            // Upload session: start, append the middle parts, finish with the
            // commit
            var chunk = plan.ChunkSize;
            // The session opens with at most one chunk, so a file no larger than a chunk sends
            // nothing further before finish.
            var first = Math.Min(chunk, size);
            using var start = await ContentAsync("files/upload_session/start",
                new JsonObject { ["close"] = false }, ct: ct,
                body: () => new FileSliceContent(file, 0, first,
                    CloudClients.Sent(progress, 0, size)));
            var session = CloudJson.Str(start.RootElement, "session_id");

            // Tracks the offset the server has accepted so far, which is not always the local
            // count of bytes sent.
            var at = first;
            var stalled = 0;
            // The loop stops with between 1 and chunk bytes left for finish. For example, with
            // chunk 8 and size 20, start sends 0–8, one append sends 8–16, and finish sends the
            // last 4 from 16.
            while (size - at > chunk)
            {
                var next = await AppendAsync(file, session, at, chunk, size,
                    progress, ct);

                // Counts appends in a row that did not move the offset forward; any progress
                // resets it, and a third stall aborts the upload.
                stalled = next > at ? 0 : stalled + 1;
                if (stalled >= 3)
                    throw new CloudException(CloudErrorKind.Http,
                        "Dropbox didn't take the upload's next part", 0);

                at = next;
            }

            var last = at;
            var remaining = size - at;
            // Finish sends the last bytes at the accepted offset together with the commit, so the
            // file only appears once all parts are in.
            ok = await ContentAsync("files/upload_session/finish", new JsonObject
            {
                ["cursor"] = new JsonObject { ["session_id"] = session, ["offset"] = last },
                ["commit"] = commit
            }, ct: ct, body: () => new FileSliceContent(file, last, remaining,
                CloudClients.Sent(progress, last, size)), retry: false);
        }

        using (ok)
        {
            // The upload result is read as a file entry; if it cannot be read that way, the upload
            // is reported as an unknown error.
            var entry = Item(ok.RootElement)
                       ?? throw new CloudException(CloudErrorKind.Unknown, "", 0);
            // The new item's Path is the folder's own path followed by the folder.
            return entry with { Path = folder.Path.Append(folder).ToList() };
        }
    }

    // Sends a session's next part at the offset the server expects, taken from
    // the body of its 409 rather than from a preceding status call
    async Task<long> AppendAsync(string file, string session, long offset, long length,
        long size, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // Builds a new request and body each time the factory is called. A 409 is accepted so its
        // error body can be read here instead of raising.
        using var body = await _t.JsonAsync(() =>
        {
            var request = Request(Content + "files/upload_session/append_v2", new JsonObject
            {
                ["cursor"] = new JsonObject { ["session_id"] = session, ["offset"] = offset },
                ["close"] = false
            });
            request.Content = new FileSliceContent(file, offset, length,
                CloudClients.Sent(progress, offset, size));
            return request;
        }, ct, CloudSend.Transfer with
        {
            Accept = status => status == System.Net.HttpStatusCode.Conflict
        });

        // No error_summary means the whole part was taken, so the next offset is offset plus
        // length.
        var summary = CloudJson.Str(body.RootElement, "error_summary");
        if (summary.Length == 0)
            return offset + length;

        var correct = CorrectOffset(body.RootElement);
        // The server's offset is trusted whenever it is within 0 to size, even if it moves back.
        // For example, sending at 16 while the server holds 24 returns 24.
        if (correct is { } at && at >= 0 && at <= size)
            return at;

        throw Error(summary);
    }

    // The offset from the append_v2 incorrect_offset error body
    public static long? CorrectOffset(JsonElement body)
    {
        // Returns null for every error tag other than incorrect_offset, which sends AppendAsync on
        // to Error.
        var error = CloudJson.Obj(body, "error");
        return CloudJson.Str(error, ".tag") == "incorrect_offset"
            ? CloudJson.Long(error, "correct_offset") : null;
    }

    public async Task<string?> ItemVersionAsync(CloudItem item, CancellationToken ct)
    {
        try
        {
            // A missing item ends up as NotFound through Checked and Error and yields null; every
            // other failure propagates.
            using var doc = await RpcAsync("files/get_metadata",
                new JsonObject { ["path"] = item.Id }, ct);
            var rev = CloudJson.Str(doc.RootElement, "rev");
            return rev.Length > 0 ? rev : null;
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound)
        {
            return null;
        }
    }

    public async Task<CloudIdentity> AccountAsync(CancellationToken ct)
    {
        // Sent without a body and without Checked, so an error_summary here is not mapped by
        // Error.
        using var doc = await _t.JsonAsync(
            () => new HttpRequestMessage(HttpMethod.Post,
                Api + "users/get_current_account"), ct);
        return ParseAccount(doc.RootElement);
    }

    /// <summary>
    /// The display name is nested under the name object, while id and email sit at the top level.
    /// </summary>
    public static CloudIdentity ParseAccount(JsonElement r) => new(
        CloudJson.Str(r, "account_id"),
        CloudJson.Str(CloudJson.Obj(r, "name"), "display_name"),
        CloudJson.Str(r, "email"));

    public async Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct)
    {
        // Uses the same path joining as Commit; an existing name is reported as an error instead
        // of being renamed.
        using var doc = await RpcAsync("files/create_folder_v2", new JsonObject
        {
            ["path"] = $"{parent.Id.TrimEnd('/')}/{name}",
            ["autorename"] = false
        }, ct);

        // Unlike the upload result, the new folder's metadata is nested under "metadata".
        var meta = CloudJson.Obj(doc.RootElement, "metadata");
        var lower = CloudJson.Str(meta, "path_lower");
        return new CloudItem
        {
            Id = lower, Name = CloudJson.Str(meta, "name"), IsFolder = true,
            Kind = CloudRootKind.Folder, PathLower = lower,
            Path = parent.Path.Append(parent).ToList()
        };
    }

    /// <summary>
    /// JSON-body calls whose 409 bodies are handed to Checked to become errors.
    /// </summary>
    Task<JsonDocument> RpcAsync(string endpoint, JsonObject args,
                                CancellationToken ct) =>
        Checked(_t.SendJsonAsync(HttpMethod.Post, Api + endpoint, args, ct,
                                 "application/json", null, Send409));

    // Dropbox reports endpoint errors as a 409 with a JSON summary, which
    // Checked turns into an error
    static readonly CloudSend Send409 = new()
    {
        Accept = status => status == System.Net.HttpStatusCode.Conflict
    };

    /// <summary>
    /// The body factory runs on every request build, so each attempt gets its own content; retry
    /// defaults to true.
    /// </summary>
    Task<JsonDocument> ContentAsync(string endpoint, JsonObject args,
        Func<HttpContent?>? body, CancellationToken ct, bool retry = true) =>
        Checked(_t.JsonAsync(() =>
        {
            var request = Request(Content + endpoint, args);
            request.Content = body();
            return request;
        }, ct, CloudSend.Transfer with
        {
            Retry = retry,
            Accept = status => status == System.Net.HttpStatusCode.Conflict
        }));

    static HttpRequestMessage Request(string url, JsonObject args)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        request.Headers.TryAddWithoutValidation("Dropbox-API-Arg", args.ToJsonString());
        return request;
    }

    /// <summary>
    /// Disposes the document before throwing, so callers only own documents that are returned.
    /// </summary>
    static async Task<JsonDocument> Checked(Task<JsonDocument> call)
    {
        var doc = await call.ConfigureAwait(false);
        var error = CloudJson.Str(doc.RootElement, "error_summary");
        if (error.Length == 0) return doc;
        doc.Dispose();
        throw Error(error);
    }

    // Maps Dropbox's error summary to an error kind, keeping the summary as the
    // detail
    public static CloudException Error(string summary)
    {
        // Trailing dots and slashes are trimmed first. The checks run in order, so
        // "path/not_found/.." becomes "path/not_found" and maps to NotFound even if "conflict"
        // also appears later in the text.
        var s = summary.TrimEnd('.', '/');
        if (s.Contains("not_found", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.NotFound, s, 409);
        if (s.Contains("conflict", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.Conflict, s, 409);
        if (s.Contains("too_large", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.TooLarge, s, 409, 350L << 30);
        // insufficient_space means the account has no room for the file:
        // worded for the user rather than in Dropbox's vocabulary
        if (s.Contains("insufficient_space", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.Http,
                "Your Dropbox is full", 409);
        // Any summary that matches none of the checks becomes a generic HTTP error, with the
        // summary kept as its detail.
        return new CloudException(CloudErrorKind.Http, s, 409);
    }
}
