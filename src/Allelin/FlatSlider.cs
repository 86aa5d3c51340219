namespace Allelin;

/// <summary>
/// A slider drawn flat in the theme, in place of the system's track bar: a thin rounded track, the part up to the
/// value in the accent, a round thumb and, unless <see cref="TickStyle"/> is None, a tick every
/// <see cref="TickFrequency"/>. A click puts the thumb where it lands and a drag carries it; the arrow keys step by
/// <see cref="SmallChange"/>, Page Up and Page Down by <see cref="LargeChange"/>, Home and End go to the ends.
/// It takes the members of a <see cref="TrackBar"/> its users set.
/// </summary>
internal sealed class FlatSlider : Control
{
    // At 96 dpi: the thumb's width, the track's thickness, a tick's length and its gap from the thumb.
    private const int ThumbSize = 14;
    private const float TrackThickness = 4f;
    private const float TickLength = 3f, TickGap = 2f;

    private int _minimum;
    private int _maximum = 10;
    private int _value;
    private int _tickFrequency = 1;
    private TickStyle _tickStyle = TickStyle.BottomRight;
    private bool _dragging;
    private bool _hover;

    public FlatSlider()
    {
        SetStyle(
            ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw
            | ControlStyles.Selectable,
            true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Slider;
    }

    /// <summary>Raised whenever the value changes, by the user or by code.</summary>
    public event EventHandler? ValueChanged;

    protected override Size DefaultSize => new(104, 26);

    public int Minimum
    {
        get => _minimum;
        set
        {
            _minimum = value;
            if (_maximum < value) _maximum = value;
            Value = _value;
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
            Value = _value;
            Invalidate();
        }
    }

    /// <summary>The value, held between <see cref="Minimum"/> and <see cref="Maximum"/>.</summary>
    public int Value
    {
        get => _value;
        set
        {
            var clamped = Math.Clamp(value, _minimum, _maximum);
            if (_value == clamped) return;
            _value = clamped;
            Invalidate();
            AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The step of an arrow key or a turn of the wheel.</summary>
    public int SmallChange { get; set; } = 1;

    /// <summary>The step of Page Up and Page Down.</summary>
    public int LargeChange { get; set; } = 5;

    /// <summary>The values between two ticks.</summary>
    public int TickFrequency
    {
        get => _tickFrequency;
        set
        {
            _tickFrequency = value;
            Invalidate();
        }
    }

    /// <summary>Where the ticks go: under the track, over it, both or none.</summary>
    public TickStyle TickStyle
    {
        get => _tickStyle;
        set
        {
            _tickStyle = value;
            Invalidate();
        }
    }

    /// <summary>
    /// The value at <paramref name="x"/> along a track from <paramref name="left"/> to <paramref name="right"/>:
    /// rounded to the nearest whole value and held to the range past either end.
    /// </summary>
    internal static int ValueAt(double x, double left, double right, int minimum, int maximum)
    {
        if (maximum <= minimum || right <= left) return minimum;
        var share = Math.Clamp((x - left) / (right - left), 0, 1);
        return minimum + (int)Math.Round(share * (maximum - minimum), MidpointRounding.AwayFromZero);
    }

    /// <summary>Where <paramref name="value"/> sits along a track from <paramref name="left"/> to
    /// <paramref name="right"/>.</summary>
    internal static double PositionOf(int value, double left, double right, int minimum, int maximum) =>
        maximum <= minimum ? left : left + (right - left) * (Math.Clamp(value, minimum, maximum) - minimum) / (maximum - minimum);

    /// <summary>The values that get a tick: the minimum, every <paramref name="frequency"/> after it, and the
    /// maximum. Ticks closer than <paramref name="closest"/> pixels on a track <paramref name="length"/> long
    /// would run into a bar, so then only the ends get one.</summary>
    internal static IReadOnlyList<int> Ticks(int minimum, int maximum, int frequency, double length, double closest)
    {
        if (maximum <= minimum) return [minimum];
        if (frequency <= 0 || length * frequency / (maximum - minimum) < closest) return [minimum, maximum];
        var ticks = new List<int>();
        for (long v = minimum; v < maximum; v += frequency) ticks.Add((int)v);
        ticks.Add(maximum);
        return ticks;
    }

    // The thumb's centre runs between these, so that it stays whole at either end.
    private float Thumb => LogicalToDeviceUnits(ThumbSize);
    private float TrackLeft => Thumb / 2;
    private float TrackRight => Math.Max(TrackLeft, Width - Thumb / 2);

    // The track sits in the middle, or nearer the edge without ticks when ticks are drawn on one side only.
    private float TrackY
    {
        get
        {
            var ticks = LogicalToDeviceUnits((int)(TickLength + TickGap));
            return _tickStyle switch
            {
                TickStyle.BottomRight => (Height - ticks) / 2f,
                TickStyle.TopLeft => (Height + ticks) / 2f,
                _ => Height / 2f,
            };
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        using (var back = new SolidBrush(FieldSkin.ParentBack(this))) g.FillRectangle(back, ClientRectangle);
        var s = DeviceDpi / 96f;
        var y = TrackY;
        var thumb = Thumb;
        var at = (float)PositionOf(_value, TrackLeft, TrackRight, _minimum, _maximum);
        var thickness = TrackThickness * s;
        var ink = Enabled ? Chrome.Accent : Chrome.TextFaint;

        var track = new RectangleF(TrackLeft, y - thickness / 2, TrackRight - TrackLeft, thickness);
        Chrome.FillRounded(g, Chrome.Sunken, track, thickness / 2);
        Chrome.FillRounded(g, ink, new RectangleF(track.X, track.Y, at - track.X, thickness), thickness / 2);
        using (var edge = new Pen(Chrome.Border, 1f))
        using (var path = Chrome.RoundedRect(track, thickness / 2))
        {
            var mode = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawPath(edge, path);
            g.SmoothingMode = mode;
        }

        if (_tickStyle != TickStyle.None)
        {
            using var pen = new Pen(Enabled ? Chrome.BorderStrong : Chrome.Border, Math.Max(1f, s));
            var reach = thumb / 2 + TickGap * s;
            foreach (var v in Ticks(_minimum, _maximum, _tickFrequency, TrackRight - TrackLeft, 3 * s))
            {
                var x = (float)Math.Round(PositionOf(v, TrackLeft, TrackRight, _minimum, _maximum));
                if (_tickStyle is TickStyle.BottomRight or TickStyle.Both)
                    g.DrawLine(pen, x, y + reach, x, y + reach + TickLength * s);
                if (_tickStyle is TickStyle.TopLeft or TickStyle.Both)
                    g.DrawLine(pen, x, y - reach, x, y - reach - TickLength * s);
            }
        }

        var knob = new RectangleF(at - thumb / 2, y - thumb / 2, thumb, thumb);
        var smoothing = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var face = new SolidBrush(Chrome.Surface)) g.FillEllipse(face, knob);
        using (var rim = new Pen(Enabled && (_hover || _dragging || Focused) ? ink : Chrome.BorderStrong, 1.5f * s))
            g.DrawEllipse(rim, RectangleF.Inflate(knob, -0.75f * s, -0.75f * s));
        g.SmoothingMode = smoothing;
        if (Focused && ShowFocusCues)
            Chrome.DrawFocusRing(g, RectangleF.Inflate(knob, 1.5f * s, 1.5f * s), DeviceDpi);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        Focus();
        _dragging = true;
        Capture = true;
        Value = ValueAt(e.X, TrackLeft, TrackRight, _minimum, _maximum);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging) Value = ValueAt(e.X, TrackLeft, TrackRight, _minimum, _maximum);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (_dragging)
        {
            _dragging = false;
            Capture = false;
            Invalidate();
        }
        base.OnMouseUp(e);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (Focused && e.Delta != 0) Value += Math.Sign(e.Delta) * SmallChange;
    }

    // The keys that move the thumb are the slider's own, not the dialog's focus moves.
    protected override bool IsInputKey(Keys keyData) => (keyData & Keys.KeyCode) switch
    {
        Keys.Left or Keys.Right or Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End
            => (keyData & (Keys.Control | Keys.Alt)) == 0,
        _ => base.IsInputKey(keyData),
    };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || e.Control || e.Alt) return;
        int? next = e.KeyCode switch
        {
            Keys.Left or Keys.Down => _value - SmallChange,
            Keys.Right or Keys.Up => _value + SmallChange,
            Keys.PageDown => _value - LargeChange,
            Keys.PageUp => _value + LargeChange,
            Keys.Home => _minimum,
            Keys.End => _maximum,
            _ => null,
        };
        if (next is not { } value) return;
        Value = value;
        e.Handled = true;
    }

    protected override AccessibleObject CreateAccessibilityInstance() => new SliderAccessible(this);

    // A screen reader hears the value itself.
    private sealed class SliderAccessible(FlatSlider slider) : ControlAccessibleObject(slider)
    {
        public override string? Value
        {
            get => slider.Value.ToString(System.Globalization.CultureInfo.CurrentCulture);
            set
            {
                if (int.TryParse(value, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.CurrentCulture, out var number))
                    slider.Value = number;
            }
        }
    }
}
