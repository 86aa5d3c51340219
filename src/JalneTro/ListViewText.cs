namespace Allelin;

// The view machinery's strings: a list's columns, grouping, sort and filters
// remembered under a name of the user's, in the list's own Views popup.
internal static class ListViewText
{
    public const string Menu = "Views";
    public const string MenuTip =
        "Saved arrangements of the list: columns, grouping, sort and filters";
    public const string SaveView = "Save View…";
    public const string Rename = "Rename View…";
    public const string Delete = "Delete View";
    public const string Manage = "Manage Views…";
    public const string Apply = "Apply";
    public const string Done = "Done";
    public const string UpdateTip = "Save the list as it is now under this view's name";
    public const string ResetTip = "Back to the view as JalneTro ships it";
    public const string SaveTitle = "Save View";
    public const string SavePrompt =
        "Save the list's columns, grouping, sort and filters as a view. Views are for " +
        "every document and travel in profiles.";
    public const string NamePlaceholder = "View name";
    public const string RenameTitle = "Rename View";
    public const string RenameRefused = "That name is taken, or belongs to a built-in view.";
    public const string DeleteBody = "The list stays as it is; only the saved view goes.";
    public const string ReplaceBody =
        "A view with that name exists. Replacing it saves the list as it is now under that name.";
    public const string ManageTitle = "Markups List Views";
    public const string ManagePrompt =
        "Built-in views can be changed (save over them) and reset; your own can be renamed " +
        "and deleted.";
    public const string BuiltinNote = "built-in";
    public const string ChangedNote = "built-in, changed";

    public static string Update(string name) => "Update “" + name + "”";
    public static string Reset(string name) => "Reset “" + name + "”";
    public static string RenamePrompt(string name) => "A new name for “" + name + "”:";
    public static string DeleteTitle(string name) => "Delete the view “" + name + "”?";
    public static string ReplaceTitle(string name) =>
        "Replace the view “" + name + "”?";
}

// A rectangle in the list chrome's own coordinates.
internal readonly record struct LookRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public LookRect Inflate(double dx, double dy) =>
        new(X - dx, Y - dy, Width + 2 * dx, Height + 2 * dy);
    public LookRect Union(LookRect o)
    {
        double x = Math.Min(X, o.X), y = Math.Min(Y, o.Y);
        return new LookRect(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }
    public LookRect Offset(double dx, double dy) => new(X + dx, Y + dy, Width, Height);
    public bool Contains(double x, double y) =>
        x >= X && x < Right && y >= Y && y < Bottom;
}

// A drop shadow's alpha, blur and vertical offset.
internal readonly record struct LookShadow(double Alpha, double Blur, double OffsetY);

// Sizes and colours for the list's chrome — one place for both the drawn
// panes and the web view's stylesheet.
internal static class Look
{
    // A well is 32pt tall, 1.5pt proud each side, centred on the cluster's
    // rule, the 16pt mark.
    public const double WellHeight = 32, WellOverhang = 1.5, WellRadius = 10, WellEdge = 1;
    public const double ClusterRuleHeight = 16;

    public const double HoverAlpha = 0.75, HoverInsetX = 1, HoverInsetY = 2;
    public const double ButtonRadius = 6;
    public const double ToolInsetX = 2, ToolInsetY = 3, ToolRadius = 5;
    public const double HaloInsetX = 0.5, HaloInsetY = 1.5, HaloRadius = 6.5;
    public const double HaloWidth = 1, HaloAlpha = 0.3;
    public const double SegmentInsetX = 1.5, SegmentInsetY = 2.5, SegmentRadius = 5.5;

    // The zoom pill is 54×22 with 11pt figures; captions are 10pt at 1.2pt
    // tracking.
    public const double ZoomPillWidth = 54, ZoomPillHeight = 22, ZoomPillFont = 11;
    public const double CaptionTracking = 1.2, CaptionFontSize = 10, CaptionPad = 3;
    public const double TickWidth = 12, TickHeight = 1.5, TickRadius = 0.75, TickInset = 2;

    // The pane's own 7pt of air above the tiles.
    public const double PaneTopInset = 7;

    // Material over canvas at 72%, fading in over 220ms once a document is
    // open.
    public const double MaterialAlpha = 0.72;
    public const int MaterialFadeMs = 220;

    // Tiles: the rest shadow 18%/2pt/1 and the lifted shadow 28%/4pt/2,
    // joined by interpolation (TileShadow).
    public const double TileRadius = 6, TileLift = 1;
    public static readonly LookShadow TileRest = new(0.18, 2, 1),
        TileLifted = new(0.28, 4, 2);
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    // The current marker at rest: an alpha-0.45, 6pt shadow, no offset.
    public static readonly LookShadow CurrentGlow = new(0.45, 6, 0);

    // The ring: 1.5pt accent, 2pt outside the tile's rect.
    public const double RingWidth = 1.5, RingGap = 2, RingRadius = 8;

    // Tile type badges: 9pt, their plate at 85% alpha.
    public const double BadgeFontSize = 9;
    public const double BadgeEdgeAlpha = 0.85;

    // The top band: 32pt tall, its gradient over the top 14%, a hairline top
    // line at 14%; the zoom pill 18pt tall and 48pt wide minimum, 12% fill,
    // 35% hairline.
    public const double BandHeight = 32, BandLiftFraction = 0.14;
    public const double BandTopLineAlpha = 0.14;
    public const double BandZoomHeight = 18, BandZoomMinWidth = 48;
    public const double BandZoomFillAlpha = 0.12, BandZoomEdgeAlpha = 0.35;
    public const double BandZoomMargin = 4;
    public const string BandSeparator = "  ·  ";

    // The list pane's one row height, everything else centred in it: a 14pt
    // swatch with a 4pt corner, a 2pt selection bar 3pt in from the row's
    // ends; 8pt to row content, 10pt from the edges to filter values.
    public const double ListRowHeight = 24, SwatchSize = 14, SwatchRadius = 4;
    public const double SelectionBarWidth = 2, SelectionBarRadius = 1, SelectionBarInset = 3;
    public const double PanelRowContent = 8, PanelFilterEdge = 10;
    public const double GroupChevronSize = 10, GroupChevronGap = 8;
    public static double GroupChevronLeft => PanelFilterEdge;
    public static double GroupCaptionLeft => GroupChevronLeft + GroupChevronSize + GroupChevronGap;
    public const double GroupCountGap = 4, GroupTotalsGap = 10;
    public const double PullDownWidth = 34, PullDownHeight = 22, PullDownInset = 1;

    // The list's empty state: the first lines 28pt under the pane's top, the
    // message wrapped inside 12pt margins.
    public const double EmptyStateTop = 28, EmptyStateMargin = 12;
    public const double EmptyTitleFont = 12, EmptyNoteFont = 11, EmptyStateGap = 3;

    // The colour cells' section heads.
    public const double SectionChevronWidth = 10, SectionChevronGap = 8;
    public const double SectionCaptionLeft = 18;

    // The colour cells' content panes.
    public const double PillFieldWidth = 64, DepthPillWidth = 56, PillTextInset = 8;
    public const double FieldRadius = 4, FieldTextInset = 6, FieldChevronWidth = 18;
    public const double ColourPillWidth = 36;

    // The list's hover fades in over 90ms.
    public const int HoverFadeMs = 90;

    // One well per group of boxes laid out in a row: the union of the group's
    // boxes with width, 1.5pt proud each side, 32pt tall and centred on the
    // union's middle.
    public static IReadOnlyList<LookRect> Wells(IEnumerable<IEnumerable<LookRect>> groups)
    {
        List<LookRect> wells = [];
        foreach (var group in groups)
        {
            LookRect? cluster = null;
            foreach (var box in group)
            {
                if (box.Width <= 0) continue;
                cluster = cluster is { } c ? c.Union(box) : box;
            }
            if (cluster is { } d)
                wells.Add(new LookRect(d.X - WellOverhang, Math.Round(d.MidY - ClusterRuleHeight),
                    d.Width + 2 * WellOverhang, WellHeight));
        }
        return wells;
    }

    // The same for groups stacked in a column: 32pt wide, 1.5pt proud above
    // and below.
    public static IReadOnlyList<LookRect> ColumnWells(IEnumerable<IEnumerable<LookRect>> groups)
    {
        List<LookRect> wells = [];
        foreach (var group in groups)
        {
            LookRect? cluster = null;
            foreach (var box in group)
            {
                if (box.Height <= 0) continue;
                cluster = cluster is { } c ? c.Union(box) : box;
            }
            if (cluster is { } d)
                wells.Add(new LookRect(Math.Round(d.MidX - ClusterRuleHeight), d.Y - WellOverhang,
                    WellHeight, d.Height + 2 * WellOverhang));
        }
        return wells;
    }

    public static double PillRadius(double height) => height / 2;

    public static LookRect CaptionTick(LookRect box) => new(
        box.X + TickInset, box.Bottom - TickHeight - 0.5, TickWidth, TickHeight);
    public static double CaptionHeight(double lineHeight) => lineHeight + CaptionPad * 2;

    // The material window's fill.
    public static string Material(ThemePalette p) => Blend(p.Canvas, p.Overlay, MaterialAlpha);

    // The chrome's edge shade: stops (0,α),(37.5%,α/3),(100%,0).
    public static IReadOnlyList<(double stop, double alpha)> ShadeStops(bool dark)
    {
        double alpha = PanelLayout.ShadeAlpha(dark);
        return [(0, alpha), (37.5 / 100, alpha / 3), (1, 0)];
    }

    // The same three stops as a CSS linear-gradient list, invariant-formatted
    // so the script is the same in every language.
    public static string ShadeCss(bool dark) => string.Join(", ", ShadeStops(dark).Select(s =>
        FormattableString.Invariant($"rgba(0,0,0,{Math.Round(s.alpha, 4)}) {Math.Round(s.stop * 100, 2)}%")));

    // A tile's shadow between rest (0) and lifted (1).
    public static LookShadow TileShadow(double lift)
    {
        double t = Math.Clamp(double.IsFinite(lift) ? lift : 0, 0, 1);
        return new(Lerp(TileRest.Alpha, TileLifted.Alpha, t), Lerp(TileRest.Blur, TileLifted.Blur, t),
            Lerp(TileRest.OffsetY, TileLifted.OffsetY, t));
    }

    public static LookRect Ring(LookRect box) => box.Inflate(RingGap, RingGap);

    // The band's gradient: the bar tinted 14% toward its muted colour, down
    // to the bar itself.
    public static (string, string) BandGradient(ThemePalette p) =>
        (Blend(p.Bar, p.BarMuted, BandLiftFraction), p.Bar);

    public static string Blend(string a, string b, double fraction)
    {
        if (Theme.Rgb(a) is not (byte ar, byte ag, byte ab) || Theme.Rgb(b) is not (byte br, byte bg, byte bb))
            return a; // already resolved — nothing to mix
        double t = Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1);
        int Mix(byte p, byte q) => (int)Math.Round(p + (q - p) * t, MidpointRounding.AwayFromZero);
        return FormattableString.Invariant($"#{Mix(ar, br):X2}{Mix(ag, bg):X2}{Mix(ab, bb):X2}");
    }

    // A colour at an alpha, as a CSS rgba(); an unreadable colour is black.
    public static string Rgba(string hex, double alpha)
    {
        var (r, g, b) = Theme.Rgb(hex) ?? ((byte)0, (byte)0, (byte)0);
        return FormattableString.Invariant(
            $"rgba({r},{g},{b},{Math.Round(Math.Clamp(alpha, 0, 1), 4)})");
    }

    // Band sides: left is the sheet position plus label, scale and
    // comparison where set; right is the sync state and the selection count.
    public static IReadOnlyList<string> BandLeft(int sheet, int count, string label, string scale,
        string comparison, bool pro) => [
            string.Create(System.Globalization.CultureInfo.CurrentCulture, $"Sheet {sheet} of {count}"),
            .. !string.IsNullOrEmpty(label) ? [label] : Array.Empty<string>(),
            .. !string.IsNullOrEmpty(scale) ? [scale] : (pro ? ["No scale"] : Array.Empty<string>()),
            .. !string.IsNullOrEmpty(comparison) ? [comparison] : Array.Empty<string>()];

    public static string BandRight(string sync, int selected) =>
        string.Join(BandSeparator, new[] { sync, selected > 0
            ? string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{selected} selected")
            : "" }.Where(s => !string.IsNullOrEmpty(s)));

    // Zoom as a whole percentage, rounded away from zero.
    public static string ZoomText(double zoom) =>
        (double.IsFinite(zoom) ? (int)Math.Round(zoom * 100, MidpointRounding.AwayFromZero) : 100)
            .ToString(System.Globalization.CultureInfo.CurrentCulture) + "%";

    // The selection bar: 2pt at the row's leading edge, 3pt in from both
    // ends of the row.
    public static LookRect SelectionBar(LookRect tint) =>
        new(tint.X, tint.Y + SelectionBarInset, SelectionBarWidth,
            Math.Max(0, tint.Height - SelectionBarInset * 2));
}
