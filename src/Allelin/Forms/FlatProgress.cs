using System.Diagnostics;

namespace Allelin;

/// <summary>
/// A progress bar drawn flat in the theme: a rounded track in the sunken colour and the part done in the accent.
/// Its marquee, for work of unknown length, is a segment of accent gliding along the track, drawn here rather
/// than by the system so it looks the same in every theme. It takes the members of a <see cref="ProgressBar"/>
/// the dialogs set.
/// </summary>
internal sealed class FlatProgress : Control
{
    // The marquee's segment is this share of the track; a pass takes this many animation steps.
    private const double SegmentShare = 0.3;
    private const int StepsPerPass = 30;

    // How often the marquee is redrawn while it runs, in milliseconds.
    private const int FrameInterval = 16;

    private readonly System.Windows.Forms.Timer _frames = new() { Interval = FrameInterval };
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private ProgressBarStyle _style = ProgressBarStyle.Blocks;
    private int _minimum;
    private int _maximum = 100;
    private int _value;
    private int _speed = 100;

    public FlatProgress()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw,
            true);
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        AccessibleRole = AccessibleRole.ProgressBar;
        _frames.Tick += (_, _) => Invalidate();
    }

    protected override Size DefaultSize => new(100, 14);

    /// <summary>Continuous or Blocks fill to <see cref="Value"/>; Marquee glides without one.</summary>
    public ProgressBarStyle Style
    {
        get => _style;
        set
        {
            if (_style == value) return;
            _style = value;
            _clock.Restart();
            Animate();
            Invalidate();
        }
    }

    public int Minimum
    {
        get => _minimum;
        set
        {
            _minimum = value;
            if (_maximum < value) _maximum = value;
            _value = Math.Clamp(_value, _minimum, _maximum);
            Invalidate();
        }
    }

    public int Maximum
    {
        get => _maximum;
        set
        {
            _maximum = value;
            if (_minimum > value) _minimum = value;
            _value = Math.Clamp(_value, _minimum, _maximum);
            Invalidate();
        }
    }

    /// <summary>How far the work has got, held between <see cref="Minimum"/> and <see cref="Maximum"/>.</summary>
    public int Value
    {
        get => _value;
        set
        {
            var clamped = Math.Clamp(value, _minimum, _maximum);
            if (_value == clamped) return;
            _value = clamped;
            Invalidate();
        }
    }

    /// <summary>The marquee's pace, as a progress bar's: milliseconds per step of its pass; smaller is faster.</summary>
    public int MarqueeAnimationSpeed
    {
        get => _speed;
        set => _speed = Math.Max(1, value);
    }

    /// <summary>The share of the track filled for a value: none at the minimum, all of it at the maximum.</summary>
    internal static double Filled(int value, int minimum, int maximum) =>
        maximum <= minimum ? 0 : Math.Clamp((value - minimum) / (double)(maximum - minimum), 0, 1);

    /// <summary>Where the marquee's segment starts, as a share of the track, <paramref name="elapsed"/>
    /// milliseconds into its glide: it comes in at the left edge and leaves at the right, then starts again.</summary>
    internal static double MarqueeStart(double elapsed, int speed)
    {
        var pass = (double)Math.Max(1, speed) * StepsPerPass;
        var along = elapsed % pass / pass;
        return -SegmentShare + along * (1 + SegmentShare);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        Animate();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Animate();
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        _frames.Stop();
        base.OnHandleDestroyed(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _frames.Dispose();
        base.Dispose(disposing);
    }

    // The frames run only while a marquee is on screen.
    private void Animate()
    {
        if (_style == ProgressBarStyle.Marquee && Visible && IsHandleCreated) _frames.Start();
        else _frames.Stop();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(FieldSkin.ParentBack(this))) g.FillRectangle(back, ClientRectangle);
        var track = new RectangleF(0, 0, Width, Height);
        if (track.Width <= 0 || track.Height <= 0) return;
        var radius = track.Height / 2;
        Chrome.FillRounded(g, Chrome.Sunken, track, radius);
        var ink = Enabled ? Chrome.Accent : Chrome.TextFaint;

        if (_style == ProgressBarStyle.Marquee)
        {
            var start = MarqueeStart(_clock.Elapsed.TotalMilliseconds, _speed);
            var segment = new RectangleF((float)(start * track.Width), 0, (float)(SegmentShare * track.Width), track.Height);
            var state = g.Save();
            using (var clip = Chrome.RoundedRect(track, radius)) g.SetClip(clip);
            Chrome.FillRounded(g, ink, segment, radius);
            g.Restore(state);
            return;
        }

        var done = (float)(Filled(_value, _minimum, _maximum) * track.Width);
        // Less than the bar is tall would round into a dot; the start of the fill is drawn square inside the track.
        if (done <= 0) return;
        var fill = new RectangleF(0, 0, Math.Max(done, track.Height), track.Height);
        var saved = g.Save();
        using (var clip = Chrome.RoundedRect(track, radius)) g.SetClip(clip);
        g.SetClip(new RectangleF(0, 0, done, track.Height), System.Drawing.Drawing2D.CombineMode.Intersect);
        Chrome.FillRounded(g, ink, fill, radius);
        g.Restore(saved);
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new ProgressAccessible(this);

    // A screen reader hears the percentage done; a marquee has none to give.
    private sealed class ProgressAccessible(FlatProgress bar) : ControlAccessibleObject(bar)
    {
        public override string? Value => bar._style == ProgressBarStyle.Marquee
            ? null
            : string.Create(System.Globalization.CultureInfo.CurrentCulture,
                $"{Math.Round(Filled(bar._value, bar._minimum, bar._maximum) * 100)}%");
    }
}
