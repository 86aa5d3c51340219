// Replaces SocketsHttpHandler (.NET Core 2.1+), which net48 lacks, by its HttpClientHandler with
// PooledConnectionLifetime applied as the lease timeout of each host's pooled connections.
using System.Net.Http;

namespace System.Net.Http;

/// <summary>An HttpClientHandler whose pooled connections are closed once they are older than the lifetime.</summary>
public sealed class SocketsHttpHandler : HttpClientHandler
{
    public TimeSpan PooledConnectionLifetime { get; set; } = Threading.Timeout.InfiniteTimeSpan;

    protected override Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, Threading.CancellationToken cancellationToken)
    {
        if (request.RequestUri is { } uri && PooledConnectionLifetime != Threading.Timeout.InfiniteTimeSpan)
            ServicePointManager.FindServicePoint(uri).ConnectionLeaseTimeout = (int)PooledConnectionLifetime.TotalMilliseconds;
        return base.SendAsync(request, cancellationToken);
    }
}
