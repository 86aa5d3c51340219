namespace Allelin;

/// <summary>
/// Why a key cannot be bound, stated once so every frontend gives the same answer.
/// </summary>
internal sealed record Refusal(RefusalKind Kind, string Owner = "")
{
    public string Message => Kind switch
    {
        RefusalKind.Reserved => $"Reserved by {Owner}",
        RefusalKind.Fixed => $"Kept for {Owner}",
        RefusalKind.NeedsModifier => "Menu commands need Ctrl (or a function key)",
        _ => "Tool keys are a letter or digit, with Shift or Alt",
    };
}
