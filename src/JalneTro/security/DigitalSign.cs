using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using static Allelin.Exports;

namespace Allelin;

/// <summary>
/// Signing and signature checks: the page's request to sign, the certificates on offer, and
/// the signatures found in a file.
/// </summary>
static class DigitalSign
{
    /// <summary>The OID of SHA-256, the digest used for every signature made here.</summary>
    public const string Sha256 = "2.16.840.1.101.3.4.2.1";

    /// <summary>True when the query, or the query of the URL, has a <c>sign</c> parameter.</summary>
    public static bool IsSignRequest(string urlOrQuery)
    {
        if (string.IsNullOrEmpty(urlOrQuery))
        {
            return false;
        }
        var query = urlOrQuery.IndexOf('?') >= 0 ? QueryOf(urlOrQuery) : urlOrQuery;
        foreach (var part in query.TrimStart('?').Split('&', System.StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.Split('=')[0] == "sign")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The answer to one request, and the exception boundary around the part the signer runs: a
    /// card pulled mid-signature or a key store that won't sign must not cost this one answer,
    /// let alone the viewer.
    /// </summary>
    public static SignAnswer Answer(byte[] body, System.Func<byte[], byte[]>? signer)
    {
        if (signer is null)
        {
            return SignAnswer.Failed("No certificate was chosen for this signature.");
        }
        if (body is null || body.Length == 0)
        {
            return SignAnswer.Failed("The page sent nothing to sign.");
        }
        try
        {
            var s = signer(body);
            return s.Length == 0 ? SignAnswer.Failed("The signature came back empty.") : SignAnswer.Signed(s);
        }
        catch (SignFailure f)
        {
            return SignAnswer.Failed(f.Message);
        }
        catch (System.Exception e) when (e is CryptographicException
            or System.InvalidOperationException or System.PlatformNotSupportedException or System.NotSupportedException)
        {
            // A key store can throw at sign time, not at import.
            return SignAnswer.Failed("The private key could not sign (" + e.Message + ")");
        }
    }

    //---------------------------------------------------------------- can this certificate sign

    /// <summary>
    /// Valid now, holds a key, and is marked — Key Usage or Extended Key Usage — for signing, so
    /// the picker can hide the rest. No chain walk: the chain is checked where a signature is
    /// verified.
    /// </summary>
    public static bool CanSign(X509Certificate2 cert, System.DateTime? now = null)
    {
        if (!cert.HasPrivateKey)
        {
            return false;
        }
        var n = now ?? System.DateTime.Now;
        if (cert.NotBefore > n || cert.NotAfter < n)
        {
            return false;
        }
        foreach (var ext in cert.Extensions)
        {
            if (ext is X509KeyUsageExtension k && (k.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0)
            {
                return false;
            }
            if (ext is X509EnhancedKeyUsageExtension e && e.EnhancedKeyUsages.Count > 0
                && !e.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value is not null && SigningUsages.Contains(o.Value)))
            {
                // Extended Key Usage names none of the usages a signature can be made with.
                return false;
            }
        }
        return true;
    }

    /// <summary>Extended Key Usages a signature can be made with.</summary>
    public static readonly IReadOnlySet<string> SigningUsages = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "1.3.6.1.5.5.7.3.4",       // Secure Email
        "1.3.6.1.5.5.7.3.2",       // Client Authentication
        "2.5.29.37.0",             // Any Extended Key Usage
        "1.3.6.1.5.5.7.3.36",      // Document signing, RFC 9336
        "1.3.6.1.4.1.311.10.3.12", // Windows document signing
        "1.2.840.113583.1.1.5",    // Adobe PDF signing
    };

    //---------------------------------------------------------------- picking one

    /// <summary>
    /// The certificates on offer: whatever in CurrentUser\My has a private key, is unexpired and
    /// able to sign, sorted by name, then the extra ones not already listed.
    /// </summary>
    public static List<SigningIdentity> Identities(IEnumerable<SigningIdentity>? extra = null)
    {
        var ids = new List<SigningIdentity>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var c in store.Certificates)
            {
                bool ok;
                try { ok = CanSign(c); } catch (CryptographicException) { ok = false; }
                if (ok)
                {
                    ids.Add(SigningIdentity.Of(c));
                }
                else
                {
                    c.Dispose();
                }
            }
        }
        catch (Exception e) when (e is CryptographicException or System.PlatformNotSupportedException
                                   or System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A store that can't be read leaves only the extra certificates.
        }
        ids.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.CurrentCultureIgnoreCase));
        if (extra is not null)
        {
            ids.AddRange(extra.Where(e => ids.All(l => l.Certificate.Thumbprint != e.Certificate.Thumbprint)));
        }
        return ids;
    }

    /// <summary>A certificate with its private key out of a .p12/.pfx file.</summary>
    public static SigningIdentity LoadPfx(string path, string password)
    {
        X509Certificate2Collection all;
        try
        {
            var flags = System.OperatingSystem.IsMacOS()
                ? X509KeyStorageFlags.DefaultKeySet
                : X509KeyStorageFlags.EphemeralKeySet;
            all = new X509Certificate2Collection();
            all.Import(System.IO.File.ReadAllBytes(path), password, flags);
        }
        catch (CryptographicException)
        {
            throw new SignFailure(DigitalSignText.PfxUnreadable(System.IO.Path.GetFileName(path)));
        }
        catch (Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            throw new SignFailure(e.Message);
        }
        var withKey = all.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToList();
        if (withKey.Count == 0)
        {
            throw new SignFailure(DigitalSignText.PfxNoKey(System.IO.Path.GetFileName(path)));
        }
        var cert = withKey.FirstOrDefault(c => CanSign(c));
        if (cert is null)
        {
            throw new SignFailure(DigitalSignText.PfxCantSign(System.IO.Path.GetFileName(path)));
        }
        return SigningIdentity.Of(cert, path);
    }

    //---------------------------------------------------------------- the signature

    /// <summary>
    /// A detached CMS signature over <paramref name="data"/> with the whole certificate chain,
    /// the signing time as a signed attribute, and SHA-256 as the digest.
    /// </summary>
    public static byte[] CreateCms(byte[] data, X509Certificate2 cert, System.DateTime? signingTime = null)
    {
        if (!cert.HasPrivateKey)
        {
            throw new SignFailure("The certificate's private key isn't available.");
        }
        try
        {
            var msg = new SignedCms(new ContentInfo(data), detached: true);
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
            {
                DigestAlgorithm = new Oid(Sha256),
                IncludeOption = X509IncludeOption.WholeChain,
            };
            signer.SignedAttributes.Add(new Pkcs9SigningTime(signingTime ?? System.DateTime.UtcNow));
            msg.ComputeSignature(signer, silent: false);
            return msg.Encode();
        }
        catch (CryptographicException e)
        {
            throw new SignFailure("The private key could not sign (" + e.Message + ")");
        }
    }

    /// <summary>
    /// The DER sequence at the start of the bytes, without the padding a signature field carries
    /// after it; anything that doesn't start as a sequence comes back as it is.
    /// </summary>
    public static byte[] DerPrefix(byte[] bytes)
    {
        if (bytes.Length < 2 || bytes[0] != 0x30)
        {
            return bytes;
        }
        if (bytes[1] < 0x80)
        {
            return bytes.AsSpan(0, System.Math.Min(bytes.Length, 2 + bytes[1])).ToArray();
        }
        var n = bytes[1] & 0x7F;
        if (n < 1 || n > 4 || bytes.Length < 2 + n)
        {
            return bytes;
        }
        long len = 0;
        for (var i = 0; i < n; i++)
        {
            len = (len << 8) | bytes[2 + i];
        }
        return bytes.AsSpan(0, (int)System.Math.Min(bytes.Length, 2 + n + len)).ToArray();
    }

    /// <summary>The bytes of a PDF hex string; anything but hex digits is skipped.</summary>
    public static byte[] HexData(System.ReadOnlySpan<byte> hex)
    {
        var outv = new List<byte>(hex.Length / 2);
        var hi = -1;
        foreach (var c in hex)
        {
            var n = c switch
            {
                >= (byte)'0' and <= (byte)'9' => c - (byte)'0',
                >= (byte)'A' and <= (byte)'F' => c - (byte)'A' + 10,
                >= (byte)'a' and <= (byte)'f' => c - (byte)'a' + 10,
                _ => -1,
            };
            if (n < 0)
            {
                continue;
            }
            if (hi < 0)
            {
                hi = n;
            }
            else
            {
                outv.Add((byte)((hi << 4) | n));
                hi = -1;
            }
        }
        return outv.ToArray();
    }

    //---------------------------------------------------------------- trust

    /// <summary>The status a signature gets: invalid, untrusted when it checks out but its chain doesn't, else valid.</summary>
    public static string Classify(bool signatureValid, bool trusted)
        => !signatureValid ? "invalid" : (trusted ? "valid" : "untrusted");

    /// <summary>
    /// Does the certificate's chain reach a trusted root? Revocation isn't checked — that's a
    /// network round trip, and "trusted" here is about the chain, which is offline.
    /// <paramref name="roots"/>, when given, are the only roots trusted; null is the platform's.
    /// </summary>
    public static (bool Trusted, string? Reason) Trust(X509Certificate2 leaf, X509Certificate2Collection extra, X509Certificate2Collection? roots = null)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            if (roots is not null)
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.AddRange(roots);
            }
            if (chain.Build(leaf))
            {
                return (true, null);
            }
            var why = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Distinct().Where(s => s.Length > 0));
            return (false, why.Length > 0 ? why : "the chain doesn't reach a trusted root");
        }
        catch (CryptographicException e)
        {
            return (false, e.Message);
        }
    }

    //---------------------------------------------------------------- verify

    /// <summary>
    /// One entry of a signature list checked against the file: its contents as a CMS signature
    /// over the bytes its range covers, and the signer's certificate against the chain store.
    /// A signature that won't read comes back with status <c>error</c>.
    /// </summary>
    public static JsonObject Verify(byte[] file, JsonObject entry, X509Certificate2Collection? roots = null)
    {
        var res = (JsonObject)entry.DeepClone();
        JsonObject Fail(string why)
        {
            res["status"] = "error";
            res["signatureValid"] = false;
            res["trusted"] = false;
            res["message"] = why;
            return res;
        }

        res.Remove("contents");
        var range = entry["byteRange"] as JsonArray ?? new JsonArray();
        var bytes = range.Select(Int).ToList();
        if (bytes.Count != 4 || bytes.Any(b => b is null))
        {
            return Fail("The signature's byte range doesn't fit this file.");
        }
        long at = bytes[0]!.Value, length = bytes[1]!.Value, second = bytes[2]!.Value, tail = bytes[3]!.Value;
        if (at != 0 || length <= 0 || second <= length || tail < 0 || second + tail > file.Length)
        {
            return Fail("The signature's byte range doesn't fit this file.");
        }
        // The range has to leave out exactly the contents: an outer "<" ending ">", nothing
        // else but hex and padding between them.
        if (file[length] != (byte)'<' || file[second - 1] != (byte)'>')
        {
            return Fail("The signature's byte range doesn't leave out exactly its own contents.");
        }
        var s = length + 1;
        for (var j = s; j < second - 1; j++)
        {
            var c = file[j];
            if (!(c is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'F') or (>= (byte)'a' and <= (byte)'f')
                  or 0 or 9 or 10 or 12 or 13 or 32))
            {
                return Fail("The signature's byte range leaves out more than its own contents.");
            }
        }

        var cms = DerPrefix(HexData(file.AsSpan((int)s, (int)(second - length - 2))));
        if (cms.Length == 0)
        {
            return Fail("The signature is empty.");
        }
        var covered = new byte[length + tail];
        System.Array.Copy(file, 0, covered, 0, length);
        System.Array.Copy(file, second, covered, length, tail);
        var coversWhole = second + tail == file.Length;
        res["coversWholeFile"] = coversWhole;
        // Incremental updates after the signed range are changes made since signing.
        var later = LaterUpdates(file, second + tail);
        res["laterUpdates"] = later;
        SignedCms message;
        try
        {
            message = new SignedCms(new ContentInfo(covered), detached: true);
            message.Decode(cms);
        }
        catch (CryptographicException)
        {
            return Fail("The signature is not a CMS signature JalneTro can read.");
        }

        if (message.SignerInfos.Count == 0)
        {
            return Fail("The signature has no signer.");
        }

        var signer = message.SignerInfos[0];
        bool valid;
        try
        {
            signer.CheckSignature(verifySignatureOnly: true);
            valid = true;
        }
        catch (CryptographicException)
        {
            valid = false;
        }
        catch (System.InvalidOperationException)
        {
            valid = false;
        }
        var cert = signer.Certificate;
        var trusted = false;
        string? reason = null;
        if (cert is not null)
        {
            res["signer"] = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (valid)
            {
                (trusted, reason) = Trust(cert, message.Certificates, roots);
            }
        }
        foreach (var attr in signer.SignedAttributes)
        {
            if (attr.Oid.Value == "1.2.840.113549.1.9.5" && attr.Values.Count > 0)
            {
                try
                {
                    var t = new Pkcs9SigningTime(attr.Values[0].RawData).SigningTime;
                    res["signingTime"] = System.DateTime.SpecifyKind(t.ToUniversalTime(), System.DateTimeKind.Utc)
                        .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (CryptographicException)
                {
                    // A signing time that won't decode: the attribute is optional, so its absence is not a failure.
                }
            }
        }
        res["signatureValid"] = valid;
        res["trusted"] = trusted;
        if (!trusted && reason is not null)
        {
            res["trust"] = reason;
        }
        res["status"] = Classify(valid, trusted);
        res["message"] = DigitalSignText.Message(valid, trusted, reason, later);
        return res;
    }

    /// <summary>
    /// Later incremental updates after a signed byte range: each one writes a new <c>%%EOF</c>,
    /// so the matches past the signature's own tail are the changes layered on top of it.
    /// </summary>
    public static int LaterUpdates(byte[] file, long end)
    {
        var n = 0;
        var eof = "%%EOF"u8;
        var rest = file.AsSpan((int)System.Math.Min(end, file.Length));
        while (true)
        {
            var i = rest.IndexOf(eof);
            if (i < 0)
            {
                break;
            }
            n++;
            rest = rest[(i + eof.Length)..];
        }
        return n;
    }

    /// <summary>
    /// Every object in the list's <c>signatures</c> array checked against the file; other keys
    /// are left as they are.
    /// </summary>
    public static JsonObject VerifyAll(byte[] file, JsonNode? list, X509Certificate2Collection? roots = null)
    {
        var root = Parse(list) ?? new JsonObject();
        var outv = new JsonArray();
        if (root["signatures"] is JsonArray sigs)
        {
            foreach (var e in sigs)
            {
                if (e is JsonObject o)
                {
                    outv.Add(Verify(file, o, roots));
                }
            }
        }
        root["signatures"] = outv;
        return root;
    }

    /// <summary>
    /// A signature entry as a node whether it came in as an object or as the JSON text of one.
    /// Null when it isn't either.
    /// </summary>
    public static JsonObject? Parse(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            return o;
        }
        if (node is JsonValue v && v.TryGetValue(out string? text) && text.Length > 0)
        {
            try
            {
                return JsonNode.Parse(text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
        return null;
    }

    /// <inheritdoc cref="Parse(JsonNode?)" path="/summary"/>
    public static JsonObject? Parse(System.Text.Json.JsonElement element)
        => element.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null
            ? null
            : Parse(JsonNode.Parse(element.GetRawText()));

    static long? Int(JsonNode? n)
    {
        if (n is not JsonValue v)
        {
            return null;
        }
        if (v.TryGetValue<long>(out var l))
        {
            return l;
        }
        if (v.TryGetValue<int>(out var i))
        {
            return i;
        }
        return v.TryGetValue<double>(out var d) && d == System.Math.Floor(d) ? (long)d : null;
    }
}
