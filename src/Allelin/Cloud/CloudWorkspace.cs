using System.Text.Json;

namespace Allelin;

/// <summary>
/// One progress callback of an Open as PDFs folder: which member is downloading and its own
/// bytes, for the per-member form and the aggregate figures alike.
/// </summary>
internal readonly record struct CloudSetProgress(int Index, int Count, string Name, CloudProgress Bytes);

/// <summary>
/// The cloud areas' source flows beneath their windows (S23): everything a user asks
/// for, with result shapes the windows render and knowing no Form — so they're tested
/// against the account fake and a file-backed cache alone. Downloads pass through the
/// client, the account's throttle and retries, and the cache's locks; pinning is the
/// cache engine's. Flows throw the client's own CloudException; callers catch it.
/// </summary>
internal static class CloudFlows
{
    /// <summary>
    /// The crumb names below the account root — the breadcrumb bar and the title's
    /// ••• path.
    /// </summary>
    public static IReadOnlyList<string> FolderPath(CloudProvider p, IReadOnlyList<CloudItem> crumbs)
    {
        var names = crumbs.Select(c => c.Name).ToList();

        if (p is CloudProvider.Box or CloudProvider.Dropbox && names.Count > 0)
            names.RemoveAt(0);

        return names;
    }

    /// <summary>
    /// The origin for an opened file: enough to reopen it, to locate the same file
    /// again, and to show its place in the title's ••• path (S23).
    /// </summary>
    public static CloudOrigin OriginFor(CloudAccount account, CloudItem item, string? versionId, DateTimeOffset now) => new()
    {
        Provider = account.Provider,
        AccountId = account.Id,
        ItemId = item.Id,
        VersionId = versionId ?? item.VersionId ?? "",
        Name = item.Name,
        FolderPath = FolderPath(account.Provider, item.Path),
        FolderId = item.Path.Count > 0 ? item.Path[^1].Id : "",     // the root
        OpenedAt = now,
        Context = CloudItemJson.Context(account.Provider, item),    // enough to rebuild the client later
        FolderItem = item.Path.Count > 0
            ? item.Path[^1] with { Path = [.. item.Path.Take(item.Path.Count - 1)] }   // the folder, one level up its own path
            : null,                                                  // the root has no folder above it
    };

    /// <summary>
    /// The cache location of a cloud item.
    /// </summary>
    public static string LocalPath(CloudCache cache, CloudAccount account, CloudItem item)
        => cache.FilePath(account.Provider, account.Id, item.Id, item.Name);

    /// <summary>
    /// The view-only download, content-aware: a cached file is reused only while its
    /// OWN version is still current, or while it holds unuploaded edits; a changed or
    /// unversioned cached file is refetched rather than opened stale.
    /// </summary>
    public static async Task<string> OpenFileAsync(CloudAccounts accounts, CloudCache cache,
        CloudAccount account, CloudItem item, IProgress<CloudProgress>? progress,
        CancellationToken ct)
    {
        var path = LocalPath(cache, account, item);
        var known = cache.Origins.Origin(path);
        var now = DateTimeOffset.UtcNow;
        var client = ClientFor(accounts, account);

        // A known cached copy is used only while its OWN version is still the current
        // one — then the view-only contract holds. An editable copy with
        // unuploaded edits is never downloaded over. A changed or unversioned cached
        // copy is refetched rather than mislabelled as opened with the current state.
        if (File.Exists(path) && known is not null)
        {
            // A preserved edited copy with unuploaded edits IS the edit — refetching it
            // would overwrite exactly what a restart must keep (the whole point of S21).
            bool current = known.PendingUpload
                || (known.VersionId.Length > 0
                    && await CloudClients.CurrentVersionAsync(client, item, ct).ConfigureAwait(false)
                       == known.VersionId);

            if (current)
            {
                cache.Origins.Update(path, o => o with { OpenedAt = now });
                return path;
            }
        }

        var fetched = await client.DownloadAsync(item, path, progress, ct).ConfigureAwait(false);
        cache.Origins.Set(path, OriginFor(account, item, fetched.VersionId, now));
        return path;
    }

    /// <summary>
    /// The recovery view of a preserved cloud copy (S30): the cloud's current version
    /// lands at the SAME cached path, in place. Returns false (nothing touched) when the
    /// account is gone or signed out, since the provider's path and version resolution
    /// need a live one. On a successful recovery the origin's version is the cloud's
    /// current one and the copy no longer counts as holding unuploaded edits.
    /// </summary>
    public static async Task<bool> RestoreAsync(CloudAccounts accounts, CloudCache cache,
        string path, CancellationToken ct)
    {
        var origin = cache.Origins.Origin(path);
        CloudAccount? account;

        if (origin is null || (account = accounts.Find(origin.Provider, origin.AccountId)) is null
            || account.SignedOut)
            return false;

        var fetched = await ClientFor(accounts, account)
            .DownloadAsync(origin.Item, path, null, ct).ConfigureAwait(false);
        cache.Origins.Set(path, origin with
        {
            VersionId = fetched.VersionId ?? origin.VersionId,
            OpenedAt = DateTimeOffset.UtcNow,
            PendingUpload = false,
        });
        return true;
    }

    /// <summary>
    /// Open as PDFs: download a folder's direct PDFs (never nested ones), reusing
    /// members downloaded fresh in an earlier pass. Set-level progress is the
    /// per-member downloads. Source cancellation stops the pass.
    /// </summary>
    public static async Task<CloudSetResult> OpenSetAsync(CloudAccounts accounts,
        CloudCache cache, CloudAccount account, CloudItem folder,
        IReadOnlyList<CloudItem>? listing, IProgress<CloudSetProgress>? progress,
        CancellationToken ct)
    {
        var client = ClientFor(accounts, account);
        listing ??= await client.ListAsync(folder, ct).ConfigureAwait(false);

        var pdfs = listing.Where(d => d.IsPdf).ToList();

        var setFolder = cache.SetFolder(account.Provider, account.Id, folder.Id, folder.Name);
        Directory.CreateDirectory(setFolder);
        var record = CloudSetFile.Load(setFolder);
        var files = new Dictionary<string, (string, string)>(record?.Files ?? [], StringComparer.Ordinal);

        var crumbs = folder.Path.Append(folder).ToList();
        Func<CloudSetFile> current = () => new CloudSetFile
        {
            Provider = account.Provider,
            AccountId = account.Id,
            FolderId = folder.Id,
            FolderPath = FolderPath(account.Provider, crumbs),
            Files = files,
        };

        int downloaded = 0;
        bool cancelled = false;
        var now = DateTimeOffset.UtcNow;

        for (int i = 0; i < pdfs.Count; i++)
        {
            var item = pdfs[i] with { Path = crumbs };    // the member's own set-folder path
            var name = SetFileName(item.Name);
            var local = Path.Combine(setFolder, name);

            // A member with unuploaded edits is preserved exactly as the user saved it —
            // re-opening the set must not replace it with the cloud's copy.
            var memberOrigin = cache.Origins.Origin(local);
            if (memberOrigin is not null && memberOrigin.PendingUpload && File.Exists(local)) continue;

            // Reuse requires the SIDECAR to mark the member current, not just a file present
            // from an aborted earlier pass: a stale or mismatched copy is re-downloaded.
            if (!(record ?? new CloudSetFile()).NeedsDownload(name, item.Id, item.VersionId,
                    File.Exists(local)) && files.ContainsKey(name))
            {
                if (memberOrigin is null)
                    cache.Origins.Set(local, OriginFor(account, item, item.VersionId, now));
                continue;
            }

            int index = i + 1;
            var report = new Progress<CloudProgress>(
                b => progress?.Report(new CloudSetProgress(index, pdfs.Count, item.Name, b)));
            progress?.Report(new CloudSetProgress(index, pdfs.Count, item.Name,
                new CloudProgress(0, item.Size)));
            try
            {
                var fetched = await client.DownloadAsync(item, local, report, ct).ConfigureAwait(false);
                files[name] = (item.Id, fetched.VersionId ?? "");
                cache.Origins.Set(local, OriginFor(account, item, fetched.VersionId, now));
                current().Save(setFolder);
                downloaded++;
            }
            catch (CloudException x) when (x.Kind == CloudErrorKind.Cancelled)
            {
                cancelled = true;
                break;
            }
        }

        current().Save(setFolder);
        var usable = pdfs.Count(p => File.Exists(Path.Combine(setFolder, SetFileName(p.Name))));
        return new CloudSetResult(setFolder, usable, downloaded, cancelled);
    }

    /// <summary>
    /// The local file name a set member is cached under.
    /// </summary>
    public static string SetFileName(string cloudName) => CloudCache.PdfName(cloudName);

    /// <summary>
    /// Save a copy / upload to the cloud in place, for a file with a cloud origin.
    /// The buffer is snapshotted before uploading, so the bytes uploaded are exactly
    /// the bytes saved; origin updates go through the origin map's update path.
    /// </summary>
    public static async Task<CloudUploadResult> UploadAsync(CloudAccounts accounts,
        CloudCache cache, string path, bool force, IProgress<CloudProgress>? progress,
        CancellationToken ct)
    {
        // Marked dirty first: only a completed upload of this exact item clears it,
        // so an interrupted or superseded save can't claim the cloud has the edits.
        var origin = cache.Origins.Update(path, o => o with { PendingUpload = true });
        if (origin is null) return new CloudUploadResult(CloudUploadOutcome.NotCloud, null, "");
        CloudOrigin outcome = origin;

        var account = accounts.Find(outcome.Provider, outcome.AccountId);
        if (account is null || account.SignedOut)
            return new CloudUploadResult(CloudUploadOutcome.SignedOut, outcome, "");
        if (!outcome.Item.CanUpload)
            return new CloudUploadResult(CloudUploadOutcome.Failed, outcome,
                "This folder can't be saved to");

        var client = ClientFor(accounts, account);
        string? snapshot = null;
        try
        {
            // Optimistic concurrency: the expected version (the item with its VersionId
            // set) must still be the cloud's current one. The only bypass is the user's
            // explicit choice (force).
            // Age is not a version (S20): this runs only at the user's deliberate save,
            // exactly when the warning is shown.
            var cloudVersion = await client
                .ItemVersionAsync(outcome.Item, ct).ConfigureAwait(false);

            // null == a provider without a meaningful version token (the desktop
            // provider): never a stale-version conflict.
            if (!force && cloudVersion is not null && outcome.VersionId.Length > 0
                && cloudVersion != outcome.VersionId)
                return new CloudUploadResult(CloudUploadOutcome.Conflict, outcome, "");

            var expected = cloudVersion is null ? null : outcome.Item with { VersionId = cloudVersion };

            // Snapshot the buffer NOW: the source keeps editing through the upload.
            snapshot = cache.Snapshot(path);

            // The uploader's name wins outright: the provider/server may return a
            // REWRITTEN name, but the caller's `.allelin` sidecar and the open cache entry
            // are keyed by DISK paths, so the origin keeps outcome.Name.
            var done = await client.UploadAsync(snapshot, outcome.Folder, outcome.Name,
                expected, progress, ct).ConfigureAwait(false);
            var now = DateTimeOffset.UtcNow;

            // Replace lands on the same item (id held even when the provider's
            // response omits it). The item's selected version is what the cloud
            // confirmed uploaded.
            return new CloudUploadResult(CloudUploadOutcome.Uploaded,
                cache.Origins.Update(path, o => o with
                {
                    ItemId = done.Id.Length > 0 ? done.Id : o.ItemId,
                    VersionId = done.VersionId ?? "",
                    UploadedAt = now,
                    PendingUpload = false,
                }) ?? outcome, "");
        }
        catch (Exception x)
        {
            var ex = CloudException.From(x);
            return ex.Kind switch
            {
                CloudErrorKind.SignedOut => new CloudUploadResult(CloudUploadOutcome.SignedOut, outcome, ""),
                CloudErrorKind.Conflict => new CloudUploadResult(CloudUploadOutcome.Conflict, outcome, ""),
                _ => new CloudUploadResult(CloudUploadOutcome.Failed, outcome, ex.Message),
            };
        }
        finally
        {
            CloudCache.DeleteSnapshot(snapshot);
        }
    }

    /// <summary>
    /// Upload the current bytes as a new file the user filed elsewhere; the origin
    /// then follows that file (S23). <paramref name="replacing"/> names an existing
    /// file to overwrite — the provider decides whether uploading over it means a new
    /// revision or a new copy.
    /// </summary>
    public static async Task<CloudOrigin> SaveCopyAsync(CloudAccounts accounts,
        CloudCache cache, string path, CloudAccount account, CloudItem folder, string name,
        CloudItem? replacing, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        string? snapshot = null;
        CloudItem done;
        try
        {
            snapshot = cache.Snapshot(path);
            done = await ClientFor(accounts, account)
                .UploadAsync(snapshot, folder, name, replacing, progress, ct).ConfigureAwait(false);
        }
        catch (Exception x) { throw CloudException.From(x); }
        finally { CloudCache.DeleteSnapshot(snapshot); }

        // The server's confirmed name, or the requested one when it returns none.
        var item = done with
        {
            Name = done.Name.Length > 0 ? done.Name : name,
            Path = [.. folder.Path, folder],
        };
        var now = DateTimeOffset.UtcNow;
        var origin = OriginFor(account, item, done.VersionId, now) with { UploadedAt = now };
        cache.Origins.Set(path, origin);
        return origin;
    }

    /// <summary>
    /// The cached copies with unuploaded edits, restricted to the given paths, with
    /// their origins — the save-all / close orchestration reads this instead of
    /// walking every origin the machine has ever recorded.
    /// </summary>
    public static IReadOnlyList<(string Path, CloudOrigin Origin)> Pending(
        CloudCache cache, IEnumerable<string> paths)
    {
        var all = cache.Origins.All;
        return paths.Select(p => (p, Origin: all.GetValueOrDefault(Path.GetFullPath(p))))
            .Where(x => x.Origin is not null && x.Origin.PendingUpload)
            .Select(x => (x.p, x.Origin!))
            .ToList();
    }

    /// <summary>
    /// The client factory the flows run against; the default is the real providers,
    /// swapped for tests (the account fake).
    /// </summary>
    internal static Func<CloudAccounts, CloudAccount, ICloudClient> ClientFor { get; set; }
        = (accounts, account) => CloudClients.For(accounts, account);
}
