/*
 * Checks the measurement helpers on Measure and MeasureSlope, several of them inside a chosen
 * culture. Scales are built from presets or from two lengths and then relabelled, recalibrated or
 * converted to another unit. Typed lengths and depths are parsed with an optional unit, which is
 * written back through a ref argument only when the text names one. Slopes are stored on a JSON
 * markup as a value for the whole run, with optional overrides for single segments.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin.Tests;

/// <summary>Lengths typed and shown at a scale: the scale dialogs, calibration, a volume's depth
/// and a measurement's slope.</summary>
public class MeasureTests
{
    [Fact]
    public void A_scale_reads_as_its_preset_name_or_as_its_two_lengths()
    {
        InCulture("en-US", () =>
        {
            // A preset is found by its exact label, and ToScale turns it into a scale with the
            // given precision.
            var preset = Measure.FindPreset("1/8\" = 1'-0\"")!;
            Assert.Equal("1/8\" = 1'-0\"", preset.ToScale(16).Label);
            // This preset displays in feet and inches, shown by the code "ftin".
            Assert.Equal("ftin", preset.ToScale(16).Display);
            Assert.Equal("0.25 in = 1 ft", Measure.Custom(0.25, "in", 1, "ft", 16).Label);
            // The world length 1/3 is labelled as 0.3333, even though the last argument here is 2.
            Assert.Equal("1 mm = 0.3333 m", Measure.Custom(1, "mm", 1 / 3d, "m", 2).Label);
            // A label that matches no preset gives null rather than a near match.
            Assert.Null(Measure.FindPreset("1/5\" = 1'-0\""));
        });
    }

    [Fact]
    public void Numbers_show_and_read_back_in_the_users_culture()
    {
        InCulture("de-DE", () =>
        {
            // Under de-DE the decimal comma is used for display.
            Assert.Equal("12,5", Measure.Number(12.5, 4));
            // A tiny negative value rounds to "0", with no minus sign.
            Assert.Equal("0", Measure.Number(-0.00001, 4));
            var unit = "ft";
            // Both the culture's comma and a plain dot are read as the decimal mark. Text with no
            // unit leaves unit as it was.
            Assert.Equal(12.5, Measure.ParseLength("12,5", ref unit));
            Assert.Equal(12.5, Measure.ParseLength("12.5", ref unit));
            Assert.Equal("ft", unit);
        });
    }

    /// <summary>
    /// Each case gives the text, the unit before, the length read and the unit after. For example,
    /// 12' 6 1/2" reads as 12 + 6.5 / 12 = 12.541666… ft. Inches alone become "in", and words such
    /// as "yards" map to "yd".
    /// </summary>
    [Theory]
    [InlineData("10", "ft", 10, "ft")]
    [InlineData("3.5 m", "ft", 3.5, "m")]
    [InlineData("12'-6\"", "m", 12.5, "ft")]
    [InlineData("12' 6 1/2\"", "m", 12.541666666666666, "ft")]
    [InlineData("6 1/2\"", "ft", 6.5, "in")]
    [InlineData("5'", "m", 5, "ft")]
    [InlineData("2 yards", "ft", 2, "yd")]
    public void A_typed_length_keeps_or_names_its_unit(string text, string before, double length, string after)
    {
        var unit = before;
        // The comparison is to 9 decimal places, because fractional feet and inches do not come
        // out exact.
        Assert.Equal(length, Measure.ParseLength(text, ref unit)!.Value, 9);
        Assert.Equal(after, unit);
    }

    /// <summary>
    /// Blank text, words, negatives, unknown units and a zero denominator all give null, and the
    /// unit is left untouched.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("foo")]
    [InlineData("-3")]
    [InlineData("3 furlongs")]
    [InlineData("1/0")]
    public void Anything_else_is_no_length_and_leaves_the_unit(string text)
    {
        var unit = "ft";
        Assert.Null(Measure.ParseLength(text, ref unit));
        Assert.Equal("ft", unit);
    }

    [Fact]
    public void A_depth_keeps_the_unit_it_was_typed_in_and_shows_blank_when_there_is_none()
    {
        var unit = "m";
        // A depth takes the unit it was typed in, replacing "m" with "in".
        Assert.Equal(0.25, Measure.ParseDepth("0.25 in", ref unit, CultureInfo.InvariantCulture));
        Assert.Equal("in", unit);
        // Yards are not accepted as a depth unit, although a length accepts them, and the failed
        // parse keeps "in".
        Assert.Null(Measure.ParseDepth("2 yd", ref unit, CultureInfo.InvariantCulture));
        Assert.Equal("in", unit);
        Assert.Equal("1.5", Measure.DepthText(1.5, CultureInfo.InvariantCulture));
        // A depth of zero or null displays as blank text.
        Assert.Equal("", Measure.DepthText(0, CultureInfo.InvariantCulture));
        Assert.Equal("", Measure.DepthText(null, CultureInfo.InvariantCulture));
    }

    [Fact]
    public void A_calibration_gives_one_inch_or_millimetre_of_paper_to_so_much_of_the_world()
    {
        var measure = Measure.FindPreset("1/8\" = 1'-0\"")!.ToScale(16);
        // Here 144 page units measured as 20 ft give 1 in to 10 ft. Below, 72 units measured as
        // 2.54 m give 1 mm to 0.1 m. Both work out at 72 page units to the inch, and the scale's
        // precision of 16 is kept.
        var feet = Measure.Calibrate(144, 20, "ft", measure);
        Assert.Equal(("in", 1d, "ft", 10d), (feet.PageUnit, feet.PageLength, feet.WorldUnit, feet.WorldLength));
        Assert.Equal(16, feet.Precision);

        // Converting the 1/8" scale to metres keeps a world length of 1 ft as 0.3048 m, with
        // precision 2.
        var inMetres = Measure.ForUnit("m", measure);
        Assert.Equal(("m", 2d), (inMetres.Display, inMetres.Precision));
        Assert.Equal(0.3048, inMetres.WorldLength, 9);
        var metres = Measure.Calibrate(72, 2.54, "m", inMetres);
        Assert.Equal(("mm", 1d, "m"), (metres.PageUnit, metres.PageLength, metres.WorldUnit));
        Assert.Equal(0.1, metres.WorldLength, 9);
        // Asking for the unit the scale already has returns the same instance.
        Assert.Same(measure, Measure.ForUnit("ft", measure));
    }

    [Fact]
    public void Only_measure_types_measure_and_nonzero_bulges_are_arcs()
    {
        Assert.True(Measure.IsMeasureType("measureCount"));
        Assert.False(Measure.IsMeasureType("polyline"));
        // Each nonzero bulge counts as one arc, negative ones included: 0.4 and −1 make 2.
        Assert.Equal(2, Measure.ArcCount(JsonNode.Parse("[0, 0.4, -1, 0]")!.AsArray()));
        Assert.Equal("1 arc segment", Measure.ArcText(1));
        Assert.Equal("2 arc segments", Measure.ArcText(2));
    }

    /// <summary>
    /// Valid slopes are blank (clears the slope), a ratio, a percentage, an angle in degrees or a
    /// rise with a unit. A bare number, 95°, or a ratio over zero is invalid.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("1:12", true)]
    [InlineData("8 %", true)]
    [InlineData("4.5°", true)]
    [InlineData("3'-6\"", true)]
    [InlineData("0.9 m", true)]
    [InlineData("12", false)]
    [InlineData("95°", false)]
    [InlineData("1:0", false)]
    [InlineData("steep", false)]
    public void A_slope_is_a_gradient_or_a_rise_with_its_unit(string text, bool valid)
    {
        Assert.Equal(valid, MeasureSlope.Valid(text));
    }

    [Fact]
    public void A_segment_given_its_own_slope_leaves_the_others_on_the_runs_gradient()
    {
        // Four points make a run of three segments.
        var run = (JsonObject)JsonNode.Parse("""{"type":"measurePolylength","geometry":{"points":[[0,0],[1,0],[2,0],[3,0]]}}""")!;
        MeasureSlope.Set(run, "1:12");
        Assert.Equal("1:12", MeasureSlope.Text(run));
        Assert.True(MeasureSlope.UsesTable([run]));

        // Overriding segment 1 keeps the run's gradient on segments 0 and 2, and the run's text
        // then reads as Mixed.
        MeasureSlope.SetSegment(run, 1, "8 %");
        Assert.Equal(["1:12", "8 %", "1:12"], MeasureSlope.Segments(run).Select(s => s.Slope));
        Assert.Equal(MeasureSlope.Mixed, MeasureSlope.Text(run));

        // A rise given for the whole run is not copied onto segments, so setting segment 0 leaves
        // the other two blank.
        MeasureSlope.Set(run, "3'-6\"");
        MeasureSlope.SetSegment(run, 0, "2 %");
        Assert.Equal(["2 %", "", ""], MeasureSlope.Segments(run).Select(s => s.Slope));

        // Whitespace counts as blank and clears every slope, leaving an empty "measure" object
        // behind.
        MeasureSlope.ApplyToAll(run, " ");
        Assert.Equal("", MeasureSlope.Text(run));
        Assert.Equal("{}", run["measure"]!.ToJsonString());
    }

    /// <summary>
    /// Runs the test under the named culture and restores the previous culture in finally, so a
    /// failing assertion cannot leave another culture set for later tests on the same thread.
    /// </summary>
    private static void InCulture(string name, Action test)
    {
        var was = CultureInfo.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
        try
        {
            test();
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = was;
        }
    }
}
