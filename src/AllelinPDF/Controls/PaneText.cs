namespace Allelin
{
    /// <summary>
    /// The pane arrangement's user-facing strings, in one place so the strip, the badge, the menu
    /// and the status line cannot drift apart.
    /// </summary>
    internal static class PaneText
    {
        public const string OpenInOtherPane = "Open in Other Pane";
        public const string SwapPanes      = "Swap Panes";
        public const string OpenInOtherPaneHelp = "Show the next tab's document in the pane that doesn't have the keyboard";
        public const string SwapPanesHelp =
            "Swap the two documents between the panes; the first pane is the one that edits";

        /// <summary>What the badge beside the read-only second document says.</summary>
        public const string ReadOnly = "read-only";

        /// <summary>The badge's tooltip.</summary>
        public const string BadgeTip =
            "Shown read-only beside the document you are working on. "
            + "Swap Panes (View ▸ Split View) to mark it up.";

        /// <summary>What a tab in the other pane adds when it is read aloud.</summary>
        public const string OtherPaneSpoken = "in the other pane";

        /// <summary>Said when a tab's document has not finished opening.</summary>
        public const string NotReady = "That tab's document isn't open yet.";

        /// <summary>
        /// The badge text for a pane: the document name, with the read-only mark in the second
        /// pane. <c>null</c> when the panes do not hold different documents or there is no name.
        /// </summary>
        public static string Badge(string name, bool secondPane, bool mixed)
        {
            if (!mixed || string.IsNullOrEmpty(name)) return null;
            return secondPane ? $"{name} · {ReadOnly}" : name;
        }

        /// <summary>
        /// What the strip's other-pane marker says when spoken alongside a tab; empty for any
        /// other marker.
        /// </summary>
        public static string Spoken(PaneMarker marker) =>
            marker == PaneMarker.Other ? OtherPaneSpoken : "";

    }

}
