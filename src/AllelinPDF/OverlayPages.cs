using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The PDFs that can be offered in the dialog, and a count of what one holds.
/// </summary>
internal sealed record OverlayContext(string ThisName,
                                      string? ThisPath,
                                      IReadOnlyList<string> ThisSheets,
                                      OverlayFileList Files,
                                      IDictionary<string, int> Counts)
{
    /// <summary>
    /// How many sheets a PDF holds. One is taken for a file not yet counted.
    /// </summary>
    public int SheetCount(string? file)
    {
        if (file is null) return ThisSheets.Count;
        return Counts.TryGetValue(file, out int n) ? Math.Max(1, n) : 1;
    }

    /// <summary>
    /// The sheets of a file, for its picker: this one's as it stands, and the
    /// plain titles of any other.
    /// </summary>
    public IReadOnlyList<string> SheetItems(string? file)
        => (file is null
                ? ThisSheets
                : OverlayPages.OtherSheetTitles(SheetCount(file)))
            .Select((t, i) => OverlayPages.SheetItem(i, t)).ToList();

    /// <summary>
    /// The companions offered in the dialog, most recent last.
    /// </summary>
    public IReadOnlyList<string> Others => Files.Others(ThisPath);

    /// <summary>Whether a path is the document that is open, however it is spelt.</summary>
    public bool IsThisDocument(string? path)
        => ThisPath is not null
            && AppSettings.SamePath(path, ThisPath);

    /// <summary>Remembers what a choice taught: how many sheets the PDF had.</summary>
    public void Learn(string path, int sheets)
    {
        Counts[path] = sheets;
        Files.Remember(path);
    }
}

/// <summary>What the dialog settled on, and where the overlaid sheets are to go.</summary>
internal sealed record OverlayChoice(OverlayModel Model,
                                     string? SaveTarget);

/// <summary>
/// PDFs the user has chosen as overlay companions, most recent last.
/// </summary>
internal sealed class OverlayFileList
{
    private readonly List<string> _files = new();

    /// <summary>Every file remembered, oldest first.</summary>
    public IReadOnlyList<string> Files => _files;

    /// <summary>The file offered by default - the last one chosen.</summary>
    public string? Last => _files.Count > 0 ? _files[^1] : null;

    /// <summary>Remembers a file, and makes it the one offered next.</summary>
    public void Remember(string path)
    {
        _files.RemoveAll(f => AppSettings.SamePath(f, path));
        _files.Add(path);
    }

    /// <summary>
    /// Every remembered file except the document that is open.
    /// </summary>
    public IReadOnlyList<string> Others(string? thisPath)
        => _files.Where(f => thisPath is null || !AppSettings.SamePath(f, thisPath)).ToList();

    /// <summary>
    /// The pick resolved to a path to read, or <c>null</c> for the document that
    /// is open - which the caller reads off the window instead.
    /// </summary>
    public string? Choose(string path, string? thisPath)
    {
        if (thisPath is not null && AppSettings.SamePath(path, thisPath))
            return null;

        Remember(path);
        return path;
    }
}
