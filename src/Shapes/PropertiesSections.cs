using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Properties sections as data: which rows each one holds, and the
/// open/collapsed and filled/empty state both evaluated in one place. Pure, so
/// the rules cannot be broken by the next row that lands in a section.
/// </summary>
internal static class PropertiesSections
{
    public const string Stamp = "stamp";
    public const string Style = "style";
    public const string Text = "text";
    public const string Measurement = "measurement";
    public const string Position = "position";
    public const string Organise = "organise";
    public const string People = "people";

    /// <summary>The markup-set Layer row. A fixed part of Organise.</summary>
    public const string RowLayer = "layer";

    /// <summary>The Space row, part of Organise.</summary>
    public const string RowSpace = "space";

    /// <summary>The Label row, part of Organise.</summary>
    public const string RowLabel = "label";

    /// <summary>The count the People section hides when a markup has none.</summary>
    public const string RowReplies = "replies";

    public const double HeaderHeight = 20d;
    public const double HeaderTop = 4d;
    public const double ChevronWidth = 10d;
    public const double ChevronGap = 8d;
    public const double ChevronSize = 9d;

    /// <summary>
    /// One section's identity, its membership and what an empty row is
    /// recoverable through. <see cref="EmptyRows"/> holds only the rows whose
    /// emptiness may be hidden; a section with none has no link and never
    /// hides for emptiness.
    /// </summary>
    public sealed record Section(string Id, string Title, IReadOnlyList<string> EmptyRows)
    {
        public bool CanHideEmpty => EmptyRows.Count > 0;
    }

    /// <summary>
    /// The panel's every section, in the order they stack.
    /// </summary>
    public static readonly IReadOnlyList<Section> All =
    [
        new(Stamp, "Stamp", []),
        new(Style, "Style", []),
        new(Text, "Text", []),
        // The measure rows are gated by markup type, so none of them is
        // listed as hideable for emptiness.
        new(Measurement, "Measurement", []),
        new(Position, "Position", []),
        new(Organise, "Organise", [RowLayer, RowSpace, RowLabel]),
        new(People, "People", [RowReplies]),
    ];

    /// <summary>The rows a section carries, in their panel stacking order.</summary>
    /// <remarks>
    /// An unknown section carries no rows at all.
    /// </remarks>
    public static IReadOnlyList<string> RowsOf(string section) => section switch
    {
        Stamp => ["stampTitle", "stampSubtitle", "stampShape", "restamp"],
        Style =>
        [
            "stroke", "fill", "width", "opacity", "fontSize",
            "lineStart", "lineEnd", "cloud",
        ],
        Text =>
        [
            "align", "valign", "margin", "lineSpacing",
            "seqOn", "seqPrefix", "seqSuffix", "seqFormat", "seqNext", "seqStep", "seqRenumber",
        ],
        Measurement =>
        [
            "measureStyle", "labelPlace", "dimOffset", "radiusShow", "radiusPick",
            "countShape", "countSize", "countNumbers", "countTotal",
            "depth", "slope", "slopeSegments",
            "cutouts", "cutoutEdges", "arcs", "measure",
            "scale", "scaleButtons",
        ],
        Position => [Position],
        Organise => [RowLayer, RowSpace, RowLabel, "locked"],
        People => ["author", "created", "modified", RowReplies, "reply", "history"],
        _ => [],
    };

    public static string SectionOf(string row) => All.Select(s => s.Id)
        .FirstOrDefault(id => RowsOf(id).Contains(row));

    public static Section Find(string id) => All.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// The stored ids, cleared of anything unknown or repeated, in stored
    /// order. Tolerance for a preference file this build did not write.
    /// </summary>
    public static IReadOnlyList<string> Ids(IEnumerable<string> stored) =>
        (stored ?? []).Where(id => Find(id) != null).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// The stored list with one section toggled. A known id the list does not
    /// hold is added, one it does is removed.
    /// </summary>
    public static IReadOnlyList<string> Toggle(IEnumerable<string> stored, string id)
    {
        var ids = Ids(stored).ToList();
        if (!ids.Remove(id) && Find(id) != null) ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Whether a row holds nothing across the selection. Replies counts as
    /// empty unless a single selected markup carries at least one reply; every
    /// other row is empty when its text is blank on every selected markup.
    /// </summary>
    public static bool IsEmpty(string row, IReadOnlyList<JsonObject> selection)
    {
        if (selection.Count == 0) return true;
        if (row == RowReplies)
        {
            return selection.Count > 1
                || selection[0][RowReplies] is not JsonArray r || r.Count == 0;
        }
        return selection.All(m => (Styles.Text(m[row]) ?? "").Trim().Length == 0);
    }

    /// <summary>
    /// What a section shows: its caption while it has rows, its rows only
    /// while open, and the empty ones only while the section is showing them.
    /// </summary>
    /// <remarks>
    /// The parameters are the section, its present rows, the stored collapsed ids, the stored
    /// "show empty" ids and the selection the emptiness is read from.
    /// </remarks>
    public static Outcome Evaluate(Section section, IReadOnlySet<string> rows,
        IEnumerable<string> collapsed, IEnumerable<string> showEmpty,
        IReadOnlyList<JsonObject> selection)
    {
        bool open = !Ids(collapsed).Contains(section.Id);
        bool showing = Ids(showEmpty).Contains(section.Id);
        var empty = section.EmptyRows.Where(r => rows.Contains(r) && IsEmpty(r, selection)).ToList();

        var hidden = new HashSet<string>(StringComparer.Ordinal);
        if (!open) hidden.UnionWith(rows);       // closed: no rows at all
        else if (!showing) hidden.UnionWith(empty); // open, filter on

        bool linkVisible = section.CanHideEmpty && open && (showing || empty.Count > 0);
        return new Outcome(section.Id, rows.Count > 0, open, empty.Count, showing, linkVisible,
            hidden);
    }

    /// <summary>
    /// The hint wording for one section's chevron, depending on its state.
    /// </summary>
    public static string ChevronTip(Section s, bool open) =>
        open ? "Hide the " + s.Title + " rows" : "Show the " + s.Title + " rows";

    /// <summary>
    /// The name a screen reader hears for a section's chevron.
    /// </summary>
    public static string SectionName(Section s) => s.Title + " section";

    /// <summary>
    /// The state-dependent hint wording for a section's empty-rows link.
    /// </summary>
    public static string LinkTip(bool showing) =>
        showing ? "Leave out the rows with nothing in them"
                : "Show the rows with nothing in them (to fill one in)";

    /// <summary>
    /// The state-dependent accessible name for a section's empty-rows link,
    /// carrying the section and the count it moves.
    /// </summary>
    public static string LinkName(Section s, bool showing, int count) =>
        showing ? "Hide the empty " + s.Title + " rows" : $"Show {count} empty {s.Title} rows";

    /// <summary>
    /// The section a selection belongs in view of: the one every selected
    /// markup maps to, or nothing when the selection spans more than one.
    /// </summary>
    /// <remarks>
    /// Stamps map to Stamp, text and call-outs to Text and <c>measure*</c> types to
    /// Measurement; anything else has no section.
    /// </remarks>
    public static string FocusFor(IEnumerable<string> types)
    {
        string one(string t) => t switch
        {
            Stamp => Stamp,
            Text or "callout" => Text,
            _ when t.StartsWith("measure", StringComparison.Ordinal) => Measurement,
            _ => null,
        };
        var ids = types.Select(one).Distinct().ToList();
        return ids.Count == 1 ? ids[0] : null;
    }

    /// <summary>
    /// Whether a selection change should reveal its section: only on a move to
    /// a different section, never while a field holds the keyboard, and never
    /// for a section the user has collapsed.
    /// </summary>
    public static bool ShouldReveal(string focus, string previous,
        IEnumerable<string> collapsed, bool fieldHasKeyboard)
    {
        return focus != null && focus != previous && !fieldHasKeyboard
            && !Ids(collapsed).Contains(focus);
    }

    /// <summary>
    /// Tracks the last selection's section and decides, per selection change,
    /// whether the new selection's section comes into view.
    /// </summary>
    public sealed class Follow
    {
        private string _last;

        /// <summary>The section to reveal for this selection, if any.</summary>
        public string Next(IEnumerable<string> types, IEnumerable<string> collapsed,
            bool fieldHasKeyboard)
        {
            var t = types.ToList();
            var focus = t.Count == 0 ? null : FocusFor(t);
            var previous = _last;
            _last = focus;
            return ShouldReveal(focus, previous, collapsed, fieldHasKeyboard) ? focus : null;
        }
    }

    /// <summary>
    /// The scroll position that brings one section's whole body into view, or
    /// nothing when it already shows or the move would be under half a pixel:
    /// the caption goes to the top edge with <paramref name="inset"/> pixels
    /// above it, clamped to the scrollable range.
    /// </summary>
    public static double? ScrollTarget(double captionTop, double extentTop, double extentBottom,
        double viewTop, double viewHeight, double contentHeight, double inset = 4)
    {
        if (viewTop <= extentTop && extentBottom <= viewTop + viewHeight) return null;
        double t = Math.Max(0, Math.Min(captionTop - inset, contentHeight - viewHeight));
        return Math.Abs(t - viewTop) > 0.5 ? t : null;
    }

    /// <summary>A section's computed view of the markup.</summary>
    public sealed record Outcome(string Id, bool CaptionVisible, bool Open, int EmptyCount,
        bool ShowingEmpty, bool LinkVisible, IReadOnlySet<string> HiddenRows)
    {
        /// <summary>
        /// The empty-rows link's text: the number it hides while the section
        /// is leaving them out, and what hides them again once it is not.
        /// </summary>
        public string LinkText =>
            ShowingEmpty ? "Hide empty" : EmptyCount.ToString(System.Globalization.CultureInfo.CurrentCulture) + " empty";
    }
}
