namespace Allelin;

/// <summary>
/// The configuration build-store.ps1 -Deploy emits: the checkout URL the
/// Buy command opens, and the proxy client the verifier talks through. The
/// Lemon Squeezy calls CORS-block the HTTP client, so they go through the
/// server-side proxy; the seller ids the proxy echoes back are how the client
/// knows a key belongs to this product rather than to any other of the
/// seller's products.
/// </summary>
internal static class LicenseConfig
{
    /// <summary>Set by build-store.ps1 -Deploy from api.lemonsqueezy.com/v1/stores.</summary>
    public const int StoreId = 487254;

    /// <summary>Set by build-store.ps1 -Deploy from the product's add-to-cart URL.</summary>
    public const int ProductId = 1443436;

    /// <summary>Set by build-store.ps1 -Deploy from the variant's add-to-cart URL (meta.variant_uuid on a key).</summary>
    public const string VariantUuid = "38d01cea-ff79-4c6f-ba94-e6f0fa1e3617";

    /// <summary>Set by build-store.ps1 -Deploy from your product's add-to-cart URL.</summary>
    public const string CheckoutUrl = "https://eldenor.lemonsqueezy.com/checkout/buy/38d01cea-ff79-4c6f-ba94-e6f0fa1e3617";

    /// <summary>
    /// The Firm Pack wholesale page; build-store.ps1 -Deploy swaps in the
    /// public share URL once that is live. Empty or a placeholder leftover
    /// falls back to BuyUrl.
    /// </summary>
    public const string FirmPacksLink = "<FIRM_PACKS_URL>";

    /// <summary>Landing page for the Buy case when checkout isn't open yet.</summary>
    public const string ProductPageUrl = "https://www.elvanor.com/software/cellapdf/";

    /// <summary>Where each upgrade window's Learn More button goes.</summary>
    public const string LearnMoreUrl = "https://www.elvanor.com/software/cellapdf/";

    public static string FirmPacksUrl => FirmPacksLink.StartsWith('<') || FirmPacksLink.Length == 0 ? BuyUrl : FirmPacksLink;

    /// <summary>
    /// License activation and validation go through the prelaunch proxy now;
    /// the trial and checkout rows above are unaffected.
    /// </summary>
    public static bool ActivationOpen => true;

    public static bool CheckoutOpen => !VariantUuid.StartsWith('<') && VariantUuid.Length > 0;
    public static string BuyUrl => CheckoutOpen ? CheckoutUrl : ProductPageUrl;

    public const string PriceText = "$149 one-time · Mac, Windows and Linux · one computer and one iPad";

    /// <summary>How many activations a smallest key carries: one computer and one tablet (a seat).</summary>
    public const int Devices = 2;

    public const string OpensSoon = $"{UpgradeCopy.AppName} purchasing opens soon, and an app update will activate your key then. Until then, the 14-day free trial unlocks every feature.";
    public const string ComingSoon = $"{UpgradeCopy.AppName} goes on sale soon. An app update will let you buy a license and pick up where you left off.";

    /// <summary>Today this is LemonSqueezyVerifier; a future store implements ILicenseVerifier.</summary>
    public static ILicenseVerifier CreateVerifier()
        => ActivationOpen
            ? new LemonSqueezyVerifier(StoreId, ProductId)
            : new PendingProviderVerifier();
}

/// <summary>
/// The pre-checkout provider: the build shows the buy and key paths before a
/// key can be verified (LicenseConfig.ActivationOpen), and activation then
/// says why instead of failing against an unconfigured service.
/// </summary>
internal sealed class PendingProviderVerifier : ILicenseVerifier
{
    private static Task<LicenseResult> Reason => Task.FromResult<LicenseResult>(
        new LicenseResult.Unavailable(LicenseConfig.OpensSoon));

    public Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken) => Reason;
    public Task<LicenseResult> ValidateAsync(string key, string? instanceId, CancellationToken cancellationToken) => Reason;
    public Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken) => Reason;
}
