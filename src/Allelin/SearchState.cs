using System.Globalization;

namespace Allelin;

/// <summary>
/// The find box's state — query, options, the hits gathered so far — applied as the engine's batches
/// arrive. Every batch is stamped with the query it was asked for (an answer can be slower than the
/// next keystroke), which is how a stale batch is recognised as stale.
///
/// A sheet search covers the open file; a set search covers every file in the set. A set's hits
/// each carry their file and are kept as one group per file, ordered by where the file was listed,
/// so a later batch replaces only its own file's group.
/// </summary>
internal sealed class SearchState
{
    public string Query { get; private set; } = "";
    public SearchOptions Options { get; private set; } = new(false, false, false, true);
    public SearchScope Scope { get; private set; }

    /// <summary>How far the current sheet search has got, shown under the field.</summary>
    public int PagesSearched { get; private set; }

    /// <summary>The hit the search is showing on the drawing (the highlighted one), if any.</summary>
    public int? Selected { get; private set; }

    /// <summary>The hit the last Enter went to — where the Enters after it carry on from.</summary>
    public int? Jumped { get; private set; }

    public string Error { get; private set; } = "";
    public bool Done { get; private set; } = true;
    public string Progress { get; private set; } = "";

    /// <summary>Whether there is a search to show — a non-empty query.</summary>
    public bool Shown => Query.Length > 0;

    public bool IsVisual => Query == "Visual search";
    public IReadOnlyList<TextHit> Hits => _hits;

    /// <summary>Forget everything and start a new search. Also called with an empty query to clear.</summary>
    public void Begin(string query, SearchOptions options, SearchScope scope)
    {
        Query = query;
        Options = options;
        Scope = scope;
        _hits = [];
        _byFile.Clear();
        Jumped = Selected = null;
        Error = "";
        Done = query.Length == 0;
        PagesSearched = 0;
        Progress = "";
    }

    public void Clear() => Begin("", Options, Scope);

    /// <summary>True when the stored search is for this query, these options and this scope.</summary>
    public bool Matches(string query, SearchOptions options, SearchScope scope) =>
        Shown
        && Query == query
        && Options == options
        && Scope == scope;

    /// <summary>
    /// Where Enter goes when the same search is asked again: the selected hit when it hasn't been
    /// jumped to yet, otherwise the next one.
    /// </summary>
    public int? ReturnTarget(string query, SearchOptions options, SearchScope scope)
    {
        if (!Matches(query, options, scope) || Error.Length > 0 || _hits.Count == 0)
        {
            return null;
        }

        if (Selected is int selected && Jumped != selected)
        {
            return selected;
        }

        return Step(1);
    }

    // ─── Folding a batch in ───

    /// <summary>
    /// True when the batch was taken in. A set batch replaces its file's group and the hits are
    /// rebuilt file by file; a sheet batch replaces the hits wholesale. The selected and jumped
    /// hits are found again in the new list.
    /// </summary>
    public bool Accept(SearchBatch batch, string? openKey, string openName)
    {
        if (!Shown || batch.Query != Query)
        {
            return false;
        }

        bool set = batch.Scope == "set";
        var keepSelected = HitAt(Selected);
        var keepJumped = HitAt(Jumped);

        if (batch.Error.Length > 0 && batch.File.Length == 0)
        {
            Error = batch.Error;
        }

        if (set)
        {
            if (Scope != SearchScope.Set)
            {
                return false;
            }

            if (batch.Key.Length > 0)
            {
                string name = batch.File.Length > 0 ? batch.File : batch.Key;
                _byFile[batch.Key] = (
                    batch.FileIndex >= 0 ? batch.FileIndex : _byFile.Count,
                    batch.Hits.Select(h => h with { Key = batch.Key, File = name }).ToList());
            }

            if (batch.Done)
            {
                Done = true;
            }

            _hits = _byFile.Values.OrderBy(f => f.Order).SelectMany(f => BySheet(f.Hits)).ToList();
        }
        else
        {
            if (Scope != SearchScope.Sheet)
            {
                return false;   // a single-sheet batch for a search that's since turned into a set one
            }

            _hits = BySheet(batch.Hits.Select(h => h with { Key = openKey ?? "", File = openName }).ToList());
            Done = batch.Done;
            PagesSearched = batch.PagesSearched;
        }

        Selected = IndexOf(keepSelected);
        Jumped = IndexOf(keepJumped);
        return true;
    }

    public bool Accept(SearchProgressMessage progress)
    {
        if (!Shown || progress.Query != Query)
        {
            return false;
        }

        Progress = progress.Finished ? "" : SearchText.Searching(progress.Done + 1, progress.Total);
        return true;
    }

    public void SetProgress(string? text)
    {
        if (Shown)
        {
            Progress = text ?? "";
        }
    }

    /// <summary>The run ended (early stop / cancel) — nothing more will follow.</summary>
    public void Finish(string? error = null)
    {
        if (!Shown)
        {
            return;
        }

        Done = true;
        Progress = "";
        if (!string.IsNullOrEmpty(error))
        {
            Error = error;
        }
    }

    /// <summary>Hits ordered by sheet, a sheet's markup hits before its text hits, otherwise as found.</summary>
    public static List<TextHit> BySheet(IEnumerable<TextHit> hits) =>
        [.. hits.Select((h, i) => (h, i)).OrderBy(x => x.h.Page).ThenBy(x => !x.h.IsMarkup ? 1 : 0).ThenBy(x => x.i).Select(x => x.h)];

    private TextHit? HitAt(int? index) =>
        index is int i && i >= 0 && i < _hits.Count ? _hits[i] : null;

    private int? IndexOf(TextHit? hit)
    {
        if (hit is null)
        {
            return null;
        }

        int found = _hits.FindIndex(h =>
            h.Key == hit.Key
            && h.Page == hit.Page
            && h.Kind == hit.Kind
            && h.MarkupId == hit.MarkupId
            && h.Field == hit.Field
            && h.MatchStart == hit.MatchStart
            && h.Text == hit.Text
            && h.Rect.SequenceEqual(hit.Rect));
        return found < 0 ? null : found;
    }

    // ─── Moving through the hits ───

    public int? Step(int delta)
    {
        if (!Shown || _hits.Count == 0)
        {
            return null;
        }

        int count = _hits.Count;
        int next = Selected is int current
            ? ((current + delta) % count + count) % count
            : delta < 0 ? count - 1 : 0;
        Selected = next;
        return next;
    }

    public void Select(int hit)
    {
        if (hit >= 0 && hit < _hits.Count)
        {
            Selected = hit;
        }
    }

    public void Deselect() => Selected = null;

    public void Jump(int hit)
    {
        if (hit < 0 || hit >= _hits.Count)
        {
            return;
        }

        Jumped = Selected = hit;
    }

    public List<TextHit> HitsOf(string key) =>
        _hits.Where(h => string.Equals(h.Key, key, StringComparison.Ordinal)).ToList();

    // ──── one result table, for the set's hits and the open sheet's ────

    /// <summary>The result list's rows: a file row per file (set search), a sheet row per sheet, then its hits.</summary>
    public IReadOnlyList<SearchRow> Rows(string? openKey)
    {
        var rows = new List<SearchRow>();
        int start = 0;
        while (start < _hits.Count)
        {
            string key = _hits[start].Key;
            int end = start;
            while (end < _hits.Count && _hits[end].Key == key)
            {
                end++;
            }

            if (Scope == SearchScope.Set)
            {
                rows.Add(new SearchRow(
                    SearchRowKind.File,
                    _hits[start].File.Length > 0 ? _hits[start].File : key,
                    end - start,
                    -1,
                    openKey != null && SetPaths.Comparer.Equals(key, openKey)));
            }

            int sheetStart = start;
            while (sheetStart < end)
            {
                int page = _hits[sheetStart].Page;
                int sheetEnd = sheetStart;
                while (sheetEnd < end && _hits[sheetEnd].Page == page)
                {
                    sheetEnd++;
                }

                rows.Add(new SearchRow(SearchRowKind.Sheet, SearchText.SheetTitle(_hits[sheetStart]), sheetEnd - sheetStart, -1, false));
                for (int i = sheetStart; i < sheetEnd; i++)
                {
                    rows.Add(new SearchRow(SearchRowKind.Hit, "", 0, i, false));
                }

                sheetStart = sheetEnd;
            }

            start = end;
        }

        return rows;
    }

    /// <summary>"3 of 12", or "12+" while the search is still running.</summary>
    public string CountText
    {
        get
        {
            if (!Shown || Error.Length > 0)
            {
                return "";
            }

            int count = _hits.Count;
            string more = Done ? "" : "+";
            if (count == 0)
            {
                return Done ? "0" : "…";
            }

            if (Selected is int selected)
            {
                return string.Create(CultureInfo.InvariantCulture, $"{selected + 1} of {count}{more}");
            }

            return string.Create(CultureInfo.InvariantCulture, $"{count}{more}");
        }
    }

    public string StatusText
    {
        get
        {
            if (!Shown)
            {
                return "";
            }

            if (Error.Length > 0)
            {
                return SearchText.CantSearch(Error);
            }

            int count = _hits.Count;
            if (IsVisual)
            {
                if (Progress.Length > 0)
                {
                    return Progress;
                }

                if (!Done)
                {
                    return "Looking for the symbol…";
                }

                return count != 0
                    ? VisualSearch.Found(count, _hits.Select(h => h.Page).Distinct().Count())
                    : "No other place looks like the symbol";
            }

            if (Progress.Length > 0)
            {
                return SearchText.Hits(count) + " · " + Progress;
            }

            if (!Done)
            {
                return SearchText.Hits(count) + " · " + SearchText.SearchingSheet(PagesSearched);
            }

            if (count == 0)
            {
                return SearchText.NoMatches(Options.Markups);
            }

            int markup = _hits.Count(h => h.IsMarkup);
            int files = _hits.Select(h => h.Key).Distinct(StringComparer.Ordinal).Count();
            return SearchText.Hits(count)
                + (markup > 0 ? SearchText.InMarkups(markup) : "")
                + (Scope == SearchScope.Set ? SearchText.InFiles(files) : "");
        }
    }

    private List<TextHit> _hits = [];
    private readonly Dictionary<string, (int Order, List<TextHit> Hits)> _byFile = new(StringComparer.Ordinal);
}
