namespace Allelin;

// Hover fades, driven by one timer that runs only while some fade is moving.
// Faders live in a weak table so a destroyed control's state goes with it.
internal static class HoverFades
{
    private static System.Windows.Forms.Timer? _timer;

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Fader> Faders = new();

    private static readonly System.Collections.Generic.HashSet<object> Running = new();

    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    private static readonly System.Collections.Generic.Dictionary<object, System.Action> Repaints = new();

    private static double Now => Clock.Elapsed.TotalMilliseconds;

    // The hover amount for a key, 0..1, easing toward it; repaint runs every
    // frame while it is still moving.
    public static double Amount(
        object key,
        bool hover,
        System.Action repaint)
    {
        var fader = Faders.GetValue(key, _ => new Fader(90));

        double now = Now;
        double target = hover ? 1.0 : 0.0;

        if (fader.Target != target)
        {
            fader.Set(target, now, Chrome.ReduceMotion);
        }

        if (fader.Running(now))
        {
            Track(key, repaint);
        }

        return fader.Value(now);
    }

    // A toolbar item's hover amount; callers pass Hovered and invalidate nothing.
    public static double Amount(
        System.Windows.Forms.ToolStripItem item,
        bool hover)
    {
        return Amount(item, hover, () =>
        {
            if (!item.IsDisposed)
            {
                item.Invalidate();
            }
        });
    }

    // Start one shared timer that repaints every running control, then stops.
    private static void Track(
        object key,
        System.Action repaint)
    {
        Repaints[key] = repaint;

        if (!Running.Add(key))
        {
            return;
        }

        if (_timer is null)
        {
            _timer = new System.Windows.Forms.Timer
            {
                Interval = 15
            };

            _timer.Tick += (_, _) =>
                Tick();
        }

        _timer.Start();
    }

    private static void Tick()
    {
        double now = Now;

        foreach (var key in Running.ToList())
        {
            if (Repaints.TryGetValue(key, out var repaint))
            {
                repaint();
            }

            if (!Faders.TryGetValue(key, out var fader) ||
                !fader.Running(now))
            {
                Running.Remove(key);
                Repaints.Remove(key);
            }
        }

        if (Running.Count == 0)
        {
            _timer?.Stop();
        }
    }
}
