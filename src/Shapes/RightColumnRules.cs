namespace Allelin;

/// <summary>
/// Sizing for the tool-options column: whether the rail buttons are
/// exclusive, how the Properties sections stack, and the column's own
/// width and pitch. Pure, so a change to the rail or the panel cannot
/// change the rules.
/// </summary>
internal static class RightColumnRules
{
    /// <summary>Properties first, Markups List below it.</summary>
    public const string PropertiesFirst = "properties";

    /// <summary>The Markups List first, Properties below it.</summary>
    public const string ListFirst = "list";

    public static readonly IReadOnlyList<(string, string)> OrderChoices =
    [
        ("Properties on top", PropertiesFirst),
        ("Markups List on top", ListFirst),
    ];

    public const string Comfortable = "comfortable";
    public const string Compact = "compact";

    public static readonly IReadOnlyList<(string, string)> PitchChoices =
    [
        ("Comfortable", Comfortable),
        ("Compact", Compact),
    ];

    /// <summary>
    /// One header height for both Properties and the markups list, so a
    /// collapsed header keeps the same line no matter what sits above it.
    /// </summary>
    public const double GroupHeaderHeight = 24d;

    /// <summary>
    /// The default width, the floor and the ceiling of the column.
    /// </summary>
    public const int DefaultWidth = 300;
    public const int MinWidth = 220;
    public const int MaxWidth = 460;

    /// <summary>
    /// The column width from which the markup filter drops its header and sits
    /// on the Layer row under the icons, widening the row instead of opening a
    /// second "Layer \ filter" line. The default width stays below it, so at
    /// the default the filter keeps its line; dragging the handle or widening
    /// the window past this moves it onto the row.
    /// </summary>
    public const double InlineFilterWidth = 340d;

    /// <summary>
    /// The Layers stack's own height and its floor when it sits under the
    /// others.
    /// </summary>
    public const int LayersDefaultHeight = 240;
    public const int LayersMinHeight = 120;

    /// <summary>
    /// What one section may shrink to before the scrolling body takes over.
    /// </summary>
    public const int SectionMinHeight = 120;

    public static string Order(string stored) =>
        stored == ListFirst ? ListFirst : PropertiesFirst;

    public static bool PropertiesOnTop(string stored) =>
        Order(stored) == PropertiesFirst;

    public static string Pitch(string stored) => stored == Compact ? Compact : Comfortable;

    public static bool IsCompact(string stored) => Pitch(stored) == Compact;

    /// <summary>
    /// The gap between property rows. Comfortable is the column's own
    /// <see cref="FormGridStyle.Pane"/> spacing; compact closes the rows up to
    /// a single pixel.
    /// </summary>
    public static double PropertiesRowGap(string stored) =>
        IsCompact(stored) ? 1d : FormGridStyle.Pane.RowSpacing;

    /// <summary>
    /// The height one markup occupies in the panel list: the group header
    /// height when comfortable, 20 px when compact.
    /// </summary>
    public static double ListRowHeight(string stored) =>
        IsCompact(stored) ? 20d : 24d;

    /// <summary>
    /// The width clamped to its floor and ceiling. A stored width outside the
    /// range (a hand edit, or a window that has shrunk since) resolves here
    /// rather than at every use.
    /// </summary>
    public static int ClampWidth(int width) => Math.Clamp(width, MinWidth, MaxWidth);

    /// <summary>
    /// Whether the markup filter sits inline on the Layer row (true) or on its
    /// own "Layer \ filter" header line (false). It comes inline only at the
    /// wide end of the column's range.
    /// </summary>
    public static bool FilterInline(double columnWidth) => columnWidth >= InlineFilterWidth;

    /// <summary>
    /// What the column holds, as data: which sections are open and in what
    /// order. Display only - stacking, sizing and the splitter all read it,
    /// so a section cannot be open in one place and hidden in another.
    /// </summary>
    public sealed record ColumnPlan(bool HasProperties, bool HasList, bool PropertiesFirst,
        bool HasLayers = false)
    {
        public bool Open => HasProperties || HasList || HasLayers;

        public bool HasBoth => HasProperties && HasList;

        /// <summary>
        /// Layers sits under Properties and the Markup List when either of
        /// them is open; alone it fills the column.
        /// </summary>
        public bool LayersUnder => HasLayers && (HasProperties || HasList);

        /// <summary>The open sections in the stacking order.</summary>
        public IReadOnlyList<ColumnSection> Order
        {
            get
            {
                var o = new List<ColumnSection>(3);
                var first = PropertiesFirst ? ColumnSection.Properties : ColumnSection.List;
                var second = PropertiesFirst ? ColumnSection.List : ColumnSection.Properties;
                if (Has(first)) o.Add(first);
                if (Has(second)) o.Add(second);
                if (HasLayers) o.Add(ColumnSection.Layers);
                return o;
            }
        }

        public bool Has(ColumnSection s) => s switch
        {
            ColumnSection.Properties => HasProperties,
            ColumnSection.List => HasList,
            _ => HasLayers,
        };
    }

    /// <summary>
    /// One plan for both stackings, so a density or header change cannot
    /// exist for one of them alone. A detached section is not part of the
    /// column.
    /// </summary>
    public static ColumnPlan Plan(bool propertiesShown, bool listShown, bool propertiesDetached,
        bool listDetached, string order, bool layersShown = false, bool layersDetached = false) =>
        new(propertiesShown && !propertiesDetached, listShown && !listDetached,
            PropertiesOnTop(order), layersShown && !layersDetached);

    /// <summary>
    /// The Layers stack's height under Properties and the List. Clamped so the sections
    /// above keep at least <see cref="SectionMinHeight"/>; where Layers sits alone it takes
    /// the whole column height.
    /// </summary>
    public static double ClampLayersHeight(double height, double columnHeight, bool under) =>
        !under ? columnHeight : Math.Max(SectionMinHeight,
            Math.Min(height, Math.Max(SectionMinHeight, columnHeight - SectionMinHeight)));

    /// <summary>
    /// The divider position of the split that holds the stack above Layers:
    /// total minus the divider thickness and the layers height, never below zero.
    /// </summary>
    public static double LayersDividerDistance(double total, double thickness,
        double layersHeight) => Math.Max(0d, total - thickness - layersHeight);

    /// <summary>
    /// The two-section divider position for a Properties height. With Properties first the
    /// divider sits at its height; otherwise it sits that far (plus the divider) from the
    /// bottom, never below zero.
    /// </summary>
    public static double DividerDistance(bool propertiesFirst, double total, double thickness,
        double propertiesHeight) =>
        propertiesFirst
            ? propertiesHeight
            : Math.Max(0d, total - thickness - propertiesHeight);

    /// <summary>
    /// The Properties height a divider position stores - the inverse of
    /// <see cref="DividerDistance"/>.
    /// </summary>
    public static double PropertiesHeight(bool propertiesFirst, double total,
        double thickness, double distance) =>
        propertiesFirst ? distance : Math.Max(0d, total - thickness - distance);
}
