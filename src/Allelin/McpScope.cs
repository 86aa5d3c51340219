using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>What this bridge is allowed to touch, and where that boundary stands. The
/// separator is spelled out twice because NTFS takes either and something that left a
/// slash in a path all day should not watch it fail here.</summary>
internal sealed class McpScope
{
    public readonly static StringComparison Compare = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    public List<(IMcpWindow Window, string Path)> Open { get; } = [];
    public List<SetEntry> Sets { get; set; } = [];

    public IMcpWindow? OpenWindow(string path) =>
        Open.FirstOrDefault(o => string.Equals(o.Path, path, Compare)).Window;

    public SetEntry? SetContaining(string path) =>
        Sets.FirstOrDefault(s => s.FilePaths.Any(f => string.Equals(f, path, Compare)));

    public SetEntry? Set(string path) =>
        Sets.FirstOrDefault(s => string.Equals(s.Path, path, Compare));

    public bool Contains(string path) => OpenWindow(path) != null || SetContaining(path) != null;

    public sealed record SetEntry(string Folder, string Path,
        IReadOnlyList<SetFile> Files, IReadOnlyList<string> FilePaths);

    [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int WNetGetUniversalName(string localPath, int infoLevel, IntPtr buffer, ref int bufferSize);

    /// <summary>
    /// Where a path really stands once every link on the way is followed — the same answer
    /// whichever name it arrived under. GetFullPath folds separators and spells out relative
    /// segments; it does not touch symlinks or junctions. Without this, the folder walk keeps
    /// a file under a junction that resolves outside it, and two names for one SetFolder slip
    /// past the check and the cache that both treat the strings as already distinct.
    /// </summary>
    public static string Resolved(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
        full = MappedDriveToUnc(full);
        for (int pass = 0; pass < 40; pass++) // bound for a cycle; real nests are shallow
        {
            var root = Path.GetPathRoot(full) ?? "";
            var names = full[root.Length..]
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            string at = root;
            bool hopped = false;
            for (int i = 0; i < names.Length && !hopped; i++)
            {
                at = Path.Combine(at, names[i]);
                var node = (Directory.Exists(at) ? (FileSystemInfo)new DirectoryInfo(at)
                : File.Exists(at) ? new FileInfo(at) : null);
                if (node?.LinkTarget == null) continue;
                FileSystemInfo? target = null;
                try { target = node.ResolveLinkTarget(returnFinalTarget: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                // No exact target -> leave the raw path rather than guess; the caller's own
                // contains/exists check refuses it the same way it refuses any escape.
                if (target == null) continue;
                full = Path.GetFullPath(Path.Combine(target.FullName, string.Join(Path.DirectorySeparatorChar, names.Skip(i + 1))));
                hopped = true;
            }
            if (!hopped) return full.Length > root.Length ? full.TrimEnd('\\', '/') : full;
        }
        return full;
    }

    /// <summary>A mapped drive's letter is per-session; the UNC it came from is not. Result
    /// equality is the whole point of Resolved, so "Q:\x" and "\\srv\share\x" must meet here.</summary>
    private static string MappedDriveToUnc(string full)
    {
        if (!OperatingSystem.IsWindows() || full.Length < 3 || full[1] != ':') return full;
        try
        {
            const int INFO_LEVEL = 1; int size = 1024; var buf = Marshal.AllocHGlobal(size);
            try
            {
                if (WNetGetUniversalName(full, INFO_LEVEL, buf, ref size) != 0) return full;
                return Marshal.PtrToStringUni(Marshal.ReadIntPtr(buf)) ?? full;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or ArgumentException) { return full; }
    }

    /// <summary>A prefix only says the walk reached somewhere under the folder. With
    /// links resolved the remaining way out is a sibling that shares the beginning —
    /// SetFolder "C:\Jobs" against a file at "C:\Jobs-archive". Resolved has already
    /// swapped the separators, so the character after the prefix is one compare.</summary>
    public static bool Inside(string path, string folder)
    {
        var root = folder.TrimEnd('\\', '/');
        return path.StartsWith(root + Path.DirectorySeparatorChar, Compare)
            || path.StartsWith(root + Path.AltDirectorySeparatorChar, Compare);
    }

    /// <summary>From the raw folder strings, not the window list.</summary>
    public static List<SetEntry> MakeSets(IEnumerable<string> folders)
    {
        var list = new List<SetEntry>();
        var seen = new HashSet<string>(SetPaths.Comparer);
        foreach (var folder in folders)
        {
            string full;
            try { full = Resolved(folder); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException) { continue; }
            if (!Directory.Exists(full) || !seen.Add(full)) continue;
            var files = new List<SetFile>();
            var paths = new List<string>();
            foreach (var f in SheetSets.ListFolder(folder))
            {
                var p = Resolved(f.Path);
                if (Inside(p, full)) { files.Add(f); paths.Add(p); }
            }
            list.Add(new SetEntry(Path.GetFullPath(folder), full, files, paths));
        }
        return list;
    }

    public static async Task<McpScope> LoadAsync(IMcpShell shell, IMcpSettings settings)
    {
        var scope = new McpScope();
        var windows = shell.Windows;
        // Both queries need their answers off the UI thread (the walks go to disk).
        var wanted = new List<(IMcpWindow, string)>();
        foreach (var w in windows)
            if (w.FilePath is { } p && !wanted.Any(o => o.Item1 == w)) wanted.Add((w, p));
        foreach (var o in await Task.Run(() => wanted.Select(o => (o.Item1, Resolved(o.Item2))).ToList()))
            scope.Open.Add(o);
        var folders = windows.Select(w => w.SetFolder).OfType<string>()
            .Concat(settings.Folders.Select(Expand))
            // A set is keyed by its folder's full path everywhere else, so both
            // sources are resolved once here to agree.
            .Select(Path.GetFullPath)
            .ToList();
        // What Sets answers is a function of the folder list alone (the scan never
        // reads the window list), so the list keys the answer. The short TTL holds
        // across commands without an edit; the key holds otherwise.
        var key = string.Join("\n", folders);
        if (_cache is { } c && c.Key == key && DateTime.UtcNow - c.When < TimeSpan.FromSeconds(2))
        { scope.Sets = c.Value; return scope; }
        var sets = await Task.Run(() => MakeSets(folders));
        _cache = (DateTime.UtcNow, key, sets);
        scope.Sets = sets;
        return scope;
    }

    /// <summary>A settings import can carry "~\jobs". Expanded where the scope is BUILT,
    /// not where the file is written, so the stored value keeps "~" and a profile moves
    /// between machines.</summary>
    private static string Expand(string folder) =>
        folder.StartsWith('~')
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                folder.TrimStart('~').TrimStart('/', '\\'))
            : folder;

    public static void ForgetCache() => _cache = null;
    static (DateTime When, string Key, List<SetEntry> Value)? _cache;
}
