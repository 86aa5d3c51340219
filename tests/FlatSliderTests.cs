/*
 * Checks the pure arithmetic behind the flat slider. ValueAt maps a click position on a track to
 * the nearest value and clamps it to the range. PositionOf goes the other way. Ticks picks tick
 * values across the range.
 */
namespace Allelin.Tests;

/// <summary>Where on the flat slider a value sits, and the value a click lands on.</summary>
public class FlatSliderTests
{
    [Fact]
    public void A_click_takes_the_nearest_value_and_stops_at_the_ends()
    {
        // The track runs from 7 to 153 and the values from 150 to 254, so a click on the left edge
        // gives the minimum and one on the right edge gives the maximum.
        Assert.Equal(150, FlatSlider.ValueAt(7, 7, 153, 150, 254));
        Assert.Equal(254, FlatSlider.ValueAt(153, 7, 153, 150, 254));
        // Here 80 lies (80 − 7) / 146 = 0.5 of the way along, and 150 + 0.5 × 104 = 202.
        Assert.Equal(202, FlatSlider.ValueAt(80, 7, 153, 150, 254));
        Assert.Equal(150, FlatSlider.ValueAt(-40, 7, 153, 150, 254));
        Assert.Equal(254, FlatSlider.ValueAt(400, 7, 153, 150, 254));
        // PositionOf followed by ValueAt must give back the value it started from.
        Assert.Equal(55, FlatSlider.ValueAt(FlatSlider.PositionOf(55, 7, 163, 10, 100), 7, 163, 10, 100));
    }

    [Fact]
    public void Ticks_run_from_end_to_end_unless_they_would_crowd()
    {
        Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90, 100 }, FlatSlider.Ticks(10, 100, 10, 156, 3));
        // A step of 4 from 0 gives 0, 4 and 8, and the top of the range, 10, is still added as a
        // last tick off the step.
        Assert.Equal(new[] { 0, 4, 8, 10 }, FlatSlider.Ticks(0, 10, 4, 100, 3));
        // A step of 1 across only 96 wide would crowd, so only the two ends are kept.
        Assert.Equal(new[] { 0, 100 }, FlatSlider.Ticks(0, 100, 1, 96, 3));
    }
}
