using System.Security.Cryptography;
using System.Text;

namespace Allelin;

internal static class McpToken
{
    public static string Create() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// Compared as bytes in constant time rather than as chars.
    /// An empty expected is refused rather than compared: a caller that finds no token file passes "", and two such are otherwise equal, which would be no check at all.
    public static bool Equal(string given, string expected)
    {
        var a = Encoding.UTF8.GetBytes(given ?? "");
        var b = Encoding.UTF8.GetBytes(expected ?? "");
        return b.Length != 0 && a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
