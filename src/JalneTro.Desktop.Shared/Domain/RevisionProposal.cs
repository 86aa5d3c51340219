namespace Allelin;

/// <summary>
/// One row's worth of AI-read revision entries: a single revision NUMBER,
/// its description and date, the sheets it was issued on, and the variants
/// contributed by each sheet.
///
/// A single revision is read off its own sheets as the same number + date
/// (genuinely shows differ, so we do not collapse free-text text), but
/// the AI may mis-read an OCR: one sheet says "06/14/24", another "06/15/24".
/// Those then reconcile to two distinct variants under one number, which is
/// the "conflict" the reviewer resolves, by picking the right variant, or
/// picking neither (Use = false, the row is dropped).
/// </summary>
internal sealed record RevisionProposal(
    string                       Number,
    string                       Description,
    string                       Date,
    IReadOnlyList<int>           Sheets,
    bool                         Use,
    IReadOnlyList<string>        Conflict,
    IReadOnlyList<RevisionVariant> Variants,
    string?                      ExistingDescription = null,
    string?                      ExistingDate        = null)
{
    public bool HasConflict => Conflict.Count > 0;
}
