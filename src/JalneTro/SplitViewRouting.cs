using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What to do with one message: whether it is swallowed, and what the host does next.</summary>
internal readonly record struct SplitRoute(bool Swallow, SplitAction Action = SplitAction.None);

/// <summary>Which pane an eval is for while Split View is open.</summary>
internal static class SplitRouting
{
    const string Prefix = "window.allelin.";

    /// <summary>The calls that go to the focused pane only.</summary>
    public static readonly IReadOnlyList<string> FocusedCalls =
    [
        "goTo(", "nextPage(", "fit(", "fitWidth(", "sheetCorner(", "zoomBy(", "zoomTo(",
        "setTool(", "setStyle(", "select(", "reveal(", "deleteSelection(", "duplicateSelection(",
        "undo(", "redo(", "applyEdits(", "placeStamp(", "placeSignature(", "restamp(",
        "goToOutline(", "goToHit(", "markupTextSelection(", "clearTextSelection(", "selectText(",
        "insertLegend(", "cutOut(", "followLink(", "beginOffset(", "addLeader(", "placeLeader(",
        "deleteLeader(",
    ];

    /// <summary>Both at once — settings, and what is found in a file.</summary>
    public static readonly IReadOnlyList<string> BothCalls =
    [
        "setReadOnly(", "setAuthor(", "setSnap(", "setDefaultScale(", "setDefaultDepth(",
        "setPresenceVisible(", "setMarkupsVisible(", "setLayerVisible(", "setInvertDrawing(",
        "setDocumentName(", "highlightHits(", "clearSearch(", "setFormHighlight(",
        "setWheelMode(", "setTouchPlacing(",
    ];

    /// <summary>Which pane or panes the method an eval calls is for.</summary>
    public static SplitTarget Target(string js)
    {
        var s = js.AsSpan().TrimStart(" \n(");
        if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            return SplitTarget.Primary;
        s = s[Prefix.Length..];
        foreach (var call in FocusedCalls)
            if (s.StartsWith(call, StringComparison.Ordinal))
                return SplitTarget.Focused;
        foreach (var call in BothCalls)
            if (s.StartsWith(call, StringComparison.Ordinal))
                return SplitTarget.Both;
        return SplitTarget.Primary;
    }

    /// <summary>Whether the call is one of the two fits.</summary>
    public static bool IsFit(string js)
    {
        var s = js.AsSpan().Trim(' ');
        return s.StartsWith("window.allelin.fit(", StringComparison.Ordinal)
            || s.StartsWith("window.allelin.fitWidth(", StringComparison.Ordinal);
    }

    /// <summary>Where the host's eval goes: the primary only until the second pane is open
    /// and ready, then by the call's target.</summary>
    public static SplitDelivery Deliver(string js, SplitState s)
    {
        if (!s.IsOpen || !s.SecondReady)
            return SplitDelivery.PrimaryOnly;
        switch (Target(js))
        {
            case SplitTarget.Focused:
                // A fit sizes the sheet under the drawing, which answers to view
                // sync — so with the second pane open the size holds both, and
                // with the link off each pane sizes its own.
                if (!s.Sync && IsFit(js))
                    return SplitDelivery.Both;
                return s.FocusedSecond ? SplitDelivery.SecondOnly : SplitDelivery.PrimaryOnly;
            case SplitTarget.Both:
                // With another document open the second pane is a viewer of it, and
                // must not take the primary's read-only state, name or found hits.
                if (s.OtherFile is not null && (js.Contains("setReadOnly(", StringComparison.Ordinal)
                    || js.Contains("setDocumentName(", StringComparison.Ordinal)
                    || js.Contains("highlightHits(", StringComparison.Ordinal)))
                    return SplitDelivery.PrimaryOnly;
                return SplitDelivery.Both;
            default:
                return SplitDelivery.PrimaryOnly;
        }
    }
}
