using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One provider + account the user has finished signing into: the bit of their cloud drive Allelin
/// reads and writes. The token itself never leaves <see cref="ICloudTokenStore"/>; this record
/// keeps just enough to draw the account and to find its tokens again.
/// </summary>
internal sealed record CloudAccount(CloudProvider Provider, string Id, string DisplayName, string Email, DateTimeOffset AddedAt, bool SignedOut = false)
{
    public string ProviderId => CloudProviders.Id(Provider);
    public string ProviderName => CloudProviders.Name(Provider);

    /// <summary>The provider's id and the account's id, joined by a colon.</summary>
    public string Key => CloudAccounts.KeyFor(Provider, Id);

    /// <summary>The account under its name on screen, or under the address when the name is missing.</summary>
    public string Who => CloudWords.AccountWho(DisplayName, Email);

    public JsonObject ToJson() => new()
    {
        ["provider"] = ProviderId,
        ["id"] = Id,
        ["displayName"] = DisplayName,
        ["email"] = Email,
        ["addedAt"] = AddedAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        ["signedOut"] = SignedOut,
    };

    public static CloudAccount? Parse(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        if (CloudProviders.Find(Str(o, "provider")) is not { } provider) return null;
        var id = Str(o, "id");
        if (id.Length == 0) return null;
        return new CloudAccount(provider, id, Str(o, "displayName"), Str(o, "email"),
            CloudFormat.ParseTime(Str(o, "addedAt")) ?? DateTimeOffset.UnixEpoch,
            o["signedOut"] is JsonValue v && v.TryGetValue<bool>(out var so) && so);
    }

    internal static string Str(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}

internal sealed record CloudTokens(string Access, string? Refresh, DateTimeOffset ExpiresAt, string? Scope = null)
{
    /// <summary>Treated as already expired a minute early, so nothing dials on a token that will
    /// die before the request gets there.</summary>
    public bool Expired(DateTimeOffset now) => ExpiresAt <= now.AddMinutes(1);

    public string ToJson()
    {
        var o = new JsonObject
        {
            ["access"] = Access,
            ["refresh"] = Refresh,
            ["expiresAt"] = ExpiresAt.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
        };
        if (Scope is not null) o["scope"] = Scope;
        return o.ToJsonString();
    }

    public static CloudTokens? Parse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var access = CloudAccount.Str(o, "access");
            if (access.Length == 0) return null;
            var refresh = CloudAccount.Str(o, "refresh");
            var scope = CloudAccount.Str(o, "scope");
            return new CloudTokens(access, refresh.Length > 0 ? refresh : null,
                CloudFormat.ParseTime(CloudAccount.Str(o, "expiresAt")) ?? DateTimeOffset.UnixEpoch,
                scope.Length > 0 ? scope : null);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>The tokens held in memory, for the tests: they need no disk and no keyring.</summary>
internal sealed class MemoryTokenStore : ICloudTokenStore
{
    readonly Dictionary<string, string> _items = new(StringComparer.Ordinal);
    public string? Get(string key) => _items.GetValueOrDefault(key);
    public void Set(string key, string value) => _items[key] = value;
    public void Remove(string key) => _items.Remove(key);
    public int Count => _items.Count;
}

/// <summary>
/// Every cloud account the user has signed into, and their tokens. The list is one JSON array in
/// the settings, the tokens one store entry each under <c>provider:id</c>.
///
/// <para>Internally synchronised on a lock over its own accesses, so a background refresh and the
/// UI thread see the same list.</para>
/// </summary>
internal sealed class CloudAccounts
{
    readonly ICloudTokenStore _store;
    readonly Func<JsonArray> _load;
    readonly Action<JsonArray> _save;
    readonly object _gate = new();

    public static CloudAccounts Shared { get; private set; } = null!;
    public static event Action? Changed;

    public static void Configure(ICloudTokenStore store)
        => Shared = new CloudAccounts(store, () => AppSettings.CloudAccountsJson, AppSettings.SetCloudAccounts);

    public CloudAccounts(ICloudTokenStore store, Func<JsonArray> load, Action<JsonArray> save)
        => (_store, _load, _save) = (store, load, save);

    public static string KeyFor(CloudProvider p, string id) => $"{CloudProviders.Id(p)}:{id}";

    public IReadOnlyList<CloudAccount> All { get { lock (_gate) return Read(); } }

    /// <summary>Skips records that don't parse; where one account is listed twice, the later
    /// record wins. Ordered by the provider's rank on screen, then by when the account was added.</summary>
    List<CloudAccount> Read() => _load().Select(CloudAccount.Parse).OfType<CloudAccount>()
        .GroupBy(a => a.Key).Select(g => g.Last())
        .OrderBy(a => CloudProviders.ShownRank(a.Provider)).ThenBy(a => a.AddedAt)
        .ToList();

    void Write(IEnumerable<CloudAccount> accounts)
    {
        var arr = new JsonArray();
        foreach (var a in accounts) arr.Add(a.ToJson());
        _save(arr);
    }

    public CloudAccount? Find(CloudProvider p, string id)
        => All.FirstOrDefault(a => a.Provider == p && a.Id == id);

    /// <summary>An account already listed under the same provider and id takes the new name and
    /// address and keeps the rest of its record; otherwise the new account is appended. Either way
    /// it comes out signed in.</summary>
    public static List<CloudAccount> Merge(IEnumerable<CloudAccount> list, CloudAccount account)
    {
        var merged = list.ToList();
        var at = merged.FindIndex(a => a.Provider == account.Provider && a.Id == account.Id);
        if (at < 0) merged.Add(account with { SignedOut = false });
        else merged[at] = merged[at] with
        {
            DisplayName = account.DisplayName,
            Email = account.Email,
            SignedOut = false,
        };
        return merged;
    }

    /// <summary>Writes the tokens before the record, so a crash between the two never leaves a
    /// listed account with nothing to sign in <em>with</em>.</summary>
    public CloudAccount Add(CloudAccount account, CloudTokens tokens)
    {
        lock (_gate)
        {
            _store.Set(account.Key, tokens.ToJson());
            var merged = Merge(Read(), account);
            Write(merged);
            // Hand back the record as stored, which may keep an earlier AddedAt.
            account = merged.First(a => a.Key == account.Key);
        }
        Changed?.Invoke();
        return account;
    }

    public void Remove(CloudAccount account)
    {
        lock (_gate)
        {
            try { _store.Remove(account.Key); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Write(Read().Where(a => a.Key != account.Key));
        }
        Changed?.Invoke();
    }

    /// <summary>The account's way in lapsed: its record stays and is only flagged as signed out.
    /// Nothing changes when the account isn't listed or is already flagged.</summary>
    public void MarkSignedOut(CloudAccount account)
    {
        lock (_gate)
        {
            var all = Read();
            var i = all.FindIndex(a => a.Key == account.Key);
            if (i < 0 || all[i].SignedOut) return;
            all[i] = all[i] with { SignedOut = true };
            Write(all);
        }
        Changed?.Invoke();
    }

    public CloudTokens? Tokens(CloudAccount account) => CloudTokens.Parse(_store.Get(account.Key));

    public void SetTokens(CloudAccount account, CloudTokens tokens) => _store.Set(account.Key, tokens.ToJson());
}
