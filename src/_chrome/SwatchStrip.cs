/*
 * Draws the palette from Theme.Hot as a strip of swatch cells and turns pointer, keyboard and
 * accessibility activation into one Picked event that carries a stroke hex and a modifier flag.
 * Reload swaps in a new palette, clamps the focus index, clears the hover index, resizes through
 * Rescale and asks the parent to lay out again. Current only marks which cell matches the active
 * stroke. Cell, Pitch and CellRect supply the geometry shared by painting, hit-testing and the
 * accessible children, so the three stay in step.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Allelin;

/// <summary>The stroke swatches as one roving-focus picker: Tab reaches it once, Left/Right
/// move, Enter/Space pick. Each swatch carries its colour's accessible name.</summary>
internal sealed class SwatchStrip : Control
{
    // Cell and pitch scale per axis (OptionsBarRules.SwatchSize).
    private int Cell => LogicalToDeviceUnits((int)OptionsBarRules.SwatchSize(column_, items_.Count));
    /// <summary>
    /// Pitch is the gap between cells. CellRect steps by Cell + Pitch, so cell i starts at i times
    /// that stride.
    /// </summary>
    private int Pitch => LogicalToDeviceUnits((int)OptionsBarRules.SwatchGap(column_));

    /// <summary>Re-reads the palette. A changed palette re-sizes the strip and asks the
    /// parent to lay out again.</summary>
    public void Reload()
    {
        IReadOnlyList<(string name, string stroke)> next = Theme.Hot;

        // A same-count palette with equal entries needs no re-layout and no Invalidate.
        if (next.Count == items_.Count &&
            next.Zip(items_).All(p => p.First.stroke == p.Second.stroke && p.First.name == p.Second.name)) return;

        items_ = next;

        // The count may have changed: a focus index past the new end re-targets the last
        // cell rather than parking on nothing.
        focusIndex_ = Math.Min(focusIndex_, Math.Max(0, items_.Count - 1));
        // The hover index is cleared because it may point at a cell that moved or no longer
        // exists. It is set again on the next mouse move.
        hot_ = -1;
        Rescale();
        Parent?.PerformLayout();
        Invalidate();
    }

    /// <summary>
    /// The width is every cell plus one gap between neighbours. For example, 8 cells of 20 pixels
    /// with a 4-pixel pitch give 8*20 + 7*4 = 188, and an empty palette gives width 0.
    /// </summary>
    public void Rescale()
        => Size = new Size(Cell * items_.Count + Pitch * Math.Max(0, items_.Count - 1), Cell);

    // The palette's colours.
    private System.Collections.Generic.IReadOnlyList<(string name, string stroke)>
        items_ = Theme.Hot;

    public event Action<string, bool>? Picked;   // (hex, modifier held)

    // Row vs column, fixed at construction.
    private readonly bool column_;

    public SwatchStrip(bool column = false)
    {
        column_ = column;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.SupportsTransparentBackColor, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Grouping;
        // The size is set here so the strip has its palette width before the first layout, without
        // waiting for Reload.
        Rescale();
    }

    public string? Current {
        get => current_; set {
            // Current is compared case-insensitively, matching OnPaint and the accessible Value. A
            // hex that differs only in letter case neither repaints nor changes which cell is
            // current.
            if (string.Equals(current_, value, StringComparison.OrdinalIgnoreCase)) return;
            current_ = value; Invalidate();
        } }
    private string? current_;
    /// <summary>
    /// hot_ is the hovered cell, or -1 when none is hovered. focusIndex_ is the keyboard cell and
    /// starts at 0.
    /// </summary>
    private int hot_ = -1, focusIndex_;

    private Rectangle CellRect(int i)
        => new(i * (Cell + Pitch), 0, Cell, Cell);

    private int IndexAt(Point p)
    {
        // The hit test walks the shared cell rectangles in order. A point in a gap or past the end
        // gives -1.
        for (var i = 0; i < items_.Count; i++) if (CellRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        for (var i = 0; i < items_.Count; i++)
        {
            var (_, hex) = items_[i];
            var isCurrent = string.Equals(hex, current_, StringComparison.OrdinalIgnoreCase);
            // The hover look is suppressed on the cell that shows the focus outline, so the two
            // effects do not stack.
            HotSwatchItem.Draw(e.Graphics, CellRect(i), hex, isCurrent, i == hot_ && !(Focused && i == focusIndex_));

            if (Focused && i == focusIndex_)
            {
                var sf = DeviceDpi / 96f;
                var r = CellRect(i);

                // The focused swatch gets an accent outline.
                using var p = new Pen(Chrome.Accent, 2f * sf);
                // SmoothingMode is restored afterwards, so the next cell's HotSwatchItem.Draw runs
                // with the mode the strip was given.
                var prev = e.Graphics.SmoothingMode;
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = Chrome.RoundedRect(new RectangleF(r.X + sf, r.Y + sf,
                                     r.Width - 2f * sf, r.Height - 2f * sf), 4f * sf))
                    e.Graphics.DrawPath(p, path);
                e.Graphics.SmoothingMode = prev;
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = IndexAt(e.Location);
        // The strip repaints only when the hovered cell changes, not on every mouse move within a
        // cell.
        if (i == hot_) return; hot_ = i; Invalidate();
    }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot_ = -1; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var i = IndexAt(e.Location);
        // A pick happens on the press rather than on Click, and only for the left button over a
        // cell. The press also moves the focus index to that cell.
        if (i < 0 || e.Button != MouseButtons.Left) return;
        focusIndex_ = i;
        Picked?.Invoke(items_[i].stroke, (ModifierKeys & Keys.Shift) != 0);
    }

    // Left/Right move focus (wrapping), Home/End jump; Enter/Space picks.
    protected override bool IsInputKey(Keys keyData)
    {
        // Shift is masked off so Shift+arrow counts too. Without this override, the arrows and
        // Home/End would go to focus navigation and never reach OnKeyDown.
        var k = keyData & ~Keys.Shift;
        return k is Keys.Left or Keys.Right or Keys.Home or Keys.End
            || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        var n = items_.Count;
        switch (e.KeyCode)
        {
            // Adding n before the modulo keeps the result non-negative. With 8 cells, Left from 0
            // gives (0 + 7) % 8 = 7.
            case Keys.Left: focusIndex_ = (focusIndex_ + n - 1) % n; break;
            case Keys.Right: focusIndex_ = (focusIndex_ + 1) % n; break;
            case Keys.Home: focusIndex_ = 0; break;
            case Keys.End: focusIndex_ = n - 1; break;
            // Enter and Space pick without repainting, because the focus does not move.
            case Keys.Enter or Keys.Space:
                Picked?.Invoke(items_[focusIndex_].stroke, e.Alt);
                e.Handled = true;
                return;
            // Other keys return before Handled and Invalidate, which leaves them to normal
            // processing.
            default: return;
        }
        e.Handled = true;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override AccessibleObject CreateAccessibilityInstance() => new StripAccessible(this);

    // Exposes each swatch as its own child so a screen reader names the one in focus.
    private sealed class StripAccessible(SwatchStrip strip) : Control.ControlAccessibleObject(strip)
    {
        public override AccessibleRole Role => AccessibleRole.Grouping;
        /// <summary>
        /// Children are counted live from items_, so a Reload shows up on the next query.
        /// </summary>
        public override int GetChildCount() => strip.items_.Count;
        public override AccessibleObject? GetChild(int index)
            => index < 0 || index >= strip.items_.Count ? null
                : new SwatchAccessible(strip, this, index);
    }

    private sealed class SwatchAccessible(SwatchStrip strip, AccessibleObject parent, int index) : AccessibleObject
    {
        public override AccessibleObject? Parent => parent;
        public override AccessibleRole Role => AccessibleRole.PushButton;
        /// <summary>
        /// The name setter does nothing, so assistive tools cannot rename a swatch.
        /// </summary>
        public override string Name { get => AccessibleText.Swatch(strip.items_[index].name); set { } }
        /// <summary>
        /// Only the swatch matching Current reports a value. The rest report an empty string.
        /// </summary>
        public override string Value
            => string.Equals(strip.items_[index].stroke, strip.current_, StringComparison.OrdinalIgnoreCase)
                ? "current stroke colour" : "";
        public override string DefaultAction => "Press";
        public override Rectangle Bounds
            => strip.IsHandleCreated
                ? strip.RectangleToScreen(strip.CellRect(index)) : Rectangle.Empty;
        /// <summary>
        /// Activation through assistive tools picks with the modifier flag set to false.
        /// </summary>
        public override void DoDefaultAction() => strip.Picked?.Invoke(strip.items_[index].stroke, false);
    }
}
