/*
 * Checks TourOverlay.Place, which returns the top-left corner of the tour card for a target
 * rectangle, a window and a gap. The card goes below the target if it fits, otherwise above,
 * otherwise to the side. It is kept inside the window, and centred when there is no target.
 */
namespace Allelin.Tests;

/// <summary>Where the tour's card stands beside the thing a step is about.</summary>
public class TourOverlayTests
{
    private static readonly Rectangle Window = new(0, 0, 1000, 700);
    private static readonly Size Card = new(320, 160);

    [Fact]
    public void The_card_goes_under_the_target_else_above_else_beside()
    {
        // Below: the target ends at 40 + 40 = 80, so the card sits at 80 + 8 = 88, aligned with
        // the target's left edge.
        Assert.Equal(new Point(100, 88), TourOverlay.Place(Card, new Rectangle(100, 40, 200, 40), Window, 8));
        // Below would overflow 700, so the card goes above: 600 − 8 − 160 = 432.
        Assert.Equal(new Point(100, 432), TourOverlay.Place(Card, new Rectangle(100, 600, 200, 60), Window, 8));
        // A target from 100 to 680 leaves room neither below nor above, so the card goes to its
        // right at 400 + 8 = 408, level with its top.
        Assert.Equal(new Point(408, 100), TourOverlay.Place(Card, new Rectangle(0, 100, 400, 580), Window, 8));
    }

    [Fact]
    public void The_card_stays_in_the_window_and_is_centred_without_a_target()
    {
        // Aligning with x = 900 would overflow, so the card is held at 1000 − 320 = 680.
        Assert.Equal(new Point(680, 88), TourOverlay.Place(Card, new Rectangle(900, 40, 100, 40), Window, 8));
        // With no target, the card is centred: (1000 − 320) / 2 = 340 and (700 − 160) / 2 = 270.
        Assert.Equal(new Point(340, 270), TourOverlay.Place(Card, null, Window, 8));
    }
}
