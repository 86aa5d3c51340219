namespace Allelin;

/// <summary>How "Reduce file size" replaces the original: the document's full path, the backup
/// path beside it, and whether this run keeps a backup of the original.
/// Unsaved markups ride along either way.</summary>
internal sealed record ReducePlan(string DocumentPath, string BackupPath, bool BackupKeptNow)
{
    /// <summary>The plan for <paramref name="documentPath"/>. The backup is named after the
    /// document with ".bak" added; it is kept now only when no backup was made before.</summary>
    public static ReducePlan For(string documentPath, bool alreadyBackedUp)
    {
        var document = System.IO.Path.GetFullPath(documentPath);
        return new ReducePlan(document, document + ".bak", !alreadyBackedUp);
    }

    public string FileName => System.IO.Path.GetFileName(DocumentPath);
    public string BackupName => System.IO.Path.GetFileName(BackupPath);

    /// <summary>The guard dialog: what is being decided, what happens instead, and the cancel.
    /// While a backup already exists (<see cref="BackupKeptNow"/> is false) the larger version
    /// isn't kept again—the dialog says so.</summary>
    public string Title => "Replace “" + FileName + "” with the smaller file?";
    public string Body => BackupKeptNow
        ? "The file on disk is replaced (a copy of it is kept as “" + BackupName + "” beside it) and opened again. "
          + "Unsaved markups are part of the smaller file."
        : "The file on disk is replaced and opened again. “" + BackupName + "” still holds the version from before "
          + "this session's first save; the larger version is not kept. Unsaved markups are part of the smaller file.";

    /// <summary>The suggested name for the save dialog's Save-as answer: the original's name
    /// with " reduced" added.</summary>
    public static string SaveAsName(string documentPath) =>
        System.IO.Path.GetFileNameWithoutExtension(documentPath) + " reduced.pdf";

    public bool IsDocument(string target) => AppSettings.SamePath(System.IO.Path.GetFullPath(target), DocumentPath);
    public string ReplaceTip => $"Write the smaller file over “{FileName}” (the original is kept as “{BackupName}” as a backup)";
}
