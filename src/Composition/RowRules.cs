namespace Allelin;

/// <summary>
/// The options row: a selected element's editable fields, its sizes and
/// how its title column and reveal are worked out.
/// </summary>
internal static class RowRules
{
    /// <summary>The row's own height.</summary>
    public const double Height = 32;
    /// <summary>The type title's left inset.</summary>
    public const double TitleX = 12;
    /// <summary>The gap between the title's end and the first field's well.</summary>
    public const double TitleGap = 6;
    /// <summary>The compact editors' glyph inset from their well's ends.</summary>
    public const double RowInset = 8;
    /// <summary>The smallest gap in the row.</summary>
    public const double MinimumGap = 8;
    /// <summary>An editor well's height.</summary>
    public const double WellHeight = 26;
    /// <summary>An editor well's corner radius.</summary>
    public const double WellRadius = 7;
    /// <summary>How far a focused editor's well leaves the row at each end.</summary>
    public const double WellOverhang = 1.5;
    /// <summary>The height reveal's timing.</summary>
    public const int RevealMs = 140;

    /// <summary>The listed tools' titles, followed by the element type
    /// titles, without repeats.</summary>
    public static IReadOnlyList<string> TitleNames() =>
        Tools.Listed.Select(t => t.Title)
            .Concat(TypeTitles)
            .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The titles a selected element's row can show.
    /// </summary>
    public static readonly IReadOnlyList<string> TypeTitles =
        ["Rectangle", "Ellipse", "Line", "Arrow", "Polyline", "Polygon", "Cloud", "Pen",
         "Highlight", "Underline", "Strikeout", "Text Box", "Callout", "Cloud Callout", "Note", "Stamp",
         "Snapshot", "Length Measurement", "Polylength Measurement", "Area Measurement",
         "Perimeter Measurement", "Count Measurement", "Volume Measurement",
         "Angle Measurement", "Radius Measurement", "Legend", "Revision",
         "Revision Cloud", "Markup", "888 markups"];

    /// <summary>The widest title, rounded up; 120 when there are none.</summary>
    public static double TitleColumnWidth(Func<string, double> measure) =>
        TitleNames().Select(n => Math.Ceiling(measure(n))).DefaultIfEmpty(120).Max();

    /// <summary>Where the fields start — the column's width plus its
    /// gap past the title's inset.</summary>
    public static double AnchorX(double titleColumnWidth)
    {
        return TitleX + titleColumnWidth + 6;
    }

    /// <summary>What's left of the row for the field groups.</summary>
    public static double GroupsWidth(double rowWidth, double titleColumnWidth)
    {
        return Math.Max(0, rowWidth - AnchorX(titleColumnWidth) - 8);
    }

    /// <summary>
    /// The shown title: the title when there are options, else empty.
    /// </summary>
    public static string ShownTitle(string title, bool hasOptions)
    {
        return hasOptions ? title : "";
    }

    /// <summary>
    /// Whether a change on a shown window is revealed rather than applied
    /// straight.
    /// </summary>
    public static bool Reveals(bool hasOptions, bool contentChanged,
        bool reduceMotion, bool windowShown, double fullWidth)
    {
        return hasOptions && contentChanged && !reduceMotion && windowShown && fullWidth > 0;
    }

    /// <summary>The reveal's width: the full width times the eased clock.</summary>
    public static double RevealWidth(double fullWidth, double t)
    {
        return fullWidth * Theme.Ease(Math.Clamp(double.IsFinite(t) ? t : 1, 0, 1));
    }
}
