using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace Allelin;

internal sealed class CloudSession
{
    static readonly Dictionary<string, SemaphoreSlim> Gates =
        new(StringComparer.Ordinal);

    readonly CloudAccounts _accounts;
    readonly CloudAccount _account;
    readonly HttpClient _http;

    public CloudSession(CloudAccounts accounts, CloudAccount account,
                        HttpClient? http = null)
    {
        _accounts = accounts;
        _account = account;
        _http = http ?? CloudHttp.Shared;
    }

    static SemaphoreSlim Gate(string key)
    {
        lock (Gates) return Gates[key] = Gates.GetValueOrDefault(key)
                                      ?? new SemaphoreSlim(1, 1);
    }

    // Refreshes once; overlapping calls share the new token. A rejected token is
    // refreshed on demand, and once the refresh token stops working the account
    // is marked signed out and says so
    public async Task<string> TokenAsync(string? rejected, CancellationToken ct)
    {
        var gate = Gate(_account.Key);

        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Re-found under the gate: an account signed out meanwhile has no
            // tokens to hand out
            var current = _accounts.Find(_account.Provider, _account.Id);
            var tokens = current is { SignedOut: false }
                ? _accounts.Tokens(_account)
                : null;

            if (tokens is null)
                throw new CloudException(CloudErrorKind.SignedOut, "", 0);

            // A rejected token that was already replaced while this request was
            // in flight: hand out the replacement
            if (rejected is not null && tokens.Access != rejected)
                return tokens.Access;

            if (rejected is null && !tokens.Expired(DateTimeOffset.UtcNow))
                return tokens.Access;

            if (tokens.Refresh is null)
            {
                _accounts.MarkSignedOut(_account);
                throw new CloudException(CloudErrorKind.SignedOut, "", 0);
            }

            CloudTokens refreshed;
            try
            {
                refreshed = await CloudOAuth.RefreshAsync(_http, _account.Provider,
                    tokens.Refresh, ct).ConfigureAwait(false);
            }
            catch (CloudException ex) when (ex.Kind is CloudErrorKind.SignedOut
                                                   or CloudErrorKind.Refused)
            {
                _accounts.MarkSignedOut(_account);
                throw new CloudException(CloudErrorKind.SignedOut, ex.Detail, 0);
            }

            _accounts.SetTokens(_account, refreshed);
            return refreshed.Access;
        }
        finally
        {
            gate.Release();
        }
    }
}

internal static class CloudClients
{
    // Creating a client never touches the network and never fails
    public static ICloudClient Create(CloudProvider provider,
                                      CloudTransport transport) => provider switch
    {
        CloudProvider.Acc      => new CloudAcc(transport),
        CloudProvider.Procore  => new CloudProcore(transport),
        CloudProvider.Dropbox  => new CloudDropbox(transport),
        CloudProvider.Box      => new CloudBox(transport),
        CloudProvider.OneDrive => new CloudOneDrive(transport),
        _                      => new CloudGoogleDrive(transport)
    };

    // A client for one account: its transport is wired to that account's token,
    // so a second account never shares a session
    public static ICloudClient For(CloudAccounts accounts, CloudAccount account,
                                   HttpClient? http = null)
    {
        var session = new CloudSession(accounts, account, http);
        return Create(account.Provider,
            new CloudTransport(http ?? CloudHttp.Shared, session.TokenAsync));
    }

    // The one-level contract for a folder's children: stamped with the whole
    // ancestor chain (folder itself included), then arranged by CloudSort
    public static IReadOnlyList<CloudItem> Children(CloudItem folder,
        IEnumerable<CloudItem> items)
    {
        var path = folder.Path.Append(folder).ToList();
        return CloudSort.Arrange(items)
            .Select(i => i with { Path = path })
            .ToList();
    }

    // The current version of the destination the user is about to overwrite
    public static async Task<string?> CurrentVersionAsync(ICloudClient client,
        CloudItem item, CancellationToken ct)
    {
        try
        {
            return await client.ItemVersionAsync(item, ct).ConfigureAwait(false)
                   ?? item.VersionId;
        }
        catch (CloudException ex) when (ex.Kind is not (CloudErrorKind.SignedOut
                                                    or CloudErrorKind.Offline))
        {
            return item.VersionId;
        }
    }

    // Progress for a slice that starts `before` bytes into a file of `total`
    // bytes
    public static Action<long> Sent(IProgress<CloudProgress>? progress,
                                    long before, long total) =>
        sent => progress?.Report(new CloudProgress(before + sent, total));
}
