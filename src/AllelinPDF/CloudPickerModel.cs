namespace Allelin;

using System.Text.Json.Nodes;

/// <summary>Everything the Open or Save panel decides, without any of its pixels.</summary>
internal sealed class CloudPickerModel {
    private readonly CloudAccounts _accounts;
    private readonly Func<CloudAccount, ICloudClient> _client;
    private int _generation;   // a late answer from where we were a moment ago is thrown away

    public CloudPickerModel(CloudPickerMode mode, CloudAccounts accounts,
                            Func<CloudAccount, ICloudClient>? client = null, string saveName = "") {
        Mode = mode;
        _accounts = accounts;
        _client = client ?? (a => CloudClients.For(accounts, a));
        SaveName = saveName;
    }

    public CloudPickerMode Mode { get; }
    public string Title => Mode switch {
        CloudPickerMode.Open => "Open from Cloud",
        CloudPickerMode.OpenSet => "Open Set from Cloud",
        _ => "Save to Cloud",
    };

    /// <summary>The service there, or null until one is spoken for.</summary>
    public CloudAccount? Account { get; private set; }
    /// <summary>The listing on screen; its Path is the trail to it.</summary>
    public CloudItem? Folder { get; private set; }
    /// <summary>The folder or file the row highlight is on.</summary>
    public CloudItem? Selected { get; private set; }
    public bool Loading { get; private set; }
    /// <summary>What the listing can't say; null while looking.</summary>
    public string? Error { get; private set; }
    /// <summary>The slim filter along the top.</summary>
    public string Filter { get; private set; } = "";
    private readonly Dictionary<string, IReadOnlyList<CloudItem>> _listings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IReadOnlyList<CloudItem>> _roots = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _rootErrors = new(StringComparer.Ordinal);

    /// <summary>Raised whenever something on screen may have changed.</summary>
    public event Action? Changed;

    /// <summary>The name in the Save box.</summary>
    public string SaveName { get; set; } = "";

    public IReadOnlyList<CloudAccount> Accounts => _accounts.All;
    public bool NoAccounts => Accounts.Count == 0;

    public IReadOnlyList<CloudItem>? Roots(CloudAccount account) => _roots.GetValueOrDefault(account.Key);
    public string? RootsError(CloudAccount account) => _rootErrors.GetValueOrDefault(account.Key);

    /// <summary>The place bar's crumbs: the whole way down, the last one where we are.</summary>
    public IReadOnlyList<CloudItem> Crumbs =>
        Folder is null ? [] : [.. Folder.Path, Folder];

    /// <summary>The cache key of a folder's listing under the current account.</summary>
    private string ListingKey(CloudItem folder) =>
        Account?.Key + "\n" + folder.Id + "\n" + folder.Kind.ToString();

    public IReadOnlyList<CloudItem>? Listing => Folder is null ? null
        : _listings.GetValueOrDefault(ListingKey(Folder));

    /// <summary>What the table has in it: the listing reduced to what the filter asks for.</summary>
    public IReadOnlyList<CloudItem> Rows =>
        (Listing ?? [])
        .Where(i => Filter.Length == 0 || i.Name.Contains(Filter, StringComparison.CurrentCultureIgnoreCase))
        .ToList();

    /// <summary>The line under the table. "" while a listing is on screen.</summary>
    public string Status => Loading ? "Loading…"
        : Error ?? (Listing is { Count: 0 } ? "No folders or PDFs here." : "");

    private void Raise() => Changed?.Invoke();

    /// <summary>Loads where you were, else the first signed-in account's first root.</summary>
    public async Task StartAsync() {
        var accounts = Accounts;
        // The roots early, for everyone already signed in: a list of places is a whole lot
        // friendlier than a spinner for a service you don't care about this time.
        foreach (var account in accounts.Where(a => !a.SignedOut))
            await LoadRootsAsync(account);

        var remembered = Remembered();
        var saved = remembered is null ? null
            : accounts.FirstOrDefault(a => a.Provider == remembered.Provider && a.Id == remembered.AccountId && !a.SignedOut);
        if (saved is not null) {
            Account = saved; // before ShowAsync, which lists under Account
            if (await ShowAsync(remembered!.Folder, false)) return;
        }
        // Where it was: the place it was. Otherwise the first signed-in account's first root,
        // and failing that the service buttons.
        var sole = accounts.FirstOrDefault(a => !a.SignedOut);
        if (sole is not null && Roots(sole) is { Count: > 0 } roots)
            await OpenRootAsync(sole, roots[0]);
        else Raise(); // the service buttons / sign-in buttons
    }

    /// <summary>Caches an account's roots, which is where the service buttons get them from.</summary>
    public async Task LoadRootsAsync(CloudAccount account, bool again = false) {
        if (!again && _roots.ContainsKey(account.Key)) return;
        try {
            _roots[account.Key] = await _client(account).RootsAsync();
            _rootErrors.Remove(account.Key);
        }
        catch (CloudException ex) {
            _rootErrors[account.Key] = ex.Kind == CloudErrorKind.SignedOut ? "Signed out"
                : CloudWords.ListFailed(account.ProviderName, ex.Message);
        }
        Raise();
    }

    /// <summary>Into a service's place.</summary>
    public Task OpenRootAsync(CloudAccount account, CloudItem root) {
        Account = account;
        return ShowAsync(root with { Path = [] });
    }

    /// <summary>
    /// Puts a folder on screen, from the cache if the trip was already made. False if it failed
    /// or someone changed their mind while it was coming — in which case the caller says nothing.
    /// </summary>
    public async Task<bool> ShowAsync(CloudItem folder, bool refresh = false) {
        var account = Account;
        if (account is null) return false;
        Folder = folder;
        Selected = null;
        Filter = "";
        Error = null;
        var key = ListingKey(folder)!;
        if (refresh) _listings.Remove(key);
        if (_listings.ContainsKey(key)) {
            Loading = false; AfterShow(); Raise();
            return true;
        }
        var generation = ++_generation;
        Loading = true; Raise();
        try {
            var listing = await _client(account).ListAsync(folder);
            if (generation != _generation) return false;
            _listings[key] = listing;
            Loading = false; AfterShow(); Raise();
            return true;
        }
        catch (CloudException ex) {
            if (generation != _generation) return false;
            Loading = false;
            Error = CloudWords.ListFailed(account.ProviderName, ex.Message);
            Raise();
            return false;
        }
    }
    /// <summary>Save highlights the file here that the name in the box would replace.</summary>
    private void AfterShow() {
        if (Mode == CloudPickerMode.Save) Selected = SameName();
    }
    /// <summary>Tries the last listing again.</summary>
    public Task TryAgainAsync() => Folder is null ? StartAsync() : ShowAsync(Folder, refresh: true);

    // The place bar's verbs. Everything the window does comes round through one of these,
    // so there is one set of rules to get wrong.
    /// <summary>Refresh (F5): ask again, rather than from the cache.</summary>
    public Task RefreshAsync() => TryAgainAsync();

    /// <summary>Into a folder, from a double-clicked row or Enter on one.</summary>
    public Task EnterAsync(CloudItem folder) => ShowAsync(folder);

    /// <summary>To crumb <paramref name="index"/> of Crumbs. Indexes out of range do nothing;
    /// the first crumb is always listed afresh.</summary>
    public Task GoToCrumbAsync(int index) {
        var crumbs = Crumbs;
        if (index < 0 || index >= crumbs.Count) return Task.CompletedTask;
        // The index is where the item sits in Crumbs, which for the current one's is the path
        // with it on — so cut the path at the index and it's right.
        return ShowAsync(crumbs[index] with { Path = crumbs.Take(index).ToList() },
                         refresh: index == 0);
    }

    public bool CanGoUp => Folder?.Path is { Count: > 0 };
    /// <summary>One level up (Alt+Up). Gone at a service's root.</summary>
    public Task UpAsync() => !CanGoUp ? Task.CompletedTask : GoToCrumbAsync(Crumbs.Count - 2);

    /// <summary>The filter box, trimmed. No listing round trip: it's local.</summary>
    public void SetFilter(string text) {
        Filter = text.Trim();
        if (Selected is not null && !Rows.Contains(Selected)) Selected = null;
        Raise();
    }

    /// <summary>A row being highlighted. For Open Set, fetches the listing of a highlighted
    /// folder so its PDFs can be counted — only if it isn't cached yet.</summary>
    public async Task SelectAsync(CloudItem item) {
        Selected = item;
        // Save mode: the highlighted file's name goes into the box, so "download a, edit it,
        // save it" needs no typing.
        if (Mode == CloudPickerMode.Save && item is { IsPdf: true }) SaveName = item.Name;
        Raise();
        if (Mode == CloudPickerMode.OpenSet && item is { IsFolder: true } folder
            && Account is { } account && !_listings.ContainsKey(ListingKey(folder)!)) {
            try {
                var listing = await _client(account).ListAsync(folder);
                _listings[ListingKey(folder)!] = listing;
            }
            catch (CloudException) { /* shown when that folder is opened, not here */ }
            Raise();
        }
    }

    /// <summary>A row being activated: a folder goes in, a file is picked (Open, and Save's
    /// overwriting offer).</summary>
    public async Task<bool> ActivateAsync(CloudItem item) {
        if (item.IsFolder) { await EnterAsync(item); return false; }
        if (Mode == CloudPickerMode.Open) { Selected = item; return true; }
        if (Mode == CloudPickerMode.Save) { Selected = item; SaveName = item.Name; Raise(); }
        return false; // in Save, a file shown is an offer to be replaced: the button does that
    }

    // Open Set: the folder is the pick, and its count has to be here before that makes sense.

    /// <summary>What Open Set will open: the highlighted folder, else the one on screen.</summary>
    public CloudItem? SetTarget => Selected is { IsFolder: true } f ? f : Folder;
    private IReadOnlyList<CloudItem>? SetListing => SetTarget is { } f ? _listings.GetValueOrDefault(ListingKey(f)!) : null;
    /// <summary>How many PDFs the target holds. 0 until its listing is here — Main is off then.</summary>
    public int SetPdfCount => SetListing?.Count(i => i.IsPdf) ?? 0;
    /// <summary>The strip under the table: how many PDFs, or nothing while we don't know yet.</summary>
    public string CountText => Mode != CloudPickerMode.OpenSet || SetListing is null
        ? "" : CloudWords.PdfCount(SetPdfCount);

    /// <summary>"report" becomes "report.pdf". A name already ending in .pdf stays as it is.</summary>
    public static string NormalizeName(string name) {
        var n = name.Trim();
        return n.Length == 0 ? "" : n.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? n : n + ".pdf";
    }

    /// <summary>The file here the Save box's name would collide with, if any.</summary>
    public CloudItem? SameName() {
        var name = NormalizeName(SaveName);
        return name.Length == 0 ? null
            : Listing?.FirstOrDefault(i => i.IsPdf && string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"Open", "Save" or "Replace" — Save turns into Replace once the name is taken.</summary>
    public string MainTitle => Mode switch {
        CloudPickerMode.Open => "Open",
        CloudPickerMode.OpenSet => "Open Set",
        _ => SameName() is null ? "Save" : "Replace",
    };

    /// <summary>Open: something shown is picked. Save: the place is upload-able and there is a
    /// name to save under. Open Set: the folder target has at least one PDF in it.</summary>
    public bool MainEnabled {
        get {
            if (Account is not { SignedOut: false } || Loading) return false;
            return Mode switch {
                CloudPickerMode.Open => Selected is { IsPdf: true },
                CloudPickerMode.OpenSet => SetPdfCount > 0,
                _ => Folder is { CanUpload: true } && Listing is not null && NormalizeName(SaveName).Length > 0
                    && SameName() is not { CanUpload: false },
            };
        }
    }

    /// <summary>Only Save makes folders, and only where a file could go.</summary>
    public bool CanMakeFolder => Mode == CloudPickerMode.Save && Folder is { CanUpload: true }
        && Account is { SignedOut: false };

    /// <summary>The finished answer, or null while Main would be greyed.</summary>
    public CloudPick? Pick() {
        if (!MainEnabled || Account is not { } account || Folder is not { } folder) return null;
        var pick = Mode switch {
            CloudPickerMode.Open => new CloudPick(account, folder, Selected, Selected!.Name,
                                                  Listing ?? Array.Empty<CloudItem>()),
            CloudPickerMode.OpenSet => new CloudPick(account, SetTarget!, null, SetTarget!.Name,
                                                     SetListing ?? Array.Empty<CloudItem>()),
            _ => new CloudPick(account, folder, SameName(), NormalizeName(SaveName),
                               Listing ?? Array.Empty<CloudItem>()),
        };
        Remember(account, folder);
        return pick;
    }

    // Remembering where was last opened or saved, and the new-folder and account housekeeping.

    /// <summary>Makes a folder here, then goes into it. Null means there was nothing to do —
    /// the button was pressed when there shouldn't have been one.</summary>
    public async Task<CloudItem?> NewFolderAsync(string name) {
        if (!CanMakeFolder || Account is not { } account || Folder is not { } folder
            || name.Trim().Length == 0) return null;
        var made = await _client(account).NewFolderAsync(folder, name.Trim());
        _listings.Remove(ListingKey(folder)!);
        await ShowAsync(made);
        return made;
    }
    /// <summary>After signing somewhere new in: its places, and into the first one.</summary>
    public async Task AccountAddedAsync(CloudAccount account) {
        await LoadRootsAsync(account, again: true);
        if (Roots(account) is { Count: > 0 } roots) await OpenRootAsync(account, roots[0]);
        else Raise();
    }
    /// <summary>Drops an account's roots, and leaves it if it is the one on screen.</summary>
    public void AccountRemoved(CloudAccount account) {
        _roots.Remove(account.Key);
        if (Account?.Key == account.Key) { Account = null; Folder = null; Selected = null; }
        Raise();
    }

    /// <summary>The folder plus the way to reach it, ready to be remembered.</summary>
    public static JsonObject PlaceJson(CloudAccount account, CloudItem folder) {
        var path = folder.Path.Append(folder).ToList();
        var trail = new JsonArray();
        foreach (var step in path) trail.Add(CloudItemJson.ToJson(account.Provider, step with { Path = [] }));
        return new JsonObject {
            ["provider"] = account.ProviderId,
            ["accountID"] = account.Id,
            ["folderID"] = folder.Id,
            ["path"] = new JsonArray(path.Select(c => (JsonNode?)c.Name).ToArray()),
            ["trail"] = trail,
        };
    }

    private static Place? ParsePlace(JsonObject? o) {
        if (o is null || CloudProviders.Find(CloudAccount.Str(o, "provider")) is not { } provider
            || o["trail"] is not JsonArray { Count: > 0 } trail) return null;
        var path = new List<CloudItem>();
        foreach (var step in trail) {
            if (CloudItemJson.Parse(step) is not { } c) return null;
            path.Add(c with { IsFolder = true, Kind = c.Kind == CloudRootKind.File ? CloudRootKind.Folder : c.Kind,
                              Path = [.. path] });
        }
        return new Place(provider, CloudAccount.Str(o, "accountID"), path[^1]);
    }

    /// <summary>Where it was last opened or saved, from the settings.</summary>
    private Place? Remembered() => ParsePlace(Mode == CloudPickerMode.Save
        ? AppSettings.CloudLastSave : AppSettings.CloudLastOpen);

    /// <summary>Remembers where this was opened or saved, in the settings.</summary>
    private void Remember(CloudAccount account, CloudItem folder) {
        var o = PlaceJson(account, folder);
        if (Mode == CloudPickerMode.Save) AppSettings.CloudLastSave = o;
        else AppSettings.CloudLastOpen = o;
    }

    /// <summary>Reads a remembered place. Null where it can't be read.</summary>
    public static (CloudProvider, string, CloudItem)? ReadPlace(JsonObject o) =>
        ParsePlace(o) is { } p ? (p.Provider, p.AccountId, p.Folder) : null;

    private sealed record Place(CloudProvider Provider, string AccountId, CloudItem Folder);
}
