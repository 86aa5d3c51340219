namespace Allelin;

/// <summary>
/// The result of reading a sheet set for revision entries with the AI: every
/// row reconciled under its revision NUMBER, ready to be merged into the
/// project's revision list. <see cref="Sheets"/> records, per sampled sheet,
/// what was read, shown in the dialog so the user can see where each row came
/// from, and spot a mis-read before adding.
/// </summary>
internal sealed record DetectedRevisions(
    IReadOnlyList<RevisionProposal>  Rows,
    IReadOnlyList<RevisionSheetRead> Sheets,
    int                              Read)
{
    public static DetectedRevisions Empty { get; } =
        new([], [], 0);
}
