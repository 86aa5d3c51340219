/*
 * Reads a certificate's subject name, email, issuer name and expiry into a record through Of;
 * Title joins them into one display line, adding the source file's name when one was given.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Allelin;

/// A document-signing certificate.
internal sealed record SigningIdentity(
    X509Certificate2 Certificate,
    string Name,
    string Email,
    string Issuer,
    DateTime Expires,
    string? File = null
) {
    public static SigningIdentity Of(
        X509Certificate2 cert, string? file = null) {
        var name = cert.GetNameInfo(X509NameType.SimpleName, false);
        var mail = cert.GetNameInfo(X509NameType.EmailName, false);
        // An empty subject name falls back to "Certificate", an empty email becomes null, and
        // Issuer holds the issuer's simple name or "" if there is none.
        return new SigningIdentity(cert,
            string.IsNullOrEmpty(name) ? "Certificate" : name!,
            string.IsNullOrEmpty(mail) ? null : mail,
            cert.GetNameInfo(X509NameType.SimpleName, true) ?? "",
            cert.NotAfter, file);
    }

    /// "Name — Issuer, until 2026-11-01".
    public string Title =>
        Name + (Issuer.Length == 0 || Issuer == Name ? "" : " — " + Issuer) +
        ", until " + Expires.ToString(
            "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) +
        (File != null ? " (" + Path.GetFileName(File) + ")" : "");
}
