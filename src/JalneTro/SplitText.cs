namespace Allelin;

/// <summary>
/// Words and small pure helpers for the Split View strip: a fixed "Off · Vertical · Horizontal" strip.
/// </summary>
internal static class SplitText
{
    /// <summary>Menu header text.</summary>
    public const string Menu = "Split View";
    /// <summary>One orientation.</summary>
    public const string Vertical = "Vertical";
    /// <summary>The other orientation.</summary>
    public const string Horizontal = "Horizontal";
    /// <summary>The explicit off item.</summary>
    public const string Off = "Off";
    /// <summary>The sync item.</summary>
    public const string Sync = "Sync Pan and Zoom";
    /// <summary>The other sync item: the second pane shows the same sheet.</summary>
    public const string SyncSheets = "Sync Sheets";
    /// <summary>Reset the nudge back to none.</summary>
    public const string ResetOffset = "Reset Offset";
    /// <summary>Open read-only in the other pane.</summary>
    public const string OpenOther = "Open Another File in Second Pane…";
    /// <summary>Show the open file again in the other pane.</summary>
    public const string ShowSame = "Show This Document in Second Pane";
    /// <summary>The toggle chord.</summary>
    public const string Keys = "Ctrl+\\";
    /// <summary>The Sync item's tip.</summary>
    public const string SyncTip = "Sync pan and zoom between the panes";
    /// <summary>The Sync Sheets item's tip.</summary>
    public const string SyncSheetsTip = "Sync sheets: the other pane shows the same sheet";
    /// <summary>The offset readout's tooltip.</summary>
    public const string OffsetTip = "The second pane's offset from the first (View ▸ Split View ▸ Nudge). Click to reset.";
    /// <summary>Divider a11y name.</summary>
    public const string DividerName = "Split View divider";
    /// <summary>Second pane a11y name.</summary>
    public const string SecondPaneName = "Drawing, second pane";
    /// <summary>Open-in-second-pane dialog's title.</summary>
    public const string OpenPrompt = "Open in Second Pane";
    /// <summary>Open-in-second-pane dialog's message.</summary>
    public const string OpenMessage = "Choose a PDF to show beside this document. It opens read-only; markups are made in the first pane's document.";
    /// <summary>A toast for the page's missing verb.</summary>
    public const string NeedsPage = "Needs the drawing view's setViewSync(), which this version doesn't have yet.";

    /// <summary>The toggle's tooltip — first click reopens in the last-used orientation, so it says it.</summary>
    public static string ToggleTitle(bool open, SplitOrientation lastUsed) =>
        open ? "Close Split View" : $"Split View ({(lastUsed == SplitOrientation.Horizontal ? Horizontal : Vertical)})";

    /// <summary>Checked-row value.</summary>
    public static string Value(bool on) => on ? "on" : "off";

    /// <summary>
    /// The offset readout's short text: empty when there is no offset, else both components
    /// rounded to whole points, x shown negated.
    /// </summary>
    public static string Offset(double offsetX, double offsetY)
    {
        if (offsetX == 0 && offsetY == 0) return "";
        return $"Δ {Signed(-offsetX)}, {Signed(offsetY)} pt";
    }

    private static string Signed(double v)
    {
        double r = Math.Round(v, 0, MidpointRounding.ToEven);
        return $"{(r < 0 ? "−" : "+")}{Math.Abs(r).ToString("0", System.Globalization.CultureInfo.InvariantCulture)}";
    }

    /// <summary>Pane a11y label.</summary>
    public static string PaneName(bool second) => second ? "pane 2" : "pane 1";
}
