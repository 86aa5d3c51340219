namespace Allelin;

/// <summary>
/// Wording for the trial, the view-only fallback and the licence window, kept
/// together so the Mac licence window and the Windows shell cannot drift apart.
/// </summary>
internal static class UpgradeCopy
{
    public const string AppName = "Allelin PDF";

    public const string BuyItem = "Buy Allelin PDF…";
    public const string EnterKeyItem = "Enter License Key…";
    public const string DeactivateItem = "Deactivate This Device…";
    public const string LicenseItem = "Allelin PDF License…";

    public readonly static string ViewOnlyRefusal = $"Your {Trial.Days}-day free trial has ended. Buy {AppName} or enter a license key to keep marking up.";
    public readonly static string TrialEndedHeading = $"Your {Trial.Days}-day free trial has ended";
    public const string TrialEndedBody = "Your drawings and their markups are all still here to view, search and print. Buy Allelin PDF or enter a license key to keep marking up, measuring and saving.";

    /// <summary>Allelin PDF asked Lemon Squeezy about the key and nothing got back.</summary>
    public readonly static string NeedsCheckLine = $"{AppName} couldn't confirm your license for {LicenseRules.GraceDays} days. Connect to the internet, then click Check Again in the license window.";

    /// <summary>
    /// The licence heading once Lemon Squeezy has declined a key that was
    /// valid: Allelin PDF drops to view-only rather than staying unlocked until
    /// the grace window runs out.
    /// </summary>
    public const string RevokedHeading = $"{AppName} is no longer activated on this computer";

    /// <summary>Tacked onto the status line after the reason the key stopped working.</summary>
    public const string RevokedTail = $"{AppName} is view-only until a license is entered again; your drawings and their markups stay readable.";

    public const string DeactivateQuestion = $"Deactivate {AppName} on this computer?";

    /// <summary>
    /// Used when there is no licence window to name and no install to carry the
    /// devices file out of the app (wording for the place, not the feature).
    /// </summary>
    public const string DeactivateWhere = "in the Allelin PDF menu on a Mac, the Help menu on Windows and Linux, or the Allelin PDF License screen on an iPad";

    public readonly static string DeactivateDetail = DeactivateDetailFor(null);
    public readonly static string DeactivateOffline = DeactivateOfflineFor(null);

    /// <summary>
    /// For firms buying in bulk.
    /// </summary>
    public const string FirmItem = "Buying for a Firm…";

    /// <summary>
    /// Shown while a multi-seat key (Allelin PDF is a two-device plan;
    /// higher limits are firm keys) has all its activations.
    /// </summary>
    public const string MoreSeatsItem = "Buy More Seats…";

    public const string SeatsFullMark = "seats of your firm's license are in use";

    /// <summary>One licence key = one computer + one tablet - a seat, not two independent activations.</summary>
    public static int Seats(int limit) => Math.Max(1, (limit + LicenseConfig.Devices - 1) / LicenseConfig.Devices);

    /// <summary>
    /// The one line about the firm key size: how many activations the key has,
    /// and how many are in use. Null on a normal two-device key, so those
    /// surfaces say nothing about it.
    /// </summary>
    public static string? SeatsLine(int? limit, int? usage)
    {
        if (limit is not > LicenseConfig.Devices)
        {
            return null;
        }

        var usageText = usage is { } u ? $": {u} of {limit} activations in use when last checked" : $" ({limit} activations)";
        return $"Firm license · {Seats(limit.Value)} seats{usageText}. A seat is one computer and one iPad.";
    }

    /// <summary>
    /// The full seat key's own wording: how many seats the key has and how to
    /// free one, rather than the deactivate copy that assumes two activations.
    /// Null on a key without bulk seats.
    /// </summary>
    public static string? SeatsFull(int limit, int? usage)
    {
        if (limit <= LicenseConfig.Devices)
        {
            return null;
        }

        var usageText = usage is { } u ? $" ({u} of {limit} activations)" : "";
        return $"All {Seats(limit)} {SeatsFullMark}{usageText}. To free one, choose Deactivate This Device… on a computer " +
            $"that no longer needs {AppName} ({DeactivateWhere}), or ask whoever looks after your firm's license for more seats.";
    }

    /// <summary>Whether an activation failure says the key's seats are full rather than it being wrong.</summary>
    public static bool IsSeatsFull(string? reason) => reason?.Contains(SeatsFullMark, StringComparison.Ordinal) ?? false;

    /// <summary>What trial point the window shows; licensing carries its own sentence.</summary>
    public static string? TrialLine(TrialStatus trial, bool licensed, bool needsCheck = false) => licensed
        ? null
        : needsCheck
            ? NeedsCheckLine
            : trial.Phase switch
            {
                TrialPhase.NotStarted => $"{AppName} is free to use for {Trial.Days} days from its first launch: no sign-up, no payment details.",
                TrialPhase.Active => $"Your free trial has {Days(trial.DaysLeft)} left.",
                _ => ViewOnlyRefusal,
            };

    /// <summary>
    /// One wording for the edition, shared by the About box and the first
    /// window's line under the title ("Free trial · N days left" versus
    /// "Licensed to …") instead of each renderer keeping its own version.
    /// </summary>
    public static string EditionName(bool developer, StoredLicense? license, bool licensed, TrialStatus trial)
        => developer
            ? "Developer build: every feature unlocked"
            : licensed && license != null
                ? license.Licensee.Length > 0 ? $"Licensed to {license.Licensee}" : "Licensed"
                : trial.Phase == TrialPhase.Active
                    ? $"Free trial · {Days(trial.DaysLeft)} left"
                    : license != null
                        ? "License not confirmed · view only"
                        : "Trial ended · view only";

    /// <summary>
    /// The first window's line under the title: the trial or grace sentence
    /// while the edition is current, otherwise the edition itself.
    /// </summary>
    public static string UpgradeIntro(bool developer, StoredLicense? license, bool licensed, TrialStatus trial, bool needsCheck)
        => TrialLine(trial, licensed, needsCheck) ?? EditionName(developer, license, licensed, trial) + ".";

    /// <summary>
    /// The features heading on the first window: what a missing licence means,
    /// or what a licence includes.
    /// </summary>
    public static string FeaturesHeading(bool licensed) =>
        licensed ? $"{AppName} includes:" : "A license keeps every tool after the trial:";

    public static IReadOnlyList<UpgradeChoice> Choices(TrialStatus trial, bool licensed, bool needsCheck = false)
    {
        var items = new List<UpgradeChoice>();
        if (licensed)
        {
            return [UpgradeChoice.LearnMore, UpgradeChoice.NotNow];
        }

        if (needsCheck)
        {
            return [UpgradeChoice.EnterKey, UpgradeChoice.LearnMore, UpgradeChoice.NotNow];
        }

        if (LicenseConfig.CheckoutOpen)
        {
            items.Add(UpgradeChoice.Buy);
        }

        items.Add(UpgradeChoice.EnterKey);
        items.Add(UpgradeChoice.LearnMore);
        items.Add(UpgradeChoice.NotNow);
        return items;
    }

    public static string Title(UpgradeChoice choice) => choice switch
    {
        UpgradeChoice.Buy => BuyItem,
        UpgradeChoice.EnterKey => EnterKeyItem,
        UpgradeChoice.LearnMore => "Learn More",
        _ => "Not Now",
    };

    /// <summary>The licence window, including the "not on this device" case.</summary>
    public static string LicenseWindowStatus(bool developer, StoredLicense? license, bool needsCheck, TrialStatus trial)
    {
        if (developer)
        {
            return "Developer build: every feature is unlocked in this build.";
        }

        // The window mirrors the license state rather than assuming it: an
        // unverified key is not a licence yet, and the heading keeps saying so.
        if (license is not { } stored)
        {
            return trial.Phase == TrialPhase.Active
                ? $"Your free trial has {Days(trial.DaysLeft)} left. " +
                    (LicenseConfig.ActivationOpen
                        ? "Buy Allelin PDF or enter a license key to keep marking up, measuring and saving afterwards."
                        : "Allelin PDF goes on sale soon. An app update will let you buy a license and pick up where you left off.")
                : $"{ViewOnlyRefusal} Until then Allelin PDF is view-only: open, navigate, search and print drawings, and view their markups and layers." +
                  (LicenseConfig.ActivationOpen ? "" : " Allelin PDF goes on sale soon. An app update will let you buy a license and pick up where you left off.");
        }

        if (needsCheck)
        {
            return $"Your license (key {LicenseKey.Mask(stored.Key)}) couldn't be checked for {LicenseRules.GraceDays} days. " +
                "Connect to the internet and click Check Again.";
        }

        return stored.Licensee.Length > 0 ? $"Licensed to {stored.Licensee}." : "Licensed.";
    }

    /// <summary>The About box's edition line.</summary>
    public static string AboutLine(bool developer, StoredLicense? license, bool licensed, TrialStatus trial)
        => EditionName(developer, license, licensed, trial);

    public static string Days(int n) => n == 1 ? "1 day" : $"{n} days";

    /// <summary>
    /// The deactivation confirmation and its offline case, phrased for the
    /// key's actual activation limit (two for Allelin PDF, more for a firm key)
    /// rather than two everywhere.
    /// </summary>
    public static string DeactivateDetailFor(int? limit)
        => $"{AppName} becomes view-only on this computer, and it no longer counts toward the key's {Devices(limit)}. " +
            "You can enter the key again at any time, here or on another computer.";

    public static string DeactivateOfflineFor(int? limit)
        => $"Couldn't reach the license server, so the license stays on this computer (it still counts as one " +
            $"of its {Devices(limit)}). Try again when you're online.";

    private static string Devices(int? limit) => limit is > LicenseConfig.Devices
        ? $"{limit.Value} activations ({Seats(limit.Value)} seats)"
        : $"{LicenseConfig.Devices} devices";
}
