// Stands in for the PostHog .NET client's options (not served here): the stand-in client reads
// MaxQueueSize and BeforeSend; the rest is kept as given, since nothing is sent.
using PostHog.Library;

namespace PostHog;

/// <summary>How the client is set up.</summary>
public sealed class PostHogOptions
{
    /// <summary>The project's key. Not used: nothing is sent.</summary>
    public string? ProjectToken { get; set; }

    /// <summary>Where events would go. Not used: nothing is sent.</summary>
    public Uri HostUrl { get; set; } = new("https://us.i.posthog.com");

    /// <summary>Whether the client runs on a server rather than a person's computer.</summary>
    public bool IsServer { get; set; }

    /// <summary>How often the queue would be sent. Not used: only FlushAsync empties it.</summary>
    public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The most events kept at once; past it the oldest is dropped.</summary>
    public int MaxQueueSize { get; set; } = 1000;

    /// <summary>Sees each event as it is captured and returns it, changed or not, or null to drop it.</summary>
    public Func<CapturedEvent, CapturedEvent?>? BeforeSend { get; set; }
}
