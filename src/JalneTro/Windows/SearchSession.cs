namespace Allelin;

using System.Globalization;
using System.Linq;

/// <summary>
/// The state the buffered Find runs off: one search's hits building up as the
/// front feeds back batches. A batch for a query other than the open one is
/// discarded rather than mixed into the new search, and a front that has not
/// finished shows "Searching… 0 of 12 sheets" until a batch lands.
/// </summary>
internal sealed class SearchSession
{
    /// <summary>The matches so far, in the order the scan reaches them.</summary>
    public IReadOnlyList<TextHit> Hits => _hits;

    /// <summary>
    /// The trimmed text being searched for — the identity a batch must carry to
    /// be accepted. Empty when nothing is open, which no batch can carry either.
    /// </summary>
    public string Query { get; private set; } = "";
    /// <summary>Whether the search has run to the end.</summary>
    public bool Done { get; private set; } = true;
    /// <summary>How many pages the all-sheets scan has walked so far.</summary>
    public int PagesSearched { get; private set; }

    private readonly List<TextHit> _hits = new();

    /// <summary>Open a search for the trimmed <paramref name="query"/> and clear the old one. Empty is a closed search.</summary>
    public void Begin(string query)
    {
        Query = query;
        _hits.Clear();
        Done = query.Length == 0;
        PagesSearched = 0;
    }

    /// <summary>
    /// Apply <paramref name="batch"/> only if it is the answer to the search now open (same query).
    /// A batch that starts with the hits already applied replaces them; any other batch has its hits
    /// added to them. Returns whether it was applied, so a caller knows a stale batch from a current one.
    /// </summary>
    public bool Accept(SearchBatch batch)
    {
        if (Query.Length == 0 || batch.Query != Query) return false;
        if (batch.Hits.Count >= _hits.Count
            && _hits.Select((h, i) => Same(h, batch.Hits[i])).All(x => x))
            _hits.Clear();                    // it extends what we have: take the batch's hits whole
        _hits.AddRange(batch.Hits);
        Done = batch.Done;
        PagesSearched = Math.Max(PagesSearched, batch.PagesSearched);
        return true;
    }

    /// <summary>Two hits agree on the page, the text, and where they are.</summary>
    private static bool Same(TextHit a, TextHit b)
        => a.Page == b.Page && a.Text == b.Text && a.Rect.SequenceEqual(b.Rect);

    /// <summary>
    /// What the toolbar says next to the field. "" once it is closed/cleared, so a message that landed
    /// late can't relabel a field that is no longer being searched.
    /// </summary>
    public string Status(int sheetCount, int limit = 500)
    {
        if (Query.Length == 0) return "";
        var c = CultureInfo.CurrentCulture;
        var hits = _hits.Count;
        if (!Done)
        {
            if (sheetCount <= 0) return "Searching…";
            return string.Format(c, "Searching… {0} of {1} sheets",
                Math.Min(PagesSearched, sheetCount), sheetCount);
        }
        if (hits == 0) return "No matches";
        if (hits >= limit) return string.Format(c, "First {0} matches", hits);
        return hits == 1 ? "1 match" : string.Format(c, "{0} matches", hits);
    }
}
