using System.Text.Json.Nodes;

namespace Allelin;

/// The tour's pure state, with no UI in it so it can be tested on its own.
///
/// `Current` is the step on screen. `Back`, `Next`, `End` move apart. `Waiting` is true
/// when the step names an action the view must report first, and `Met` releases it once
/// that has happened.
internal sealed class TourRun
{
    public IReadOnlyList<TourStep> Steps { get; }
    public int Index { get; private set; }
    public bool Ended { get; private set; }
    public bool Waiting { get; private set; }

    public TourRun(IReadOnlyList<TourStep> steps)
    {
        Steps = steps;
        Waiting = Current?.Wait != null;
        if (steps.Count == 0) Ended = true;
    }

    public TourStep? Current => Index >= 0 && Index < Steps.Count ? Steps[Index] : null;
    public bool IsLast => Index == Steps.Count - 1;
    public bool CanGoBack => Index > 0;

    public bool Next()
    {
        if (Ended) return false;
        if (IsLast) { Ended = true; return false; }
        Index++;
        Waiting = Current?.Wait != null;
        return true;
    }

    public bool Back()
    {
        if (Ended || Index == 0) return false;
        Index--;
        Waiting = Current?.Wait != null;
        return true;
    }

    public void End() => Ended = true;

    /// True when `kind` is what the current step is waiting for; releases the wait.
    public bool Met(string kind)
    {
        if (Ended || !Waiting || Current?.Wait is not { } wait) return false;
        if (!string.Equals(wait, kind, StringComparison.Ordinal)) return false;
        Waiting = false;
        return true;
    }

    /// The script that arms the current step's wait. The types are serialised as a
    /// JSON array so a type name can never break out of the string.
    public string WaitScript()
    {
        var step = Current;
        if (step?.Wait == null) return "window.allelin.tips && window.allelin.tips.wait(null); 0";
        var types = new JsonArray(step.Types.Select(t => (JsonNode?)JsonValue.Create(t)).ToArray()).ToJsonString();
        return $"window.allelin.tips && window.allelin.tips.wait({JsonValue.Create(step.Wait)!.ToJsonString()}, {types}); 0";
    }

    /// The line read out for the current step, or empty when there is none.
    public string Announcement(TourGuide g)
    {
        var step = Current;
        if (step == null) return "";
        return $"Step {Index + 1} of {Steps.Count}, {step.Title}. {step.Text}";
    }
}
