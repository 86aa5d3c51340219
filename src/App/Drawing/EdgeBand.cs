namespace Allelin;

/// <summary>
/// How the top band gets narrower as the window doesn't have room, and the
/// sizing numbers it's built from.
/// </summary>
internal static class BandRules
{
    /// <summary>The strip's height, end to end.</summary>
    public const double Height = 32;

    /// <summary>How tall a sized well is.</summary>
    public const double WellHeight = 28;

    /// <summary>Every compact button's diameter.</summary>
    public const double Cell = 24;

    /// <summary>The sized wells' corner radius.</summary>
    public const double WellRadius = 8;

    /// <summary>What separates whole wells.</summary>
    public const double WellGap = 4;

    /// <summary>From the left edge to the sheet text.</summary>
    public const double TextInset = 12;

    /// <summary>How far a well's glyphs sit in from its side.</summary>
    public const double GroupInset = 8;

    /// <summary>From the frame edge to the first glyph of a group.</summary>
    public const double GroupLead = 12;

    /// <summary>The narrowest the sheet text is allowed to get before the
    /// band goes compact.</summary>
    public const double MinSheetText = 120;

    /// <summary>How strongly a resting well's wash reads.</summary>
    public const double WellAlpha = 0.14;
    public const double HoverAdd = 0.10;
    public const double PressAdd = 0.19;
    public const double RaisedAlpha = 0.92;
    public const double DisabledGlyphAlpha = 0.45;
    public const double RuleAlpha = 0.3;

    /// <summary>How much of the ink lands, as opacity, with this much extra
    /// ink on the wash.</summary>
    public static double Over(double add) => 1 - 0.86 * (1 - add);

    /// <summary>A resting well is the control-stroke wash at this opacity.</summary>
    public static double Resting => WellAlpha;
    /// <summary>A well under the pointer.</summary>
    public static double Hovered => Over(HoverAdd);
    /// <summary>A well being pressed.</summary>
    public static double Pressed => Over(PressAdd);

    public readonly record struct Inputs(
        double Width, double Fixed, double Presence, double Selection,
        double SheetText, double GroupFull, double GroupCompact);

    public readonly record struct Plan(
        bool Presence, bool Selection, bool Compact, double SheetText);

    /// <summary>
    /// With the full group, the presence shows only when it, the selection
    /// and the sheet text all fit, the selection when it and the sheet text
    /// fit. If what's left for the sheet text is under its floor, the band
    /// goes compact: both are hidden and the compact group is used.
    /// </summary>
    public static Plan Fit(Inputs i)
    {
        double available = i.Width - i.Fixed - i.GroupFull;
        double text = Math.Max(0, i.SheetText);
        double presence = Math.Max(0, i.Presence);
        double selection = Math.Max(0, i.Selection);
        bool selected = presence > 0 && available >= text + selection + presence;
        bool nameOn = selection > 0 && available >= text + selection;
        double left = available
            - (selected ? presence : 0) - (nameOn ? selection : 0);
        double minimum = Math.Min(text, MinSheetText);
        if (left >= minimum)
        {
            return new Plan(selected, nameOn, false,
                Math.Min(text, Math.Max(0, left)));
        }
        double compactLeft = i.Width - i.Fixed - i.GroupCompact;
        return new Plan(false, false, true, Math.Min(text, Math.Max(0, compactLeft)));
    }

    /// <summary>
    /// Fits the texts into the budget, taking the excess from the last one
    /// first, then the one before it.
    /// </summary>
    public static IReadOnlyList<double> ShareSheetText(
        IReadOnlyList<double> natural, double budget)
    {
        double[] shown = natural.Select(w => Math.Max(0, w)).ToArray();
        double excess = shown.Sum() - Math.Max(0, budget);
        for (int i = shown.Length - 1; excess > 0 && i >= 0; i--)
        {
            double cut = Math.Min(shown[i], excess);
            shown[i] -= cut;
            excess -= cut;
        }
        return shown;
    }

    /// <summary>The narrowest the band gets: fixed parts, the sheet text's
    /// floor and the compact group.</summary>
    public static double MinimumWidth(double fixedWidth, double groupCompact) =>
        fixedWidth + MinSheetText + groupCompact;

    /// <summary>The name of the zoom group.</summary>
    public const string GroupName = "Undo, zoom and panels";

    /// <summary>Every button's id in the group, in order.</summary>
    public static readonly IReadOnlyList<string> GroupCells = new[]
    {
        "undo", "redo", "zoomOut", "zoomLevel", "zoomIn", "fit",
        "palette", "rule", "sheets", "markups", "properties",
    };

    /// <summary>
    /// The group's buttons, well by well.
    /// </summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> GroupWells = new[]
    {
        new[] { "undo", "redo" },
        new[] { "zoomOut", "zoomLevel", "zoomIn", "fit" },
        new[] { "palette", "rule", "sheets", "markups", "properties" },
    };

    /// <summary>
    /// What the compact mode hides.
    /// </summary>
    public static readonly IReadOnlyList<string> CompactHides = new[]
    {
        "zoomOut", "zoomIn",
    };
}
