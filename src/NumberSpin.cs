namespace Allelin;

/// <summary>
/// How a number box's arrows step it: by <see cref="Step"/>, round a range that wraps, so that stepping past
/// <see cref="Maximum"/> comes back in at <see cref="Minimum"/> and the other way. The maximum itself is the
/// minimum again, as 360° is 0°.
/// </summary>
internal sealed record NumberSpin(double Step, double Minimum, double Maximum)
{
    /// <summary>An angle in degrees: a degree an arrow, all the way round.</summary>
    public static NumberSpin Turn { get; } = new(1, 0, 360);

    /// <summary><paramref name="value"/> brought into the range, at the two decimals the fields show.</summary>
    public double Wrap(double value)
    {
        var span = Maximum - Minimum;
        if (!double.IsFinite(value) || !(span > 0)) return Minimum;
        var along = (value - Minimum) % span;
        if (along < 0) along += span;
        along = Math.Round(along, 2);
        return along >= span ? Minimum : Minimum + along;
    }

    /// <summary>The value <paramref name="arrows"/> steps on from <paramref name="value"/>: up for more, down
    /// (negative) for less, wrapping round.</summary>
    public double Stepped(double value, int arrows) => Wrap(value + arrows * Step);
}
