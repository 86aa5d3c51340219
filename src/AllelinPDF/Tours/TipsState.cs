namespace Allelin;

/// Decides whether an in-app tip may be shown right now.
///
/// Every gate lives here, as a pure function, so the rule is pinned by tests rather than
/// smeared across the editor and the viewer. A tip shows at most once, and the global
/// switch silences them all.
internal static class TipsState
{
    public const string ResetNote = "Every tip and the tour's offer come back.";
    public const string ShowTipsLabel = "Show tips";
    public const string ResetLabel = "Reset Tips";

    public static bool ShouldShow(string? id, bool showTips, IReadOnlyCollection<string> seen) =>
        showTips && !string.IsNullOrEmpty(id) && !seen.Contains(id);

    public static bool ShouldShow(string? id) => ShouldShow(id, AppSettings.ShowTips, AppSettings.TipsSeen.ToList());

    public static void MarkSeen(string? id) => AppSettings.MarkTipSeen(id);

    /// Settings ▸ General's Reset Tips: every tip gets shown again, and so does the
    /// tour's invitation. Resetting them independently would leave the two out of step.
    public static void Reset() => AppSettings.ResetTips();
}
