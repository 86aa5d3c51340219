// Replaces HTTP members that came after .NET Framework 4.8: HttpMethod.Patch,
// HttpStatusCode.PermanentRedirect, DecompressionMethods.All and HttpRequestException.StatusCode.
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Net.Http;

public static class HttpMembers
{
    extension(HttpMethod)
    {
        public static HttpMethod Patch => new("PATCH");
    }

    extension(HttpRequestException e)
    {
        /// <summary>The status of the answer that failed, read from the message that EnsureSuccessStatusCode gives; null when there was no answer.</summary>
        public HttpStatusCode? StatusCode
            => Regex.Match(e.Message, @"\b([1-5]\d\d) \(") is { Success: true } m
                ? (HttpStatusCode)int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
                : null;
    }
}

public static class HttpStatusCodeMembers
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode PermanentRedirect => (HttpStatusCode)308;
    }
}

public static class DecompressionMembers
{
    extension(DecompressionMethods)
    {
        /// <summary>Every decompression net48 offers: gzip and deflate.</summary>
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }
}
