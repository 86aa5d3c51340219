using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// One grouped total of a file: its kind, count and display text.
/// </summary>
internal sealed record SetIndexTotal(string Kind, int N, string Text);

/// <summary>
/// One file's slice of the set index: identity, freshness
/// stamp, and the summaries (status counts + totals).
/// </summary>
internal sealed record SetIndexEntry(
    string Path, string Name, string Modified, double Mtime, long Size,
    int Sheets, int Markups,
    IReadOnlyDictionary<string, int> Status,
    IReadOnlyList<SetIndexTotal> Totals,
    string Error = null)
{
    /// <summary>The freshness stamp side - mtime and size.</summary>
    public FileStamp Stamp => new FileStamp(FileStamp.ToMs(Mtime), Size);

    /// <summary>
    /// Slice one file for the set index: its path relative to the folder,
    /// stamp, sheet and markup counts, status counts and the given totals.
    /// </summary>
    public static SetIndexEntry From(string folder, SetFileModel file,
        IReadOnlyList<SetIndexTotal> totals)
    {
        return new SetIndexEntry(
            Path: SetPaths.Relative(folder, file.Path),
            Name: file.Name,
            Modified: Markup.Iso(DateTimeOffset.FromUnixTimeMilliseconds(file.Stamp.MtimeMs)),
            Mtime: file.Stamp.Seconds,
            Size: file.Stamp.Size,
            Sheets: file.Sheets,
            Markups: file.ListedCount,
            Status: file.StatusCounts(),
            Totals: totals,
            Error: file.Error);
    }
}
