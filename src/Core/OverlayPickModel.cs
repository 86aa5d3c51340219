using System.Globalization;

namespace Allelin;

/// <summary>
/// The alignment point-pick dialog's pure pieces: per-pane marker lists, hit-testing and the
/// count rules.
/// </summary>
sealed class OverlayPickModel
{
    sealed class Pane
    {
        public readonly List<OverlayPoint> Markers = [];
        public double[] Transform = OverlaySourcePicture.Identity;
        public double Width = double.PositiveInfinity;
        public double Height = double.PositiveInfinity;
    }

    /// <summary>Fewest points a pick asks for — two (move, turn, scale).</summary>
    internal const int MinPoints = 2;

    /// <summary>Most points a pick asks for - three (plus skew).</summary>
    internal const int MaxPoints = 3;

    /// <summary>The dialog's title, button and status texts.</summary>
    internal const string Title = "Pick Points — Overlay Pages", UseButton = "Use Points", ClearButton = "Clear",
        FitButton = "Fit", Loading = "Loading…", CouldntDraw = "Couldn't draw the sheet", CanvasLabel = "click to place points";

    private readonly List<Pane> _panes;

    /// <summary>One pane per sheet, at most four.</summary>
    internal OverlayPickModel(int panes) =>
        _panes = [.. Enumerable.Range(0, Math.Clamp(panes, 0, 4)).Select(_ => new Pane())];

    /// <summary>How many sheet panes exist.</summary>
    internal int PaneCount => _panes.Count;

    /// <summary>One pane's markers in picture pixels (origin top left), in placement order.</summary>
    internal IReadOnlyList<OverlayPoint> Markers(int pane) => _panes[pane].Markers;

    /// <summary>Records the pane's sheet as drawn: its pixel width and height and the picture
    /// transform its points live under; a transform without six values is the identity.</summary>
    internal void SetImage(int pane, double width, double height, double[] transform)
    {
        var p = _panes[pane];
        p.Width = width;
        p.Height = height;
        p.Transform = transform.Length == 6 ? transform : OverlaySourcePicture.Identity;
    }

    /// <summary>
    /// Reseeds a pane's markers from user-space points under its current transform: each one is
    /// mapped to pixels and clamped into the sheet, like a placed marker.
    /// </summary>
    internal void SetMarkersFromUser(int pane, IEnumerable<OverlayPoint> user)
    {
        var p = _panes[pane];
        p.Markers.Clear();
        foreach (var u in user.Take(MaxPoints)) p.Markers.Add(Clamp(p, OverlayTransform.ToPixels(p.Transform, u)));
    }

    private static OverlayPoint Clamp(Pane p, OverlayPoint at) =>
        new(Math.Min(Math.Max(0, at.X), p.Width), Math.Min(Math.Max(0, at.Y), p.Height));

    /// <summary>
    /// The marker a press at <paramref name="at"/> lands on in pane <paramref name="pane"/>, or
    /// null: the marker's own dot or its badge, within 14 screen pixels.
    /// <paramref name="zoom"/> divides the radius into picture pixels.
    /// </summary>
    internal int? Hit(int pane, OverlayPoint at, double zoom)
    {
        var radius = 14 / Math.Max(zoom, 1e-6);
        var r2 = 16 / Math.Max(zoom, 1e-6);
        var m = _panes[pane].Markers;
        for (var i = 0; i < m.Count; i++)
        {
            if (Distance(m[i], at) < radius) return i;
            if (Distance(new OverlayPoint(m[i].X + r2, m[i].Y - r2), at) < radius) return i;
        }
        return null;
    }

    private static double Distance(OverlayPoint a, OverlayPoint b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// A press on pane <paramref name="pane"/> at <paramref name="at"/>: with remove it removes the
    /// marker hit; otherwise a marker hit grabs it, and an empty spot places a new one while the
    /// pane has fewer than three.
    /// </summary>
    internal (OverlayPress Press, int Index) Press(int pane, OverlayPoint at, double zoom, bool remove)
    {
        var p = _panes[pane];
        var point = Clamp(p, at);
        if (Hit(pane, point, zoom) is { } i)
        {
            if (!remove) return (OverlayPress.Grabbed, i);
            p.Markers.RemoveAt(i);
            return (OverlayPress.Removed, i);
        }
        if (p.Markers.Count >= MaxPoints) return (OverlayPress.Full, -1);
        p.Markers.Add(point);
        return (OverlayPress.Placed, p.Markers.Count - 1);
    }

    /// <summary>Moves marker <paramref name="index"/> in pane <paramref name="pane"/>, clamped.</summary>
    internal void Drag(int pane, int index, OverlayPoint to)
    {
        var p = _panes[pane];
        if (index >= 0 && index < p.Markers.Count) p.Markers[index] = Clamp(p, to);
    }

    /// <summary>Removes marker <paramref name="index"/> of pane <paramref name="pane"/>, or does nothing.</summary>
    internal void Remove(int pane, int index)
    {
        var m = _panes[pane].Markers;
        if (index >= 0 && index < m.Count) m.RemoveAt(index);
    }

    /// <summary>Clears pane <paramref name="pane"/>'s markers (the Clear button).</summary>
    internal void Clear(int pane) => _panes[pane].Markers.Clear();

    /// <summary>Per-pane marker counts, in pane order.</summary>
    internal IReadOnlyList<int> Counts => [.. _panes.Select(p => p.Markers.Count)];

    /// <summary>True when there are two or more panes and all carry the same count in
    /// [MinPoints, MaxPoints].</summary>
    internal bool CanUse
    {
        get
        {
            var counts = Counts;
            if (_panes.Count < 2) return false;
            var first = counts[0];
            return first is >= MinPoints and <= MaxPoints && counts.All(n => n == first);
        }
    }

    /// <summary>
    /// Every pane's points in USER space (PDF units under its current transform), pane order,
    /// or null when the panes aren't ready.
    /// </summary>
    internal IReadOnlyList<IReadOnlyList<OverlayPoint>> UserPoints() =>
        CanUse ? [.. _panes.Select(p => (IReadOnlyList<OverlayPoint>)p.Markers.Select(m => OverlayTransform.ToUser(p.Transform, m)).ToList())] : null;

    /// <summary>A pane's marker count text ("0 of 3").</summary>
    internal string CountText(int pane) => string.Create(CultureInfo.InvariantCulture, $"{_panes[pane].Markers.Count} of {3}");

    /// <summary>The button labels.</summary>
    internal static string ClearLabel(int pane) => "Clear the points on sheet " + (pane + 1);
    internal static string ZoomLabel(int pane) => "Zoom sheet " + (pane + 1);

    /// <summary>A pane's canvas accessible name — "Sheet N: click to place points".</summary>
    internal static string PaneLabel(int pane) => "Sheet " + (pane + 1) + ": click to place points";

    /// <summary>A pane's name: the sheet's 1-based order number and its title ("2. Summary").</summary>
    internal static string PaneName(int pane, string name) => string.Create(CultureInfo.InvariantCulture,
        $"{pane + 1}. {name}");

    /// <summary>
    /// The dialog's hint: how to start when no pane has points, what the points will do once every
    /// pane has the same usable count, otherwise the counts still to match.
    /// </summary>
    internal string Hint
    {
        get
        {
            var counts = Counts;
            if (counts.All(n => n == 0))
                return "Click a point you can find on every sheet (a grid intersection, a column corner), then the same point on the others. Three points far apart are best.";
            if (CanUse)
                return string.Create(CultureInfo.InvariantCulture, $"{counts[0]} points on each sheet")
                    + (counts[0] == 2
                        ? ": the sheets will be moved, turned and scaled to match. A third point also corrects skew."
                        : ". Drag a marker to adjust it, Alt-click to remove it.");
            return "Pick the same number of points, in the same order, on each sheet ("
                + string.Join(" · ", counts.Select(n => n.ToString(CultureInfo.InvariantCulture))) + ").";
        }
    }
}
