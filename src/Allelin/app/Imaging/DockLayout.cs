namespace Allelin;

// Where the thumbnail strip and the toolbar sit, and how the sheet column lays
// out its tiles. Everything here works in dpi-independent points.
internal static class DockLayout
{
    public const string Bottom = "bottom", Top = "top", Left = "left", Right = "right", Hidden = "hidden";
    public const string DefaultThumbnails = Bottom, DefaultToolbar = Top;
    public const string ThumbnailsPrefix = "Thumbnails: ", ToolbarPrefix = "Toolbar: ";
    public const string StripMenuHeading = "Thumbnails";
    public const string ToolbarMenuHeading = "Toolbar";

    // The bar strip's thickness, its cell, and how far the splitter's ends are
    // inset (BarRoom).
    public const int BarThickness = 40, BarCell = 28, BarEndInset = 8;

    // The sheet column's default width and the floor a resize holds to.
    public const int DefaultStripWidth = 160, MinStripWidth = 104;

    // The column splits into lanes: ColumnMaxPaper caps one lane's paper,
    // ColumnGap is the space between the lanes, MaxColumnLanes the most lanes,
    // and MaxStripWidth the widest the column may be.
    public const int ColumnMaxPaper = 240, ColumnGap = 8, MaxColumnLanes = 3;
    public const int MaxStripWidth = 768;
    public const double ColumnHitInset = 3;

    public static string Thumbnails(string stored) => stored is Left or Right ? stored : Bottom;
    public static string Toolbar(string stored) => stored is Left or Right ? stored : Top;
    public static bool IsSide(string position) => position is Left or Right;
    public static PanelSide? Side(string position) => position switch { Left => PanelSide.Left, Right => PanelSide.Right, _ => null };

    // The menu's choices, each a title and the position it stands for; the
    // prefix strips a title back to its short form.
    public static readonly IReadOnlyList<(string Title, string Value)> ThumbnailChoices =
        [("Thumbnails: Bottom", Bottom), ("Thumbnails: Left", Left), ("Thumbnails: Right", Right), ("Thumbnails: Hidden", Hidden)];

    public static readonly IReadOnlyList<(string Title, string Value)> ToolbarChoices =
        [("Toolbar: Top", Top), ("Toolbar: Left", Left), ("Toolbar: Right", Right)];

    public const string WidthGripName = "Sheets strip width";
    public const string HeightGripName = "Sheets strip height";

    public static string ShortTitle(string title) =>
        title.StartsWith(ThumbnailsPrefix, StringComparison.Ordinal) ? title[ThumbnailsPrefix.Length..]
        : title.StartsWith(ToolbarPrefix, StringComparison.Ordinal) ? title[ToolbarPrefix.Length..]
        : title;

    public static string ThumbnailTip(string value) => value switch
    {
        Bottom => "Show the sheet thumbnails in a strip under the drawing",
        Left => "Show the sheet thumbnails in a column at the drawing's left",
        Right => "Show the sheet thumbnails in a column at the drawing's right",
        _ => "Hide the thumbnail strip (Show Sheets brings it back)",
    };

    public static string ToolbarTip(string value) => value switch
    {
        Left => "Put the tools in a column at the drawing's left",
        Right => "Put the tools in a column at the drawing's right",
        _ => "Put the tools in a row above the drawing",
    };

    // The checked thumbnail choice: the strip's position while it is shown,
    // hidden otherwise.
    public static string ThumbnailsChecked(bool sheetsAtBottom, bool showSheets, string position) =>
        sheetsAtBottom && showSheets ? Thumbnails(position) : Hidden;

    public static bool SheetsAtBottomChecked(bool sheetsAtBottom, string position) =>
        sheetsAtBottom && Thumbnails(position) == Bottom;

    // The stored flags a choice stands for, or null when choosing it could
    // change nothing.
    public static (string Thumbnails, string Toolbar, bool Bars)? Choose(string choice, bool sheetsAtBottom, string position) =>
        choice == Hidden
            ? (sheetsAtBottom ? (Bottom, Thumbnails(position), false) : null)
            : (Bottom, Thumbnails(choice), true);

    // The order the window's parts dock in, each with its edge.
    public static IReadOnlyList<(ColumnPart Part, DockEdge Edge)> ColumnOrder(string toolbar, string thumbnails)
    {
        string toolSide = Toolbar(toolbar), strip = Thumbnails(thumbnails);
        var rows = new List<(ColumnPart, DockEdge)>();
        if (toolSide == Top) rows.Add((ColumnPart.ToolRow, DockEdge.Top));
        if (toolSide == Top) rows.Add((ColumnPart.OptionsRow, DockEdge.Top));
        rows.Add((ColumnPart.StatusBand, DockEdge.Bottom));
        if (strip == Bottom) rows.Add((ColumnPart.Strip, DockEdge.Bottom));
        rows.Add((ColumnPart.Table, DockEdge.Bottom));
        if (toolSide != Top) rows.Add((ColumnPart.ToolRow, Edge(toolSide)));
        if (toolSide != Top) rows.Add((ColumnPart.OptionsRow, DockEdge.Top));
        if (strip != Bottom) rows.Add((ColumnPart.Strip, Edge(strip)));
        rows.Add((ColumnPart.Drawing, DockEdge.Fill));
        return rows;
    }

    // The dock edge a position stands for.
    public static DockEdge Edge(string position) => position switch { Left => DockEdge.Left, Right => DockEdge.Right, Bottom => DockEdge.Bottom, _ => DockEdge.Top };

    // The options row shows while the toolbar is on top, and on its own when a
    // panel needs it.
    public static bool OptionsRowShown(string toolbar, bool hasOptions) => Toolbar(toolbar) == Top || hasOptions;

    // The length a bar's splitter is drawn over: the bar less an inset at
    // each end.
    public static int BarRoom(double length) => (int)Math.Max(0, Math.Floor(length - 2 * BarEndInset));

    // The sheet column's width: the default for a nonsense stored value, else
    // clamped and rounded.
    public static int StoredWidth(double width) =>
        double.IsFinite(width) && width > 0 ? (int)Math.Round(Math.Clamp(width, MinStripWidth, MaxStripWidth)) : DefaultStripWidth;

    // How the column splits: how many lanes it lays across and how wide each
    // one's paper is, from the strip width.
    public static (int Lanes, int Paper) ColumnGrid(double width)
    {
        double usable = StoredWidth(width) - 32;
        int lanes = Math.Clamp((int)Math.Ceiling((usable + ColumnGap) / (ColumnMaxPaper + ColumnGap)), 1, MaxColumnLanes);
        int paper = (int)Math.Floor((usable - (lanes - 1) * ColumnGap) / lanes);
        return (lanes, Math.Clamp(paper, 72, ColumnMaxPaper));
    }

    public static int Paper(double width) => ColumnGrid(width).Paper;

    // The widest the strip may lay in a window of this width, less a side
    // bar's thickness.
    public static int MaxStrip(double columnWidth, bool barAtSide) =>
        (int)Math.Max(MinStripWidth, Math.Min(MaxStripWidth, columnWidth - 320 - (barAtSide ? BarThickness : 0)));

    // What the strip's width lays at: the stored width, held down to what the
    // window allows.
    public static int Laid(double stored, double columnWidth, bool barAtSide) =>
        !(columnWidth > 0) ? StoredWidth(stored) : Math.Min(StoredWidth(stored), MaxStrip(columnWidth, barAtSide));

    // What a drag holds to: between the floor and the given cap.
    public static int Drag(double width, int max) => (int)Math.Round(Math.Min(max, Math.Max(MinStripWidth, width)));

    // Keyboard resizes step through the paper sizes: the first step above the
    // current inner width, or the last below; null at either end.
    public static readonly IReadOnlyList<int> ColumnPaperSteps = [.. from p in StripSizing.PaperSteps where p < ColumnMaxPaper select p, ColumnMaxPaper];

    public static int? StepWidth(int width, int direction)
    {
        int inner = StoredWidth(width) - 32;
        int? paper = direction > 0 ? ColumnPaperSteps.Cast<int?>().FirstOrDefault(p => p > inner) : ColumnPaperSteps.Cast<int?>().LastOrDefault(p => p < inner);
        return paper is int p ? p + 32 : null;
    }

    // The label block below a tile, taller when the sheets have titles.
    public static int LabelBlock(bool hasTitles) => hasTitles ? 25 : 17;

    public static IReadOnlyList<StripTile> ColumnTiles(IReadOnlyList<StripSheet> sheets, int paper) => ColumnTiles(sheets, paper, 1);

    // The column's tiles: rows of as many sheets as there are lanes, each row
    // as tall as its tallest paper plus the label block.
    public static IReadOnlyList<StripTile> ColumnTiles(IReadOnlyList<StripSheet> sheets, int paper, int lanes)
    {
        lanes = Math.Max(1, lanes);
        int labelBlock = LabelBlock(sheets.Any(s => s.Title.Length > 0));
        var tiles = new List<StripTile>(sheets.Count);
        double y = 8;
        for (int start = 0; start < sheets.Count; start += lanes)
        {
            int end = Math.Min(sheets.Count, start + lanes);
            double rowPaper = 0;
            for (int i = start; i < end; i++) rowPaper = Math.Max(rowPaper, PaperHeight(sheets[i].Aspect, paper));
            double rowHeight = rowPaper + 12 + labelBlock;
            for (int i = start; i < end; i++)
                tiles.Add(new StripTile(sheets[i].Index, y, rowHeight, PaperHeight(sheets[i].Aspect, paper), i - start));
            y += rowHeight + 2;
        }
        return tiles;
    }

    // A paper's display height for the sheet's aspect, clamped; a nonsense
    // aspect counts as 1.5.
    public static double PaperHeight(double aspect, int paper) =>
        Math.Round(paper / Math.Clamp(double.IsFinite(aspect) && aspect > 0 ? aspect : 1.5, 0.6, 2.2));

    // The largest picture a paper size asks for: its width, and the height at
    // the narrowest aspect.
    public static (int Width, int Height) RequestBox(int paper) => (paper, (int)Math.Ceiling(paper / 0.6));

    // Where a lane's paper starts: the lanes centered in the column, rounded
    // to device pixels at dpi.
    public static double PaperLeft(double columnWidth, int paper, double dpi) => PaperLeft(columnWidth, paper, dpi, 1, 0);

    public static double PaperLeft(double columnWidth, int paper, double dpi, int lanes, int lane)
    {
        double scale = dpi / 96;
        lanes = Math.Max(1, lanes);
        double block = lanes * paper + (lanes - 1) * ColumnGap;
        return Math.Max(4, Math.Round((columnWidth - block) / 2 * scale, MidpointRounding.AwayFromZero) / scale) + Math.Clamp(lane, 0, lanes - 1) * (paper + ColumnGap);
    }

    // The arrow keys the sheet strip steps by, with Home/End.
    public static StripKey? Key(string keyName) => keyName switch
    {
        "Left" or "Up" => StripKey.Left,
        "Right" or "Down" => StripKey.Right,
        "Home" => StripKey.Home,
        "End" => StripKey.End,
        _ => null,
    };

    // The strip's keyboard help, for a row or a column.
    public static string StripHelp(bool column) => column
        ? "Up and down arrows change the sheet; Home and End go to the first and last; Shift with them selects several; Ctrl+A selects every sheet; Delete deletes the selected sheets; Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller"
        : "Left and right arrows change the sheet; Home and End go to the first and last; Shift with them selects several; Ctrl+A selects every sheet; Delete deletes the selected sheets; Ctrl+Plus and Ctrl+Minus make the thumbnails bigger or smaller";

    // The sheet whose paper holds the point, with a small inset all round;
    // null over none.
    public static int? ColumnHitTest(IReadOnlyList<StripTile> tiles, double along, double across, double paperLeft, double paper)
    {
        foreach (StripTile tile in tiles)
        {
            double left = paperLeft + tile.Lane * (paper + ColumnGap);
            if (!(across < left - ColumnHitInset) && !(across >= left + paper + ColumnHitInset)
                && along >= tile.X + ColumnHitInset && along < tile.X + tile.Width - ColumnHitInset)
                return tile.Index;
        }
        return null;
    }

    // Where a dropped point falls in a grid of lanes: along picks the row,
    // across the lane within it.
    public static int GridDropSlot(IReadOnlyList<StripTile> tiles, double along, double across, double paperLeft, double paper, int lanes)
    {
        if (lanes <= 1 || tiles.Count == 0) return SheetSelection.DropSlot(tiles, along);
        if (along < tiles[0].X) return 0;
        int start = 0;
        while (start < tiles.Count)
        {
            double rowX = tiles[start].X, end = rowX + tiles[start].Width + 2;
            int finish = start;
            while (finish + 1 < tiles.Count && tiles[finish + 1].X == rowX) finish++;
            if (along < end)
            {
                for (int i = start; i <= finish; i++)
                    if (across < paperLeft + tiles[i].Lane * (paper + ColumnGap) + paper / 2) return i;
                return finish + 1;
            }
            start = finish + 1;
        }
        return tiles.Count;
    }

    // The drop line: where it sits across, in the gap before or after the
    // slot's tile, and its start and end along that tile.
    public static (double Across, double Start, double End) GridDropMarker(IReadOnlyList<StripTile> tiles, int slot, double paperLeft, double paper)
    {
        if (tiles.Count == 0) return (paperLeft - ColumnGap / 2, 8, 8 + paper);
        bool end = slot >= tiles.Count;
        StripTile at = tiles[Math.Clamp(slot, 0, tiles.Count - 1)];
        double across = paperLeft + at.Lane * (paper + ColumnGap);
        return (end ? across + paper + ColumnGap / 2 : across - ColumnGap / 2, at.X + 2, at.X + at.Width - 2);
    }

    public static string Describe(string toolbar, string thumbnails, int stripWidth) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture, $"toolbar {Toolbar(toolbar)} strip {Thumbnails(thumbnails)} {StoredWidth(stripWidth)}");
}
