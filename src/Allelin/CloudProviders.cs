namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;

// Which cloud services are offered, and how to talk to each: one row per
// service, holding everything the rest of the app needs about it.

/// <summary>One row of <see cref="CloudProviders.All"/>: everything the rest of
/// the app needs to know about a service, declared once.</summary>
/// <param name="Provider">The identity the rest of the code passes around.</param>
/// <param name="Id">The short name used for lookups and environment variable
/// names, and the value of <see cref="CloudProviders.Id"/>.</param>
/// <param name="DisplayName">The name the user reads, the same in every locale.</param>
/// <param name="Short">A short name for the service.</param>
/// <param name="NeedsSecret">Whether sign-in needs a client secret.</param>
/// <param name="UsesPkce">Whether sign-in sends a PKCE challenge.</param>
/// <param name="AuthorizeUrl">The service's sign-in address.</param>
/// <param name="TokenUrl">The address the sign-in code is exchanged at.</param>
/// <param name="Scopes">The scopes asked for at sign-in, space-separated; empty
/// where the service takes none.</param>
/// <param name="RevokeUrl">Where sign-out revokes the token, or null where no
/// revoke address is used.</param>
internal sealed record CloudProviderInfo(
    CloudProvider Provider,
    string Id,
    string DisplayName,
    string Short,
    bool NeedsSecret,
    bool UsesPkce,
    string AuthorizeUrl,
    string TokenUrl,
    string Scopes,
    string? RevokeUrl);

/// <summary>Every provider this build can talk to, and the per-provider
/// endpoints the clients share.</summary>
internal static class CloudProviders
{
    /// <summary>All six, in the enum's declaration order.</summary>
    public static readonly IReadOnlyList<CloudProviderInfo> All =
    [
        new CloudProviderInfo(
            CloudProvider.Acc, "acc", "Autodesk Construction Cloud", "Autodesk",
            NeedsSecret: false, UsesPkce: true,
            AuthorizeUrl: "https://developer.api.autodesk.com/authentication/v2/authorize",
            TokenUrl: "https://developer.api.autodesk.com/authentication/v2/token",
            Scopes: "data:read data:write data:create account:read openid",
            RevokeUrl: null),
        new CloudProviderInfo(
            CloudProvider.Procore, "procore", "Procore", "Procore",
            NeedsSecret: false, UsesPkce: true,
            AuthorizeUrl: "https://login.procore.com/oauth/authorize",
            TokenUrl: "https://login.procore.com/oauth/token",
            Scopes: "",
            RevokeUrl: null),
        new CloudProviderInfo(
            CloudProvider.Dropbox, "dropbox", "Dropbox", "Dropbox",
            NeedsSecret: false, UsesPkce: true,
            AuthorizeUrl: "https://www.dropbox.com/oauth2/authorize",
            TokenUrl: "https://api.dropboxapi.com/oauth2/token",
            Scopes: "account_info.read files.metadata.read files.content.read files.content.write",
            RevokeUrl: "https://api.dropboxapi.com/2/auth/token/revoke"),
        new CloudProviderInfo(
            CloudProvider.Box, "box", "Box", "Box",
            // Box's sign-in needs a client secret and sends no PKCE challenge.
            NeedsSecret: true, UsesPkce: false,
            AuthorizeUrl: "https://account.box.com/api/oauth2/authorize",
            TokenUrl: "https://api.box.com/oauth2/token",
            Scopes: "",
            RevokeUrl: "https://api.box.com/oauth2/revoke"),
        new CloudProviderInfo(
            CloudProvider.OneDrive, "onedrive", "OneDrive", "OneDrive",
            NeedsSecret: false, UsesPkce: true,
            AuthorizeUrl: "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
            TokenUrl: "https://login.microsoftonline.com/common/oauth2/v2.0/token",
            Scopes: "offline_access User.Read Files.ReadWrite.All Sites.Read.All",
            RevokeUrl: null),
        new CloudProviderInfo(
            CloudProvider.GoogleDrive, "googledrive", "Google Drive", "Google Drive",
            NeedsSecret: true, UsesPkce: true,
            AuthorizeUrl: "https://accounts.google.com/o/oauth2/v2/auth",
            TokenUrl: "https://oauth2.googleapis.com/token",
            Scopes: "openid email https://www.googleapis.com/auth/drive",
            RevokeUrl: "https://oauth2.googleapis.com/revoke"),
    ];

    /// <summary>This service's row.</summary>
    public static CloudProviderInfo Info(CloudProvider p)
    {
        // The enum's declaration order is the table's.
        return All[(int)p];
    }

    /// <summary>The services this build carries sign-in values for, in
    /// <see cref="ShownOrder"/>.</summary>
    public static IEnumerable<CloudProviderInfo> Offered =>
        ShownOrder.Select(Info).Where(i => CloudConfig.IsConfigured(i.Provider));

    /// <summary>A provider's position in <see cref="ShownOrder"/>.</summary>
    public static int ShownRank(CloudProvider p) => (ShownOrder as IList<CloudProvider>)?.IndexOf(p) ?? 0;

    /// <summary>The provider's short identifier.</summary>
    public static string Id(CloudProvider p) => Info(p).Id;

    /// <summary>The user-visible name, the same in every locale.</summary>
    public static string Name(CloudProvider p) => Info(p).DisplayName;

    /// <summary>The provider with this <see cref="Id"/>, or null for an id no
    /// row declares.</summary>
    public static CloudProvider? Find(string id)
    {
        foreach (var i in All)
        {
            if (string.Equals(i.Id, id, StringComparison.Ordinal))
            {
                return i.Provider;
            }
        }

        return null;
    }

    /// <summary>True when the environment variable ALLELIN_PROCORE_SANDBOX reads
    /// exactly "1": Procore's sandbox hosts are used instead of production.</summary>
    public static bool ProcoreSandbox => CloudConfig.Env("ALLELIN_PROCORE_SANDBOX") == "1";

    // Procore's sign-in origin.
    public static string ProcoreLogin => ProcoreSandbox
        ? "https://login-sandbox.procore.com" : "https://login.procore.com";

    // Procore's API origin.
    public static string ProcoreApi => ProcoreSandbox
        ? "https://sandbox.procore.com" : "https://api.procore.com";

    /// <summary>The service's sign-in address; Procore's follows
    /// <see cref="ProcoreSandbox"/>.</summary>
    public static string AuthorizeUrl(CloudProvider p) =>
        p == CloudProvider.Procore ? ProcoreLogin + "/oauth/authorize" :
        Info(p).AuthorizeUrl;

    /// <summary>The same point for the token exchange.</summary>
    public static string TokenUrl(CloudProvider p) =>
        p == CloudProvider.Procore ? ProcoreLogin + "/oauth/token" :
        Info(p).TokenUrl;

    public static readonly IReadOnlyList<CloudProvider> ShownOrder =
    [
        CloudProvider.Dropbox,
        CloudProvider.GoogleDrive,
        CloudProvider.OneDrive,
        CloudProvider.Box,
        CloudProvider.Acc,
        CloudProvider.Procore,
    ];

}

/// <summary>Whether the cloud feature is shown.</summary>
internal static class CloudFeature
{
    /// <summary>Whether the cloud connectors are shown.</summary>
    public static readonly bool Shown = true;

    public static bool Holds(string feature) => feature == "cloud" && !Shown;
}

/// <summary>The application's sign-in client identifiers and the local
/// redirect URIs.</summary>
internal static class CloudConfig
{
    /// <summary>The path of the loopback redirect URI.</summary>
    public const string RedirectPath = "/allelin/oauth";

    // Reads an environment variable: an unset or empty one reads as null, any
    // other value is trimmed.
    internal static string? Env(string name)
    {
        var value = Environment(name);
        return value is { Length: > 0 } ? value.Trim() : null;
    }

    /// <summary>The redirect URI for the loopback port this sign-in listens on.</summary>
    public static string RedirectUri(int port) =>
        "http://127.0.0.1:" + port.ToString(System.Globalization.CultureInfo.InvariantCulture) + RedirectPath;

    private static string EnvKey(CloudProvider p) => CloudProviders.Id(p).ToUpperInvariant();

    /// <summary>The sign-in client ID this process should use: the named
    /// environment variable shadows the build's value.</summary>
    public static string ClientId(CloudProvider p) =>
        Env("ALLELIN_CLOUD_CLIENT_" + EnvKey(p)) ?? CompiledClientIds.GetValueOrDefault(p, "");

    /// <summary>The sign-in client secret (empty where the build carries none).</summary>
    public static string ClientSecret(CloudProvider p) =>
        Env("ALLELIN_CLOUD_SECRET_" + EnvKey(p)) ?? CompiledSecrets.GetValueOrDefault(p, "");

    /// <summary>A provider is offered only when this build carries its
    /// sign-in values: a client ID, and a client secret too where
    /// <see cref="CloudProviderInfo.NeedsSecret"/> says so.</summary>
    public static bool IsConfigured(CloudProvider p) =>
        ClientId(p).Length > 0 &&
        (!CloudProviders.Info(p).NeedsSecret || ClientSecret(p).Length > 0);

    /// <summary>Where environment variables are read from.</summary>
    internal static Func<string, string?> Environment { get; set; } =
        System.Environment.GetEnvironmentVariable;

    // Each service's client identifier compiled into the build; a blank entry
    // means "not configured in this build".
    private static readonly IReadOnlyDictionary<CloudProvider, string> CompiledClientIds =
        new Dictionary<CloudProvider, string>
        {
            [CloudProvider.Procore] = "",
            [CloudProvider.Box] = "",
            [CloudProvider.Acc] = "",
            [CloudProvider.Dropbox] = "YOUR_DROPBOX_APP_KEY",
            [CloudProvider.GoogleDrive] = "YOUR_GOOGLE_CLIENT_ID",
            [CloudProvider.OneDrive] = "YOUR_ONEDRIVE_CLIENT_ID",
        };

    // The client secrets compiled into the build, for the services that need one.
    private static readonly IReadOnlyDictionary<CloudProvider, string> CompiledSecrets =
        new Dictionary<CloudProvider, string>
        {
            [CloudProvider.Box] = "",
            [CloudProvider.GoogleDrive] = "YOUR_GOOGLE_CLIENT_SECRET",
        };

    /// <summary>The ports the sign-in may listen on, in order of preference.</summary>
    public static readonly IReadOnlyList<int> RedirectPorts = Enumerable.Range(51760, 10).ToArray();
}
