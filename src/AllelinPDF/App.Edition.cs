using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Allelin;

// The edition flow: the verifier, the local trial clock, the paid activation
// and its recheck. This file owns no UI; it raises Changed.
internal static class Edition
{
    public const string ProName = "Allelin PDF";
    public const string LearnMoreUrl = "https://www.brightmoor.example/software/cellapdf/";
    public const string PriceText = "$149 one-time · Mac, Windows and Linux · one computer and one iPad";
    public const int GraceDays = 30;

    private static DateTimeOffset? _lastAttempt;
    private static bool _checking;

    // An environment variable, not a registry value: the registry ceiling exists
    // to stop a person lengthening a trial, and an edition must never be
    // reachable the same way.
    public static readonly bool ForcedViewOnly =
        EditionRules.ForcedViewOnly(Environment.GetEnvironmentVariable("ALLELIN_EDITION"));

    public static readonly ILicenseVerifier Verifier = LicenseConfig.CreateVerifier();

    public static bool DeveloperBuild => false;

    private static readonly LicenseStore Store = new(
        Path.Combine(AppSettings.AppDataFolder, "license.dat"),
        new DpapiProtector("com.brightmoor.Allelin.license"u8.ToArray()));

    public static StoredLicense License { get; private set; } = Store.Load();
    public static bool IsLicensed => LicenseRules.WithinGrace(License, DateTimeOffset.UtcNow);
    public static bool NeedsCheck => License is not null && !IsLicensed;

    private static readonly TrialStore TrialRecords = new(
    [
        new DpapiTrialFile(Path.Combine(AppSettings.AppDataFolder, "trial.dat")),
        new RegistryTrialValue(),
    ]);

    public static TrialStatus Trial { get; private set; } = DeveloperBuild
        ? TrialStatus.NotStarted
        : TrialRecords.AtLaunch(DateTimeOffset.UtcNow, License is not null);
    public static bool TrialStartedThisLaunch => TrialRecords.StartedNow;

    public static bool IsPro => ForcedViewOnly ? false :
        DeveloperBuild ? true :
        IsLicensed ? true :
        Trial.Phase == TrialPhase.Active;

    public static bool InTrial => !ForcedViewOnly && !DeveloperBuild && !IsLicensed &&
                                  Trial.Phase == TrialPhase.Active;

    // Written once, from the instant of expiry, for every tool that writes a
    // file. Not a count of work lost, not per task, no popup.
    public static bool TrialEnded => !IsPro && Trial.Phase == TrialPhase.Expired;

    public static string EditionName =>
        UpgradeCopy.EditionName(DeveloperBuild && !ForcedViewOnly, License, IsLicensed && !ForcedViewOnly,
            ForcedViewOnly ? TrialStatus.Expired : Trial);

    // The name the app says, in the window title, the About box and the notices.
    public static string DisplayName => ProName;

    public static string Name => IsPro ? "pro" : "free";

    public static event Action? Changed;

    private static string InstanceName =>
        LicenseNames.Instance(Environment.MachineName, Environment.UserName, "Windows");

    public static async Task<LicenseResult> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        key = LicenseKey.Normalize(key);
        if (key.Length == 0)
        {
            var invalid = new LicenseResult.Invalid("Enter your license key.");
            Telemetry.ActivationFailed(invalid);
            return invalid;
        }
        var result = await Verifier.ActivateAsync(key, InstanceName, cancellationToken);
        if (result is LicenseResult.Valid valid)
        {
            // `valid` was just issued with the limit and usage around this key, so the stored
            // line carries what the licensed dialog shows right now.
            try
            {
                Save(new StoredLicense(key, valid.InstanceId,
                    valid.Licensee, DateTimeOffset.UtcNow,
                    valid.ActivationLimit, valid.ActivationUsage));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                            System.Security.Cryptography.CryptographicException)
            {
                // A key this instance can never use again is worse than no key. Give the slot
                // back before the failure surfaces in the license dialog, best effort.
                try { await Verifier.DeactivateAsync(key, valid.InstanceId, CancellationToken.None); }
                catch (Exception) { }
                throw;
            }
            Telemetry.Identify(valid.Email, valid.Licensee, licensed: true,
                activationLimit: valid.ActivationLimit, activationUsage: valid.ActivationUsage);
        }
        else Telemetry.ActivationFailed(result);
        return result;
    }

    public static async Task<LicenseResult> RecheckAsync(bool force = false)
    {
        var stored = DeveloperBuild ? null :
            _checking ? null : License;
        if (stored is null) return null;
        var now = DateTimeOffset.UtcNow;
        if (!force && !LicenseRules.CheckDue(stored, _lastAttempt, now)) return null;

        _checking = true;
        _lastAttempt = now;
        LicenseResult? result;
        try { result = await Verifier.ValidateAsync(stored.Key, stored.InstanceId,
                                                    CancellationToken.None); }
        finally { _checking = false; }
        if (License is null || License.Key != stored.Key || License.InstanceId != stored.InstanceId)
            return null;
        if (result is LicenseResult.Valid v)
        {
            var refreshed = stored with { CheckedAt = DateTimeOffset.UtcNow };
            refreshed.Licensee = v.Licensee.Length > 0 ? v.Licensee : stored.Licensee;
            refreshed.ActivationLimit = v.ActivationLimit ?? stored.ActivationLimit;
            refreshed.ActivationUsage = v.ActivationLimit.HasValue ? v.ActivationUsage : stored.ActivationUsage;
            Telemetry.Identify(v.Email, refreshed.Licensee, licensed: false);
            try { Save(refreshed); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                            System.Security.Cryptography.CryptographicException)
            {
                // A read-only profile should still run: keep the verdict for now.
                Set(refreshed);
            }
        }
        else if (result is LicenseResult.Invalid)
        {
            try { Clear(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                            System.Security.Cryptography.CryptographicException)
            {
                Set(null);
            }
        }
        return result;
    }

    public static async Task<LicenseResult> DeactivateAsync()
    {
        var stored = License;
        if (stored is null) return new LicenseResult.Valid("", "", "", null, null);
        var result = await Verifier.DeactivateAsync(stored.Key, stored.InstanceId, CancellationToken.None);
        // Unreachable server: nothing was returned, so the line stays
        // instead of being cleared against an unknown.
        if (result is LicenseResult.Unavailable) return result;
        Clear();
        Telemetry.Capture("license_deactivated", null);
        return result;
    }

    private static void Save(StoredLicense license)
    {
        Store.Save(license);
        Set(license);
    }

    private static void Clear()
    {
        Store.Delete();
        Set(null);
    }

    private static void Set(StoredLicense? license)
    {
        License = license;
        Changed?.Invoke();
    }

    // Called at launch, and when a window takes focus. Returns true only when the phase
    // actually moved, so a focus event with nothing to report repaints nothing.
    public static bool RefreshTrial()
    {
        if (DeveloperBuild) return false;
        var status = ReadTrial();
        if (status == Trial) return false;
        Trial = status;
        return true;
    }

    public static void NotifyChanged() => Changed?.Invoke();

    private static TrialStatus ReadTrial() =>
        TrialClock.Status(TrialRecords.Load(), DateTimeOffset.UtcNow);

    // A DPAPI blob bound to this Windows account and these bytes, so copying it into another
    // account's LocalAppData fails to open.
    private sealed class DpapiTrialFile(string path) : ITrialRecord
    {
        private static readonly byte[] Entropy = "com.brightmoor.Allelin.trial"u8.ToArray();
        private readonly string _path = path;

        public DateTimeOffset? Read()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(_path), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return TrialClock.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                            System.Security.Cryptography.CryptographicException)
            {
                // Another account's blob lands here, which is the point. Missing is not corrupt.
                return null;
            }
        }

        public void Write(DateTimeOffset start)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(TrialClock.Format(start)), Entropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, _path, overwrite: true);
        }
    }

    // HKCU is per user, so it cannot reach another account. Stored as a string.
    private sealed class RegistryTrialValue : ITrialRecord
    {
        private const string KeyPath = @"Software\Brightmoor Works\Allelin";
        private const string ValueName = "TrialStart";

        public DateTimeOffset? Read()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);
                return TrialClock.Parse(key?.GetValue(ValueName) as string);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                            System.Security.SecurityException)
            {
                return null;
            }
        }

        public void Write(DateTimeOffset start)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(ValueName, TrialClock.Format(start), Microsoft.Win32.RegistryValueKind.String);
        }
    }

    // Bound to the current Windows account: the license file cannot be copied to another
    // machine and decrypt, matching the website's one-computer scope.
    internal sealed class DpapiProtector : IDataProtector
    {
        public DpapiProtector(byte[] entropy) => _entropy = entropy;
        private readonly byte[] _entropy;
        public byte[] Protect(byte[] data) => System.Security.Cryptography.ProtectedData.Protect(
            data, _entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] data) => System.Security.Cryptography.ProtectedData.Unprotect(
            data, _entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
    }
}
