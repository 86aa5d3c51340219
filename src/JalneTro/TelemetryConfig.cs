namespace Allelin;

/// <summary>
/// Where usage statistics go, and how often.
/// </summary>
internal static class TelemetryConfig
{
    public const string ProjectKey = "<POSTHOG_PROJECT_KEY>";
    public const string Host = "https://eu.i.posthog.com";

    /// <summary>Bound on memory - and so on what one outage, at most, could lose.</summary>
    public const int QueueLimit = 500;

    /// <summary>Sent together, about this often.</summary>
    public static readonly TimeSpan SendEvery = TimeSpan.FromMinutes(30);

    /// <summary>A long session still reports, so a working day is not invisible.</summary>
    public static readonly TimeSpan SummaryEvery = TimeSpan.FromHours(4);

    /// <summary>On the way out the app waits at most this long, then leaves
    /// anyway - an unreachable host must not hold a dialog up.</summary>
    public static readonly TimeSpan QuitLimit = TimeSpan.FromSeconds(2);

    /// <summary>Longest name carried, whatever the caller passed - a file
    /// name promoted into the name by mistake must not travel.</summary>
    public const int NameLimit = 60;
}
