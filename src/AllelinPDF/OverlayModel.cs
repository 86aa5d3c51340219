using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// A source document in a page overlay: a PDF on disk, or this one (the current
/// document, however the merge edited it), and the sheet of it that is printed.
/// </summary>
internal sealed record OverlaySource(string? File,
                                     int Page,
                                     string Color)
{
    /// <summary>Whether the sheet comes from the document that is open.</summary>
    public bool IsThisDocument => File is null;
}

/// <summary>A point on a sheet, in PDF points from the bottom-left corner.</summary>
internal readonly record struct OverlayPoint(double X,
                                             double Y);

/// <summary>One way of lining sheets up, as it appears in the dialog.</summary>
internal sealed record OverlayAlignChoice(OverlayAlign Align,
                                          string Key,
                                          string Title);

/// <summary>
/// The whole of an Overlay Pages: the sheets to be printed over one another, the
/// plain words about them, and whether they can be overlaid yet. A class rather
/// than values passed around, because what happens to the model after the dialog
/// is decided by the dialog, not by whoever asked for it.
/// </summary>
internal sealed class OverlayModel
{
    public const int MinSources = 2;
    public const int MaxSources = 4;

    private readonly List<OverlaySource> _sources;
    private readonly Func<string, int> _sheetCount;
    private IReadOnlyList<IReadOnlyList<OverlayPoint>>? _points;

    public OverlayModel(IEnumerable<OverlaySource> sources,
                        Func<string, int> sheetCount)
    {
        _sheetCount = sheetCount;

        _sources = sources.Take(MaxSources)
            .Select((s, k) => s with
            {
                Color = OverlayPages.NormaliseColor(s.Color, k),
                Page = Math.Max(0, s.Page),
            })
            .ToList();

        while (_sources.Count < MinSources)
            _sources.Add(NextSource());
    }

    /// <summary>The sheets; the last one printed goes on top and is left alone.</summary>
    public IReadOnlyList<OverlaySource> Sources => _sources;

    public OverlayAlign Align { get; private set; }
    public OverlayOutput Output { get; set; }

    /// <summary>What was clicked; <c>null</c> until it has been.</summary>
    public IReadOnlyList<IReadOnlyList<OverlayPoint>>? Points => _points;

    /// <summary>Whether another sheet may be added.</summary>
    public bool CanAdd => _sources.Count < MaxSources;

    /// <summary>Whether one may be removed; the two that started the thing stay.</summary>
    public bool CanRemove => _sources.Count > MinSources;

    /// <summary>
    /// The sheet a new one starts from: not the same sheet again - it would lie
    /// exactly on top of the other and never be noticed - but the next one.
    /// </summary>
    private OverlaySource NextSource()
    {
        int k = _sources.Count;
        OverlaySource? last = _sources.Count > 0 ? _sources[^1] : null;

        int page = last is null
            ? 0
            : Math.Min(last.Page + 1, Math.Max(0, _sheetCount(last.File) - 1));

        return new OverlaySource(last?.File, page, OverlayPages.ColorFor(k));
    }

    /// <summary>Adds a sheet, if there is room for one.</summary>
    public bool AddSource()
    {
        if (!CanAdd) return false;
        _sources.Add(NextSource());
        Forget();
        return true;
    }

    /// <summary>Removes a sheet, if there are more than two left.</summary>
    public bool RemoveSource(int k)
    {
        if (!CanRemove || k < 0 || k >= _sources.Count) return false;
        _sources.RemoveAt(k);
        Forget();
        return true;
    }

    /// <summary>The colour a sheet is printed with, as the dialog lets one be chosen.</summary>
    public void SetColor(int k, string color)
    {
        if (k >= 0 && k < _sources.Count)
            _sources[k] = _sources[k] with { Color = OverlayPages.NormaliseColor(color, k) };
    }

    public void SetPage(int k, int page)
    {
        if (k < 0 || k >= _sources.Count) return;
        _sources[k] = _sources[k] with { Page = Math.Max(0, page) };
        Forget();
    }

    public void SetFile(int k, string? file, int? page = null)
    {
        if (k < 0 || k >= _sources.Count) return;
        int has = page ?? _sources[k].Page;
        _sources[k] = _sources[k] with
        {
            File = file,
            Page = Math.Clamp(has, 0, Math.Max(0, _sheetCount(file) - 1)),
        };
        Forget();
    }

    /// <returns>True when the points have to be picked before going on.</returns>
    public bool SetAlign(OverlayAlign align)
    {
        Align = align;
        return align == OverlayAlign.Points && _points is null;
    }

    public void SetPoints(IReadOnlyList<IReadOnlyList<OverlayPoint>>? points)
    {
        _points = points;
    }

    /// <summary>Picking was abandoned: go back to working the alignment out.</summary>
    public void PickCancelled()
    {
        if (_points is null) Align = OverlayAlign.Automatic;
    }

    private void Forget()
    {
        _points = null;
    }

    /// <summary>Every sheet has the same number of points, two or three.</summary>
    public bool PointsReady
    {
        get
        {
            var points = _points;
            if (points is null || points.Count != _sources.Count) return false;

            int n = points[0].Count;
            return n is >= 2 and <= 3 && points.All(list => list.Count == points[0].Count);
        }
    }

    /// <summary>
    /// What is wrong with the overlay as it stands, if there is anything.
    /// </summary>
    public string? Problem
        => _sources.Count < MinSources
            ? "Overlay Pages needs two sheets or more."
            : _sources.Count > MaxSources
                ? "Overlay Pages takes at most four sheets."
                : Align == OverlayAlign.Points && !PointsReady
                    ? "Pick the same two or three points on each sheet."
                    : null;

    public bool CanOverlay => Problem is null;

    /// <summary>
    /// Whether the Pick Points… button is shown at all - only while the sheets are
    /// to be lined up by points - and what it says.
    /// </summary>
    public bool PickButtonVisible => Align == OverlayAlign.Points;

    public string PickButtonText => PointsReady ? "Edit Points…" : "Pick Points…";

    /// <summary>
    /// Under the Align row: what Points has reached so far. With two points the
    /// note adds what they allow: moving, turning and scaling.
    /// </summary>
    public string PointsNote
    {
        get
        {
            if (Align != OverlayAlign.Points) return "";

            var points = _points;
            if (points is null || points.Count != _sources.Count)
                return "Click the same points on each sheet";

            int n = points.Min(l => l.Count);
            return string.Create(CultureInfo.InvariantCulture, $"{n} points on each sheet") + (n == 2 ? " (move, turn, scale)" : "");
        }
    }

    /// <summary>
    /// Everything a caller needs to hand the engine, as JSON: which sheets, in
    /// what colour, and how they are to be lined up. The sheets are named by the
    /// URL they will be read through, because only the caller knows it.
    /// </summary>
    public JsonObject ToSpec(Func<string, string> urlFor)
    {
        var sources = new JsonArray();

        foreach (var source in _sources)
        {
            var sheet = new JsonObject
            {
                ["page"] = source.Page,
                ["color"] = source.Color,
            };

            if (source.File is { } file)
            {
                sheet["url"] = urlFor(file);
                sheet["file"] = Path.GetFileName(file);
            }

            sources.Add(sheet);
        }

        var spec = new JsonObject { ["sources"] = sources };

        if (Align == OverlayAlign.Points && _points is { } points)
        {
            var list = new JsonArray();
            foreach (var sheet in points)
            {
                var coords = new JsonArray();
                foreach (var p in sheet)
                    coords.Add(new JsonArray { p.X, p.Y });
                list.Add(coords);
            }
            spec["align"] = new JsonObject { ["points"] = list };
        }
        else
        {
            spec["align"] = Align == OverlayAlign.Automatic ? "auto" : "none";
        }

        return spec;
    }

    /// <summary>
    /// <see cref="ToSpec"/>, plus what the runner is to do with the result.
    /// </summary>
    public JsonObject ToRunSpec(Func<string, string> urlFor, string? outUrl)
    {
        var spec = ToSpec(urlFor);

        if (outUrl is not null)
        {
            spec["out"] = outUrl;
            spec["insert"] = false;
        }
        else
        {
            spec["insert"] = true;
        }

        return spec;
    }
}
