/*
 * Holds one annotation's summary as an immutable record and turns it into display strings. Text
 * maps a column key to a field, shows a zero reply or photo count as blank, looks up keys prefixed
 * with "col:" in Custom, and returns "" for any other unknown key.
 */
namespace Allelin;

/// <summary>
/// An immutable per-annotation summary: one row of the Markups list and one resolved
/// markup in the viewer.
/// </summary>
internal sealed record MarkupRow(
    string Id, int Page, string Sheet, string Type, string Subject, string Author,
    DateTimeOffset? Date, string Status, string Comments, string Measurement,
    double? MeasureValue, string Space, string Label, string Layer, bool Locked, int Replies,
    IReadOnlyDictionary<string, string> Custom,
    string? Stroke = null, string? Fill = null, string Legend = "",
    IReadOnlyDictionary<string, string>? Stored = null)
{
    /// <summary>
    /// The display text of a named column; custom columns are addressed as <c>col:Name</c>.
    /// </summary>
    public string Text(string key, System.Globalization.CultureInfo culture) => key switch
    {
        "subject"    => Subject,
        "author"     => Author,
        "status"     => Status,
        "comments"   => Comments,
        "date"       => MarkupTable.FormatDate(Date, culture),
        "layer"      => Layer,
        "measurement"=> Measurement,
        "length3d"   => Length3D,
        "slope"      => Slope,
        "space"      => Space,
        "label"      => Label,
        "sheet"      => Sheet,
        "replies"    => Replies != 0 ? Replies.ToString(culture) : "",
        "photos"     => Photos != 0 ? Photos.ToString(culture) : "",
        "modifiedBy" => ModifiedBy,
        "file"       => FileName,
        _ => key.StartsWith("col:", StringComparison.Ordinal)
            ? Custom.GetValueOrDefault(key[4..]) ?? ""
            : ""
    };

    public string Revision { get; init; } = "";
    public string Group { get; init; } = "";
    public string ModifiedBy { get; init; } = "";
    public DateTimeOffset? ChangedAt { get; init; }
    public string Length3D { get; init; } = "";
    public string Slope { get; init; } = "";
    /// <summary>
    /// Starts at 1 unless an initializer sets another value.
    /// </summary>
    public int GroupCount { get; init; } = 1;
    public bool GroupMeasure { get; init; }
    public int Photos { get; init; }

    /// <summary>
    /// When Stored is set, only Stored is read, so a key missing there gives "" even if Custom
    /// holds it. Custom is read only when Stored is null.
    /// </summary>
    public string StoredText(string key) => Stored == null
        ? Custom.GetValueOrDefault(key) ?? ""
        : Stored.GetValueOrDefault(key) ?? "";

    // The file this row came from; "" for a single file.
    public string File { get; init; } = "";
    /// <summary>
    /// The "file" column of Text shows this value; File feeds Key.
    /// </summary>
    public string FileName { get; init; } = "";
    public int FileIndex { get; init; }

    /// <summary>
    /// Joins File and Id with U+0001 so equal Ids from different files stay apart, e.g. File
    /// "a.pdf" and Id "7" give "a.pdf", U+0001, "7". With no File, Key is just Id.
    /// </summary>
    public string Key => File.Length == 0 ? Id : $"{File}\u0001{Id}";

    /// <summary>
    /// Always the same string as Key.
    /// </summary>
    public string TotalsId => Key;
}
