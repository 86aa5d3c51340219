using System.IO;

namespace Allelin;

/// <summary>
/// Picking the other issue to compare with: the open PDFs that can be
/// offered, their titles, and the words of the sheet that offers them.
/// </summary>
internal static class CompareWith
{
    public const string Label = "Compare with";
    public const string AnotherFile = "Another File…";
    public const string ChooseButton = "Choose File…";
    public const string OverlayTitle = "Compare With";
    public const string OverlayNote = "Overlay another issue on the sheet on screen: the linework both share dark, this document red, the other blue.";

    private static StringComparison PathCase =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static string Full(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
        {
            return path;
        }
    }

    /// <summary>
    /// The open PDF files other than this one, full paths without duplicates,
    /// that still exist.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string? thisPath, IEnumerable<string> openPaths, Func<string, bool>? exists = null)
    {
        exists ??= File.Exists;
        string? self = thisPath == null ? null : Full(thisPath);
        var found = new List<string>();
        foreach (string path in openPaths)
        {
            if (string.IsNullOrEmpty(path) || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string full = Full(path);
            if (self != null && string.Equals(full, self, PathCase))
            {
                continue;
            }

            if (!found.Any(x => string.Equals(x, full, PathCase)) && exists(full))
            {
                found.Add(full);
            }
        }
        return found;
    }

    /// <summary>
    /// The candidates' file names, with the folder added where two share a
    /// name, followed by the item that opens another file.
    /// </summary>
    public static IReadOnlyList<string> Titles(IReadOnlyList<string> candidates)
    {
        List<string?> names = candidates.Select(p => Path.GetFileName(p)).ToList();
        List<string> titles = candidates.Select((p, i) =>
        {
            string name = names[i] ?? p;
            if (names.Count(n => string.Equals(n, name, PathCase)) < 2)
            {
                return name;
            }

            string folder = Path.GetFileName(Path.GetDirectoryName(p) ?? "");
            return folder.Length > 0 ? name + " — " + folder : name;
        }).ToList();
        titles.Add(AnotherFile);
        return titles;
    }

    /// <summary>The sheet's note for the chosen candidate, or for a file still to be chosen.</summary>
    public static string Body(string thisName, IReadOnlyList<string> candidates, int index)
    {
        if (index < 0 || index >= candidates.Count)
        {
            return $"Compare “{thisName}” with another issue, which you choose next. Each pair of sheets is aligned and the regions that changed are found; clouds go on layer {CompareDocs.Layer}.";
        }

        return CompareDocs.OptionsBody(thisName, Path.GetFileName(candidates[index]));
    }

    /// <summary>The sheet's button for the chosen candidate, or for a file still to be chosen.</summary>
    public static string Button(IReadOnlyList<string> candidates, int index) =>
        index < 0 || index >= candidates.Count ? ChooseButton : CompareDocs.CompareButton;
}
