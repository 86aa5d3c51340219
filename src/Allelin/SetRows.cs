using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The set's markup rows: column lists folded into one union by trimmed, case-insensitive name, each file's cells remapped onto that union, and each row keyed by its file's position in the list.</summary>
internal static class SetRows
{
    /// <summary>The separator character for composite keys.</summary>
    public const char KeySeparator = '\u0001';

    /// <summary>A file name without its ".pdf" extension; other names unchanged.</summary>
    public static string Stem(string fileName)
    {
        if (!fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return fileName;
        return fileName[..^4];
    }

    /// <summary>
    /// One row's file index as fixed-width decimal, so an ordinal sort puts
    /// file 2 before file 10.
    /// </summary>
    public static string FileGroupKey(MarkupRow row) =>
        row.FileIndex.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A row's file label: the file name stem, the sheet when it differs from
    /// the stem, and the author's initials, joined with " · ".
    /// </summary>
    public static string Trailing(MarkupRow r)
    {
        var stem = Stem(r.FileName);
        var parts = new List<string> { stem };
        if (r.Sheet.Length > 0 && !string.Equals(r.Sheet, stem, StringComparison.CurrentCultureIgnoreCase))
            parts.Add(r.Sheet);
        var initials = MarkupList.Initials(r.Author);
        if (initials.Length > 0) parts.Add(initials);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The union of several column lists: each distinct trimmed name once, in
    /// first-seen order, matched case-insensitively, and keyed "col" plus its
    /// position in the union.
    /// </summary>
    public static List<ColumnDef> UnionColumns(IEnumerable<IEnumerable<ColumnDef>> lists)
    {
        var union = new List<ColumnDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var list in lists)
            foreach (var column in list)
            {
                var name = column.Name.Trim();
                if (name.Length != 0 && seen.Add(name.ToLowerInvariant()))
                    union.Add(column with
                    {
                        Key = "col" + union.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        Name = name
                    });
            }
        return union;
    }

    /// <summary>A file's column keys mapped onto the union's keys by folded name.</summary>
    public static Dictionary<string, string> KeyMap(IEnumerable<ColumnDef> from, IReadOnlyList<ColumnDef> union)
    {
        var byName = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var column in union)
            byName[column.Name.Trim().ToLowerInvariant()] = column.Key;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var column in from)
            if (byName.TryGetValue(column.Name.Trim().ToLowerInvariant(), out var key))
                map[column.Key] = key;
        return map;
    }

    static IReadOnlyDictionary<string, string> Remap(
        IReadOnlyDictionary<string, string>? values, IReadOnlyDictionary<string, string> map)
    {
        var remapped = new Dictionary<string, string>(StringComparer.Ordinal);
        if (values is not null)
            foreach (var (key, value) in values)
                if (map.TryGetValue(key, out var target))
                    remapped[target] = value;
        return remapped;
    }

    /// <summary>
    /// The set's rows over every file with a loaded model (the open file's own
    /// model where it matches), under the union of their columns.
    /// </summary>
    public static SetRowsResult Compose(
        IReadOnlyList<SetFile> files, SetModelCache cache, string? openKey, DocumentModel? open)
    {
        var models = new List<(SetFile File, int Index, DocumentModel Model)>();
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var model = openKey is not null && open is not null && SetPaths.Comparer.Equals(file.Path, openKey)
                ? open
                : cache.Get(file.Path)?.Model;
            if (model is not null) models.Add((file, i, model));
        }
        var columns = UnionColumns(models.Select(m => (IEnumerable<ColumnDef>)m.Model.Columns));
        var rows = new List<MarkupRow>();
        foreach (var (file, index, model) in models)
        {
            var map = KeyMap(model.Columns, columns);
            foreach (JsonObject markup in model.Markups.Where(SetListing.Listed))
            {
                var row = MarkupTable.Row(markup, model);
                rows.Add(row with
                {
                    File = file.Path,
                    FileName = Path.GetFileName(file.Path),
                    FileIndex = index,
                    Custom = Remap(row.Custom, map),
                    Stored = Remap(row.Stored ?? row.Custom, map)
                });
            }
        }
        return new SetRowsResult(rows, columns, models.Count);
    }

    /// <summary>Selected row ids grouped by file; rows without a file go under the open file's key.</summary>
    public static Dictionary<string, List<string>> SelectionByFile(IEnumerable<MarkupRow> selected, string? openKey)
    {
        var byFile = new Dictionary<string, List<string>>(SetPaths.Comparer);
        foreach (var row in selected)
        {
            var key = row.File.Length > 0 ? row.File : openKey ?? "";
            if (!byFile.TryGetValue(key, out var ids))
                byFile[key] = ids = new List<string>();
            ids.Add(row.Id);
        }
        return byFile;
    }

    /// <summary>Whether a row belongs to the open file.</summary>
    public static bool IsOpenFile(MarkupRow row, string? openKey) =>
        row.File.Length == 0 || openKey is not null && SetPaths.Comparer.Equals(row.File, openKey);

    /// <summary>The default CSV file name for a set's markups.</summary>
    public static string CsvName(string setFolder) =>
        Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/')) + " set markups.csv";
}
