using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Allelin;

#region The feed

/// <summary>One downloadable file: where it is, what it should be, and how to know it's ours.</summary>
sealed record UpdatePackage(Uri Url, string Sha256, string Signature);

/// <summary>
/// One platform's entry in the update feed: what's out, and how to trust it.
/// </summary>
/// <param name="MinimumOS">The lowest Windows build it runs on; null if the feed doesn't say.</param>
/// <param name="Installer">
/// The setup package, when there is one for this edition; null where there is
/// only the portable ZIP.
/// </param>
/// <param name="Version">Exactly what <see cref="UpdateFeed.ParseVersion"/> can read.</param>
/// <param name="Sha256">Lowercase hex, of the download.</param>
/// <param name="Signature">Base64 over the download, by the release key's ECDSA.</param>
sealed record UpdateInfo(Version Version, string VersionText, Uri Url,
    string Sha256, string Signature, string Notes, Version? MinimumOS, UpdatePackage? Installer = null)
{
    /// <summary>The portable ZIP: always present, whatever the installer is.</summary>
    public UpdatePackage Zip => new(Url, Sha256, Signature);

    /// <summary>What to download: the installer when there is one, else the ZIP.</summary>
    public UpdatePackage Download => Installer ?? Zip;

    /// <summary>Whether the download is a setup package, to run rather than unzip.</summary>
    public bool UsesInstaller => Installer is not null;
}

/// <summary>The download wasn't the feed's, or wasn't signed by us.</summary>
sealed class UpdateVerificationException : Exception
{
    public UpdateVerificationException(string message) : base(message) { }
}

/// <summary>
/// The auto-update feed: what's out for a given Allelin PDF version, how old a
/// Windows it still fits, and the key that says the download is ours.
/// </summary>
/// <remarks>
/// Pure – no I/O – so the tests don't need the network or Windows.
/// </remarks>
static class UpdateFeed
{
    /// <summary>Where the feed lives.</summary>
    public static readonly Uri BaseUrl = new("https://updates.example/software/allelin/updates/");

    /// <summary>The release key, base64 (SPKI, DER).</summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiwd1nZe4L0xI0RDABID894bPCg8ZFgAKQMqadrHOWIspBhJxQV8WxFmvIw6Ne/PE0sU6n9q+ors8ORIVVRvE5g==";

    /// <summary>Whether <see cref="PublicKey"/> has been filled in. False ships updates disabled, never a placeholder key.</summary>
    public static bool Configured => PublicKey.Length > 0;

    /// <summary>The feed for this app, Windows and edition.</summary>
    /// <param name="os">What Windows reports, passed on to the feed.</param>
    public static Uri FeedUrl(Version app, string edition, Version os)
        => new(BaseUrl, "windows.json" + "?" + string.Join("&", new[]
        {
            "v=" + Uri.EscapeDataString(Normalize(app).ToString(3)),
            "edition=" + Uri.EscapeDataString(edition),
            "os=" + Uri.EscapeDataString(Normalize(os).ToString(3)),
        }));

    /// <summary>
    /// What a feed file says, as an <see cref="UpdateInfo"/>.
    /// </summary>
    /// <exception cref="FormatException">Malformed, or missing what the app needs.</exception>
    public static UpdateInfo Parse(string json, Uri feedUrl)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException e)
        {
            throw new FormatException("The update feed isn't valid JSON.", e);
        }

        using (doc)
        {
            var root = doc.RootElement;

            string Required(string name)
            {
                if (root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                    && p.GetString() is { Length: > 0 } s)
                {
                    return s.Trim();
                }
                throw new FormatException("The update feed has no \"" + name + "\".");
            }

            string? Optional(string name)
                => root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString()?.Trim()
                    : null;

            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException("The update feed isn't a JSON object.");
            }

            var text = Required("version");
            var v = ParseVersion(text) ?? throw new FormatException("Bad version \"" + text + "\" in the update feed.");

            var zip = Package(root, feedUrl, null);

            Version? minOs = null;
            var minOsText = Optional("minimumOS");
            if (minOsText is { Length: > 0 })
            {
                minOs = ParseVersion(minOsText)
                    ?? throw new FormatException("Bad minimumOS \"" + minOsText + "\" in the update feed.");
            }

            // "installer" is this edition's setup package, absent where there is
            // none (the portable ZIP). Optional, so an older feed reads the same.
            UpdatePackage? installer = null;
            if (root.TryGetProperty("installer", out var inst) && inst.ValueKind != JsonValueKind.Null)
            {
                if (inst.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException("The update feed's \"installer\" isn't a JSON object.");
                }
                installer = Package(inst, feedUrl, "installer");
            }

            return new UpdateInfo(v, text, zip.Url, zip.Sha256, zip.Signature,
                Optional("notes") ?? "", minOs, installer);
        }
    }

    /// <summary>One entry in the feed – the ZIP, or the edition's installer at "installer".</summary>
    private static UpdatePackage Package(JsonElement element, Uri feedUrl, string? part)
    {
        var what = part is null ? "update" : "update's " + part;
        string Required(string name)
        {
            if (element.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                && p.GetString() is { Length: > 0 } s)
            {
                return s.Trim();
            }
            throw new FormatException(part is null
                ? "The update feed has no \"" + name + "\"."
                : $"The {what} has no \"{name}\".");
        }

        // The only place a download is fetched from, and only over TLS: a feed
        // that could point the app anywhere could point it at any bytes.
        if (!Uri.TryCreate(feedUrl, Required("url"), out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            throw new FormatException("The " + what + "'s download address isn't an https URL.");
        }

        // Lowercase, so compared with a hash from anywhere's formatting of it.
        var sha = Required("sha256").ToLowerInvariant();
        if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            throw new FormatException("The " + what + "'s SHA-256 is malformed.");
        }

        var sig = Required("signature");
        try
        {
            Convert.FromBase64String(sig);
        }
        catch (FormatException e)
        {
            throw new FormatException("The " + what + "'s signature isn't base64.", e);
        }

        return new UpdatePackage(url, sha, sig);
    }

    /// <summary>The standard installer's reported location, for handing control over.</summary>
    /// <remarks>
    /// The per-user install path: taken as an argument rather than read for
    /// itself, so a test can say it.
    /// </remarks>
    public static string InstalledExe(string localAppData)
        => Path.Combine(localAppData, "Programs", "Allelin", "AllelinPDF.exe");

    #endregion
    #region Versions

    /// <remarks>
    /// "1.2.0" or "v1.2.0"; up to four parts, each a number with no sign. Anything else
    /// is null.
    /// </remarks>
    public static Version? ParseVersion(string text)
    {
        var parts = text.Trim().TrimStart('v', 'V').Split('.');
        if (parts.Length is < 1 or > 4)
        {
            return null;
        }
        Span<int> n = stackalloc int[4];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i]))
            {
                return null;
            }
        }
        return new Version(n[0], n[1], n[2], n[3]);
    }

    /// <summary>The version with every part present: unset parts read as 0.</summary>
    /// <remarks>
    /// A <see cref="Version"/> made from two or three parts reports the missing
    /// ones as -1; filling them in makes "1.2" and "1.2.0.0" compare and print alike.
    /// </remarks>
    public static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Whether a release is past what's running – the only direction the updater acts on.</summary>
    public static bool IsNewer(Version candidate, Version current) => Normalize(candidate) > Normalize(current);

    /// <summary>"1.2", "1.2.3", "1.2.3.4" – the shortest that's exact.</summary>
    public static string Label(Version v)
    {
        v = Normalize(v);
        return v.ToString(v.Revision > 0 ? 4 : v.Build > 0 ? 3 : 2);
    }

    /// <summary>"Allelin PDF 1.2" – the version line shown in the window.</summary>
    public static string VersionLine(Version app) => "Allelin PDF " + Label(app);

    #endregion
    #region Verification

    /// <summary>The gate every downloaded package passes before anything else happens with it.</summary>
    /// <remarks>
    /// Hash first (a corrupt download says so, rather than failing as
    /// "unsigned"), then the ECDSA check against what this build trusts.
    /// </remarks>
    /// <exception cref="UpdateVerificationException">The bytes aren't what was promised, or aren't signed by us.</exception>
    public static void Verify(Stream zip, UpdateInfo update, string publicKey)
        => Verify(zip, update.Zip, publicKey);

    /// <summary>The gate, for one package of a feed – the ZIP or the installer.</summary>
    public static void Verify(Stream zip, UpdatePackage update, string publicKey)
    {
        zip.Position = 0;
        if (Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant() != update.Sha256)
        {
            throw new UpdateVerificationException("The download is damaged (its checksum doesn't match).");
        }

        using var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        }
        catch (CryptographicException e)
        {
            // A bad constant in this build: reported as a failed check rather than a crash.
            throw new UpdateVerificationException("The app's update key is invalid: " + e.Message);
        }

        zip.Position = 0;
        var ok = key.VerifyData(zip, Convert.FromBase64String(update.Signature), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        if (!ok)
        {
            throw new UpdateVerificationException(
                "The download isn't signed with the Allelin PDF release key, so it wasn't installed.");
        }
    }

    #endregion
}
