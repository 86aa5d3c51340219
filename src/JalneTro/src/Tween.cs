using System.Diagnostics;

namespace Allelin;

/// <summary>
/// A short eased animation for measured chrome reflow. Each step
/// receives eased progress and the final step snaps to 1.0, so the
/// callback always paints at the real destination after Dispose stops
/// the timer.
/// </summary>
internal sealed class Tween : IDisposable
{
    private readonly int _ms;
    private readonly Action<double> _step;
    private Action? _done;
    private bool _disposed;
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 15 };
    private readonly Stopwatch _clock = new Stopwatch();

    public Tween(int ms, Action<double> step, Action done)
    {
        _ms = Math.Max(1, ms);
        _step = step;
        _done = done;
        _timer.Tick += (_, _) =>
        {
            double c = Math.Min(1, _clock.Elapsed.TotalMilliseconds / _ms);
            if (c >= 1) Finish(); else _step(Theme.Ease(c));
        };
    }

    public void Start()
    {
        _clock.Restart();
        _step(0);
        _timer.Start();
    }

    /// <summary>
    /// Ends immediately at progress 1. The done callback runs once.
    /// </summary>
    public void Finish()
    {
        var done = _done;
        if (done == null) return;
        _done = null;
        Dispose();
        _step(1);
        done();
    }

    public void Dispose()
    {
        _done = null;
        if (_disposed) return;
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
    }
}
