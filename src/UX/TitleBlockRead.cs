using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// What Allelin reads off one sheet's title block - the sheet number, the sheet
/// title, and whether that is all it could find.
/// </summary>
/// <param name="Index">1-based sheet number in the document.</param>
/// <param name="Sheet">The itemised sheet identifier, or an empty string when no
/// text could be recovered.</param>
/// <param name="Current">The sheet's current bookmark.</param>
/// <param name="Number">The sheet number block's value, if it could be read.</param>
/// <param name="Title">The sheet title block's value, if it could be read.</param>
/// <param name="NoText">True when the sheet has no text layer at all.</param>
/// <param name="Scanned">True when the found text does not recognise the title
/// block, which usually means a scanned or image-only sheet.</param>
internal sealed record TitleBlockRow(
    int Index,
    string Sheet,
    string Current,
    string Number,
    string Title,
    bool NoText,
    bool Scanned);

/// <summary>
/// Everything reading the title blocks learns from the sheets.
/// </summary>
/// <param name="Rows">One row per sheet, in document order.</param>
/// <param name="Count">The number of sheets read.</param>
/// <param name="NoText">Sheets with no text layer.</param>
/// <param name="Scanned">Sheets whose text does not include the title block.</param>
/// <param name="Bookmarks">Sheets that already have a bookmark.</param>
internal sealed record TitleBlockRead(
    IReadOnlyList<TitleBlockRow> Rows,
    int Count,
    int NoText,
    int Scanned,
    int Bookmarks);

/// <summary>
/// One sheet's place in the identifier series and what bookmark it would get.
/// </summary>
/// <param name="Index">1-based sheet number in the document.</param>
/// <param name="Label">The page label the numbering choice produces, or an empty
/// string when it names nothing.</param>
/// <param name="Bookmark">The bookmark it would become.</param>
/// <param name="Blank">True when the sheet names nothing.</param>
/// <param name="Duplicate">True when the name is already taken.</param>
internal sealed record LabelPreviewRow(
    int Index,
    string Label,
    string Bookmark,
    bool Blank,
    bool Duplicate);

/// <summary>
/// The would-be label for every sheet, and how collision-free it is.
/// </summary>
/// <param name="Rows">One row per sheet, in document order.</param>
/// <param name="Blanks">Sheets that name nothing.</param>
/// <param name="Duplicates">Sheets whose name is taken.</param>
internal sealed record LabelPreview(
    IReadOnlyList<LabelPreviewRow> Rows,
    int Blanks,
    int Duplicates)
{
    /// <summary>Nothing to preview, for a document with no sheets.</summary>
    public static readonly LabelPreview Empty = new([], 0, 0);
}

/// <summary>
/// What the title block source produced.
/// </summary>
/// <param name="Labelled">Sheets that carry a sheet identifier now.</param>
/// <param name="Titled">Sheets that carry a sheet title now.</param>
/// <param name="Added">Bookmarks that did not exist before.</param>
/// <param name="Renamed">Existing bookmarks that were rewritten.</param>
/// <param name="Skipped">Sheets that were left alone.</param>
internal sealed record TitleBlockOutcome(
    int Labelled,
    int Titled,
    int Added,
    int Renamed,
    int Skipped);
