namespace Allelin;

/// <summary>
/// Slides one side of a split open or shut: the panel grows from nothing to its size (its width,
/// or its height in a horizontal split) or shrinks to nothing and collapses, on the shell's motion
/// curve. With reduced motion, or while the split is not on screen, it lands at once. Every frame
/// moves the split's divider, so the split's SplitterMoved handlers read <see cref="Running"/> to
/// tell a slide, which is never remembered, from a drag.
/// </summary>
internal sealed class PanelSlide : IDisposable
{
    // As long as the drawers' and the sheets strip's slides.
    private const int Ms = 140;

    private readonly SplitContainer _split;
    private readonly bool _panel1;
    private Tween? _tween;
    private bool _running;
    private int _minSize;

    /// <param name="split">The split whose panel slides.</param>
    /// <param name="collapsePanel1">True when the panel that slides is Panel1, false for Panel2.</param>
    public PanelSlide(SplitContainer split, bool collapsePanel1)
    {
        _split = split;
        _panel1 = collapsePanel1;
    }

    /// <summary>True from the slide's first frame until it has landed and its follow-up has run.</summary>
    public bool Running => _running;

    /// <summary>Raised once a slide has landed, after its follow-up, when <see cref="Running"/> is false again.</summary>
    public event Action? Completed;

    /// <summary>
    /// Slides the panel open to <paramref name="target"/> pixels, or shut to nothing, where it
    /// collapses. A slide still running lands first. <paramref name="then"/> runs once the panel
    /// has landed, while the slide still counts as running.
    /// </summary>
    public void Run(bool show, int target, Action then)
    {
        Finish();
        _running = true;
        _minSize = MinSize;
        MinSize = 0; // the panel passes through sizes below its floor on the way
        if (show && Collapsed)
        {
            SetSize(0);
            Collapsed = false;
        }
        var from = Collapsed ? 0 : Size;
        var to = show ? Math.Max(0, target) : 0;
        if (from == to || Chrome.ReduceMotion || !_split.IsHandleCreated || !_split.Visible)
        {
            Land(show, to, then);
            return;
        }
        _tween = new Tween(Ms, e => SetSize((int)Math.Round(from + (to - from) * e)), () => Land(show, to, then));
        _tween.Start();
    }

    /// <summary>Lands a running slide at once, follow-up and all; nothing when none is running.</summary>
    public void Finish() => _tween?.Finish();

    /// <summary>Stops a running slide where it is, without its follow-up.</summary>
    public void Dispose()
    {
        _tween?.Dispose();
        _tween = null;
        _running = false;
    }

    private void Land(bool show, int size, Action then)
    {
        _tween = null;
        try
        {
            SetSize(size);
            if (!show)
            {
                Collapsed = true;
            }
            MinSize = Math.Max(0, Math.Min(_minSize, Extent - _split.SplitterWidth - OtherMinSize));
            then();
        }
        finally
        {
            _running = false;
        }
        Completed?.Invoke();
    }

    /// <summary>The split's length across the divider.</summary>
    private int Extent => _split.Orientation == Orientation.Vertical ? _split.Width : _split.Height;

    /// <summary>The sliding panel's size across the divider.</summary>
    private int Size => _panel1
        ? _split.SplitterDistance
        : Extent - _split.SplitterDistance - _split.SplitterWidth;

    private void SetSize(int size)
    {
        var room = Extent - _split.SplitterWidth;
        if (room <= 0 || _split.IsDisposed)
        {
            return;
        }
        // Within the other panel's floor; the sliding panel's own is 0 while it slides.
        int low = _panel1 ? 0 : _split.Panel1MinSize, high = room - (_panel1 ? _split.Panel2MinSize : 0);
        if (high < low)
        {
            return;
        }
        var distance = Math.Clamp(_panel1 ? size : room - size, low, high);
        if (_split.SplitterDistance != distance)
        {
            _split.SplitterDistance = distance;
        }
    }

    private bool Collapsed
    {
        get => _panel1 ? _split.Panel1Collapsed : _split.Panel2Collapsed;
        set
        {
            if (_panel1)
            {
                _split.Panel1Collapsed = value;
            }
            else
            {
                _split.Panel2Collapsed = value;
            }
        }
    }

    private int OtherMinSize => _panel1 ? _split.Panel2MinSize : _split.Panel1MinSize;

    private int MinSize
    {
        get => _panel1 ? _split.Panel1MinSize : _split.Panel2MinSize;
        set
        {
            if (_panel1)
            {
                _split.Panel1MinSize = value;
            }
            else
            {
                _split.Panel2MinSize = value;
            }
        }
    }
}
