/*
 * A label that paints its own text through Chrome, honouring Padding, TextAlign and a ShowsTick
 * flag. It can outline the text with a focus ring. Sizing, painting and the ring all measure with
 * Chrome.CaptionSize at the control's DeviceDpi, so the three stay consistent.
 */
namespace Allelin;

// A plain caption painted with Chrome.DrawCaption, with an optional focus ring.
internal sealed class CaptionLabel : System.Windows.Forms.Label
{
    private bool _focusRing;
    /// <summary>
    /// Passed straight to Chrome.DrawCaption on each paint; changing it does not invalidate by
    /// itself.
    /// </summary>
    public bool ShowsTick { get; set; } = true;

    public CaptionLabel()
    {
        // Opting into user painting with double buffering lets OnPaint draw everything
        // flicker-free. SupportsTransparentBackColor is what allows a Transparent BackColor here.
        SetStyle(
            System.Windows.Forms.ControlStyles.UserPaint |
            System.Windows.Forms.ControlStyles.AllPaintingInWmPaint |
            System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer |
            System.Windows.Forms.ControlStyles.SupportsTransparentBackColor,
            true);
    }

    // Draws a focus ring around the caption's text.
    public bool FocusRing
    {
        get => _focusRing;
        set
        {
            // A repeated value returns early without a repaint.
            if (_focusRing == value)
            {
                return;
            }

            _focusRing = value;
            Invalidate();
        }
    }

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        // Unlike CaptionItem, this ignores the proposed size and the stock label's size; the
        // result is the caption plus both paddings.
        var text = Chrome.CaptionSize(Text, Font, DeviceDpi);

        // A little room past the drawn text.
        return new System.Drawing.Size(
            text.Width + Padding.Horizontal + 2,
            text.Height + Padding.Vertical);
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        // The client area minus Padding on every side; both the caption and the ring are laid out
        // within it.
        var inner = new System.Drawing.Rectangle(
            Padding.Left,
            Padding.Top,
            ClientSize.Width - Padding.Horizontal,
            ClientSize.Height - Padding.Vertical);

        Chrome.DrawCaption(
            e.Graphics,
            Text,
            Font,
            inner,
            ForeColor,
            ShowsTick,
            DeviceDpi,
            TextAlign);

        if (!_focusRing)
        {
            return;
        }

        // The ring fits the caption's length, on the end the caption is drawn at.
        var size = Chrome.CaptionSize(Text, Font, DeviceDpi);

        // Only the horizontal part of TextAlign matters here. For example, inner.X 4, inner.Width
        // 100 and a 40-wide caption give left 84 for right alignment and 34 for centre. The ring
        // is not clipped, so a caption wider than inner pushes it outside.
        int left = TextAlign is System.Drawing.ContentAlignment.TopRight
            or System.Drawing.ContentAlignment.MiddleRight
            or System.Drawing.ContentAlignment.BottomRight
            ? inner.Right - size.Width
            : TextAlign is System.Drawing.ContentAlignment.TopCenter
                or System.Drawing.ContentAlignment.MiddleCenter
                or System.Drawing.ContentAlignment.BottomCenter
                ? inner.X + (inner.Width - size.Width) / 2
                : inner.X;
        // The ring is always centred vertically in inner, even for Top or Bottom alignments.
        var ring = new System.Drawing.Rectangle(
            left,
            inner.Y + (inner.Height - size.Height) / 2,
            size.Width,
            size.Height);

        Chrome.DrawFocusRing(e.Graphics, ring, DeviceDpi);
    }
}
