/*
 * A toolbar label that measures and paints its text through Chrome instead of the stock renderer.
 * It can also outline the text with a focus ring. It uses the owning strip's DPI, or 96 when it
 * has no owner, so that sizes, drawing and the ring agree.
 */
namespace Allelin;

// A toolbar caption drawn with Chrome.DrawCaption, with an optional focus ring
// around its text.
internal sealed class CaptionItem : System.Windows.Forms.ToolStripLabel
{
    private bool _focusRing;

    public CaptionItem(string text) : base(text)
    {
    }

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size constrainingSize)
    {
        int dpi = Owner?.DeviceDpi ?? 96;
        var text = Chrome.CaptionSize(Text ?? "", Font, dpi);

        // The width is the measured caption plus horizontal padding and 2 spare pixels. The height
        // is never less than the stock label's own preferred height.
        return new System.Drawing.Size(
            text.Width + Padding.Horizontal + 2,
            System.Math.Max(text.Height, base.GetPreferredSize(constrainingSize).Height));
    }

    // Draws a focus ring around the caption's text.
    public bool FocusRing
    {
        get => _focusRing;
        set
        {
            // Setting the same value again skips the repaint.
            if (_focusRing == value)
            {
                return;
            }

            _focusRing = value;
            Invalidate();
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        int dpi = Owner?.DeviceDpi ?? 96;

        // Only horizontal padding is applied, so the text area spans the item's full height.
        var inner = new System.Drawing.Rectangle(
            Padding.Left,
            0,
            Width - Padding.Horizontal,
            Height);

        // Passes true in the slot where CaptionLabel passes its ShowsTick.
        Chrome.DrawCaption(
            e.Graphics,
            Text ?? "",
            Font,
            inner,
            ForeColor,
            true,
            dpi,
            System.Drawing.ContentAlignment.MiddleLeft);

        if (!_focusRing)
        {
            return;
        }

        var size = Chrome.CaptionSize(Text ?? "", Font, dpi);
        // The ring is centred vertically and clipped to the inner width; e.g. Height 24 and a
        // caption 16 high give a top of 4.
        var ring = new System.Drawing.Rectangle(
            inner.X,
            (Height - size.Height) / 2,
            System.Math.Min(size.Width, inner.Width),
            size.Height);

        Chrome.DrawFocusRing(e.Graphics, ring, dpi);
    }
}
