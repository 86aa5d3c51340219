/*
 * Draws a row of rounded chips, one per saved pen followed by a plus chip while there is room, and
 * turns clicks, keys and accessibility actions into events. It never edits the favourites itself:
 * it raises events carrying a pen's JSON or a favourite's Name number, and the owner pushes the
 * new list back through SetEntries. Cell and Pitch set the geometry that Rescale, CellRect,
 * IndexAt and OnPaint all share. _hot follows the mouse, _focusIndex follows the keyboard, and
 * _menuFor remembers which chip the context menu belongs to.
 */
using Drawing = System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One row of saved pens: each chip chooses that pen, and one last plus chip (while
/// there are fewer than nine) saves the current pen as a new favourite. The column flavour
/// uses slightly smaller chips.
///
/// Keys: <c>Left</c>/<c>Right</c> roam, <c>Home</c>/<c>End</c> jump, <c>Enter</c>/<c>Space</c>
/// apply, <c>Delete</c> / <c>F2</c> delete or rename the focused one - and <c>Tab</c> leaves
/// the strip _without_ applying anything.</summary>
internal sealed class FavouritesStrip : Control
{
    /// <summary>
    /// SetEntries clamps this to the last cell after the list changes. Delete and F2 do nothing
    /// while it rests on the plus.
    /// </summary>
    private int _focusIndex;      // a real cell, or _items.Count for the plus
    private readonly bool _column;

    /// <summary>A pen chip was chosen.</summary>
    public event Action<JsonObject>? Applied;
    /// <summary>Save the current pen as a new favourite.</summary>
    public event Action? SaveRequested;
    /// <summary>Rename the favourite `Name`.</summary>
    public event Action<int>? RenameRequested;
    /// <summary>Delete the favourite `Name`.</summary>
    public event Action<int>? DeleteRequested;

    /// <summary>
    /// Name is an id handed back in the rename and delete events, not a position. The whole list is
    /// replaced by SetEntries and never edited here.
    /// </summary>
    private List<(int Name, JsonObject Pen)> _items = [];
    /// <summary>
    /// The index under the mouse, or -1. It drives both the highlight and the tooltip text.
    /// </summary>
    private int _hot = -1;
    private readonly ToolTip _tip = MainForm.KeyedTips(new ThemedToolTip { ShowAlways = true });
    private readonly ContextMenuStrip _menu = new();
    /// <summary>
    /// The right-clicked index, recorded when the menu opens. The handlers check it again because
    /// the list may be replaced while the menu is open.
    /// </summary>
    private int _menuFor = -1;

    public FavouritesStrip(bool column)
    {
        _column = column;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;          // the strip is one tab stop; the arrows walk the chips
        AccessibleRole = AccessibleRole.ToolBar;
        AccessibleName = "Pen favourites";
        ToolStripMenuItem rename = new("Rename…", null, (_, _) =>
        {
            if (_menuFor >= 0 && _menuFor < _items.Count) RenameRequested?.Invoke(_items[_menuFor].Name);
        });
        ToolStripMenuItem delete = new("Delete", null, (_, _) =>
        {
            if (_menuFor >= 0 && _menuFor < _items.Count) DeleteRequested?.Invoke(_items[_menuFor].Name);
        });
        _menu.Items.AddRange([rename, delete]);
        // With no entries yet, Count is 1 (just the plus), so the strip starts one cell wide.
        Rescale();
        SetTip();
    }

    /// <summary>
    /// These are logical pixels scaled to the device, so at 150% a row cell is 30 pixels.
    /// </summary>
    private int Cell => LogicalToDeviceUnits(_column ? 19 : 20);
    private int Pitch => LogicalToDeviceUnits(2);
    /// <summary>
    /// Once there are nine favourites the plus disappears, matching the 1-9 keys in its tooltip.
    /// </summary>
    private bool HasPlus => _items.Count < 9;
    private int Count => _items.Count + (HasPlus ? 1 : 0);

    /// <summary>The strip occupies exactly its row of chips.</summary>
    public void Rescale()
        => Size = new Size(Cell * Count + Pitch * Math.Max(0, Count - 1), Cell);

    /// <summary>
    /// Rows count as equal when Names match and pens serialise to the same JSON text, in order.
    /// </summary>
    public void SetEntries(List<(int Name, JsonObject Pen)> items)
    {
        // An equal list changes nothing, so it is skipped rather than repainted.
        if (items.Count == _items.Count &&
            items.Zip(_items, (a, b) => (a, b)).All(p => p.a.Name == p.b.Name
                && p.a.Pen.ToJsonString() == p.b.Pen.ToJsonString())) return;
        _items = items;
        // For example, focus at 5 with a new list of three pens gives Count 4, so focus moves to
        // 3, the plus. An empty list puts it on 0.
        _focusIndex = Math.Min(_focusIndex, Math.Max(0, Count - 1));
        // The old hot index may now point at a different chip. The tooltip stays stale until the
        // mouse next moves.
        _hot = -1;
        Rescale();
        // The parents re-lay out around the new size.
        Parent?.PerformLayout();
        Parent?.Parent?.PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// At 100% in a row, three pens plus the plus make Count 4. Rescale then gives a width of
    /// 4*20+3*2 = 86, and cell 3 spans x 66 to 86.
    /// </summary>
    private Rectangle CellRect(int i) => new Rectangle(i * (Cell + Pitch), 0, Cell, Cell);

    /// <summary>
    /// Returns -1 for points in the gaps between chips as well as outside them.
    /// </summary>
    private int IndexAt(Point p)
    {
        for (int i = 0; i < Count; i++)
            if (CellRect(i).Contains(p)) return i;
        return -1;
    }

    /// <summary>
    /// With nine items, index 9 is past the end and not a plus, hence the HasPlus check.
    /// </summary>
    private bool IsPlus(int i) => i == _items.Count && HasPlus;

    /// <summary>The tooltip of a pen chip, or of the plus.</summary>
    private string TextFor(int i)
    {
        // No hot chip means an empty tooltip.
        if (i < 0) return "";
        if (IsPlus(i)) return "Save this pen as a favourite (1-9 choose them while the Pen is out)";
        // The number passed is the one-based position, the same numbering as the 1-9 keys.
        return PenRules.Tip(_items[i].Pen, i + 1);
    }

    private void SetTip() => _tip.SetToolTip(this, TextFor(_hot));

    /// <summary>
    /// A colour string that cannot be parsed draws in a fixed colour instead of throwing while
    /// painting.
    /// </summary>
    private static Color Colour(string hex)
    {
        try { return ColorTranslator.FromHtml(hex); }
        catch (Exception e) when (e is ArgumentException or FormatException) { return Color.FromArgb(224, 0, 0); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = Drawing.SmoothingMode.AntiAlias;
        // The scale from 96 DPI, for example 1.5 at 144 DPI.
        float dpi = DeviceDpi / 96f;
        for (int i = 0; i < Count; i++)
        {
            Rectangle r = CellRect(i);
            // Insets by half a scaled pixel on each side so the border stroke stays inside the
            // cell.
            RectangleF fr = new(r.X + dpi * 0.5f, r.Y + dpi * 0.5f, r.Width - dpi, r.Height - dpi);
            bool hot = i == _hot, plus = IsPlus(i);
            Chrome.FillRounded(g, hot ? Chrome.Alpha(Chrome.Border, 0.75) : Chrome.Surface, fr, 5f * dpi);
            using (Drawing.GraphicsPath path = Chrome.RoundedRect(fr, 5f * dpi))
            using (Pen stroke = new(Chrome.BorderSubtle, Math.Max(1f, dpi)))
                g.DrawPath(stroke, path);
            PointF c = new(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            if (plus)
            {
                using Pen glyph = new(Chrome.TextMuted, 1.5f * dpi) { StartCap = Drawing.LineCap.Round, EndCap = Drawing.LineCap.Round };
                const float half = 4f;
                g.DrawLine(glyph, c.X - half * dpi, c.Y, c.X + half * dpi, c.Y);
                g.DrawLine(glyph, c.X, c.Y - half * dpi, c.X, c.Y + half * dpi);
            }
            else
            {
                var (color, th, alpha, multiply, _) = PenRules.Look(_items[i].Pen);
                // The dot diameter in logical pixels: thickness 5 gives 8, thickness 1 gives 3.2
                // and is raised to 4, thickness 10 gives 14 and is capped at 13.
                float d = (float)Math.Clamp(2 + th * 1.2, 4, 13) * dpi;
                using SolidBrush dot = new(Color.FromArgb((int)Math.Round(Math.Clamp(alpha, 0.2, 1) * 255), Colour(color)));
                g.FillEllipse(dot, c.X - d / 2f, c.Y - d / 2f, d, d);
                if (multiply)
                {
                    using Pen ring = new(Chrome.TextFaint, Math.Max(1f, dpi * 0.75f));
                    // The ring sits 3 logical pixels outside the dot but never exceeds 16, so it
                    // stays within the chip.
                    float rr = Math.Min(d + 3f * dpi, 16f * dpi);
                    g.DrawEllipse(ring, c.X - rr / 2f, c.Y - rr / 2f, rr, rr);   // a ring marks Multiply
                }
            }
            // The accent ring only appears while the control itself has focus. OnGotFocus and
            // OnLostFocus repaint to add or remove it.
            if (Focused && i == _focusIndex)
            {
                using Pen ring = new(Chrome.Accent, 2f * dpi);
                using Drawing.GraphicsPath path = Chrome.RoundedRect(RectangleF.Inflate(fr, -dpi, -dpi), 4f * dpi);
                g.DrawPath(ring, path);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = IndexAt(e.Location);
        // Moving within the same chip, or within the same gap, causes no repaint and no tooltip
        // update.
        if (i == _hot) return;
        _hot = i;
        SetTip();
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int i = IndexAt(e.Location);
        if (i < 0) return;
        // Any click moves the keyboard position, but it does not call Focus on the control.
        _focusIndex = i;
        if (e.Button == MouseButtons.Right)
        {
            // The plus has no menu, since there is nothing to rename or delete.
            if (IsPlus(i)) return;
            _menuFor = i;
            _menu.Show(this, e.Location);
            return;
        }
        // Buttons other than left and right only move the focus position.
        if (e.Button == MouseButtons.Left) Activate(i);
    }

    private void Activate(int i)
    {
        if (IsPlus(i)) { SaveRequested?.Invoke(); return; }
        if (i >= 0 && i < _items.Count) Applied?.Invoke(_items[i].Pen);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // The left and right arrows, Home and End are ours while the strip has the keyboard,
        // so the dialog's own keys do not take them.
        Keys key = keyData & ~Keys.Shift;
        return key is Keys.Left or Keys.Right or Keys.Home or Keys.End || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int n = Count;
        switch (e.KeyCode)
        {
            // Wraps around: with n = 4, Left from 0 goes to 3.
            case Keys.Left: _focusIndex = (_focusIndex + n - 1) % n; break;
            case Keys.Right: _focusIndex = (_focusIndex + 1) % n; break;
            case Keys.Home: _focusIndex = 0; break;
            case Keys.End: _focusIndex = n - 1; break;
            // Activation returns without repainting, because the focus position has not changed.
            case Keys.Enter or Keys.Space: Activate(_focusIndex); e.Handled = true; return;
            case Keys.Delete:
                if (_focusIndex < _items.Count) { DeleteRequested?.Invoke(_items[_focusIndex].Name); e.Handled = true; }
                return;
            case Keys.F2:
                if (_focusIndex < _items.Count) { RenameRequested?.Invoke(_items[_focusIndex].Name); e.Handled = true; }
                return;
            // Unhandled keys, Tab among them, go on to the form.
            default: return;
        }
        e.Handled = true;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void Dispose(bool disposing)
    {
        // The menu and tooltip are not child controls, so they are disposed here.
        if (disposing) { _menu.Dispose(); _tip.Dispose(); }
        base.Dispose(disposing);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new StripAccessible(this);

    private sealed class StripAccessible(FavouritesStrip strip) : ControlAccessibleObject(strip)
    {
        public override AccessibleRole Role => AccessibleRole.ToolBar;
        public override int GetChildCount() => strip.Count;
        public override AccessibleObject? GetChild(int index) =>
            index < 0 || index >= strip.Count ? null : new CellAccessible(strip, this, index);
    }

    /// <summary>
    /// Each GetChild call builds a new object for a fixed index, so it describes whatever sits at
    /// that position now.
    /// </summary>
    private sealed class CellAccessible(FavouritesStrip strip, AccessibleObject parent, int index) : AccessibleObject
    {
        public override AccessibleObject Parent => parent;
        public override AccessibleRole Role => AccessibleRole.PushButton;
        // The same text as the chip's tooltip.
        public override string Name
        {
            get => strip.TextFor(index);
            // The name is always derived from the tooltip text, so assignments are ignored.
            set { }
        }
        public override string DefaultAction => "Press";
        /// <summary>
        /// Without a window handle there are no screen coordinates, so the bounds are empty.
        /// </summary>
        public override Rectangle Bounds => strip.IsHandleCreated
            ? strip.RectangleToScreen(strip.CellRect(index)) : Rectangle.Empty;
        public override void DoDefaultAction() => strip.Activate(index);
    }
}
