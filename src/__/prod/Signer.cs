/*
 * Packages a signing outcome as an HTTP-style answer: Signed gives status 200 with DER bytes and
 * the CMS type, and Failed gives 500 with a UTF-8 plain-text message.
 */
using System;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Allelin;

/// Reasons a signature cannot be made.
internal sealed class SignFailure(string message) : Exception(message);

internal sealed record SignAnswer(
    int Status, string Reason, byte[] Body, string ContentType) {
    public bool Ok => Status == 200;
    /// <summary>
    /// Empty on success, so signed DER bytes are never decoded as UTF-8 text.
    /// </summary>
    public string Text => Ok ? "" : Encoding.UTF8.GetString(Body);
    public const string CmsType = "application/pkcs7-signature";
    public static SignAnswer Signed(byte[] der) => new(200, "OK", der, CmsType);
    public static SignAnswer Failed(string why) =>
        new(500, "Not Signed", Encoding.UTF8.GetBytes(why),
            "text/plain; charset=utf-8");
}
