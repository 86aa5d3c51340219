namespace Allelin;

/// <summary>
/// The signature pad's ink, apart from any control: the strokes drawn, each a list of points in the pad's own
/// units (its logical size, whatever size it is shown at), and the baseline a signature is written on. A stroke
/// starts at <see cref="Begin"/>, grows with <see cref="Extend"/> and ends at <see cref="End"/>; every change is
/// announced by <see cref="Changed"/>. <see cref="Smooth"/> turns a stroke's points into the curve it is drawn as.
/// </summary>
internal sealed class InkPad
{
    // The baseline's height, as a share of the pad's from the top: room above for the letters, below for the
    // descenders.
    private const double BaselineShare = 0.7;

    // A point closer than this to the last one (in pad units) adds nothing but jitter.
    private const double MinStep = 1;

    private readonly List<List<InkPoint>> _strokes = [];
    private List<InkPoint>? _stroke;

    public InkPad(int width, int height)
    {
        Width = width;
        Height = height;
    }

    /// <summary>Raised when ink is added.</summary>
    public event Action? Changed;

    /// <summary>The pad's width in its own units.</summary>
    public int Width { get; }

    /// <summary>The pad's height in its own units.</summary>
    public int Height { get; }

    /// <summary>Where the baseline runs, down from the top.</summary>
    public double BaselineY => Height * BaselineShare;

    /// <summary>Whether no ink has been put down.</summary>
    public bool IsEmpty => _strokes.Count == 0;

    /// <summary>The strokes drawn, in order, each as the points it passed through.</summary>
    public IReadOnlyList<IReadOnlyList<InkPoint>> Strokes => _strokes;

    /// <summary>Starts a stroke at a point, held inside the pad. A single point is a dot.</summary>
    public void Begin(double x, double y)
    {
        _stroke = [Inside(x, y)];
        _strokes.Add(_stroke);
        Changed?.Invoke();
    }

    /// <summary>Carries the stroke on to a point, held inside the pad; nothing happens outside a stroke or for a
    /// point too near the last.</summary>
    public void Extend(double x, double y)
    {
        if (_stroke is null) return;
        var point = Inside(x, y);
        var last = _stroke[^1];
        if (Math.Abs(point.X - last.X) < MinStep && Math.Abs(point.Y - last.Y) < MinStep) return;
        _stroke.Add(point);
        Changed?.Invoke();
    }

    /// <summary>Ends the stroke being drawn.</summary>
    public void End()
    {
        if (_stroke is null) return;
        _stroke = null;
        Changed?.Invoke();
    }

    private InkPoint Inside(double x, double y) =>
        new(Math.Clamp(double.IsFinite(x) ? x : 0, 0, Width), Math.Clamp(double.IsFinite(y) ? y : 0, 0, Height));

    /// <summary>
    /// A stroke as a smooth curve through every one of its points: a Catmull-Rom spline as cubic Béziers, each
    /// point's tangent running from the point before it to the point after (the ends stand in for their missing
    /// neighbours). A stroke of one point is a curve with no segments.
    /// </summary>
    public static InkPath Smooth(IReadOnlyList<InkPoint> points)
    {
        if (points.Count == 0) return new InkPath(new InkPoint(0, 0), []);
        var segments = new List<InkSegment>(Math.Max(0, points.Count - 1));
        for (var i = 0; i + 1 < points.Count; i++)
        {
            var before = points[Math.Max(0, i - 1)];
            var from = points[i];
            var to = points[i + 1];
            var after = points[Math.Min(points.Count - 1, i + 2)];
            var c1 = new InkPoint(from.X + (to.X - before.X) / 6, from.Y + (to.Y - before.Y) / 6);
            var c2 = new InkPoint(to.X - (after.X - from.X) / 6, to.Y - (after.Y - from.Y) / 6);
            segments.Add(new InkSegment(c1, c2, to));
        }
        return new InkPath(points[0], segments);
    }
}
