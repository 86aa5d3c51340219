// Stands in for the PostHog .NET client's captured event (not served here): what BeforeSend is shown.
namespace PostHog.Library;

/// <summary>One event as it was captured: who, what, and its properties.</summary>
public sealed class CapturedEvent
{
    internal CapturedEvent(string distinctId, string eventName, Dictionary<string, object?> properties)
    {
        DistinctId = distinctId;
        EventName = eventName;
        Properties = properties;
    }

    /// <summary>The person or install the event belongs to.</summary>
    public string DistinctId { get; }

    /// <summary>The event's name, e.g. "app_launched" or "$identify".</summary>
    public string EventName { get; }

    /// <summary>The event's properties, a copy of those given to Capture.</summary>
    public Dictionary<string, object?> Properties { get; }
}
