namespace Allelin;

/// <summary>
/// The WebView's only route to the disk, and only for PDFs (the downloads interceptor serves .pdf only).
/// A file is a registered id; its bytes are reached through the virtual host only.
/// </summary>
internal sealed partial class DocumentStore
{
    private readonly Dictionary<string, Entry> _files = new(StringComparer.Ordinal);
    private sealed class Entry
    {
        public required string Path;
        public string? Target;
        public string? ExportTarget;
        public string? Source;
        public bool SourceBorrowed;
        public bool ExportRaw;
        public bool ExportOnly;
    }

    // How many export-only tabs each target has. The "already there" guard must count tabs opened
    // for the SAME output, or the second of two concurrent ones overwrites the first's pending
    // save (a full disk between check and commit could otherwise lose it) — #33.
    private static readonly Dictionary<string, int> NewOnly = new(SetPaths.Comparer);

    public string Register(string path)
    {
        var id = Guid.NewGuid().ToString("N");
        _files[id] = new Entry { Path = Path.GetFullPath(path) };
        return id;
    }

    /// <summary>
    /// Register an export-only id: it may Put exactly one PDF to <paramref name="target"/> and
    /// get nothing. Its source path is the target itself, so an intercepted print or batch action
    /// saves the DERIVED output rather than bouncing back through the input — and the print command
    /// can never print the user's input by mistake.
    /// </summary>
    public string RegisterExport(string target, bool raw)
    {
        var full = Path.GetFullPath(target);
        var id = Guid.NewGuid().ToString("N");
        _files[id] = new Entry { Path = full, ExportTarget = full, ExportRaw = raw, ExportOnly = true };
        // Tabs opened for the same output. With more than one, the template-copy path accepts
        // overwriting "new" files already on disk: between the two checks another instance may
        // write into the folder (OneDrive, a cloud-synced folder), and their saves commit on
        // different deadlines — each processing a 500-page batch — so whichever lands last would
        // win. (#33) The save-time guard still catches everything else.
        lock (NewOnly) NewOnly[full] = NewOnly.GetValueOrDefault(full) + 1;
        return id;
    }

    /// <summary>Export-only ids may only Put to their one-shot export target (Rule R2).</summary>
    public bool IsExportOnly(string id) => _files.TryGetValue(id, out var entry) && entry.ExportOnly;

    /// <summary>The message for a template copy that was not allowed to replace an existing file.</summary>
    public static string AlreadyThere(string path)
        => Path.GetFileName(path) + " already exists; the assistant's export did not replace it.";

    /// <summary>Register a recovered autosave: Puts go to the document (once accepted), but every
    /// subsequent read is answered from the copy until it is accepted or discarded.</summary>
    public string RegisterRecovered(string path, string copy)
    {
        var id = Register(path);
        _files[id].Source = Path.GetFullPath(copy);
        return id;
    }

    /// <summary>Register an intercepted command's picture: Put writes the document, reads answer
    /// with the picture until the next render arrives. The picture stays the caller's to
    /// delete (JS removes it once the replacement tab reads it, or on close).</summary>
    public string RegisterPicture(string path, string picture)
    {
        var id = Register(path);
        _files[id].Source = Path.GetFullPath(picture);
        _files[id].SourceBorrowed = true;
        return id;
    }

    /// <summary>Repoint every registered path after a rename (sidecar filename syncing): successor
    /// ids follow the file's new name instead of writing to the old one.</summary>
    public void Rebase(IEnumerable<RenameMove> moves)
    {
        var list = moves.ToList();
        foreach (var entry in _files.Values)
        {
            var moved = list.FirstOrDefault(m => RenameFiles.SamePath(m.From, entry.Path));
            if (moved != null) entry.Path = Path.GetFullPath(moved.To);
            if (entry.Target != null)
            {
                var moved2 = list.FirstOrDefault(m => RenameFiles.SamePath(m.From, entry.Target));
                if (moved2 != null) entry.Target = Path.GetFullPath(moved2.To);
            }
        }
    }

    public void Unregister(string id)
    {
        if (_files.Remove(id, out var entry) && entry.Source is not null && !entry.SourceBorrowed)
            try { File.Delete(entry.Source); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Releasing an export tab gives back its place, so a later open of the same output is
        // counted correctly rather than treated as another tab still pending there. (#33)
        if (entry is { ExportOnly: true })
            lock (NewOnly)
                if (NewOnly.TryGetValue(entry.Path, out var count) && count > 1) NewOnly[entry.Path] = count - 1;
                else NewOnly.Remove(entry.Path);
    }

    /// <summary>Stop answering reads from the recovered copy (the id stays bound to the document).</summary>
    public void ReleaseSource(string id)
    {
        if (!_files.TryGetValue(id, out var entry) || entry.Source is null) return;
        // A borrowed source is the command's picture: its owner deletes it once the replacement
        // tab has read it.
        if (entry.SourceBorrowed) { entry.Source = null; entry.SourceBorrowed = false; return; }
        try { File.Delete(entry.Source); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        entry.Source = null;
    }

    public string? PathOf(string id) => _files.TryGetValue(id, out var entry) ? entry.Path : null;

    /// <summary>What reads answer with: the recovered copy while one is active (it holds the
    /// unsaved markups), otherwise the document itself.</summary>
    public string? SourceOf(string id) => _files.TryGetValue(id, out var entry) ? entry.Source ?? entry.Path : null;

    public void SetTarget(string id, string? target) { if (_files.TryGetValue(id, out var entry)) entry.Target = target is null ? null : Path.GetFullPath(target); }
    public string? SaveTargetOf(string id) => _files.TryGetValue(id, out var entry) && !entry.ExportOnly ? entry.Target ?? entry.Path : null;

    public void SetExportTarget(string id, string? target, bool raw = false)
    { if (_files.TryGetValue(id, out var entry)) { entry.ExportTarget = target is null ? null : Path.GetFullPath(target); entry.ExportRaw = target is not null && raw; } }
    public bool ExportIsRaw(string id) => _files.TryGetValue(id, out var entry) && entry.ExportRaw;

    public string? PutTargetOf(string id, PutKind kind)
    {
        if (!_files.TryGetValue(id, out var entry)) return null;
        // Rule R2: one PDF each way only, to the one output this id was opened for, nothing else.
        if (entry.ExportOnly && kind != PutKind.Export) return null;
        return kind switch
        {
            PutKind.Export => entry.ExportTarget ?? Exports.DefaultExportPath(entry.Path),
            PutKind.Print => Exports.PrintCopyPath(entry.Path),
            PutKind.Batch => entry.Path,          // input documents of a batch action: in place
            PutKind.File => entry.Path,           // Save / Save As of a named document
            PutKind.Autosave => entry.Path,       // same document, hidden recovery copy
            _ => entry.Target ?? entry.Path       // the document's current save
        };
    }

    public void CommitTarget(string id)
    {
        if (!_files.TryGetValue(id, out var entry) || entry.Target is null) return;
        entry.Path = entry.Target;
        entry.Target = null;
    }

    public static long Save(string path, Stream body)
        => SafeWriter.Write(path, body, atomic: true, guardReplacement: true, rejectOwnThread: true);

    /// <summary>Write a directly-named COPY that ends up opening in another window. Refuses to
    /// clobber an existing file: the window receiving the Put makes it its document, and a copy of
    /// something else landing on top of a loaded document would overwrite the user's original without
    /// going near anything they opened.</summary>
    public static long WriteCopy(string path, Stream body, bool requirePdf = true) => WriteGuarded(path, body, requirePdf);

    /// <summary>Plain whole-file write for intermediates nobody opens: the save-replacing-template
    /// copy that is renamed into place immediately (#31).</summary>
    public static long WriteFile(string path, Stream body) => WriteGuarded(path, body, requirePdf: false);

}
