/*
 * Shows recent items as a scrolled grid of cards, with a thumbnail, name, folder and meta line on
 * each. Positions come from WelcomeLayout in 96-dpi units and are scaled to pixels by S, with
 * _offset being the scroll position in those same units. SetItems swaps in a new list and carries
 * verdicts and thumbnails over by path. CheckItems then reads files and decodes thumbnails on the
 * thread pool, and applies the results only if the list was not replaced meanwhile. Mouse and
 * keyboard input move the hover, pressed and focus indexes, and hover changes start per-card
 * faders that a 15 ms timer repaints until they settle. Clicks, Enter or Space, and the context
 * menu raise OpenItem or RemoveItem, and accessibility exposes each card as a child button.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>
/// The recent-items pane's card grid — thumbnail, name, folder, meta — with
/// a hover lift per card, hand-scrolled with its own thumb. Paints directly
/// with <see cref="WelcomeFonts"/>.
/// </summary>
internal sealed class RecentGrid : Control
{
    private IReadOnlyList<RecentItem> _items = Array.Empty<RecentItem>();
    /// <summary>
    /// Runs parallel to _items, index for index; false marks a card whose file is missing, which is
    /// drawn at half alpha and never lifts.
    /// </summary>
    private bool[] _exists = Array.Empty<bool>();
    /// <summary>
    /// Scroll position in layout units, not pixels, kept between 0 and Content minus Viewport.
    /// </summary>
    private double _offset;
    /// <summary>
    /// Card indexes for hover, mouse press and keyboard focus; -1 means none.
    /// </summary>
    private int _hover = -1;
    private int _pressed = -1;
    private int _focus = -1;
    private bool _dragging;
    private int _dragStartY;
    private double _dragStartOffset;
    /// <summary>
    /// True while a background check is in flight, so SetItems does not start a second one.
    /// </summary>
    private bool _checking;

    /// <summary>The key's state as of the message being handled.</summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    /// <summary>
    /// Keyed by card index, so entries must be remapped whenever the list changes; the grid owns
    /// and disposes every bitmap here.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _thumbs = new();
    private readonly Dictionary<int, Fader> _lifts = new();
    /// <summary>
    /// Repaints while hover fades run and stops itself when none is running.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly ToolTip _tips = new ThemedToolTip { ShowAlways = true };

    public event Action<RecentItem>? OpenItem;
    public event Action<RecentItem>? RemoveItem;

    public RecentGrid()
    {
        // Selectable with TabStop lets the grid take keyboard focus as one tab stop.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable,
            true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Recent";
        // Invalidate comes before the stop check, so the frame where the last fade settles is
        // still painted.
        _timer.Tick += (_, _) =>
        {
            Invalidate();
            double now = _clock.Elapsed.TotalMilliseconds;
            if (!_lifts.Values.Any(f => f.Running(now))) _timer.Stop();
        };
    }

    /// <summary>The shared fonts; until they are set the grid paints only its background.</summary>
    public WelcomeFonts? Fonts { get; set; }

    public int Count => _items.Count;

    /// <summary>
    /// Pixels per layout unit; at 144 dpi S is 1.5, so a 600 px tall client gives a Viewport of 400
    /// units.
    /// </summary>
    private float S => DeviceDpi / 96f;
    private double Viewport => ClientSize.Height / S;
    private double Content => WelcomeLayout.ContentHeight(_items.Count);

    public void SetItems(IReadOnlyList<RecentItem> items)
    {
        // Match new rows to old by path and carry the verdict and thumbnail
        // across, so a refresh does not re-read the disk (a slow share hangs
        // the window) nor flash every card to "missing" before it is verified.
        var previous = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first index when a path repeats, and paths are matched ignoring case.
        for (int i = 0; i < _items.Count; i++) previous.TryAdd(_items[i].Path, i);
        bool[] exists = new bool[items.Count];
        var thumbs = new Dictionary<int, Bitmap>();
        for (int i = 0; i < items.Count; i++)
        {
            // A path not seen before counts as present until the background check says otherwise.
            exists[i] = true;
            if (!previous.TryGetValue(items[i].Path, out int was)) continue;
            if (was < _exists.Length) exists[i] = _exists[was];
            // Removing the bitmap from the old map keeps it out of the dispose loop below.
            if (_thumbs.Remove(was, out var bitmap)) thumbs[i] = bitmap;
        }
        // What is left belonged to rows that are gone.
        foreach (var bitmap in _thumbs.Values) bitmap.Dispose();
        _thumbs.Clear();
        foreach (var (i, bitmap) in thumbs) _thumbs[i] = bitmap;
        _items = items;
        _exists = exists;
        if (_hover >= items.Count) _hover = -1;
        // Focus falls back to the last card, or -1 when the list is empty.
        if (_focus >= items.Count) _focus = items.Count - 1;
        // The content may have shrunk, so the offset is clamped back into range.
        _offset = Math.Clamp(_offset, 0, Math.Max(0, Content - Viewport));
        Invalidate();
        // When a check is already running it sees that the list reference changed and starts over
        // by itself.
        if (!_checking) CheckItems();
    }

    /// <summary>Checks each row's file and loads its thumbnail off the UI thread,
    /// and checks again if the rows changed in the meantime.</summary>
    private async void CheckItems()
    {
        // The list is captured by reference; the later ReferenceEquals test uses it to tell
        // whether SetItems ran while the task was awaited.
        var items = _items;
        // Thumbnail paths are worked out on the UI thread before the work moves to the pool.
        var thumbFiles = items.Select(i => RecentsStore.Shared.ThumbnailPath(i.Path)).ToArray();
        _checking = true;
        bool[] exists;
        Dictionary<int, Bitmap> thumbs;
        try
        {
            (exists, thumbs) = await Task.Run(() => LookAt(items, thumbFiles));
        }
        finally
        {
            // Reset in finally so a failed check does not block later ones.
            _checking = false;
        }
        // The indexes in these results fit only the list they were computed for, so stale results
        // are disposed and the current list is checked again.
        if (IsDisposed || !ReferenceEquals(_items, items))
        {
            foreach (var bitmap in thumbs.Values) bitmap.Dispose();
            if (!IsDisposed) CheckItems();
            return;
        }
        // Fresh thumbnails replace every current one, including those SetItems carried over.
        foreach (var bitmap in _thumbs.Values) bitmap.Dispose();
        _thumbs.Clear();
        foreach (var (i, bitmap) in thumbs) _thumbs[i] = bitmap;
        _exists = exists;
        Invalidate();
    }

    /// <summary>A thread-pool call: reads the files, never the controls.</summary>
    private static (bool[] Exists, Dictionary<int, Bitmap> Thumbnails) LookAt(
        IReadOnlyList<RecentItem> items, string[] thumbFiles)
    {
        // Each item's Exists is read here on the pool thread, and only present items get a
        // thumbnail.
        bool[] exists = items.Select(i => i.Exists).ToArray();
        var thumbs = new Dictionary<int, Bitmap>();
        for (int i = 0; i < items.Count; i++)
        {
            if (!exists[i]) continue;
            string path = thumbFiles[i];
            try
            {
                if (!File.Exists(path)) continue;
                // The bytes are read into memory first, so the file is not held open by the image
                // decoder.
                using var held = new MemoryStream(File.ReadAllBytes(path));
                using var raw = Image.FromStream(held);
                // Copying into a new Bitmap detaches it from the stream and raw image, which are
                // disposed on return.
                thumbs[i] = new Bitmap(raw);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or ArgumentException or ExternalException) { }
        }
        return (exists, thumbs);
    }

    // ---- Focus and keyboard -------------------------------------------

    protected override void OnGotFocus(EventArgs e)
    {
        // A thumbnail that cannot be read or decoded is skipped, and the card shows its glyph
        // instead.
        base.OnGotFocus(e);
        // On first focus the first card is chosen.
        if (_focus < 0 && _items.Count > 0) _focus = 0;
        // Shift+Tab arrived on the first card: take the last, going backwards.
        if ((Control.ModifierKeys & Keys.Shift) != 0 && _items.Count > 0 && _focus == 0 && WasTabbedBack()) _focus = _items.Count - 1;
        // ShowCard scrolls the focused card into view and repaints the focus ring.
        ShowCard(_focus);
        NotifyFocus();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // Repaints so the focus ring disappears.
        Invalidate();
    }

    /// <summary>
    /// Virtual key 0x09 is Tab, and the high bit means it is down, so Shift held alone (as with
    /// Shift+click) does not count as tabbing back.
    /// </summary>
    private static bool WasTabbedBack() => (GetKeyState(0x09) & 0x8000) != 0;

    /// <summary>Arrows, Enter and Space are the grid's, and Tab too while
    /// there is a card left in its direction, so focus travels through the
    /// cards before it leaves the grid.</summary>
    protected override bool IsInputKey(Keys keyData)
    {
        // With 5 cards and focus on index 4, plain Tab is not an input key, so the form moves
        // focus on past the grid.
        return keyData switch
        {
            Keys.Tab => _focus < _items.Count - 1,
            Keys.Tab | Keys.Shift => _focus > 0,
            Keys.Right or Keys.Left or Keys.Down or Keys.Up or Keys.Home or Keys.End or Keys.Enter or Keys.Space => true,
            _ => base.IsInputKey(keyData),
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // With no cards there is nothing to move or open.
        if (_items.Count == 0) return;
        // No focus yet counts as the first card.
        int i = Math.Max(0, _focus);
        // Up and Down move by three indexes; from index 4 Down gives 7, and with 6 cards that is
        // out of range and nothing moves.
        int cols = 3;
        int? next = e.KeyData switch
        {
            Keys.Right or Keys.Tab => i + 1,
            Keys.Left or Keys.Tab | Keys.Shift => i - 1,
            Keys.Down => i + cols,
            Keys.Up => i - cols,
            Keys.Home => 0,
            Keys.End => _items.Count - 1,
            _ => null,
        };
        if (next is { } j)
        {
            // The key counts as handled even when the move is out of range, so an arrow at the
            // edge does nothing else.
            e.Handled = true;
            if (j < 0 || j >= _items.Count) return;
            _focus = j;
            ShowCard(j);
            NotifyFocus();
        }
        else if (e.KeyData is Keys.Enter or Keys.Space)
        {
            if (_focus >= 0 && _focus < _items.Count)
            {
                // SuppressKeyPress keeps the Enter or Space from going on as a character.
                e.Handled = e.SuppressKeyPress = true;
                OpenItem?.Invoke(_items[_focus]);
            }
        }
        else if (e.KeyData is Keys.Apps or (Keys.F10 | Keys.Shift))
        {
            if (_focus >= 0)
            {
                e.Handled = true;
                // The keyboard menu opens at the centre of the focused card, in client pixels
                // after scrolling.
                var r = Px(WelcomeLayout.CardFrame(_focus).Offset(0, -_offset));
                ShowMenu(_focus, new Point((int)r.X + (int)(r.Width / 2), (int)r.Y + (int)(r.Height / 2)));
            }
        }
    }

    private void ShowCard(int i)
    {
        if (i >= 0 && i < _items.Count)
        {
            var r = WelcomeLayout.CardFrame(i);
            // The card is brought into view with a 4-unit margin; with card Y 300 to 480, offset 0
            // and viewport 400, it scrolls to 84.
            if (r.Y < _offset) ScrollTo(r.Y - 4);
            else if (r.Bottom > _offset + Viewport) ScrollTo(r.Bottom - Viewport + 4);
        }
        Invalidate();
    }

    private void NotifyFocus()
    {
        // The child id is the card index, so screen readers announce the card that got focus.
        if (IsHandleCreated && Focused && _focus >= 0) AccessibilityNotifyClients(AccessibleEvents.Focus, _focus);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new GridAccessible(this);

    /// <summary>The whole grid is one tab stop; each card is a button a
    /// screen reader walks, with focus following the one the user is on.</summary>
    private sealed class GridAccessible : ControlAccessibleObject
    {
        private readonly RecentGrid _grid;
        public GridAccessible(RecentGrid grid) : base(grid) => _grid = grid;
        public override AccessibleRole Role => AccessibleRole.List;
        public override int GetChildCount() => _grid._items.Count;
        public override AccessibleObject? GetChild(int index)
            => index >= 0 && index < _grid._items.Count ? new CardAccessible(_grid, this, index) : null;
        public override AccessibleObject? GetFocused()
            => _grid.Focused && _grid._focus >= 0 ? GetChild(_grid._focus) : null;
    }

    private sealed class CardAccessible : AccessibleObject
    {
        private readonly RecentGrid _grid;
        private readonly AccessibleObject _parent;
        private readonly int _index;
        public CardAccessible(RecentGrid grid, AccessibleObject parent, int index)
        {
            _grid = grid; _parent = parent; _index = index;
        }
        public override AccessibleObject? Parent => _parent;
        public override AccessibleRole Role => AccessibleRole.PushButton;
        /// <summary>
        /// The name depends on the existence verdict, so a missing file is announced as such; the
        /// setter ignores writes.
        /// </summary>
        public override string Name { get => RecentCard.AccessibleName(_grid._items[_index], _grid._exists[_index]); set { } }
        public override string? Description => _grid._items[_index].Path;
        public override string DefaultAction => RecentCard.OpenTitle(_grid._items[_index]);
        public override Rectangle Bounds
        {
            get
            {
                if (!_grid.IsHandleCreated) return Rectangle.Empty;
                // Bounds are the scrolled card frame in pixels, converted to screen coordinates.
                var r = _grid.Px(WelcomeLayout.CardFrame(_index).Offset(0, -_grid._offset));
                return _grid.RectangleToScreen(Rectangle.Round(r));
            }
        }
        public override AccessibleStates State
            => AccessibleStates.Focusable
               | (_grid.Focused && _grid._focus == _index ? AccessibleStates.Focused : 0)
               | (_grid._exists[_index] ? 0 : AccessibleStates.Unavailable);
        public override void DoDefaultAction() => _grid.OpenItem?.Invoke(_grid._items[_index]);
    }

    // ---- Per-card hover lift ------------------------------------------

    private double Lift(int i)
        => _lifts.TryGetValue(i, out var f) ? f.Value(_clock.Elapsed.TotalMilliseconds) : 0;

    /// <summary>
    /// Fades the previous card down and the new one up, and updates cursor and tooltip.
    /// </summary>
    private void SetHover(int i)
    {
        if (i == _hover) return;
        // Pairs (old card, 0) and (new card, 1); an index of -1 is skipped.
        foreach (var (card, to) in new[] { (_hover, 0d), (i, 1d) })
        {
            if (card < 0) continue;
            // Faders are created the first time a card is hovered and kept after that.
            if (!_lifts.TryGetValue(card, out var f)) _lifts[card] = f = new Fader(90);
            double now = _clock.Elapsed.TotalMilliseconds;
            // A missing file lifts no more than a quiet one — unavailable is not hover.
            f.Set(card < _exists.Length && _exists[card] ? to : 0, now, Chrome.ReduceMotion);
            // The timer starts only when the fader still has ground to cover.
            if (f.Running(now)) _timer.Start();
        }
        _hover = i;
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
        // The tooltip shows the hovered file's path; an empty string clears it.
        _tips.SetToolTip(this, i >= 0 && i < _items.Count ? _items[i].Path : "");
        Invalidate();
    }

    /// <summary>
    /// Pixels are turned into layout units and shifted by the scroll offset; a miss gives -1.
    /// </summary>
    private int CardAt(Point p)
        => WelcomeLayout.HitTest(_items.Count, p.X / S, p.Y / S + _offset) ?? -1;

    // ---- Painting ------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var fonts = Fonts;
        // Until fonts are set, only the background is painted.
        if (fonts is null) return;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        if (_items.Count == 0)
        {
            // The two empty-state lines sit around a point 30 units above the vertical middle.
            int cy = ClientSize.Height / 2 - (int)(30 * S);
            TextRenderer.DrawText(g, "No recent documents", fonts.Empty,
                new Rectangle(0, cy, Width, (int)(22 * S)), Chrome.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "PDFs and sets you open appear here.", fonts.Small,
                new Rectangle(0, cy + (int)(24 * S), Width, (int)(18 * S)), Chrome.TextFaint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            return;
        }

        for (int i = 0; i < _items.Count; i++)
        {
            var frame = WelcomeLayout.CardFrame(i).Offset(0, -_offset);
            // Cards wholly outside the clip rectangle are skipped, with the comparison done in
            // pixels.
            if (frame.Bottom * S < e.ClipRectangle.Top || frame.Y * S > e.ClipRectangle.Bottom) continue;
            PaintCard(g, fonts, i, frame);
        }

        if (Focused && _focus >= 0 && _focus < _items.Count)
        {
            // The focus ring is drawn after every card so no neighbour covers it, and it follows
            // the card's current lift.
            var r = Px(WelcomeLayout.CardBody(WelcomeLayout.CardFrame(_focus).Offset(0, -_offset), Lift(_focus)));
            using var pen = new Pen(Chrome.Accent, 2 * S);
            using var path = Chrome.RoundedRect(RectangleF.Inflate(r, 2 * S, 2 * S), (float)(11d * S));
            g.DrawPath(pen, path);
        }

        // Fades and the scroll thumb are drawn last, above the cards.
        PaintEdgeFades(g);
        PaintScroller(g);
    }

    /// <summary>A short fade over each edge that still has content past it,
    /// so cut-off rows read as cut off rather than as a layout that ends there.</summary>
    private void PaintEdgeFades(Graphics g)
    {
        var (top, bottom) = WelcomeLayout.FadeStrengths(_offset, Content, Viewport);
        // The band is 16 units tall.
        int band = (int)Math.Round(16d * S);
        if (band <= 0) return;
        // The fades stop 12 units short of the right edge, and the widest thumb reaches 9 units
        // in, so the thumb stays unfaded.
        int right = Width - (int)Math.Round((double)(12f * S));
        if (top > 0) PaintFade(g, new Rectangle(0, 0, right, band), top, fromTop: true);
        if (bottom > 0) PaintFade(g, new Rectangle(0, Height - band, right, band), bottom, fromTop: false);
    }

    private static void PaintFade(Graphics g, Rectangle r, double strength, bool fromTop)
    {
        var solid = Chrome.Alpha(Chrome.Surface, strength);
        var clear = Color.FromArgb(0, Chrome.Surface);
        // The brush rectangle reaches one pixel past the band at each end, so the band's first and
        // last rows stay inside the gradient and take no wrapped colour.
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
            fromTop ? solid : clear, fromTop ? clear : solid,
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        g.FillRectangle(brush, r);
    }

    /// <summary>
    /// Converts a layout rectangle to pixels by scaling each part by S.
    /// </summary>
    private RectangleF Px(LookRect r) => new((float)(r.X * S), (float)(r.Y * S), (float)(r.Width * S), (float)(r.Height * S));

    private void PaintCard(Graphics g, WelcomeFonts fonts, int i, LookRect frame)
    {
        var item = _items[i];
        bool exists = _exists[i];
        // Dims any colour to half alpha when the file is missing.
        Color A(Color c) => exists ? c : Color.FromArgb((int)(c.A * 0.5), c);
        bool dark = Chrome.IsDark;
        double lift = exists ? Lift(i) : 0;
        var body = WelcomeLayout.CardBody(frame, lift);
        // A pressed card sinks by one unit.
        if (_pressed == i) body = body.Offset(0, 1);
        var r = Px(body);
        float radius = (float)(9d * S);

        var shadow = WelcomeLayout.CardShadow(lift, dark);
        ChromeShadows.Draw(g, r, radius, A(Chrome.Alpha(Color.Black, shadow.Alpha)),
            (float)(shadow.Blur * S), (float)(shadow.OffsetY * S));
        Chrome.FillRounded(g, A(dark ? Chrome.Overlay : Chrome.Surface), r, radius);
        // The border moves toward the accent with lift: at full hover it is 55 percent accent.
        using (var pen = new Pen(A(Chrome.Mix(Chrome.Border, Chrome.Accent, 0.55 * lift)), Math.Max(1f, S)))
        using (var path = Chrome.RoundedRect(RectangleF.Inflate(r, -0.5f, -0.5f), radius))
            g.DrawPath(pen, path);

        var well = Px(WelcomeLayout.CardWell(body));
        Chrome.FillRounded(g, A(Chrome.Sunken), well, (float)(6d * S));

        if (_thumbs.TryGetValue(i, out var thumb) && thumb.Width > 0 && thumb.Height > 0)
        {
            // The thumbnail is fitted, and enlarged if small, inside the well inset by 10 units
            // across and 8 down, on a white backing.
            var inner = RectangleF.Inflate(well, -(float)(10 * S), -(float)(8 * S));
            var (tx, ty, tw, th) = FilmstripLayout.FitPixels((int)inner.Width, (int)inner.Height, thumb.Width, thumb.Height, upscale: true);
            var t = new Rectangle((int)inner.X + tx, (int)inner.Y + ty, tw, th);
            ChromeShadows.Draw(g, t, 0.5f, Chrome.Alpha(Color.Black, dark ? 0.5 : 0.14), 3 * S, S);
            g.FillRectangle(Brushes.White, t);
            ThumbnailPainter.Draw(g, thumb, t);
        }
        else
        {
            // Sets and single documents get different glyphs when no thumbnail is loaded.
            string glyph = item.IsSet ? "\uE8B7" : "\uE8A5";
            TextRenderer.DrawText(g, glyph, fonts.CardGlyph, Rectangle.Round(well), A(Chrome.TextFaint),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        if (item.IsSet)
        {
            // The chip is as wide as the tracked text plus 10 units and 15 units tall, with a
            // radius of half its height so its ends are round.
            int w = (int)WelcomeFormTrackedWidth(g, "SET", fonts.Tag) + (int)(10 * S);
            var chip = new RectangleF(well.X + 6 * S, well.Y + 6 * S, w, 15 * S);
            Chrome.FillRounded(g, A(Chrome.Accent), chip, chip.Height / 2);
            WelcomeForm.DrawTracked(g, "SET", fonts.Tag, chip, A(Chrome.AccentForeground), 0.8);
        }
        // Non-set items get a two-line chip when CardChip gives one; it is as wide as its wider
        // line plus 12 units, capped at the well width minus 12.
        if (!item.IsSet && SheetIndexText.CardChip(item.FirstSheet) is (var main, var secondary))
        {
            var tagSize = TextRenderer.MeasureText(g, main, fonts.Tag, Size.Empty, TextFormatFlags.NoPadding);
            var metaSize = TextRenderer.MeasureText(g, secondary, fonts.Meta, Size.Empty, TextFormatFlags.NoPadding);
            float chipW = Math.Min(well.Width - 12 * S, Math.Max(tagSize.Width, metaSize.Width) + 12 * S);
            var wrap = new RectangleF(well.Right - 6 * S - chipW, well.Bottom - 6 * S - 27 * S, chipW, 27 * S);
            Chrome.FillRounded(g, A(Chrome.Alpha(Chrome.Surface, 0.92)), wrap, 5 * S);
            TextRenderer.DrawText(g, main, fonts.Tag,
                new Rectangle((int)(wrap.X + 6 * S), (int)(wrap.Y + 2 * S), (int)(chipW - 12 * S), (int)(12 * S)),
                A(Chrome.Text), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, secondary, fonts.Meta,
                new Rectangle((int)(wrap.X + 6 * S), (int)(wrap.Y + 13 * S), (int)(chipW - 12 * S), (int)(12 * S)),
                A(Chrome.TextMuted), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }

        // Text lines are inset 10 units on each side and step down 17 then 15 units below the
        // well.
        int tx2 = (int)(r.X + 10d * S), tw2 = (int)(r.Width - 20d * S);
        int ty2 = (int)(well.Bottom + 8d * S);
        TextRenderer.DrawText(g, RecentCard.Title(item), fonts.CardName,
            new Rectangle(tx2, ty2, tw2, (int)(16d * S)), A(Chrome.Text),
            TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        ty2 += (int)(17d * S);
        TextRenderer.DrawText(g, item.Folder, fonts.Meta,
            new Rectangle(tx2, ty2, tw2, (int)(14d * S)), A(Chrome.TextMuted),
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        ty2 += (int)(15d * S);
        // For a missing file, the meta line uses the main text colour at half alpha, which stands
        // out more than the faint colour used when present.
        TextRenderer.DrawText(g, RecentCard.Meta(item, exists), fonts.Meta,
            new Rectangle(tx2, ty2, tw2, (int)(14d * S)), exists ? Chrome.TextFaint : A(Chrome.Text),
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }

    /// <summary>The width of tracked text: each character's own width plus
    /// 0.8 px of spacing between characters.</summary>
    private static float WelcomeFormTrackedWidth(Graphics g, string text, Font font)
    {
        float w = 0;
        foreach (char c in text)
            w += TextRenderer.MeasureText(g, c.ToString(), font, Size.Empty, TextFormatFlags.NoPadding).Width;
        // The spacing scales with DpiX; at 144 dpi "SET" adds two gaps of 1.2 px.
        return w + (float)(0.8 * g.DpiX / 96d) * Math.Max(0, text.Length - 1);
    }

    // ---- Scroller -----------------------------------------------------

    /// <summary>The scroll thumb; null when there is nothing to scroll.</summary>
    private RectangleF? ScrollThumb()
    {
        double content = Content, viewport = Viewport;
        // There is no thumb when the content fits within half a unit.
        if (content <= viewport + 0.5 || viewport <= 0) return null;
        float track = ClientSize.Height - 8 * S;
        // The track leaves 4 units at top and bottom, and the thumb height is proportional with a
        // minimum of 24 units; for viewport 400, content 1000, S 1 and offset 300, h is 156.8 and
        // y is 121.6.
        float h = Math.Max(24 * S, (float)(track * viewport / content));
        float y = 4 * S + (float)((track - h) * (_offset / (content - viewport)));
        // The thumb widens from 3 to 6 units while dragged.
        float thick = (_dragging ? 6 : 3) * S;
        return new RectangleF(ClientSize.Width - 3 * S - thick, y, thick, h);
    }

    private void PaintScroller(Graphics g)
    {
        if (ScrollThumb() is not { } thumb) return;
        // The thumb is more opaque while dragged.
        Chrome.FillRounded(g, Color.FromArgb(_dragging ? 200 : 130, Chrome.BorderStrong), thumb, thumb.Width / 2);
    }

    private void ScrollTo(double offset)
    {
        offset = Math.Clamp(offset, 0, Math.Max(0, Content - Viewport));
        // Moves under 0.01 units are ignored, so no repaint is done.
        if (Math.Abs(offset - _offset) < 0.01) return;
        _offset = offset;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each 120-unit wheel notch scrolls 60 layout units, and a positive delta (wheel up) moves
        // toward the top.
        ScrollTo(_offset - e.Delta / 120.0 * 60);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            float track = ClientSize.Height - 8 * S;
            if (ScrollThumb() is { } thumb && track > thumb.Height)
                ScrollTo(_dragStartOffset + (e.Y - _dragStartY) * (Content - Viewport) / ((track - thumb.Height) / S) / S);
            return;
        }
        // When not dragging, the card under the pointer gets the hover.
        SetHover(CardAt(e.Location));
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // Any press right of the thumb's left edge minus 6 units, at any height, starts a drag
        // from the current offset without jumping.
        if (ScrollThumb() is { } thumb && e.X >= thumb.Left - 6 * S)
        {
            _dragging = true;
            _dragStartY = e.Y;
            _dragStartOffset = _offset;
            // Capture keeps move and up events coming after the pointer leaves the control.
            Capture = true;
            Invalidate();
            return;
        }
        _pressed = CardAt(e.Location);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            Invalidate();
            return;
        }
        int pressed = _pressed;
        _pressed = -1;
        Invalidate();
        // A card opens only if the release lands on the card that was pressed; the Count check
        // covers a list replaced during the press.
        if (e.Button == MouseButtons.Left && pressed >= 0 && pressed == CardAt(e.Location) && pressed < _items.Count)
            OpenItem?.Invoke(_items[pressed]);
        else if (e.Button == MouseButtons.Right)
        {
            int i = CardAt(e.Location);
            // Right-click opens the menu at the pointer on the card under it.
            if (i >= 0 && i < _items.Count) ShowMenu(i, e.Location);
        }
    }

    private void ShowMenu(int i, Point at)
    {
        var item = _items[i];
        bool exists = _exists[i];
        var menu = new ContextMenuStrip { Renderer = Chrome.Renderer };
        // Open and Show in Explorer are disabled for a missing file, while Remove from Recents is
        // always offered.
        menu.Items.Add(new ToolStripMenuItem(RecentCard.OpenTitle(item), null, (_, _) => OpenItem?.Invoke(item))
        { Enabled = exists });
        menu.Items.Add(new ToolStripMenuItem("Show in Explorer", null, (_, _) => ShowInExplorer(item.Path)) { Enabled = exists });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("Remove from Recents", null, (_, _) => RemoveItem?.Invoke(item)));
        // Disposal is posted rather than done inside the menu's own Closed event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(this, at);
    }

    private static void ShowInExplorer(string path)
    {
        try
        {
            // The /select switch opens the containing folder with the file selected; the quotes
            // keep paths with spaces whole.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Explorer is gone or refused; there is nothing more to tell the user.
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The grid owns the thumbnail bitmaps, timer and tooltip.
            foreach (var bitmap in _thumbs.Values) bitmap.Dispose();
            _thumbs.Clear();
            _timer.Dispose();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
