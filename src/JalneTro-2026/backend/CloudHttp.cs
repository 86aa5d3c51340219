using System.Net;
using System.Reflection;

namespace Allelin;

/// <summary>
/// One <see cref="HttpClient"/> for the whole app. Sockets come from <see cref="SocketsHttpHandler"/>'s pool
/// (<c>PooledConnectionLifetime</c> re-resolves DNS as a pooled connection ages out). <see cref="Timeout"/> is
/// <c>InfiniteTimeSpan</c> because every request already carries its own <see cref="CancellationToken"/> (done
/// dialogs, uploads and downloads pass theirs; a fixed ceiling on top of that would only cut healthy transfers
/// short). Redirects are followed automatically.
/// </summary>
internal static class CloudHttp
{
    public static readonly HttpClient Shared = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    }) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>The operating system named in the User-Agent.</summary>
    public static string Platform => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsLinux() ? "Linux" : Environment.OSVersion.Platform.ToString();

    public static string Version
    {
        get
        {
            var v = typeof(CloudHttp).Assembly.GetName().Version ?? new Version(0, 0);
            return v.Build > 0 ? $"{v.Major}.{v.Minor}.{v.Build}" : $"{v.Major}.{v.Minor}";
        }
    }

    public static string UserAgent => $"JalneTro/{Version} ({Platform})";
}
