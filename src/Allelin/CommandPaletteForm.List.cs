/*
 * Draws the palette's result rows itself, reading them live from the owning form's _result, so the
 * form must call Reset each time it replaces that result, as Search does before placing and
 * repainting. Rows are stacked top to bottom with a pad at each end; _scroll shifts them up, and
 * painting skips any row outside the client area. Pointer moves and clicks go back to the form's
 * Select and Run, which own the _selected index the list paints and reports. Nested accessible
 * objects give a screen reader each row as a list item or, for a kind's caption, static text.
 */
namespace Allelin;

/// <summary>The palette's list of rows: the kinds' captions, and each row's glyph, title with the letters
/// the query hit, where it is found, its key and its state.</summary>
internal sealed partial class CommandPaletteForm
{
    // The glyph a row's name stands for, in Segoe MDL2 Assets.
    private static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        [PaletteGlyphs.Command] = "\uE756",
        [PaletteGlyphs.Doc] = "\uE8A5",
        [PaletteGlyphs.Pencil] = "\uE70F",
        [PaletteGlyphs.Eye] = "\uE7B3",
        [PaletteGlyphs.Stack] = "\uE81E",
        [PaletteGlyphs.Wrench] = "\uE90F",
        [PaletteGlyphs.Scribble] = "\uE76D",
        [PaletteGlyphs.List] = "\uEA37",
        [PaletteGlyphs.Sync] = "\uE895",
        [PaletteGlyphs.Window] = "\uE7C4",
        [PaletteGlyphs.Help] = "\uE897",
        [PaletteGlyphs.Gear] = "\uE713",
        [PaletteGlyphs.DocGear] = "\uE9F9",
    };

    /// <summary>
    /// Owner-drawn list that has no items of its own: every row, count and selection comes from the
    /// form.
    /// </summary>
    private sealed class PaletteList : Control
    {
        /// <summary>
        /// NoPrefix keeps an ampersand in a title or key from being taken as a mnemonic and
        /// dropped.
        /// </summary>
        private const TextFormatFlags Line = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

        // The list's padding above and below its rows: half of the ten PaletteText.ListHeight adds.
        private const int Pad96 = 5;

        private readonly CommandPaletteForm _palette;
        /// <summary>
        /// Each row's top in device pixels, measured from the content's top before scrolling.
        /// </summary>
        private int[] _tops = [];
        /// <summary>
        /// The content's full height, both pads included; ScrollTo uses it to stop at the last row.
        /// </summary>
        private int _height;
        private int _scroll;
        /// <summary>
        /// The row Run refused, or -1 for none; Reset clears it because the indexes then point at
        /// new rows.
        /// </summary>
        private int _unavailable = -1;
        /// <summary>
        /// Starts at the pointer's screen place, so a move event while the pointer is still over
        /// the freshly shown card chooses nothing.
        /// </summary>
        private Point _pointer = MousePosition;

        public PaletteList(CommandPaletteForm palette)
        {
            _palette = palette;
            // Double buffering with all painting in WM_PAINT keeps the whole repaint on each
            // scroll from flickering; ResizeRedraw repaints when Place resizes the list.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw
                | ControlStyles.UserPaint, true);
            AccessibleRole = AccessibleRole.List;
            AccessibleName = PaletteText.Title;
        }

        /// <summary>
        /// Read on each use, so it always matches whatever result the form holds now.
        /// </summary>
        private IReadOnlyList<PaletteRow> Rows => _palette._result.Rows;

        /// <summary>A new set of rows: their places worked out, the list scrolled to its top.</summary>
        public void Reset()
        {
            // Example at 96 dpi: two rows 24 and 36 pixels tall get tops 5 and 29, and _height
            // becomes 5 + 24 + 36 + 5 = 70.
            _tops = new int[Rows.Count];
            int y = LogicalToDeviceUnits(Pad96);
            for (int i = 0; i < Rows.Count; i++)
            {
                _tops[i] = y;
                y += RowHeight(i);
            }
            _height = y + LogicalToDeviceUnits(Pad96);
            _scroll = 0;
            _unavailable = -1;
        }

        private int RowHeight(int index) => LogicalToDeviceUnits(PaletteText.RowHeight(Rows[index]));

        /// <summary>
        /// Full client width; subtracting _scroll turns the stored top into a client coordinate.
        /// </summary>
        private Rectangle RowBounds(int index) =>
            new(0, _tops[index] - _scroll, ClientSize.Width, RowHeight(index));

        /// <summary>Scrolls as little as brings the row into view.</summary>
        public void Reveal(int index)
        {
            // Guards against -1 from an empty result and against an index from an older row set.
            if (index < 0 || index >= _tops.Length) return;
            // A row just under a caption brings the caption along.
            int top = index > 0 && Rows[index - 1].IsHeader ? _tops[index - 1] : _tops[index];
            int bottom = _tops[index] + RowHeight(index);
            // Above the view, the row goes to the top leaving a pad; below it, its bottom goes one
            // pad above the lower edge. A row already in view leaves the scroll alone.
            if (top < _scroll) ScrollTo(top - LogicalToDeviceUnits(Pad96));
            else if (bottom > _scroll + ClientSize.Height) ScrollTo(bottom - ClientSize.Height + LogicalToDeviceUnits(Pad96));
        }

        private void ScrollTo(int y)
        {
            // Clamped to 0 and to the last full view; when the content is shorter than the list,
            // the upper limit is negative and Max makes it 0, e.g. _height 70 in a 200-pixel list
            // always gives 0.
            var to = Math.Max(0, Math.Min(y, _height - ClientSize.Height));
            // Skips the repaint when the clamp leaves nothing to move.
            if (to == _scroll) return;
            _scroll = to;
            Invalidate();
        }

        /// <summary>Says on the row that it can't run now.</summary>
        public void ShowUnavailable(int index)
        {
            // The mark lasts until the next Reset; PaintEntry shows the unavailable text for it
            // only while the entry is disabled.
            _unavailable = index;
            Invalidate();
        }

        /// <summary>Tells a screen reader which row is chosen.</summary>
        public void Announce(int index)
        {
            // Events need a window handle, and -1 means no row is chosen; the child id is the same
            // row index GetChild takes.
            if (IsHandleCreated && index >= 0)
            {
                AccessibilityNotifyClients(AccessibleEvents.Selection, index);
                AccessibilityNotifyClients(AccessibleEvents.Focus, index);
            }
        }

        private int RowAt(Point p)
        {
            for (int i = 0; i < _tops.Length; i++)
                if (RowBounds(i).Contains(p)) return i;
            // -1 over the pads above and below the rows or past the last row.
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only a pointer that moves chooses: rows appearing or scrolling under a still one don't.
            if (MousePosition == _pointer) return;
            _pointer = MousePosition;
            // A caption can't be chosen, so hovering one keeps the current choice.
            if (RowAt(e.Location) is var index and >= 0 && !Rows[index].IsHeader) _palette.Select(index);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Left button only; Run closes the card when the row can run.
            if (e.Button == MouseButtons.Left && RowAt(e.Location) is var index and >= 0 && !Rows[index].IsHeader)
                _palette.Run(index);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // One wheel notch (Delta 120) moves three rows' worth; multiplying before dividing
            // keeps finer deltas from truncating to zero. Example with a 32-pixel row: 120 × 3 ×
            // 32 / 120 = 96 pixels up for a positive delta.
            ScrollTo(_scroll - e.Delta * 3 * LogicalToDeviceUnits(PaletteText.Row) / 120);
            base.OnMouseWheel(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Chrome.Surface);
            // With no rows at all, only the no-match text is drawn, centred.
            if (Rows.Count == 0)
            {
                TextRenderer.DrawText(g, PaletteText.NoMatches, Font, ClientRectangle, Chrome.TextMuted,
                    Line | TextFormatFlags.HorizontalCenter);
                return;
            }
            for (int i = 0; i < Rows.Count; i++)
            {
                var bounds = RowBounds(i);
                // Rows wholly above or below the view are skipped, so a long list paints only what
                // shows.
                if (bounds.Bottom < 0 || bounds.Top > ClientSize.Height) continue;
                var row = Rows[i];
                // A row with no entry is a kind's caption, drawn between the side margins at the
                // bottom left so it sits on the rows below it.
                if (row.Entry is not { } entry)
                {
                    var caption = Rectangle.FromLTRB(LogicalToDeviceUnits(PaletteText.SideMargin), bounds.Top,
                        bounds.Right - LogicalToDeviceUnits(PaletteText.SideMargin), bounds.Bottom);
                    Chrome.DrawCaption(g, row.Caption, Chrome.CaptionFont, caption, Chrome.TextFaint, false, DeviceDpi,
                        ContentAlignment.BottomLeft);
                    continue;
                }
                // The chosen row is read from the form each time, so Select only has to
                // invalidate.
                PaintEntry(g, bounds, entry, row.Hits, i == _palette._selected, i == _unavailable);
            }
        }

        private void PaintEntry(Graphics g, Rectangle bounds, PaletteEntry entry, int[] hits, bool selected, bool refused)
        {
            int inset = LogicalToDeviceUnits(Inset96);
            // Inset at the sides and by one pixel at top and bottom, so neighbouring bands don't
            // touch.
            var band = Rectangle.FromLTRB(bounds.Left + inset, bounds.Top + 1, bounds.Right - inset, bounds.Bottom - 1);
            if (selected)
            {
                Chrome.FillRounded(g, Chrome.AccentTint, band, Chrome.Radius(DeviceDpi, 4));
                Chrome.FillSelectionBar(g, band, DeviceDpi);
            }

            var glyph = new Rectangle(band.X + inset, band.Y, LogicalToDeviceUnits(Glyph96), band.Height);
            PaintGlyph(g, glyph, entry);

            // Text starts after the glyph column and its gap; right shrinks as the key and the
            // tick take room from the right edge.
            int x = glyph.Right + LogicalToDeviceUnits(GlyphGap96), right = band.Right - inset;
            var text = entry.Enabled ? Chrome.Text : Chrome.TextFaint;

            // At the right: the key, and a tick on a row that is on now.
            if (entry.Keys.Length > 0)
            {
                int w = TextRenderer.MeasureText(g, entry.Keys, _palette._smallFont, Size.Empty, Line).Width;
                TextRenderer.DrawText(g, entry.Keys, _palette._smallFont, Rectangle.FromLTRB(x, band.Y, right, band.Bottom),
                    Chrome.TextMuted, Line | TextFormatFlags.Right);
                // The title and path stop a hint gap before the key.
                right -= w + LogicalToDeviceUnits(HintGap96);
            }
            if (entry.Checked)
            {
                int w = TextRenderer.MeasureText(g, "✓", Font, Size.Empty, Line).Width;
                TextRenderer.DrawText(g, "✓", Font, new Rectangle(right - w, band.Y, w, band.Height), Chrome.Accent, Line);
                right -= w + LogicalToDeviceUnits(HintGap96);
            }

            // Where it is found: beside the title, or under it on a sheet's taller row; a row that can't run
            // says so once it is chosen.
            var where = (selected || refused) && !entry.Enabled ? PaletteText.Unavailable : entry.Path;
            // A sheet row is split in halves: the title sits in the upper half pushed down a
            // quarter of it, the place in the lower. Example: band 40 high gives half 20, title at
            // Y+5 height 20, place at Y+20 height 15.
            bool twoLines = entry.Kind == PaletteKind.Sheet;
            if (twoLines)
            {
                int half = band.Height / 2;
                PaintTitle(g, entry.Title, hits, new Rectangle(x, band.Y + half / 4, Math.Max(0, right - x), half), text);
                TextRenderer.DrawText(g, where, _palette._smallFont,
                    new Rectangle(x, band.Y + half, Math.Max(0, right - x), half - half / 4), Chrome.TextMuted,
                    Line | TextFormatFlags.EndEllipsis);
                return;
            }
            // On one line the place follows the title, and only while room is left after the
            // title's drawn width and a gap.
            int used = PaintTitle(g, entry.Title, hits, new Rectangle(x, band.Y, Math.Max(0, right - x), band.Height), text);
            int gap = LogicalToDeviceUnits(GlyphGap96);
            if (where.Length > 0 && x + used + gap < right)
                TextRenderer.DrawText(g, where, _palette._smallFont,
                    new Rectangle(x + used + gap, band.Y, right - x - used - gap, band.Height), Chrome.TextMuted,
                    Line | TextFormatFlags.EndEllipsis);
        }

        /// <summary>The title run by run, the letters the query hit in the accent and bold; its width drawn.</summary>
        private int PaintTitle(Graphics g, string title, int[] hits, Rectangle room, Color colour)
        {
            var hit = new HashSet<int>(hits);
            int x = room.X;
            // Groups runs of characters that are all hit or all missed. Example: "Fit Page" with
            // hits {0, 4} draws "F", "it ", "P", "age", the first and third in bold accent.
            for (int start = 0; start < title.Length;)
            {
                bool on = hit.Contains(start);
                int end = start + 1;
                while (end < title.Length && hit.Contains(end) == on) end++;
                var run = title[start..end];
                var font = on ? UiFonts.Ui(true) : Font;
                int w = TextRenderer.MeasureText(g, run, font, Size.Empty, Line).Width;
                // A run that overruns the room is clipped to what is left with an ellipsis and
                // ends the loop, so the full room width is reported.
                var last = x + w > room.Right;
                TextRenderer.DrawText(g, run, font, new Rectangle(x, room.Y, last ? room.Right - x : w, room.Height),
                    on ? Chrome.Accent : colour, Line | TextFormatFlags.EndEllipsis);
                x += w;
                if (last) return room.Width;
                start = end;
            }
            // The width drawn, which PaintEntry uses to place the path after the title.
            return x - room.X;
        }

        /// <summary>The row's glyph: a sheet's picture or number, a style's swatch, a tool's mark, or its
        /// menu's glyph.</summary>
        private void PaintGlyph(Graphics g, Rectangle box, PaletteEntry entry)
        {
            const TextFormatFlags centred = TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
            var colour = entry.Enabled ? Chrome.TextMuted : Chrome.TextFaint;
            // Sheets and swatches draw pictures; every other glyph name draws a character.
            switch (entry.Glyph)
            {
                case PaletteGlyphs.Sheet:
                    PaintSheet(g, box, entry.Sheet);
                    return;
                case PaletteGlyphs.Swatch:
                    int side = LogicalToDeviceUnits(14);
                    var swatch = new Rectangle(box.X + (box.Width - side) / 2, box.Y + (box.Height - side) / 2, side, side);
                    // An empty colour from Chrome.Hex falls back to the sunken fill or the border
                    // colour, so the square always shows.
                    var fill = Chrome.Hex(entry.Fill);
                    var stroke = Chrome.Hex(entry.Stroke);
                    Chrome.FillRounded(g, fill.IsEmpty ? Chrome.Sunken : fill, swatch, Chrome.Radius(DeviceDpi, 3));
                    using (var pen = new Pen(stroke.IsEmpty ? Chrome.Border : stroke, LogicalToDeviceUnits(2)))
                        g.DrawRectangle(pen, swatch);
                    return;
            }
            // A "tool:" name carries a tool's key; a found tool draws its own glyph in the search
            // font, and an unknown one falls through to the menu glyphs.
            if (entry.Glyph.StartsWith("tool:", StringComparison.Ordinal)
                && Tools.Find(entry.Glyph["tool:".Length..]) is { } tool)
            {
                TextRenderer.DrawText(g, tool.Glyph, _palette._searchFont, box, colour, centred);
                return;
            }
            // A name missing from Glyphs gets the generic command glyph.
            var mark = Glyphs.TryGetValue(entry.Glyph, out var known) ? known : Glyphs[PaletteGlyphs.Command];
            TextRenderer.DrawText(g, mark, _palette._glyphFont, box, colour, centred);
        }

        /// <summary>A sheet's picture fitted to the box, or its number while there is none.</summary>
        private void PaintSheet(Graphics g, Rectangle box, int sheet)
        {
            var frame = Rectangle.Inflate(box, 0, -LogicalToDeviceUnits(3));
            // A negative sheet asks for no picture; the callback may also return null while none
            // is ready.
            var picture = sheet >= 0 ? _palette._thumbnail(sheet) : null;
            if (picture is { Width: > 0, Height: > 0 })
            {
                // Fits the picture inside the frame keeping its shape. Example: frame 28×34,
                // picture 100×150 gives scale min(0.28, 0.227) = 0.227, so 23×34, centred 2 pixels
                // in.
                var scale = Math.Min((double)frame.Width / picture.Width, (double)frame.Height / picture.Height);
                int w = (int)Math.Round(picture.Width * scale), h = (int)Math.Round(picture.Height * scale);
                frame = new Rectangle(frame.X + (frame.Width - w) / 2, frame.Y + (frame.Height - h) / 2, w, h);
                g.DrawImage(picture, frame);
            }
            else
            {
                // No picture yet: a white card showing the sheet's number counted from 1.
                g.FillRectangle(Brushes.White, frame);
                TextRenderer.DrawText(g, (sheet + 1).ToString(System.Globalization.CultureInfo.CurrentCulture),
                    _palette._smallFont, frame, Color.DimGray, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            }
            // Both the picture and the placeholder get the border.
            using var pen = new Pen(Chrome.Border);
            g.DrawRectangle(pen, frame);
        }

        protected override AccessibleObject CreateAccessibilityInstance() => new ListAccessible(this);

        /// <summary>
        /// Children are made per request from the current rows, captions included, so the count
        /// always matches what is painted.
        /// </summary>
        private sealed class ListAccessible(PaletteList list) : ControlAccessibleObject(list)
        {
            public override AccessibleRole Role => AccessibleRole.List;
            public override int GetChildCount() => list.Rows.Count;
            public override AccessibleObject? GetChild(int index) =>
                index >= 0 && index < list.Rows.Count ? new RowAccessible(list, this, index) : null;
            /// <summary>
            /// Focus and selection both come from the form's chosen row; with none chosen there is
            /// neither.
            /// </summary>
            public override AccessibleObject? GetFocused() =>
                list._palette._selected >= 0 ? GetChild(list._palette._selected) : null;
            public override AccessibleObject? GetSelected() => GetFocused();
        }

        /// <summary>One row as a screen reader reads it: a caption, or the entry's name, place, key and state.</summary>
        private sealed class RowAccessible(PaletteList list, AccessibleObject parent, int index) : AccessibleObject
        {
            private PaletteRow Row => list.Rows[index];
            public override AccessibleObject Parent => parent;
            public override AccessibleRole Role => Row.IsHeader ? AccessibleRole.StaticText : AccessibleRole.ListItem;
            public override string Name
            {
                // An entry is read by its Spoken text, a caption by its words; setting a name does
                // nothing.
                get => Row.Entry?.Spoken ?? Row.Caption;
                set { }
            }
            /// <summary>
            /// Captions are read-only; entries are selectable and focusable, selected and focused
            /// when chosen, and unavailable when disabled.
            /// </summary>
            public override AccessibleStates State =>
                Row.Entry is not { } entry
                    ? AccessibleStates.ReadOnly
                    : AccessibleStates.Selectable | AccessibleStates.Focusable
                      | (index == list._palette._selected ? AccessibleStates.Selected | AccessibleStates.Focused : 0)
                      | (entry.Enabled ? 0 : AccessibleStates.Unavailable);
            /// <summary>
            /// Screen coordinates of the scrolled row, so a row scrolled out of view reports a
            /// place outside the list.
            /// </summary>
            public override Rectangle Bounds => list.RectangleToScreen(list.RowBounds(index));
            public override void DoDefaultAction()
            {
                // Runs an entry as a click would; a caption has no action.
                if (!Row.IsHeader) list._palette.Run(index);
            }
        }
    }
}
