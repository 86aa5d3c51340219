namespace Allelin;

/// <summary>Eases a double toward a target over ms. Idle when finished.</summary>
internal sealed class Fader
{
    private double _from, _to, _start;
    private readonly int _ms;
    public Fader(int durationMs = 90) => _ms = Math.Max(1, durationMs);

    public double Target => _to;

    /// <summary>Set a new target. instant snaps without animating.</summary>
    public void Set(double target, double now, bool instant = false)
    {
        if (target == _to && !instant) return;
        _from = instant ? target : Value(now);
        _to = target;
        _start = now;
    }

    /// <summary>Current eased value at now.</summary>
    public double Value(double now)
    {
        var t = Math.Clamp((now - _start) / _ms, 0d, 1d);
        return _from + (_to - _from) * Theme.Ease(t);
    }

    public bool Running(double now) => _from != _to && (now - _start) < _ms;
}
