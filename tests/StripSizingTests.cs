/*
 * Checks StripSizing, the numbers behind the sheets strip. It converts between the strip's height
 * and the paper size of its thumbnails, and clamps stored and dragged heights between a floor of
 * 104 and a cap. It also works out the oversampling and options for a thumbnail request.
 */
namespace Allelin.Tests;

/// <summary>The sheets strip under the drawing: its height, its paper and what a thumbnail
/// request asks for.</summary>
public class StripSizingTests
{
    [Fact]
    public void The_default_strip_holds_72_of_paper_and_asks_for_159_wide()
    {
        // With the default paper of 72, the strip is 104 high and a request asks for 159 wide, and
        // Paper undoes Height.
        Assert.Equal(72, StripSizing.Paper(104));
        Assert.Equal(104, StripSizing.Height(72));
        Assert.Equal(159, StripSizing.RequestWidth(72));
    }

    /// <summary>
    /// Zero, negative and NaN heights fall back to 104, and 40 is raised to the 104 floor. 200.4
    /// rounds to 200, and 5000 is capped at 352.
    /// </summary>
    [Theory]
    [InlineData(0, 104)]
    [InlineData(-5, 104)]
    [InlineData(double.NaN, 104)]
    [InlineData(40, 104)]
    [InlineData(200.4, 200)]
    [InlineData(5000, 352)]
    public void A_stored_height_is_clamped_and_nonsense_is_the_default(double stored, int height)
    {
        Assert.Equal(height, StripSizing.StoredHeight(stored));
    }

    [Fact]
    public void Every_paper_step_has_its_own_height_and_comes_back_from_it()
    {
        Assert.Equal(72, StripSizing.PaperSteps[0]);
        // PaperSteps must start at 72 and ascend, and every step must round-trip through Height
        // and Paper.
        Assert.Equal(StripSizing.PaperSteps.OrderBy(p => p), StripSizing.PaperSteps);
        foreach (var paper in StripSizing.PaperSteps)
            Assert.Equal(paper, StripSizing.Paper(StripSizing.Height(paper)));
    }

    [Fact]
    public void The_strip_lays_at_its_stored_height_held_down_to_what_the_window_leaves()
    {
        // A window size of 0 leaves the stored height unchanged.
        Assert.Equal(250, StripSizing.Laid(250, 0, 0));
        Assert.Equal(250, StripSizing.Laid(250, 900, 40));
        // A 400 window with 40 taken holds the strip to 160. A 150 window still gets the 104
        // floor. Here 400 − 40 − 160 and the 500 − 300 cap below both leave 200 for the rest of
        // the window.
        Assert.Equal(160, StripSizing.Laid(250, 400, 40));
        Assert.Equal(104, StripSizing.Laid(250, 150, 40));
    }

    [Fact]
    public void A_drag_holds_between_the_floor_and_the_cap()
    {
        var max = StripSizing.MaxStrip(500, 0);
        Assert.Equal(300, max);
        // A drag below the floor stops at 104, and one past the cap stops at 300. In between,
        // 180.6 rounds to 181.
        Assert.Equal(104, StripSizing.Drag(20, max));
        Assert.Equal(181, StripSizing.Drag(180.6, max));
        Assert.Equal(300, StripSizing.Drag(480, max));
    }

    [Fact]
    public void Thumbnails_are_oversampled_below_a_2x_screen_within_the_pixel_budget()
    {
        // Screens below 2× are oversampled 2×, while a 2× screen gets 1×. An explicit factor is
        // used as given, and 0 becomes 1.
        Assert.Equal(2, StripSizing.Oversample(1, 72, null));
        Assert.Equal(2, StripSizing.Oversample(1.5, 72, null));
        Assert.Equal(1, StripSizing.Oversample(2, 72, null));
        Assert.Equal(3, StripSizing.Oversample(1, 72, 3));
        Assert.Equal(1, StripSizing.Oversample(1, 72, 0));
        // At paper 400 on a 1.5× screen, oversampling falls back to 1×, within the pixel budget.
        Assert.Equal(1, StripSizing.Oversample(1.5, 400, null));
    }

    [Fact]
    public void A_request_carries_the_box_and_the_density_to_render_at()
    {
        // The box is the paper size, and the density is the screen scale times the oversampling:
        // 1.5 × 2 = 3.0.
        var options = StripSizing.RequestOptions(72, 1.5, 2);
        Assert.Equal(72, (int)options["box"]!);
        Assert.Equal(3.0, (double)options["dpr"]!);
    }
}
