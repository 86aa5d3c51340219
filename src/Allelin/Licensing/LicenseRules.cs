namespace Allelin;

/// <summary>
/// Offline policy (the OfflineGracePeriod row): a license earns a fresh online
/// check at most daily, and keeps working through outages of up to 30 days. A
/// NO from the provider is never grace-periodised; that comes back immediately.
/// </summary>
internal static class LicenseRules
{
    public const int GraceDays = 30;

    /// <summary>How often an active license is re-checked against the provider.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>
    /// A failed check (an outage) is retried after this, not daily, so the
    /// whole 30-day grace window is usable rather than being lost to the first
    /// launch a week into an outage.
    /// </summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);

    /// <summary>Still inside the 30-day window since the license last checked out online.</summary>
    public static bool WithinGrace(StoredLicense? license, DateTimeOffset now)
        => license is { } current && now - current.CheckedAt < TimeSpan.FromDays(GraceDays);

    /// <summary>Whether a license is due an online re-check now.</summary>
    public static bool CheckDue(StoredLicense license, DateTimeOffset? lastAttempt, DateTimeOffset now)
        => (now - license.CheckedAt >= CheckInterval || license.CheckedAt > now)
           && (lastAttempt is not { } last || now - last >= RetryInterval);
}
