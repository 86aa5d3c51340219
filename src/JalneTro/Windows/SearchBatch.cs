namespace Allelin;

/// <summary>
/// One batch of search results the page posted: the query it answers, the hits found so far,
/// whether the scan is finished and how many pages it has walked, plus where it searched.
/// </summary>
internal sealed record SearchBatch(
    string Query,
    IReadOnlyList<TextHit> Hits,
    bool Done,
    int PagesSearched,
    string Error = "",
    string Scope = "",
    string File = "",
    string Key = "",
    int FileIndex = -1,
    string Cached = "",
    bool Cancelled = false);
