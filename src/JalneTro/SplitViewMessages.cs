using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The decisions between the panes' messages and the split state — whether
/// each is swallowed, and what each one means.</summary>
internal static class SplitMessages
{
    /// <summary>The messages that follow the focused pane: navigation, selection and tool.</summary>
    public static readonly IReadOnlySet<string> Follows =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "page", "view", "selection", "textSelection", "tool", "editing",
        };

    /// <summary>The messages that say the person acted in the second pane.</summary>
    public static readonly IReadOnlySet<string> UserActed =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "context", "viewport", "calibrate", "cutout", "offset", "typedLength", "measure", "cropDrawn",
        };

    /// <summary>True when the numbering is no longer continuous from the first.</summary>
    public static bool Renumbers(int? count, IReadOnlyList<int?> order)
    {
        if (count is not int n || order.Count == 0 || order.Count != n)
            return true;
        return System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(0, order.Count), i => order[i] != i);
    }

    /// <summary>What one message from either pane should do.</summary>
    /// <param name="type">The message's own "type".</param>
    /// <param name="reason">Why it was posted, where it carries one.</param>
    /// <param name="dirty">The document's dirty flag, where one rides it.</param>
    /// <param name="fromSecond">True when this is the second pane's relay.</param>
    /// <param name="s">The split state.</param>
    /// <param name="docChanged">True when a "page" message says the primary opened
    /// another file in place.</param>
    public static SplitRoute Route(string type, string reason, bool dirty, bool fromSecond,
        SplitState s, bool docChanged = false)
    {
        // Mirror batches and view changes are relayed, whichever pane sent them.
        if (type == "mirror")
            return new(true, SplitAction.RelayMirror);
        if (type == "viewChanged")
            return new(true, SplitAction.RelayView);
        if (fromSecond)
        {
            // The second pane's plumbing — its own ready, and its own failures,
            // which are logged under that pane's label.
            if (type == "ready")
                return new(true, SplitAction.SecondReady);
            if (type == "log" || type == "openFailed" || type == "saveFailed")
                return new(true, SplitAction.LogSecond);
            if (type == "shellAsync")
                return new(false);
            if (type == "shellOpenFailed" || type == "shellSaveFailed" || type == "shellCopyFailed")
                return new(true, SplitAction.LogSecond);
            if (type == "snapshotCopied")
                return new(false);
            // While reading another document the second pane's messages stay its own.
            if (s.OtherFile is not null)
                return new(true);
            if (type == "shellToolKey")
                return new(false);
            // Navigation and selection are heard only from the focused pane.
            if (Follows.Contains(type))
                return new(!s.FocusedSecond);
            // The second pane acted on its own — a measurement, a cutout and the like.
            if (UserActed.Contains(type))
                return new(false, SplitAction.SecondActed);
            return new(true);
        }

        // The primary's structure changed.
        if (type is "pages" or "slipSheet")
            return new(false, SplitAction.StructureChanged);
        if (type == "markups")
        {
            // A flatten or a recovery rebuilds the second pane's render too.
            if (reason is "flatten" or "recovered")
                return new(false, SplitAction.StructureChanged);
        }

        // The primary signalled clean after a save.
        if (type == "saved" && !dirty)
            return new(false, SplitAction.SavedClean);
        // The primary opened another file while the second pane mirrors it.
        if (type == "page" && s.IsOpen && s.Seeded && s.OtherFile is null && docChanged)
            return new(s.FocusedSecond, SplitAction.PrimaryOpenedAnotherFile);
        if (type == "context" && s.FocusedSecond)
        {
            // The primary acted while the second pane has focus.
            return new(false, SplitAction.PrimaryActed);
        }
        return new(s.FocusedSecond && s.OtherFile is null && Follows.Contains(type));
    }
}
