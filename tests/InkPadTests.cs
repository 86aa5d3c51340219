namespace Allelin.Tests;

/// <summary>The signature pad's ink: what a stroke keeps, and the curve it is drawn as.</summary>
public class InkPadTests
{
    [Fact]
    public void A_stroke_keeps_its_points_inside_the_pad_and_drops_jitter()
    {
        var pad = new InkPad(450, 140);
        var changes = 0;
        pad.Changed += () => changes++;
        Assert.True(pad.IsEmpty);
        pad.Extend(10, 10);
        Assert.True(pad.IsEmpty);
        pad.Begin(-5, 20);
        pad.Extend(40, 500);
        pad.Extend(40.4, 139.8);
        pad.End();
        pad.Extend(80, 80);
        Assert.Equal(new[] { new InkPoint(0, 20), new InkPoint(40, 140) }, pad.Strokes.Single());
        Assert.Equal(3, changes);
        Assert.Equal(98, pad.BaselineY, 6);
    }

    [Fact]
    public void The_smoothed_curve_runs_through_every_point()
    {
        InkPoint[] points = [new(0, 0), new(10, 20), new(30, 5), new(60, 40)];
        var path = InkPad.Smooth(points);
        Assert.Equal(points[0], path.Start);
        Assert.Equal(points.Skip(1), path.Segments.Select(s => s.End));

        // Points on a line give a curve along the line.
        var straight = InkPad.Smooth([new(0, 0), new(30, 0), new(60, 0)]);
        Assert.All(straight.Segments, s => Assert.True(s.C1.Y == 0 && s.C2.Y == 0 && s.C1.X < s.C2.X));
        Assert.Empty(InkPad.Smooth([new(5, 5)]).Segments);
    }
}
