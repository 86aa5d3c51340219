namespace Allelin;

/// <summary>
/// A change to what the viewer calls the sheets.
/// </summary>
/// <remarks>
/// <para>
/// Every key in <c>Labels</c> is a sheet that changes, carrying the new name,
/// or null when the sheet should show its number. A sheet left out of the map
/// keeps its name.
/// </para>
/// <para>
/// <c>Edited</c> says whether the document was marked edited.
/// </para>
/// <para>
/// <c>Titles</c> works the same way for the sheet titles; null leaves every
/// title as it was.
/// </para>
/// </remarks>
internal sealed record SheetLabelUpdate(
    IReadOnlyDictionary<int, string?> Labels,
    bool Edited,
    IReadOnlyDictionary<int, string?>? Titles = null)
{
    /// <summary>Whether this reply reports anything at all.</summary>
    public bool Any => Labels.Count > 0 || Titles?.Count > 0;
}
