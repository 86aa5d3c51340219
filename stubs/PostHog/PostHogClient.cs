// Stands in for the PostHog .NET client (not served here): events are kept in memory and never sent.
using System.Net.Http;
using Microsoft.Extensions.Options;
using PostHog.Library;

namespace PostHog;

/// <summary>
/// Captures events into a bounded queue, after BeforeSend has seen them, and
/// sends nothing: a flush empties the queue into nowhere.
/// </summary>
public sealed class PostHogClient
{
    private readonly PostHogOptions _options;
    private readonly Queue<CapturedEvent> _queue = new();
    private readonly object _gate = new();

    /// <summary>
    /// Takes the options. The rest is accepted so the call keeps its shape and is
    /// not used: the stand-in has no feature flags, no HTTP, no scheduler of its
    /// own, no clock to replace and no logging.
    /// </summary>
    public PostHogClient(
        IOptions<PostHogOptions> options,
        object? featureFlagCache = null,
        Func<HttpClient>? httpClientFactory = null,
        TaskScheduler? taskScheduler = null,
        Func<DateTimeOffset>? timeProvider = null,
        object? loggerFactory = null)
    {
        _options = options.Value;
    }

    /// <summary>
    /// Captures an event for the person. BeforeSend sees it first and may drop
    /// it; a full queue drops its oldest event to make room.
    /// </summary>
    public void Capture(string distinctId, string eventName, Dictionary<string, object?> properties)
    {
        CapturedEvent? captured = new(distinctId, eventName, new(properties));
        if (_options.BeforeSend is { } beforeSend) captured = beforeSend(captured);
        if (captured is null) return;
        lock (_gate)
        {
            var limit = Math.Max(1, _options.MaxQueueSize);
            while (_queue.Count >= limit) _queue.Dequeue();
            _queue.Enqueue(captured);
        }
    }

    /// <summary>Empties the queue. Nothing is sent, so it completes at once.</summary>
    public Task FlushAsync()
    {
        lock (_gate) _queue.Clear();
        return Task.CompletedTask;
    }
}
