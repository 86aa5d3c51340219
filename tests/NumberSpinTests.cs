/*
 * Checks the rotation box's wrapping. Turn.Stepped adds a step and wraps the result into a full
 * turn, and Wrap brings any typed angle into that turn. WrappingUpDown.Read parses typed text, and
 * returns null for text that is not a number.
 */
namespace Allelin.Tests;

/// <summary>The rotation box's arrows: a degree a step, round and round.</summary>
public class NumberSpinTests
{
    [Fact]
    public void An_angle_steps_round_past_a_full_turn()
    {
        var turn = NumberSpin.Turn;
        // 359 + 1 wraps to 0, and 0 − 1 wraps to 359.
        Assert.Equal(0, turn.Stepped(359, 1));
        Assert.Equal(359, turn.Stepped(0, -1));
        Assert.Equal(91, turn.Stepped(90, 1));
        // A fractional angle keeps its fraction: 359.5 + 1 = 360.5, which wraps to 0.5.
        Assert.Equal(0.5, turn.Stepped(359.5, 1));
    }

    [Fact]
    public void A_typed_angle_is_brought_into_the_turn()
    {
        var turn = NumberSpin.Turn;
        Assert.Equal(10, turn.Wrap(370));
        Assert.Equal(270, turn.Wrap(-90));
        Assert.Equal(0, turn.Wrap(360));
        // Even 359.999 comes out as 0, not as a value just under 360.
        Assert.Equal(0, turn.Wrap(359.999));
        // Read ignores surrounding spaces and a degree sign, and accepts a comma as the decimal
        // mark.
        Assert.Equal(45.5, WrappingUpDown.Read(" 45,5° "));
        Assert.Null(WrappingUpDown.Read("north"));
    }
}
