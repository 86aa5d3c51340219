namespace Allelin;

/// <summary>
/// The sheets strip: a thumbnail of every sheet, in a row under the drawing or in a column of
/// one or more lanes at its side. A sheet shows its rendered picture once the drawing view has
/// sent one, and its label on blank paper until then. The geometry is FilmstripLayout's (the
/// row) and DockLayout's (the column), in points; what a gesture selects is SheetSelection's.
/// The strip paints and reports, and the window decides: a click, a key, a drag of sheets, a
/// drag of the grip on the edge that faces the drawing and a menu each raise an event.
/// </summary>
internal sealed class Filmstrip : Control
{
    // The grip along the edge that faces the drawing, in points.
    private const int GripBand = 5;

    // The scroll thumb along the edge away from the drawing: its thickness, its least length
    // and its inset from the edge, in points.
    private const int ThumbThickness = 4, ThumbMinLength = 24, ThumbInset = 2;

    // How far a notch of the wheel scrolls, in points.
    private const int WheelStep = 48;

    // A picture smaller than this share of its paper both ways is asked for again at the
    // strip's size: scaled up, it would blur.
    private const double SharpShare = 0.9;

    // In a column, the room above a row's paper and the inset of a cell's tint round its lane.
    private const int ColumnTop = 6, LaneInset = 4;

    private static readonly Font LabelFont = new("Segoe UI", 8f, FontStyle.Regular, GraphicsUnit.Point);
    private static readonly Font TitleFont = new("Segoe UI", 7f, FontStyle.Regular, GraphicsUnit.Point);
    private static readonly Font BadgeFont = new("Segoe UI", 7f, FontStyle.Bold, GraphicsUnit.Point);

    private const TextFormatFlags LineFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.Top
        | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    private IReadOnlyList<StripSheet> _sheets = [];
    private IReadOnlyList<StripTile> _tiles = [];
    private bool _hasTitles;
    private readonly Dictionary<int, Bitmap> _pictures = [];
    private readonly Dictionary<int, Size> _asked = [];
    private readonly Dictionary<int, Font> _iconFonts = [];
    private HashSet<int> _selected = [];
    private IReadOnlyList<int> _noticed = [];
    private PanelSide? _side;
    private int _rowPaper = FilmstripLayout.ThumbHeight;
    private int _columnPaper = DockLayout.Paper(DockLayout.DefaultStripWidth), _lanes = 1;
    private int _current = -1, _hot = -1;
    private bool _gripHot;
    private double _offset;

    // A press of the mouse: what it fell on and what it has become since.
    private enum Press { None, Tile, Background, Grip, Thumb, Dragging }

    private Press _press;
    private Point _pressAt;
    private int _pressed = -1;
    private bool _dragRefused;
    private IReadOnlyList<int>? _moving;
    private int _dropSlot = -1;
    private Point _gripFrom;
    private double _gripSize, _thumbGrab;

    private readonly System.Windows.Forms.Timer _autoscroll = new() { Interval = 30 };
    private readonly ThemedToolTip _tip = new() { ShowAlways = true };
    private string _tipText = "";

    /// <summary>A sheet was chosen: a plain click on its thumbnail, or a step of the keys.</summary>
    public event Action<int>? SheetChosen;

    /// <summary>A thumbnail was clicked: the sheet, whether Ctrl toggles it and whether Shift extends to it.</summary>
    public event Action<int, bool, bool>? TileClicked;

    /// <summary>A key that changes the selection was pressed.</summary>
    public event Action<SheetSelectionKey>? SelectionKeyPressed;

    /// <summary>Sheets were dragged and let go: the sheets, and the slot between thumbnails they were dropped in.</summary>
    public event Action<IReadOnlyList<int>, int>? TilesDropped;

    /// <summary>A thumbnail's menu is asked for: the sheet, and where in the strip.</summary>
    public event Action<int, Point>? TileMenuRequested;

    /// <summary>The menu of the strip itself is asked for, off the thumbnails: where in the strip.</summary>
    public event Action<Point>? BackgroundMenuRequested;

    /// <summary>The sheets shown changed, with the sheets shown now.</summary>
    public event Action<IReadOnlyList<int>>? VisibleSheetsChanged;

    /// <summary>Sheets shown whose pictures are too small for their paper, to be rendered again.</summary>
    public event Action<IReadOnlyList<int>>? ThumbnailsNeeded;

    /// <summary>The grip was dragged: the strip's height in a row, or its width in a column, in
    /// points, and whether the drag is over.</summary>
    public event Action<double, bool>? GripMoved;

    /// <summary>The grip was double-clicked: back to the default size.</summary>
    public event Action? GripReset;

    /// <summary>Ctrl+Plus (1) or Ctrl+Minus (-1): the thumbnails one size larger or smaller.</summary>
    public event Action<int>? SizeStep;

    /// <summary>The sheets a drag from this sheet moves, or null when it can't be dragged.</summary>
    public Func<int, IReadOnlyList<int>?>? DragSheets { get; set; }

    public Filmstrip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleName = "Sheets strip";
        AccessibleRole = AccessibleRole.List;
        AccessibleDescription = DockLayout.StripHelp(column: false);
        Height = FilmstripLayout.Height;
        _autoscroll.Tick += (_, _) => Autoscroll();
    }

    /// <summary>The paper the thumbnails are laid at, in points: their height in a row, their
    /// width in a column. Set, it is the row's; the column's comes with its grid.</summary>
    public int Paper
    {
        get => _side is null ? _rowPaper : _columnPaper;
        set
        {
            value = Math.Max(1, value);
            if (value == _rowPaper) return;
            _rowPaper = value;
            if (_side is null) Relayout();
        }
    }

    /// <summary>While set, the strip holds back its notices of what it shows (a drag of the
    /// grip is under way); <see cref="NoticeVisible"/> gives them when it is over.</summary>
    public bool HoldVisibleNotice { get; set; }

    /// <summary>The sheet the drawing shows. The strip keeps it in view, a little in from its ends.</summary>
    public int Current
    {
        get => _current;
        set
        {
            if (value == _current) return;
            _current = value;
            ScrollToShow(value, FilmstripLayout.RevealMargin);
            Invalidate();
        }
    }

    /// <summary>Where the strip stands: null for a row under the drawing, the side for a column.</summary>
    public PanelSide? Side
    {
        get => _side;
        set
        {
            if (value == _side) return;
            _side = value;
            AccessibleDescription = DockLayout.StripHelp(Column);
            Relayout();
        }
    }

    /// <summary>The sheets whose thumbnails are in view.</summary>
    public IReadOnlyList<int> VisibleSheets => FilmstripLayout.VisibleSheets(_tiles, _offset, Viewport);

    /// <summary>The sheets to show, in document order.</summary>
    public void SetSheets(IReadOnlyList<StripSheet> sheets)
    {
        _sheets = sheets;
        _hasTitles = sheets.Any(s => s.Title.Length > 0);
        foreach (var gone in _pictures.Keys.Where(i => i >= sheets.Count).ToList()) Forget(gone);
        Relayout();
    }

    /// <summary>The column's grid: each lane's paper width in points, and how many lanes.</summary>
    public void SetColumnGrid(int paper, int lanes)
    {
        paper = Math.Max(1, paper);
        lanes = Math.Max(1, lanes);
        if (paper == _columnPaper && lanes == _lanes) return;
        _columnPaper = paper;
        _lanes = lanes;
        if (Column) Relayout();
    }

    /// <summary>A sheet's rendered picture. The strip keeps a copy; the caller keeps its own.</summary>
    public void SetThumbnail(int index, Image picture)
    {
        if (index < 0) return;
        var copy = new Bitmap(picture);
        Forget(index);
        _pictures[index] = copy;
        InvalidateSheet(index);
    }

    /// <summary>Drops every picture: the sheets go back to their labels.</summary>
    public void ClearThumbnails()
    {
        foreach (var picture in _pictures.Values) picture.Dispose();
        _pictures.Clear();
        _asked.Clear();
        Invalidate();
    }

    /// <summary>
    /// Carries the pictures over a change of the pages: each new position takes the picture of
    /// the page it came from (<paramref name="sources"/>, null for a page with none), except the
    /// positions in <paramref name="stale"/>, whose old picture no longer shows their page.
    /// </summary>
    public void RemapThumbnails(IReadOnlyList<int?> sources, ISet<int> stale)
    {
        var old = new Dictionary<int, Bitmap>(_pictures);
        var kept = new HashSet<Bitmap>();
        _pictures.Clear();
        _asked.Clear();
        for (var to = 0; to < sources.Count; to++)
        {
            if (sources[to] is not { } from || stale.Contains(to) || !old.TryGetValue(from, out var picture)) continue;
            // A page that came twice from one source gets a copy of its own.
            _pictures[to] = kept.Add(picture) ? picture : new Bitmap(picture);
        }
        foreach (var picture in old.Values.Where(p => !kept.Contains(p))) picture.Dispose();
        Invalidate();
    }

    /// <summary>The sheets selected; a thumbnail shows as selected unless the selection is just the current sheet.</summary>
    public void SetSelection(IEnumerable<int> sheets)
    {
        var next = sheets.ToHashSet();
        if (next.SetEquals(_selected)) return;
        _selected = next;
        Invalidate();
    }

    /// <summary>Brings a sheet into view, a little in from the strip's ends.</summary>
    public void Reveal(int index) => ScrollToShow(index, FilmstripLayout.SelectMargin);

    /// <summary>Brings the current sheet into view with <paramref name="margin"/> points to spare at the ends.</summary>
    public void ScrollToCurrent(int margin) => ScrollToShow(_current, margin);

    /// <summary>Gives the notices held back while <see cref="HoldVisibleNotice"/> was set: the
    /// sheets shown now, and those whose pictures the new size outgrew.</summary>
    public void NoticeVisible()
    {
        var visible = VisibleSheets;
        _noticed = visible;
        VisibleSheetsChanged?.Invoke(visible);
        AskSharper(visible);
    }

    private bool Column => _side is not null;

    // Pixels to a point.
    private float PerPoint => DeviceDpi / 96f;

    // The strip's length along its run, and its breadth across it, in points.
    private double Viewport => (Column ? ClientSize.Height : ClientSize.Width) / PerPoint;

    private double Breadth => (Column ? ClientSize.Width : ClientSize.Height) / PerPoint;

    private double Content => Column
        ? (_tiles.Count > 0 ? _tiles[^1].X + _tiles[^1].Width : 0) + FilmstripLayout.Edge
        : FilmstripLayout.ContentWidth(_tiles);

    // Where the first lane's paper starts across the column.
    private double PaperLeft => DockLayout.PaperLeft(Breadth, _columnPaper, DeviceDpi, _lanes, 0);

    private void Relayout()
    {
        _tiles = Column ? DockLayout.ColumnTiles(_sheets, _columnPaper, _lanes) : FilmstripLayout.Tiles(_sheets, _rowPaper);
        _offset = FilmstripLayout.ClampOffset(_offset, Viewport, Content);
        _hot = -1;
        Invalidate();
        ViewMoved();
    }

    private void ScrollTo(double offset)
    {
        offset = FilmstripLayout.ClampOffset(offset, Viewport, Content);
        if (offset == _offset) return;
        _offset = offset;
        Invalidate();
        ViewMoved();
    }

    private void ScrollToShow(int index, double margin)
    {
        if (FilmstripLayout.Find(_tiles, index) is not { } tile || Viewport <= 0) return;
        ScrollTo(FilmstripLayout.ScrollToShow(tile, _offset, Viewport, Content, margin));
    }

    // After the strip scrolled, resized or laid out again: says which sheets it shows when that
    // changed, and asks for sharper pictures of those that need them. Both wait while held.
    private void ViewMoved()
    {
        if (HoldVisibleNotice) return;
        var visible = VisibleSheets;
        if (!visible.SequenceEqual(_noticed))
        {
            _noticed = visible;
            VisibleSheetsChanged?.Invoke(visible);
        }
        AskSharper(visible);
    }

    private void AskSharper(IReadOnlyList<int> visible)
    {
        var needed = new List<int>();
        foreach (var index in visible)
        {
            if (!_pictures.TryGetValue(index, out var picture) || FilmstripLayout.Find(_tiles, index) is not { } tile) continue;
            var box = Rectangle.Round(ToView(Cell(tile).Paper)).Size;
            if (picture.Width >= box.Width * SharpShare || picture.Height >= box.Height * SharpShare) continue;
            if (_asked.TryGetValue(index, out var asked) && asked == box) continue;
            _asked[index] = box;
            needed.Add(index);
        }
        if (needed.Count > 0) ThumbnailsNeeded?.Invoke(needed);
    }

    private void Forget(int index)
    {
        if (_pictures.TryGetValue(index, out var picture)) picture.Dispose();
        _pictures.Remove(index);
        _asked.Remove(index);
    }

    private void InvalidateSheet(int index)
    {
        if (FilmstripLayout.Find(_tiles, index) is { } tile) Invalidate(Rectangle.Inflate(Rectangle.Round(ToView(Cell(tile).Whole)), 2, 2));
    }

    // ---- Geometry: points along and across the strip, turned into the control's pixels ----

    // A tile's parts in the strip's content, in points (x and y as laid, before the scroll):
    // the cell its tint fills, its paper and its label block.
    private (RectangleF Whole, RectangleF Paper, RectangleF Label) Cell(StripTile tile)
    {
        if (!Column)
        {
            var paper = new RectangleF((float)(tile.X + (tile.Width - tile.ThumbWidth) / 2), FilmstripLayout.Pad,
                (float)tile.ThumbWidth, _rowPaper);
            var label = new RectangleF((float)tile.X + 2, paper.Bottom + FilmstripLayout.LabelGap,
                (float)tile.Width - 4, FilmstripLayout.LabelHeight);
            return (RectangleF.FromLTRB((float)tile.X, 2, (float)(tile.X + tile.Width), label.Bottom + 2), paper, label);
        }
        var block = DockLayout.LabelBlock(_hasTitles);
        var rowPaper = tile.Width - 2 * ColumnTop - block;
        var left = (float)DockLayout.PaperLeft(Breadth, _columnPaper, DeviceDpi, _lanes, tile.Lane);
        var top = (float)tile.X + ColumnTop;
        var sheet = new RectangleF(left, top + (float)((rowPaper - tile.ThumbWidth) / 2), _columnPaper, (float)tile.ThumbWidth);
        var labels = new RectangleF(left - LaneInset, top + (float)rowPaper + FilmstripLayout.LabelGap, _columnPaper + 2 * LaneInset, block - FilmstripLayout.LabelGap);
        return (new RectangleF(left - LaneInset, (float)tile.X + 2, _columnPaper + 2 * LaneInset, (float)tile.Width - 4), sheet, labels);
    }

    // From the content's points to the control's pixels.
    private RectangleF ToView(RectangleF r)
    {
        var s = PerPoint;
        return Column
            ? new RectangleF(r.X * s, (float)((r.Y - _offset) * s), r.Width * s, r.Height * s)
            : new RectangleF((float)((r.X - _offset) * s), r.Y * s, r.Width * s, r.Height * s);
    }

    // A point of the control as points along the content and across the strip.
    private (double Along, double Across) FromView(Point p) => Column
        ? (p.Y / PerPoint + _offset, p.X / PerPoint)
        : (p.X / PerPoint + _offset, p.Y / PerPoint);

    private bool OnGrip(Point p)
    {
        double edge = GripBand * PerPoint;
        return _side switch
        {
            PanelSide.Left => p.X >= ClientSize.Width - edge,
            PanelSide.Right => p.X < edge,
            _ => p.Y < edge,
        };
    }

    private RectangleF GripView()
    {
        float edge = GripBand * PerPoint;
        return _side switch
        {
            PanelSide.Left => new RectangleF(ClientSize.Width - edge, 0, edge, ClientSize.Height),
            PanelSide.Right => new RectangleF(0, 0, edge, ClientSize.Height),
            _ => new RectangleF(0, 0, ClientSize.Width, edge),
        };
    }

    // The scroll thumb's track and the thumb on it, in pixels; empty when everything fits.
    private (RectangleF Track, RectangleF Thumb) ThumbView()
    {
        double viewport = Viewport, content = Content;
        if (content <= viewport || viewport <= 0) return (RectangleF.Empty, RectangleF.Empty);
        var s = PerPoint;
        double track = viewport - 2 * ThumbInset;
        double length = Math.Max(ThumbMinLength, track * viewport / content);
        double at = ThumbInset + (track - length) * _offset / (content - viewport);
        float breadth = (ThumbThickness + 2 * ThumbInset) * s;
        // The track runs along the edge away from the drawing.
        float across = _side switch
        {
            PanelSide.Left => 0,
            PanelSide.Right => ClientSize.Width - breadth,
            _ => ClientSize.Height - breadth,
        };
        float inset = ThumbInset * s, thick = ThumbThickness * s;
        return Column
            ? (new RectangleF(across, 0, breadth, ClientSize.Height), new RectangleF(across + inset, (float)(at * s), thick, (float)(length * s)))
            : (new RectangleF(0, across, ClientSize.Width, breadth), new RectangleF((float)(at * s), across + inset, (float)(length * s), thick));
    }

    private int? TileAt(Point p)
    {
        var (along, across) = FromView(p);
        return Column
            ? DockLayout.ColumnHitTest(_tiles, along, across, PaperLeft, _columnPaper)
            : FilmstripLayout.HitTest(_tiles, along);
    }

    private StripSheet? SheetOf(int index) =>
        index >= 0 && index < _sheets.Count && _sheets[index].Index == index ? _sheets[index] : _sheets.FirstOrDefault(s => s.Index == index);

    // ---- Painting ----

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Chrome.Canvas);
        var grip = GripView();
        using (var edge = new Pen(Chrome.BorderSubtle))
        {
            switch (_side)
            {
                case PanelSide.Left: g.DrawLine(edge, ClientSize.Width - 1, 0, ClientSize.Width - 1, ClientSize.Height); break;
                case PanelSide.Right: g.DrawLine(edge, 0, 0, 0, ClientSize.Height); break;
                default: g.DrawLine(edge, 0, 0, ClientSize.Width, 0); break;
            }
        }

        for (var i = 0; i < _tiles.Count && i < _sheets.Count; i++)
        {
            var parts = Cell(_tiles[i]);
            var whole = ToView(parts.Whole);
            if (!whole.IntersectsWith(e.ClipRectangle)) continue;
            PaintTile(g, _tiles[i], _sheets[i], parts);
        }

        if (_press == Press.Dragging && _dropSlot >= 0) PaintDropMarker(g);

        var (_, thumb) = ThumbView();
        if (!thumb.IsEmpty)
            Chrome.FillRounded(g, Chrome.Alpha(Chrome.TextFaint, _press == Press.Thumb ? 0.8 : 0.45), thumb, Math.Min(thumb.Width, thumb.Height) / 2);

        if (_press == Press.Grip || _gripHot)
            Chrome.DrawNotch(g, Rectangle.Round(grip), vertical: Column, _press == Press.Grip ? Chrome.Accent : Chrome.TextFaint, DeviceDpi);
    }

    private void PaintTile(Graphics g, StripTile tile, StripSheet sheet, (RectangleF Whole, RectangleF Paper, RectangleF Label) parts)
    {
        var s = PerPoint;
        var cell = ToView(parts.Whole);
        var paper = Rectangle.Round(ToView(parts.Paper));
        var current = tile.Index == _current;
        var marked = SheetSelection.Marked(tile.Index, _selected, _current);
        var radius = Chrome.Radius(DeviceDpi, 6);
        if (marked) Chrome.FillRounded(g, Chrome.AccentTint, cell, radius);
        else if (tile.Index == _hot && _press != Press.Dragging) Chrome.FillRounded(g, Chrome.Alpha(Chrome.Border, 0.45), cell, radius);

        // The paper is white in either appearance, as the drawing is.
        g.FillRectangle(Brushes.White, paper);
        if (_pictures.TryGetValue(tile.Index, out var picture))
        {
            var (x, y, width, height) = FilmstripLayout.FitPixels(paper.Width, paper.Height, picture.Width, picture.Height);
            ThumbnailPainter.Draw(g, picture, new Rectangle(paper.X + x, paper.Y + y, width, height));
        }
        else PaintLabelIcon(g, LabelOf(sheet), paper);
        using (var edge = new Pen(current ? Chrome.Accent : Chrome.Border, current ? 2 * s : 1))
        {
            if (current) g.DrawRectangle(edge, paper.X - s / 2, paper.Y - s / 2, paper.Width + s, paper.Height + s);
            else g.DrawRectangle(edge, paper.X, paper.Y, paper.Width - 1, paper.Height - 1);
        }

        var badge = FilmstripLayout.Badge(sheet.Count);
        if (badge.Length > 0)
        {
            var text = TextRenderer.MeasureText(g, badge, BadgeFont, Size.Empty, TextFormatFlags.NoPadding).Width / s;
            var width = (float)FilmstripLayout.BadgeWidth(text);
            var pill = ToView(new RectangleF(parts.Paper.Right - FilmstripLayout.BadgeInset - width,
                parts.Paper.Top + FilmstripLayout.BadgeInset, width, FilmstripLayout.BadgeHeight));
            Chrome.FillRounded(g, Chrome.Accent, pill, pill.Height / 2);
            TextRenderer.DrawText(g, badge, BadgeFont, Rectangle.Round(pill), Chrome.AccentForeground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        var label = Rectangle.Round(ToView(parts.Label));
        var colour = current ? Chrome.Accent : marked ? Chrome.Text : Chrome.TextMuted;
        if (Column && _hasTitles)
        {
            var line = label.Height / 2;
            TextRenderer.DrawText(g, LabelOf(sheet), LabelFont, new Rectangle(label.X, label.Y, label.Width, line + 1), colour, LineFlags);
            TextRenderer.DrawText(g, sheet.Title, TitleFont, new Rectangle(label.X, label.Y + line, label.Width, label.Height - line), Chrome.TextFaint, LineFlags);
        }
        else TextRenderer.DrawText(g, LabelOf(sheet), LabelFont, label, colour, LineFlags);

        if (_press == Press.Dragging && _moving?.Contains(tile.Index) == true)
        {
            using var veil = new SolidBrush(Chrome.Alpha(Chrome.Canvas, 0.6));
            g.FillRectangle(veil, cell);
        }
        if (current && Focused) Chrome.DrawFocusRing(g, RectangleF.Inflate(cell, -s, -s), DeviceDpi);
    }

    // A sheet with no picture yet: its label, large and quiet, on the blank paper, as big as
    // a fifth of the paper's height and no wider than the paper.
    private void PaintLabelIcon(Graphics g, string label, Rectangle paper)
    {
        const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
            | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        var room = Rectangle.Inflate(paper, -(int)(4 * PerPoint), -(int)(3 * PerPoint));
        if (room.Width <= 0 || room.Height <= 0) return;
        var font = IconFont((int)Math.Min(40, paper.Height * 0.22));
        var wide = TextRenderer.MeasureText(g, label, font, Size.Empty, flags).Width;
        if (wide > room.Width) font = IconFont(font.Height * room.Width / wide);
        TextRenderer.DrawText(g, label, font, room, Color.FromArgb(168, 168, 168), flags);
    }

    private Font IconFont(int pixels)
    {
        pixels = Math.Max(7, pixels);
        if (!_iconFonts.TryGetValue(pixels, out var font)) _iconFonts[pixels] = font = new Font("Segoe UI", pixels, FontStyle.Bold, GraphicsUnit.Pixel);
        return font;
    }

    private void PaintDropMarker(Graphics g)
    {
        var s = PerPoint;
        using var pen = new Pen(Chrome.Accent, 2 * s);
        if (Column && _lanes > 1)
        {
            var (across, start, end) = DockLayout.GridDropMarker(_tiles, _dropSlot, PaperLeft, _columnPaper);
            var line = ToView(new RectangleF((float)across, (float)start, 0, (float)(end - start)));
            g.DrawLine(pen, line.X, line.Y, line.X, line.Bottom);
            return;
        }
        var along = SheetSelection.DropMarkerAlong(_tiles, _dropSlot);
        if (Column)
        {
            var line = ToView(new RectangleF((float)PaperLeft - LaneInset, (float)along, _columnPaper + 2 * LaneInset, 0));
            g.DrawLine(pen, line.X, line.Y, line.Right, line.Y);
        }
        else
        {
            var line = ToView(new RectangleF((float)along, 2, 0, _rowPaper + FilmstripLayout.Pad + FilmstripLayout.LabelGap + FilmstripLayout.LabelHeight));
            g.DrawLine(pen, line.X, line.Y, line.X, line.Bottom);
        }
    }

    private static string LabelOf(StripSheet sheet) =>
        sheet.Label.Length > 0 ? sheet.Label : (sheet.Index + 1).ToString(System.Globalization.CultureInfo.CurrentCulture);

    // ---- The mouse ----

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (CanFocus && !Focused) Focus();
        if (e.Button != MouseButtons.Left) return;
        Hint("");
        _pressAt = e.Location;
        _dragRefused = false;
        if (OnGrip(e.Location))
        {
            if (e.Clicks >= 2)
            {
                _press = Press.None;
                GripReset?.Invoke();
                return;
            }
            _press = Press.Grip;
            _gripFrom = PointToScreen(e.Location);
            _gripSize = (Column ? Width : Height) / PerPoint;
            Capture = true;
            Invalidate();
            return;
        }
        var (track, thumb) = ThumbView();
        if (track.Contains(e.Location))
        {
            var along = Column ? e.Y : e.X;
            if (thumb.Contains(e.Location) || (Column ? thumb.Top <= along && along < thumb.Bottom : thumb.Left <= along && along < thumb.Right))
            {
                _press = Press.Thumb;
                _thumbGrab = along - (Column ? thumb.Top : thumb.Left);
                Capture = true;
                Invalidate();
            }
            else ScrollTo(_offset + Math.Sign(along - (Column ? thumb.Top : thumb.Left)) * Viewport * 0.9);
            return;
        }
        if (TileAt(e.Location) is { } index)
        {
            _press = Press.Tile;
            _pressed = index;
            Capture = true;
            return;
        }
        _press = Press.Background;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        switch (_press)
        {
            case Press.Grip:
                GripMoved?.Invoke(GripSize(e.Location), false);
                return;
            case Press.Thumb:
            {
                var (track, thumb) = ThumbView();
                if (thumb.IsEmpty) return;
                double length = Column ? thumb.Height : thumb.Width;
                double room = (Column ? ClientSize.Height : ClientSize.Width) - 2 * ThumbInset * PerPoint - length;
                double at = (Column ? e.Y : e.X) - _thumbGrab - ThumbInset * PerPoint;
                if (room > 0) ScrollTo(at / room * (Content - Viewport));
                return;
            }
            case Press.Tile when !_dragRefused:
            {
                var moved = Math.Max(Math.Abs(e.X - _pressAt.X), Math.Abs(e.Y - _pressAt.Y)) / PerPoint;
                if (moved < SheetSelection.DragThreshold) return;
                if (DragSheets?.Invoke(_pressed) is not { Count: > 0 } sheets)
                {
                    _dragRefused = true;
                    return;
                }
                _press = Press.Dragging;
                _moving = sheets;
                _autoscroll.Start();
                Drop(e.Location);
                return;
            }
            case Press.Dragging:
                Drop(e.Location);
                return;
            case Press.None:
                Hover(e.Location);
                return;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var press = _press;
        _press = Press.None;
        Capture = false;
        if (e.Button == MouseButtons.Right)
        {
            if (TileAt(e.Location) is { } index) TileMenuRequested?.Invoke(index, e.Location);
            else BackgroundMenuRequested?.Invoke(e.Location);
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        switch (press)
        {
            case Press.Grip:
                GripMoved?.Invoke(GripSize(e.Location), true);
                break;
            case Press.Tile when TileAt(e.Location) == _pressed:
                bool toggle = (ModifierKeys & Keys.Control) != 0, extend = (ModifierKeys & Keys.Shift) != 0;
                TileClicked?.Invoke(_pressed, toggle, extend);
                if (!toggle && !extend) SheetChosen?.Invoke(_pressed);
                break;
            case Press.Dragging:
                var moving = _moving;
                var slot = _dropSlot;
                EndDrag();
                if (moving is { Count: > 0 } && slot >= 0) TilesDropped?.Invoke(moving, slot);
                break;
        }
        Invalidate();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        if (Capture) return;
        if (_press == Press.Dragging) EndDrag();
        if (_press != Press.None && _press != Press.Background) _press = Press.None;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hot >= 0) InvalidateSheet(_hot);
        _hot = -1;
        _gripHot = false;
        Hint("");
        Invalidate(Rectangle.Round(GripView()));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        ScrollTo(_offset - e.Delta / 120.0 * WheelStep);
        if (_press == Press.None) Hover(e.Location);
    }

    // The size a drag of the grip to this point asks for, measured on the screen: the strip
    // itself moves as it grows.
    private double GripSize(Point p)
    {
        var at = PointToScreen(p);
        return _side switch
        {
            PanelSide.Left => _gripSize + (at.X - _gripFrom.X) / PerPoint,
            PanelSide.Right => _gripSize - (at.X - _gripFrom.X) / PerPoint,
            _ => _gripSize - (at.Y - _gripFrom.Y) / PerPoint,
        };
    }

    private void Hover(Point p)
    {
        var grip = OnGrip(p);
        if (grip != _gripHot)
        {
            _gripHot = grip;
            Invalidate(Rectangle.Round(GripView()));
        }
        Cursor = grip ? (Column ? Cursors.SizeWE : Cursors.SizeNS) : Cursors.Default;
        var hot = grip ? -1 : TileAt(p) ?? -1;
        if (hot != _hot)
        {
            if (_hot >= 0) InvalidateSheet(_hot);
            _hot = hot;
            if (_hot >= 0) InvalidateSheet(_hot);
            Hint(SheetOf(_hot) is { } sheet ? FilmstripLayout.Tooltip(sheet) : "");
        }
    }

    private void Hint(string text)
    {
        if (text == _tipText) return;
        _tipText = text;
        _tip.SetToolTip(this, text);
    }

    // Where the dragged sheets would land under the pointer.
    private void Drop(Point p)
    {
        var (along, across) = FromView(p);
        var slot = Column && _lanes > 1
            ? DockLayout.GridDropSlot(_tiles, along, across, PaperLeft, _columnPaper, _lanes)
            : SheetSelection.DropSlot(_tiles, along);
        if (slot == _dropSlot) return;
        _dropSlot = slot;
        Invalidate();
    }

    // While sheets are dragged near either end, the strip scrolls towards it.
    private void Autoscroll()
    {
        if (_press != Press.Dragging)
        {
            _autoscroll.Stop();
            return;
        }
        var p = PointToClient(Cursor.Position);
        var inView = (Column ? p.Y : p.X) / PerPoint;
        var way = SheetSelection.Autoscroll(inView, Viewport);
        if (way == 0) return;
        ScrollTo(_offset + way * SheetSelection.AutoscrollStep);
        Drop(p);
    }

    private void EndDrag()
    {
        _autoscroll.Stop();
        _press = Press.None;
        _moving = null;
        _dropSlot = -1;
        Capture = false;
        Invalidate();
    }

    // ---- The keyboard ----

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.Home or Keys.End or Keys.Escape
        || base.IsInputKey(keyData);

    // Ctrl+Plus and Ctrl+Minus size the thumbnails while the strip has the keyboard, before the
    // window's zoom keys take them; where the command keys don't come here first (Mono), the
    // key itself does.
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        var step = SizeStepFor(keyData);
        if (step == 0) return base.ProcessCmdKey(ref msg, keyData);
        SizeStep?.Invoke(step);
        return true;
    }

    private static int SizeStepFor(Keys keyData) => (keyData & ~Keys.Shift) switch
    {
        Keys.Control | Keys.Oemplus or Keys.Control | Keys.Add => 1,
        Keys.Control | Keys.OemMinus or Keys.Control | Keys.Subtract => -1,
        _ => 0,
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled) return;
        if (_press == Press.Dragging && e.KeyCode == Keys.Escape)
        {
            EndDrag();
            e.Handled = true;
            return;
        }
        if (SizeStepFor(e.KeyData) is not 0 and var step)
        {
            SizeStep?.Invoke(step);
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.Apps || (e.KeyCode == Keys.F10 && e.Shift && !e.Control && !e.Alt))
        {
            if (FilmstripLayout.Find(_tiles, _current) is { } tile)
            {
                ScrollToShow(_current, FilmstripLayout.SelectMargin);
                var cell = Rectangle.Round(ToView(Cell(tile).Paper));
                TileMenuRequested?.Invoke(_current, new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2));
            }
            else BackgroundMenuRequested?.Invoke(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        var name = e.KeyCode.ToString();
        var selection = SheetSelection.Key(name, e.Control, e.Shift, e.Alt, vertical: Column, column: Column && _lanes > 1);
        if (selection != SheetSelectionKey.None)
        {
            SelectionKeyPressed?.Invoke(selection);
            e.Handled = e.SuppressKeyPress = true;
            return;
        }
        if (e.Modifiers == Keys.None && DockLayout.Key(name) is { } key)
        {
            if (FilmstripLayout.Step(_tiles, _current, key) is { } next) SheetChosen?.Invoke(next);
            e.Handled = true;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _offset = FilmstripLayout.ClampOffset(_offset, Viewport, Content);
        ViewMoved();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _autoscroll.Dispose();
            _tip.Dispose();
            foreach (var picture in _pictures.Values) picture.Dispose();
            _pictures.Clear();
            foreach (var font in _iconFonts.Values) font.Dispose();
            _iconFonts.Clear();
        }
        base.Dispose(disposing);
    }

    // ---- What a screen reader is told ----

    protected override AccessibleObject CreateAccessibilityInstance() => new StripAccessible(this);

    private sealed class StripAccessible(Filmstrip strip) : ControlAccessibleObject(strip)
    {
        public override AccessibleRole Role => AccessibleRole.List;

        public override int GetChildCount() => strip._tiles.Count + 1;

        public override AccessibleObject? GetChild(int index) =>
            index >= 0 && index < strip._tiles.Count ? new SheetAccessible(strip, this, index)
            : index == strip._tiles.Count ? new GripAccessible(strip, this)
            : null;
    }

    private sealed class SheetAccessible(Filmstrip strip, AccessibleObject parent, int at) : AccessibleObject
    {
        private StripTile Tile => strip._tiles[at];

        public override AccessibleObject Parent => parent;

        public override AccessibleRole Role => AccessibleRole.ListItem;

        public override string Name
        {
            get => at < strip._sheets.Count ? FilmstripLayout.Tooltip(strip._sheets[at]) : "";
            set { }
        }

        public override AccessibleStates State =>
            AccessibleStates.Selectable | AccessibleStates.Focusable
            | (strip._selected.Contains(Tile.Index) ? AccessibleStates.Selected : AccessibleStates.None)
            | (Tile.Index == strip._current && strip.Focused ? AccessibleStates.Focused : AccessibleStates.None);

        public override Rectangle Bounds => strip.IsHandleCreated
            ? strip.RectangleToScreen(Rectangle.Round(strip.ToView(strip.Cell(Tile).Whole))) : Rectangle.Empty;

        public override string DefaultAction => "Go to";

        public override void DoDefaultAction() => strip.SheetChosen?.Invoke(Tile.Index);
    }

    private sealed class GripAccessible(Filmstrip strip, AccessibleObject parent) : AccessibleObject
    {
        public override AccessibleObject Parent => parent;

        public override AccessibleRole Role => AccessibleRole.Grip;

        public override string Name
        {
            get => strip.Column ? DockLayout.WidthGripName : DockLayout.HeightGripName;
            set { }
        }

        public override Rectangle Bounds => strip.IsHandleCreated
            ? strip.RectangleToScreen(Rectangle.Round(strip.GripView())) : Rectangle.Empty;
    }
}
